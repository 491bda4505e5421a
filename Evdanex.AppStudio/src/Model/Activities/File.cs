/*
 * Runs one file operation chosen by the Action property, as a workflow activity. When Name is set,
 * it resolves a data item and works on the file bound through FileBinding: it can attach a file,
 * generate one from a template, open, edit, copy locally, read, return or check it in. When Name
 * is null, it runs a global action instead: write text or bytes, let the user pick files, or save
 * a set of data item files. Inputs are evaluated on demand by binding name through ExecuteAsync
 * and the Get...Async helpers. The chosen action's result, or null, is returned.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory( ActivityCategory.API )]
    public class File : Activity
    {
        /// <summary>
        /// Actions valid only when Name resolves to a data item; the constants are compile-time
        /// values, so referencing them above their declarations is fine.
        /// </summary>
        public static string[] DataItemActions = { ActionSet, ActionOpen, ActionEdit, ActionGetLocalPath, ActionGet, ActionGetContent, ActionCheckIn };
        /// <summary>
        /// Actions handled in the branch taken when Name is null.
        /// </summary>
        public static string[] GlobalActions = { ActionWrite, ActionPickMultipleFiles, ActionPickSingleFile, ActionSaveMultipleFiles };

        public const string ActionSet = "Set";
        public const string ActionOpen = "Open";
        public const string ActionEdit = "Edit";
        public const string ActionGetLocalPath = "GetLocalPath";
        public const string ActionGet = "Get";
        public const string ActionGetContent = "GetContent";
        public const string ActionCheckIn = "CheckIn";
        public const string ActionWrite = "Write";
        public const string ActionPickSingleFile = "PickSingleFile";
        public const string ActionPickMultipleFiles = "PickMultipleFiles";

        public const string ActionSaveMultipleFiles = "SaveMultipleFiles";

        /// <summary>
        /// Adds every input name read in OnExecuteAsync to the base defaults; Union drops entries
        /// the base already returns, by ActivityBinding equality.
        /// </summary>
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union( new[]
                                                              {
                                                                  new ActivityBinding( "Name" ),
                                                                  new ActivityBinding( "FileBinding" ),
                                                                  new ActivityBinding( "Action" ),
                                                                  new ActivityBinding( "Attach" ),
                                                                  new ActivityBinding( "ContentType" ),
                                                                  new ActivityBinding( "ContentTypes" ),
                                                                  new ActivityBinding( "Filename" ),
                                                                  new ActivityBinding( "TemplateData" ),
                                                                  new ActivityBinding( "Template" ),
                                                                  new ActivityBinding( "TemplateBinding" ),
                                                                  new ActivityBinding( "Source" ),
                                                                  new ActivityBinding( "Compress" ),
                                                                  new ActivityBinding( "Content" ),
                                                                  new ActivityBinding( "Ask" )
                                                              });
        }


        /// <summary>
        /// Null when unset; for a data item that selects the attach branch, while in the global
        /// branch it matches no case and the activity returns null.
        /// </summary>
        public string Action
        {
            get => GetSimpleProperty( "Action" )?.SerializedValue;
            set => SetSimpleProperty( "Action", value, MobileObjectType.Text );
        }

        protected override async Task<object> OnExecuteAsync( ActivityContext context )
        {
            // Read once so every branch tests the same value.
            string action = Action;

            // Data item action
            if ( Name != null )
            {
                // Get data item
                DataItem dataItem = (await context.GetValueAsync( Name ).ConfigureAwait( false )) as DataItem;
                // Also reached when Name resolves to something that is not a DataItem, because the
                // as-cast yields null.
                if ( dataItem == null )
                {
                    throw MobileException.CreateError( "Missing object '" + Name + "'", null );
                }

                // May be null; it is passed unchanged to every per-item file call below.
                string fileBinding = (await ExecuteAsync( "FileBinding", context ).ConfigureAwait( false ))?.ToString();

                MobileFile file = dataItem.MobileHost.Data.File;

                switch (action)
                {
                    // With no Action, the activity only attaches, and only when Attach yields a
                    // value; otherwise it does nothing and returns null.
                    case null:
                    {
                        string attach = (await ExecuteAsync( "Attach", context ).ConfigureAwait( false ))?.ToString();
                        if ( attach != null )
                        {
                            // Attaching changes the item, so the item must already be in edit
                            // state.
                            if ( !dataItem.IsEditing )
                            {
                                throw new InvalidOperationException( "Item not in edit state" );
                            }

                            await file.SetDataItemFileAsync( attach, dataItem, fileBinding ).ConfigureAwait( false );
                        }

                        break;
                    }
                    case ActionSet:
                    {
                        object templateSetting = await GetObjectSourceAsync( context, "Template", false );

                        // A null or non-DataItem template both fail here, before any content is
                        // read.
                        if ( !( templateSetting is DataItem template ) )
                        {
                            throw new Exception( "Null template" );
                        }

                        object templateDataSetting = await GetObjectSourceAsync( context, "TemplateData" );

                        if ( !( templateDataSetting is DataItem templateData ) )
                        {
                            throw new Exception( "Null TemplateData" );
                        }

                        string templateBinding = (await ExecuteAsync( "TemplateBinding", context ).ConfigureAwait( false ))?.ToString();

                        // Both the bytes and the content type info come from the template's file,
                        // so the generated file keeps the template's type.
                        byte[] content = await dataItem.MobileHost.Data.GetFileContentAsync( template, templateBinding ).ConfigureAwait( false );
                        ContentTypeInfo info = await Evdanex.AppStudio.Net.ContentTypeInfo.CreateFromFileAsync( template, templateBinding ).ConfigureAwait( false );
                        if ( content == null )
                        {
                            throw new Exception( "Empty template" );
                        }

                        string filename = (await ExecuteAsync( "Filename", context ).ConfigureAwait( false ))?.ToString();
                        if ( filename == null )
                        {
                            throw new Exception( "Empty Filename" );
                        }

                        // The report is built from templateData's values, with info.Name telling
                        // the builder which format to produce.
                        content = await DocumentBuilder.GenerateReportAsync( templateData, info.Name, content ).ConfigureAwait( false );

                        // Reserved characters are stripped before the extension test, so the test
                        // sees the final name.
                        filename = PathBuilder.RemoveReserved( filename );

                        bool hasExtension = false;
                        // The comparison lower-cases both sides, so "Report.PDF" matches ".pdf"
                        // and needs no suffix.
                        foreach ( string ext in info.FileExtensions )
                        {
                            if ( filename.ToLower().EndsWith( ext.ToLower() ) )
                            {
                                hasExtension = true;
                                break;
                            }
                        }

                        if ( !hasExtension )
                        {
                            // If no extension matched and the first one is ".docx", "Report"
                            // becomes "Report.docx"; First() throws when FileExtensions is empty.
                            filename += info.FileExtensions.First();
                        }

                        await context.MobileHost.Data.SetFileContentAsync( dataItem, fileBinding, content, filename, info.Name ).ConfigureAwait( false );
                    }
                    break;
                    // Open, Edit, GetLocalPath and GetContent all resolve the bound file first,
                    // then hand it to the host's file service.
                    case ActionOpen:
                        await file.OpenAsync( await dataItem.GetFileAsync( fileBinding ).ConfigureAwait( false ) ).ConfigureAwait( false );
                        break;
                    case ActionEdit:
                        await file.EditAsync( await dataItem.GetFileAsync( fileBinding ).ConfigureAwait( false ) ).ConfigureAwait( false );
                        break;
                    case ActionGetLocalPath:
                        // Returns the path of the local default copy rather than the file object.
                        return await file.GetDefaultCopyAsync( await dataItem.GetFileAsync( fileBinding ).ConfigureAwait( false ) ).ConfigureAwait( false );
                    case ActionGet:
                        return await dataItem.GetFileAsync( fileBinding ).ConfigureAwait( false );
                    case ActionGetContent:
                    {
                        string filename = await file.GetDefaultCopyAsync( await dataItem.GetFileAsync( fileBinding ).ConfigureAwait( false ) ).ConfigureAwait( false );
                        // Loads the whole copy into memory; a null path gives a null result
                        // instead of a read error.
                        return filename == null ? null : System.IO.File.ReadAllBytes( filename );
                    }
                    // Check-in is skipped silently unless the file is currently checked out.
                    case ActionCheckIn:
                    {
                        DataItemFile dataItemFile = await dataItem.GetFileAsync( fileBinding ).ConfigureAwait( false );
                        if ( dataItemFile.LockStatus == FileLockStatus.CheckedOut )
                        {
                            await dataItem.MobileHost.Data.File.CheckInAsync( dataItemFile ).ConfigureAwait( false );
                        }

                        break;
                    }
                    default:
                    {
                        // String switches compare exactly, so "open" or any other case variant
                        // also lands here.
                        throw new InvalidOperationException( "Unknown file action: '" + action + "'" );
                    }
                }
            }

            // Global action
            else
            {
                // Unlike the data item branch, a null or unknown action here throws nothing and
                // ends with a null result.
                switch (action)
                {
                    case ActionWrite:
                    {
                        string filename = (await ExecuteAsync( "Filename", context ).ConfigureAwait( false ))?.ToString();
                        object content = await ExecuteAsync( "Content", context ).ConfigureAwait( false );
                        // Ask defaults to false when it evaluates to null; a non-bool value makes
                        // the cast throw.
                        bool ask = (bool?)await ExecuteAsync( "Ask", context ).ConfigureAwait( false ) ?? false;

                        MobileFile mobileFile = context.MobileHost.Data.File;
                        // The runtime type of Content picks text or binary writing, and the write
                        // call's result becomes the activity's result.
                        switch (content)
                        {
                            case string _:
                                return await mobileFile.WriteAllTextAsync( filename, (string)content, ask ).ConfigureAwait( false );
                            case byte[] _:
                                return await mobileFile.WriteAllBytesAsync( filename, (byte[])content, ask ).ConfigureAwait( false );
                            default:
                                // Null content also ends here, with an empty type name in the
                                // message.
                                throw MobileException.CreateError( "Invalid content. Type='" + content?.GetType().FullName + "'", null );
                        }
                    }
                    case ActionPickMultipleFiles:
                    {
                        // Content types limit which files the picker offers; the picked files are
                        // returned.
                        string[] contentTypes = await GetStringArrayAsync( context, "ContentTypes" ).ConfigureAwait( false );

                        return await context.MobileHost.ApplicationService.UserExperience.PickMultipleFilesAsync( contentTypes ).ConfigureAwait( false );
                    }
                    case ActionPickSingleFile:
                    {
                        // For this action Source is read as a file name and passed to the picker
                        // with the content types.
                        string filename = (await ExecuteAsync( "Source", context ).ConfigureAwait( false ))?.ToString();

                        string[] contentTypes = await GetStringArrayAsync( context, "ContentTypes" ).ConfigureAwait( false );

                        return await context.MobileHost.ApplicationService.UserExperience.PickSingleFileAsync( contentTypes, filename ).ConfigureAwait( false );
                    }
                    case ActionSaveMultipleFiles:
                    {
                        string filename = (await ExecuteAsync( "Filename", context ).ConfigureAwait( false ))?.ToString();

                        // Compress defaults to false when unset, using the same nullable cast as
                        // Ask.
                        bool compress = (bool?)await ExecuteAsync( "Compress", context ).ConfigureAwait( false ) ?? false;

                        object source = await GetObjectSourceAsync( context, "Source" ).ConfigureAwait( false );
                        // A Source that is not a sequence gives a null list; elements that are not
                        // DataItemFile are dropped by OfType.
                        List<DataItemFile> dataItemFiles = (source as System.Collections.IEnumerable)?.OfType< DataItemFile >().ToList();

                        // Nothing is returned from this case, so the activity yields null after
                        // saving.
                        await context.MobileHost.ApplicationService.UserExperience.SaveMultipleFilesAsync( dataItemFiles, compress, filename ).ConfigureAwait( false );
                    }
                    break;
                }
            }

            // Actions that only perform a side effect, such as Set, Open, Edit, CheckIn and
            // SaveMultipleFiles, return null.
            return null;
        }
    }
}
