/*
 * Applies a set of values to a target chosen at run time, which can be a query-backed object view
 * model, a DataItem or the activity context itself. EnumeratePropertiesAsync collects name/value
 * pairs from an optional "Source" item and from "$"-prefixed bindings, then passes each pair to a
 * callback. OnExecuteAsync supplies that callback for each kind of target. For a DataItem it opens
 * an edit or a filter update, handles the file binding, then sets properties and invalidates
 * calculated values. It commits only if every step succeeds, and cancels the edit and rethrows
 * otherwise.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Runtime;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.Data)]
    public class Setter : Activity
    {
        /// <summary>
        /// Used only to trace each property write made on a DataItem target.
        /// </summary>
        private static readonly Logger Log = LogManager.GetLogger("Setter");
        /// <summary>
        /// Only names with this prefix reach an object view model, with the prefix removed, so
        /// "Parameter.Year" sets the query parameter "Year".
        /// </summary>
        public const string QueryParameterPrefix = "Parameter.";
        /// <summary>
        /// A binding named with this prefix carries a property value, and the rest of the name is
        /// the property name: "$Title" writes to "Title".
        /// </summary>
        public const string PropertyPrefix = "$";

        /// <summary>
        /// Scan format passed to the scanner when the "FileFormat" binding is absent or yields
        /// null.
        /// </summary>
        internal const string DefaultScanFileFormat = "application/pdf";

        public string ObjectName
        {
            // Kept as the simple property "Meta.ObjectName" and stored as text, so reading it back
            // returns the serialized string.
            get { return GetSimpleProperty("Meta.ObjectName")?.SerializedValue; }
            set { SetSimpleProperty("Meta.ObjectName", value, MobileObjectType.Text); }
        }

        /// <summary>
        /// Where FileSource takes the file from: a file handed over by the system (a SmartFile
        /// value), the device storage, or the document scanner.
        /// </summary>
        public enum FileSources
        {
            System,
            Storage,
            Scanner,
        }

        /// <summary>
        /// Null when no "Editing" property is stored.
        /// </summary>
        public bool? Editing => (bool?)GetSimpleProperty(nameof(Editing))?.Value;
        public string FileSource => GetSimpleProperty(nameof(FileSource))?.SerializedValue;
        public string Source => GetSimpleProperty(nameof(Source))?.SerializedValue;

        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            // Every binding added here accepts from zero up to int.MaxValue entries, and Union
            // merges them with the bindings the base class declares.
            return base.OnGetDefaultActivityBindings().Union(new[] {
                // Arguments
                new ActivityBinding("Name", 0, int.MaxValue, true, false, false, false),
                new ActivityBinding("Object", 0, int.MaxValue, false, false, false, false),
                new ActivityBinding(PropertyNameActivities, 0, int.MaxValue, false, false, false, false),
                new ActivityBinding("Invalidate", 0, int.MaxValue, false, false, false, false),
                new ActivityBinding("FileBinding", 0, int.MaxValue, false, false, false, false),
                new ActivityBinding("FileSource", 0, int.MaxValue, false, false, false, false),
                new ActivityBinding("FileSourceBinding", 0, int.MaxValue, false, false, false, false),
                new ActivityBinding("FileFormat", 0, int.MaxValue, false, false, false, false),
                new ActivityBinding("Editing", 0, int.MaxValue, false, false, false, false),
                new ActivityBinding("Source", 0, int.MaxValue, false, false, false, false),
                new ActivityBinding("Included", 0, int.MaxValue, false, false, false, false),
                new ActivityBinding("Excluded", 0, int.MaxValue, false, false, false, false)
            });
        }

        /// <summary>
        /// Values taken from the Source item go only to setActionAsync, while "$" bindings go to
        /// both callbacks. The "Activities" binding runs last, after every value has been
        /// delivered.
        /// </summary>
        private async Task EnumeratePropertiesAsync(ActivityContext context, Action<string, System.Object> setAction = null, Func<string, System.Object, Task> setActionAsync = null)
        {
            // A CalendarItem is replaced by its DataItem, so a calendar entry can serve as the
            // source. Any other type that is not a DataItem contributes no values.
            object sourceObject = await GetObjectSourceAsync(context, "Source").ConfigureAwait(false);
            // Use the data item of a calendar item
            CalendarItem ci = sourceObject as CalendarItem;
            if (ci != null)
                sourceObject = ci.DataItem;
            DataItem di = sourceObject as DataItem;
            if (di != null)
            {
                // Data item properties
                string[] included = await GetStringArrayAsync(context, "Included").ConfigureAwait(false);
                string[] excluded = await GetStringArrayAsync(context, "Excluded").ConfigureAwait(false);
                // A null "Included" list means every property of the source. "Excluded" is checked
                // afterwards, so a name in both lists is skipped.
                if (included == null)
                    included = di.PropertyNames.ToArray();
                foreach (var n in included)
                {
                    if (excluded != null && excluded.Contains(n))
                        continue;
                    // Names the source item cannot resolve are skipped silently instead of
                    // failing.
                    var dip = di[n, false];
                    if (dip == null)
                        continue;
                    try
                    {
                        object v = await dip.GetValueAsync().ConfigureAwait(false);
                        if (setActionAsync != null)
                            await setActionAsync(n, v).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        // The error is wrapped so the message names the source property that
                        // failed.
                        throw MobileException.CreateException("Setter property from source '" + n + "'", e);
                    }
                }
            }

            // These run after the source properties, so for a target written in order a "$X"
            // binding overwrites a source value with the same name X.
            foreach (var ab in ActivityBindings)
            {
                if (!ab.Name.StartsWith(PropertyPrefix))
                    continue;
                try
                {
                    string propertyName = ab.Name.Substring(PropertyPrefix.Length);
                    // The binding is executed under its full name, "$" included, while the
                    // callback receives the stripped property name.
                    object v = await base.ExecuteAsync(ab.Name, context).ConfigureAwait(false);
                    setAction?.Invoke(propertyName, v);
                    if (setActionAsync != null)
                        await setActionAsync(propertyName, v).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // The error is wrapped so the message names the property that failed, without
                    // its prefix.
                    throw MobileException.CreateException("Setter property '" + ab.Name.Substring(PropertyPrefix.Length) + "'", e);
                }
            }

            // Activities
            await base.ExecuteAsync("Activities", context).ConfigureAwait(false);
        }

        /// <summary>
        /// Picks the target in this order: the "Object" binding, then the context value named by
        /// Name. If neither gives an object and none is required, the values are written into the
        /// context through context.SetValue. Always returns null.
        /// </summary>
        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            if (ActivityBindings != null)
            {
                // Get object
                object obj = await GetObjectSourceAsync(context, "Object").ConfigureAwait(false);
                // A declared "Object" binding that evaluates to null is an error. The Name lookup
                // is tried only when no such binding exists.
                if (obj == null && ContainsActivityBinding("Object"))
                    throw MobileException.CreateError("Missing object");
                if (obj == null && !string.IsNullOrEmpty(Name))
                {  // Try use object in context
                    obj = await context.GetValueAsync(Name).ConfigureAwait(false);
                    if (obj == null)
                        throw MobileException.CreateError("Missing object '" + Name + "'");
                }

                // A null obj at this point means there was neither an Object binding nor a Name,
                // and values go to the context instead.
                if (obj != null)
                {
                    // Use the data item of a calendar item
                    CalendarItem ci = obj as CalendarItem;
                    if (ci != null)
                        obj = ci.DataItem;

                    if (obj is IObjectItemViewModel)
                    {
                        IObjectItemViewModel oi = obj as IObjectItemViewModel;

                        // Values without the "Parameter." prefix are ignored here. Null becomes an
                        // empty string, and the model reloads only once, after all parameters are
                        // set.
                        await EnumeratePropertiesAsync(context, (n, v) =>
                        {
                            if (oi.Parameters == null)
                                return;
                            if (!n.StartsWith(QueryParameterPrefix))
                                return;
                            string pn = n.Substring(QueryParameterPrefix.Length);
                            oi.Parameters[pn] = v?.ToString() ?? "";
                        }).ConfigureAwait(false);

                        oi.DoReload();
                    }
                    else if (obj is DataItem)
                    {
                        DataItem di = obj as DataItem;

                        // Begin edit
                        object ke = await base.ExecuteAsync("IsEdit", context).ConfigureAwait(false);
                        // Edits are kept open by default. An "IsEdit" binding returning false
                        // turns this off, and so does a virtual MobileObject.
                        bool keepDataItemOpen = true;
                        if (ke is bool)
                            keepDataItemOpen = (bool)ke;
                        if (keepDataItemOpen && di.MobileObject != null && di.MobileObject.IsVirtual)
                            keepDataItemOpen = false;
                        bool isEdit = false;
                        // Filter items always get a filter update instead of an edit. An edit
                        // starts only if the item is persistent and not already editing, so an
                        // edit opened by a caller is left for that caller to finish.
                        if (di.IsFilterItem)
                            di.BeginFilterUpdate();
                        else if (keepDataItemOpen && !di.IsEditing && di.IsPersistent)
                        {
                            // Check if there is anything to edit
                            object o = await base.ExecuteAsync("Editing", context).ConfigureAwait(false);
                            bool b;
                            // With no "Editing" value, an edit is opened only when some "$"
                            // binding names an existing non-virtual property or a "FileSource" or
                            // "Source" binding is declared. For example, a lone "$Total" with a
                            // virtual Total opens no edit.
                            if (o == null)
                            {
                                b = false;
                                foreach (var ab in ActivityBindings)
                                {
                                    if (!ab.Name.StartsWith(PropertyPrefix))
                                        continue;
                                    string propertyName = ab.Name.Substring(PropertyPrefix.Length);
                                    var p = di.GetProperty(propertyName, false);
                                    if (p != null && !p.Metadata.IsVirtual)
                                    {
                                        b = true;
                                        break;
                                    }
                                }
                                if (b || ContainsActivityBinding("FileSource") || ContainsActivityBinding("Source"))
                                    o = true;
                                else
                                    o = false;
                            }

                            if ((bool)o)
                            {
                                // isEdit records that this activity owns the edit, and only then
                                // does it end or cancel the edit below.
                                isEdit = true;
                                await di.BeginEditAsync(true).ConfigureAwait(false);
                                di.AcceptDuplicates = true;
                            }
                        }
                        try
                        {
                            // Set file
                            string ms = (await base.ExecuteAsync("FileBinding", context).ConfigureAwait(false))?.ToString();
                            // The runtime type of the FileSource value selects the action: a
                            // string names Storage or Scanner, a SmartFile is attached directly, a
                            // DataItem has its file copied, and null deletes the file. Any other
                            // type throws.
                            object s = await base.ExecuteAsync("FileSource", context).ConfigureAwait(false);
                            string src = s as string;
                            if (src != null)
                            {
                                switch (src)
                                {
                                    case "Storage":
                                        await context.MobileHost.Data.File.SetFileAsync(di, ms, "Storage").ConfigureAwait(false);
                                        break;

                                    case "Scanner":
                                        // Scan input
                                        string format = (await base.ExecuteAsync("FileFormat", context).ConfigureAwait(false))?.ToString() ?? Setter.DefaultScanFileFormat;
                                        SmartFile sf = await context.MobileHost.ApplicationService.UserExperience.ScanImageAsync(format).ConfigureAwait(false);
                                        // A null result means the user cancelled the scan. The
                                        // file is left unchanged, but property setting still
                                        // continues.
                                        if (sf == null)
                                            break;  // Cancelled
                                        await context.MobileHost.Data.File.SetFileAsync(sf, di, ms).ConfigureAwait(false);
                                        break;

                                    default:
                                        // Unknown strings throw, and the catch block below undoes
                                        // the edit.
                                        throw new System.InvalidOperationException("Unknown FileSource: " + src);
                                }
                            }
                            else if (s is SmartFile sf)
                            {
                                await context.MobileHost.Data.File.SetFileAsync(sf, di, ms).ConfigureAwait(false);
                            }
                            else if (s is DataItem bdi)
                            {
                                // Source DataItem
                                string bid = (await base.ExecuteAsync("FileSourceBinding", context).ConfigureAwait(false))?.ToString();
                                await CopyFileAsync(bdi, bid, di, ms).ConfigureAwait(false);
                            }
                            else if (s == null)
                            {
                                // A null result deletes the file only when a "FileSource" binding
                                // is declared. Without one, the file is left alone.
                                if (GetActivityBinding("FileSource") != null)
                                    await context.MobileHost.Data.File.DeleteFileAsync(di, ms).ConfigureAwait(false);
                            }
                            else
                                throw new System.InvalidOperationException("Unknown FileSource: " + s.GetType().Name);

                            // A name with no matching property on the target throws. That abandons
                            // the remaining values and cancels the edit in the catch block.
                            await EnumeratePropertiesAsync(context, null, async (n, v) =>
                            {
                                DataItemProperty dstProp = di.GetProperty(n, false);
                                if (dstProp != null)
                                {
                                    Log.Trace($"Set ['{n}']='{v?.ToString() ?? "(null)"}'");
                                    // For reference properties, any enumerable other than a string
                                    // or byte array replaces the whole reference set. The property
                                    // is cleared first, then each DataItem or DataItemReference in
                                    // the value is added. Other values fall through to a plain
                                    // SetValueAsync.
                                    if (dstProp.Metadata.IsReference)
                                    {
                                        // Clear references
                                        System.Collections.IEnumerable ie = v as System.Collections.IEnumerable;
                                        if (ie != null && !(v is string) && !(v is Byte[]))
                                        {
                                            await dstProp.SetValueAsync(null).ConfigureAwait(false);
                                            // Enumerate new references
                                            foreach (var o in ie)
                                            {
                                                DataItem odi = o as DataItem;
                                                if (odi != null)
                                                    await dstProp.AddReferenceToDataItemAsync(odi).ConfigureAwait(false);
                                                else
                                                {
                                                    DataItemReference dir = o as DataItemReference;
                                                    await dstProp.AddReferenceAsync(dir).ConfigureAwait(false);
                                                }
                                            }
                                            return;
                                        }
                                    }
                                    await dstProp.SetValueAsync(v).ConfigureAwait(false);
                                }
                                else
                                    throw new System.InvalidOperationException("Missing property '" + n + "'");
                            }).ConfigureAwait(false);

                            // Invalidate
                            string[] iv = await GetStringArrayAsync(context, "Invalidate").ConfigureAwait(false);
                            // Names in "Invalidate" that the item does not have are ignored. Only
                            // values that are currently valid are recalculated at once.
                            if (iv != null)
                            {
                                foreach (var n in iv)
                                {
                                    var p = di.GetProperty(n, false);
                                    if (p != null)
                                    {
                                        if (p.IsValidCalculatedValue)
                                        {
                                            // Recalculating straight after invalidating makes
                                            // dependent listeners see the change during this
                                            // activity rather than on the next read.
                                            p.InvalidateCalculatedValue(true);
                                            // Recalculate to fire events
                                            await p.UpdateCalculatedValueAsync(null, true, true).ConfigureAwait(false);
                                        }
                                        else
                                            p.InvalidateCalculatedValue(false);
                                    }
                                }
                            }

                            // Only accept if no exception
                            if (di.IsFilterItem)
                                await di.EndFilterUpdateAsync().ConfigureAwait(false);
                            else if (isEdit)
                                await di.EndEditAsync().ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                            // A failed filter update is still ended, not rolled back. An edit is
                            // cancelled only if this activity started it and it is still open, and
                            // the original exception is then rethrown.
                            if (di.IsFilterItem)
                                await di.EndFilterUpdateAsync().ConfigureAwait(false);
                            else if (isEdit && di.IsEditing)
                                await di.CancelEditAsync().ConfigureAwait(false);
                            throw;
                        }
                    }
                    else
                        throw new System.InvalidOperationException("Unknown type '" + obj?.GetType().FullName + "'");
                }
                else
                {
                    // Set values in context
                    await EnumeratePropertiesAsync(context, context.SetValue).ConfigureAwait(false);
                }
            }

            // Setter produces no result value, and callers see its effects only on the target.
            return null;
        }

        /// <summary>
        /// Copies the file of one item's file binding to another's. If either binding cannot be
        /// resolved, nothing is changed. The target path is cleared before the copy, so if no file
        /// storage exists or no copy path is produced, the target ends with no file.
        /// </summary>
        internal static async Task CopyFileAsync(DataItem diSrc, string bnSrc, DataItem diDst, string bnDst)
        {
            MobileFile datafile = diSrc.MobileHost.Data.File;
            FileBinding fbSrc = diSrc.GetFileBinding(bnSrc);
            FileBinding fbDst = diDst.GetFileBinding(bnDst);
            if (fbSrc == null || fbDst == null)
                return;

            await diDst.SetValueAsync(fbDst.Path, null).ConfigureAwait(false);
            if (datafile == null)
                return; // No file storage
            DataItemFile sdif = await diSrc.GetFileAsync(bnSrc).ConfigureAwait(false);
            // The file is copied first and the copy is attached, so the source item's file path is
            // not shared with the target.
            string path = await datafile.GetDefaultCopyAsync(sdif).ConfigureAwait(false);
            if (path != null)
                await datafile.SetDataItemFileAsync(path, diDst, bnDst).ConfigureAwait(false);
        }
    }
}
