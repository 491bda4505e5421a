/*
 * Creates data items of a named object, either as one blank item or from files taken from a given
 * file, a picker, a multi-file picker or a scanner. Every new item passes through
 * ConfigureDataItemAsync, which attaches the parent, publishes the item under Name, runs the child
 * Activities and can reject the item when its key already exists. Kept items end their edit and
 * rejected ones cancel it. The host can be swapped for the parent service's host in designer mode,
 * and that host is then used for every later step.
 */
using System.Linq;
using System.Threading.Tasks;
using System;
using Evdanex.AppStudio.IO;
using System.Collections.Generic;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model.Activities
{
    /// <summary>
    /// Provides a method to create data objects.
    /// </summary>
    [ActivityCategory(ActivityCategory.Data)]
    public class Creator : Activity
    {
        /// <summary>
        /// Optional binding whose activity may replace or drop each chosen file before an item is
        /// created from it.
        /// </summary>
        public const string PropertyNameFileFilter = "FileFilter";

        /// <summary>
        /// FileSource value that makes the user pick exactly one file.
        /// </summary>
        public const string FileSourceAskSingle = "AskSingle";

        #region Overrides

        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new[] {
                new ActivityBinding("Name", 0, int.MaxValue, isSimpleValue: true),
                new ActivityBinding("Parent", 0),
                new ActivityBinding("NavigationPath", 0),
                new ActivityBinding("Path", 0),
                new ActivityBinding("ObjectName", 0, int.MaxValue, isSimpleValue: true),
                new ActivityBinding("FileBinding", 0),
                new ActivityBinding("IsFromFiles", 0),
                new ActivityBinding("FileSource", 0),
                new ActivityBinding("OmitIfKeyExists", 0),
                new ActivityBinding(PropertyNameActivities, 0, int.MaxValue, false, true, false, false),
                new ActivityBinding("NavigateToEdit", 0),
                new ActivityBinding("IsHidden", 0),
                new ActivityBinding("EndEdit", 0),
                new ActivityBinding(PropertyNameFileFilter, 0),
            });
        }

        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            // The object name is evaluated first because every path needs the object definition.
            var objName = (await ExecuteAsync("ObjectName", context).ConfigureAwait(false))?.ToString();
            var mh = context.MobileHost;

            // In the designer, objects are resolved, and items are created, through the parent
            // service's host instead of the designer's own.
            if (mh.IsDesigner)
            {
                mh = mh.ApplicationService.ParentService.MobileHost;
            }

            var obj = mh.Application.GetObject(objName, false);

            // An unknown object name stops the activity with an error.
            if (obj == null)
                throw MobileException.CreateError("Object not found: " + objName, null);

            var diParent =  (await GetObjectSourceAsync(context, "Parent", false).ConfigureAwait(false)) as DataItem;
            var np =  (await GetObjectSourceAsync(context, "NavigationPath", false).ConfigureAwait(false)) as NavigationPath;

            // A Path string is resolved against the parent's object only when no NavigationPath
            // binding supplied one.
            if ((diParent != null) && (np == null))
            {
                var s =  (await ExecuteAsync("Path", context).ConfigureAwait(false))?.ToString();

                if (!string.IsNullOrEmpty(s))
                {
                    np = diParent.MobileObject.GetNavigationPath(s);
                }
            }

            // Null binding results fall back to defaults: OmitIfKeyExists false, IsHidden false
            // and EndEdit true.
            bool omitIfKeyExists = Convert.ToBoolean(await ExecuteAsync("OmitIfKeyExists", context).ConfigureAwait(false) ?? false);

            var objectFileSource = await ExecuteAsync("FileSource", context).ConfigureAwait(false);

            bool isHidden = Convert.ToBoolean(await ExecuteAsync("IsHidden", context).ConfigureAwait(false) ?? false);

            bool endEdit = Convert.ToBoolean(await ExecuteAsync("EndEdit", context).ConfigureAwait(false) ?? true);

            // Any non-null FileSource switches to file mode even when IsFromFiles is unset.
            bool isFromFile = objectFileSource != null || Convert.ToBoolean(await ExecuteAsync("IsFromFiles", context).ConfigureAwait(false) ?? false);

            if (isFromFile)
            {
                string fileBinding = (await ExecuteAsync("FileBinding", context).ConfigureAwait(false))?.ToString();

                // A SmartFile value selects "System", any other value selects its string form, and
                // no value at all selects "Storage"; for example the text "AskSingle" opens the
                // single-file picker.
                string fileSource = objectFileSource is SmartFile ? "System" : objectFileSource?.ToString() ?? "Storage";

                List<DataItem> list = new List<DataItem>();

                switch (fileSource)
                {
                    case "System":
                        {
                            // When FileSource was the text "System" rather than a file, there is
                            // no file to use and an empty list is returned.
                            if (objectFileSource is SmartFile file)
                            {
                                file = await ExecuteFileFilterAsync(file, context).ConfigureAwait(false);
                                // A filter that drops the file ends the activity with a null
                                // result.
                                if (file == null)
                                    return null;
                            }
                            else
                            {
                                return list;
                            }
                            DataItem di = await mh.Data.File.CreateDataItemFromFileAsync(file, objName, fileBinding).ConfigureAwait(false);
                            
                            di.AcceptDuplicates = true;
                            
                            await CommitFileDataItemAsync(context, diParent, np, omitIfKeyExists, list, di).ConfigureAwait(false);
                            // Single-file sources return the item itself; the list filled by the
                            // commit helper is not returned here.
                            return di;
                        }
                    case FileSourceAskSingle:
                        {
                            SmartFile file = await mh.ApplicationService.UserExperience.PickSingleFileAsync().ConfigureAwait(false);
                            if (file == null)
                                return null;

                            file = await ExecuteFileFilterAsync(file, context).ConfigureAwait(false);
                            if (file == null)
                                return null;

                            DataItem di = await mh.Data.File.CreateDataItemFromFileAsync(file, objName, fileBinding).ConfigureAwait(false);

                            di.AcceptDuplicates = true;
                            
                            await CommitFileDataItemAsync(context, diParent, np, omitIfKeyExists, list, di).ConfigureAwait(false);
                            return di;
                        }
                    case "Storage":
                        {
                            // Every picked file is filtered first, and the survivors are then
                            // converted and committed one by one; only committed items end up in
                            // the returned list, which can be empty.
                            var files = await mh.ApplicationService.UserExperience.PickMultipleFilesAsync().ConfigureAwait(false);

                            List<SmartFile> filteredFiles = new List<SmartFile>();

                            foreach (SmartFile file in files)
                            {
                                SmartFile f = await ExecuteFileFilterAsync(file, context).ConfigureAwait(false);
                                
                                if (f != null)
                                    filteredFiles.Add(f);
                            }

                            foreach (SmartFile file in filteredFiles)
                            {
                                DataItem di = await mh.Data.File.CreateDataItemFromFileAsync(file, objName, fileBinding).ConfigureAwait(false);
                                
                                di.AcceptDuplicates = true;
                                
                                await CommitFileDataItemAsync(context, diParent, np, omitIfKeyExists, list, di).ConfigureAwait(false);
                            }

                            break;
                        }
                    case "Scanner":
                        {
                            // The scan format comes from a FileFormat binding and defaults to PDF
                            // when that binding yields null.
                            string format = (await ExecuteAsync("FileFormat", context).ConfigureAwait(false))?.ToString() ?? "application/pdf";

                            var file = await mh.ApplicationService.UserExperience.ScanImageAsync(format).ConfigureAwait(false);
                            if (file == null)
                                return null;

                            var di = await mh.Data.File.CreateDataItemFromFileAsync(file, objName, fileBinding).ConfigureAwait(false);
                            
                            di.AcceptDuplicates = true;
                            
                            await CommitFileDataItemAsync(context, diParent, np, omitIfKeyExists, list, di).ConfigureAwait(false);
                            return di;
                        }
                    default:
                        // Any other string from FileSource is rejected.
                        throw new InvalidOperationException("Unknown file source: " + fileSource);
                }

                return list;
            }

            var newdi = await obj.CreateDataItemAsync(mh).ConfigureAwait(false);

            // From here the item stays in edit mode, and the catch block cancels that edit on any
            // exception before rethrowing.
            await newdi.BeginEditAsync(false).ConfigureAwait(false);

            try
            {
                newdi.AcceptDuplicates = true;

                if (isHidden)
                {
                    // The item is hidden by its Id before configuration and child activities run.
                    mh.ApplicationService.HideItem(newdi.Id);
                }

                if (await ConfigureDataItemAsync(context, newdi, diParent, np, omitIfKeyExists).ConfigureAwait(false))
                {
                    if (Convert.ToBoolean(await ExecuteAsync("NavigateToEdit", context).ConfigureAwait(false) ?? false))
                    {
                        // Continuations run asynchronously so that the subscription callback does
                        // not resume this method inline.
                        TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                        // The subscription is made before navigating, so an edit that ends quickly
                        // is not missed; the activity waits until the edit ends and returns the
                        // item only when the result is true.
                        var inner = newdi.WhenEditEnded.Subscribe(r =>
                        {
                            tcs.TrySetResult(r);
                        });

                        mh.Task.NavigateToDataItem(newdi);

                        var res = await tcs.Task.ConfigureAwait(false);

                        inner.Dispose();

                        return res ? newdi : null;
                    }
                    else
                    {
                        // With EndEdit false the item is left in edit mode for later activities to
                        // finish.
                        if (endEdit)
                        {
                            await newdi.EndEditAsync().ConfigureAwait(false);
                        }
                    }
                }
                else
                {
                    await newdi.CancelEditAsync().ConfigureAwait(false);
                }
            }
            catch
            {
                await newdi.CancelEditAsync().ConfigureAwait(false);
                throw;
            }
            // This is also reached after a cancelled configuration, so the caller receives the
            // cancelled item.
            return newdi;
        }

        /// <summary>
        /// Exposes the file as the "file" value so the filter activity can read it. Without a
        /// filter binding the file passes through unchanged. Otherwise the filter result replaces
        /// it, and a result that is not a SmartFile becomes null, which drops the file. The "file"
        /// value is updated again so later activities see the filtered file.
        /// </summary>
        private async Task<SmartFile> ExecuteFileFilterAsync(SmartFile file, ActivityContext context)
        {
            SetValue("file", file);

            if (!ContainsActivityBinding(PropertyNameFileFilter))
                return file;

            object filtered = await ExecuteAsync(PropertyNameFileFilter, context).ConfigureAwait(false);

            file = filtered as SmartFile;

            SetValue("file", file);

            return file;
        }

        private async Task CommitFileDataItemAsync(ActivityContext context, DataItem diParent, NavigationPath np, bool omitIfKeyExists, List<DataItem> list, DataItem di)
        {
            try
            {
                // An item that passes configuration ends its edit and is collected; a rejected one
                // is cancelled, and any exception also cancels it before rethrowing.
                if (await ConfigureDataItemAsync(context, di, diParent, np, omitIfKeyExists).ConfigureAwait(false))
                {
                    await di.EndEditAsync().ConfigureAwait(false);
                    list.Add(di);
                }
                else
                {
                    await di.CancelEditAsync().ConfigureAwait(false);
                }
            }
            catch
            {
                await di.CancelEditAsync().ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// Attaches the parent first, then publishes the item under Name, then runs the child
        /// activities, which can read that value and fill in fields. The key check comes last, so
        /// fields set by those activities count toward the key. Returns false when an item with the
        /// same key already exists, and true otherwise.
        /// </summary>
        private async Task<bool> ConfigureDataItemAsync(ActivityContext context, DataItem di, DataItem diParent, NavigationPath np, bool omitIfKeyExists)
        {
            if (diParent != null)
            {
                await di.SetParentAsync(diParent, np).ConfigureAwait(false);
            }

            if (!string.IsNullOrEmpty(Name))
            {
                SetValue(Name, di);
            }

            await ExecuteAsync(PropertyNameActivities, context).ConfigureAwait(false);

            if (omitIfKeyExists)
            {
                var key = await di.GetDataItemKeyAsync().ConfigureAwait(false);

                var diTest = await context.MobileHost.Data.GetDataItemAsync(key).ConfigureAwait(false);
                if (diTest != null)
                {
                    return false;
                }
            }

            return true;
        }

        #endregion
    }
}
