/*
 * Maps a file kept for a record: which bindings hold its data source, path, content type, name
 * parts, read-only state, size, modified date, thumbnail, antivirus result and check-out token,
 * and which history event bindings record create, update, delete and check-out. GetFullPath and
 * GetDataItemPath convert between the value stored in a record and a full path under RootPath, and
 * each is the reverse of the other for paths under the root. Id doubles as an escaped template
 * key. GetPopupActions builds the open/create/delete context menu for a record, and
 * ClearCheckOutAsync clears the check-out history entry and then the token. Lazily created
 * MobileParameter and HistoryEventBinding properties are never null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization;

using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Net;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class FileBinding : IContentTypeFileBinding, ITemplate
    {
        /// <summary>
        /// A binding built with new has Id "Default" until an assigned value replaces it.
        /// </summary>
        public FileBinding()
        {
            this.Id = DefaultId;
        }

        public const string DefaultId = "Default";

        [DataMember]
        public string Id { get; set; }

        MobileParameter _dataSourceId;

        [DataMember]
        public MobileParameter DataSourceId
        {
            // Factory form of EnsureInitialized: each parameter gets its own new empty
            // MobileParameter on first read while the field is null.
            get { return LazyInitializer.EnsureInitialized(ref _dataSourceId, () => new MobileParameter()); }
            set { _dataSourceId = value; }
        }

        [DataMember]
        public string RootPath { get; set; }

        [DataMember]
        public string Path { get; set; }

        MobileParameter _defaultPath;

        [DataMember]
        public MobileParameter DefaultPath
        {
            get { return LazyInitializer.EnsureInitialized(ref _defaultPath, () => new MobileParameter()); }
            set { _defaultPath = value; }
        }

        MobileParameter _contentType;

        [DataMember]
        public MobileParameter ContentType
        {
            get { return LazyInitializer.EnsureInitialized(ref _contentType, () => new MobileParameter()); }
            set { _contentType = value; }
        }

        MobileParameter _fileNameWithoutExtension;

        [DataMember]
        public MobileParameter FileNameWithoutExtension
        {
            get { return LazyInitializer.EnsureInitialized(ref _fileNameWithoutExtension, () => new MobileParameter()); }
            set { _fileNameWithoutExtension = value; }
        }

        MobileParameter _fileName;

        [DataMember]
        public MobileParameter FileName
        {
            get { return LazyInitializer.EnsureInitialized(ref _fileName, () => new MobileParameter()); }
            set { _fileName = value; }
        }

        MobileParameter _fileExtension;

        [DataMember]
        public MobileParameter FileExtension
        {
            get
            {
                return LazyInitializer.EnsureInitialized(ref _fileExtension, () => new MobileParameter());
            }
            set { _fileExtension = value; }
        }

        MobileParameter _isReadOnly;

        [DataMember]
        public MobileParameter IsReadOnly
        {
            get { return LazyInitializer.EnsureInitialized(ref _isReadOnly, () => new MobileParameter()); }
            set { _isReadOnly = value; }
        }

        public async Task<bool> IsReadOnlyResolveAsync(DataItem di)
        {
            // When IsReadOnly resolves to no value for the record, the null is turned into false,
            // so the file counts as writable.
            return (await this.IsReadOnly.GetNullableBooleanAsync(di).ConfigureAwait(false)) ?? false;
        }

        /// <summary>
        /// When digital signature is evaluated 
        /// file should be checked also if file is required
        /// </summary>
        [DataMember]
        public bool IsRequired { get; set; }

        /// <summary>
        /// Binding where we can save local modified date
        /// when file is opened but not changed
        /// </summary>
        [DataMember]
        public string LocalModifiedDate { get; set; }

        /// <summary>
        /// Binding where we can save file size
        /// </summary>
        [DataMember]
        public string FileSize { get; set; }

        /// <summary>
        /// Backing fields for the history bindings; each property creates a new HistoryEventBinding
        /// on first read while null.
        /// </summary>
        HistoryEventBinding _historyCreateEventBinding;
        HistoryEventBinding _historyUpdateEventBinding;
        HistoryEventBinding _historyDeleteEventBinding;

        [DataMember]
        public HistoryEventBinding HistoryCreateEventBinding
        {
            get
            {
                return LazyInitializer.EnsureInitialized(ref _historyCreateEventBinding
                    , () => new HistoryEventBinding()
                    );
            }
            set { _historyCreateEventBinding = value; }
        }

        [DataMember]
        public HistoryEventBinding HistoryUpdateEventBinding
        {
            get
            {
                return LazyInitializer.EnsureInitialized(ref _historyUpdateEventBinding
                    , () => new HistoryEventBinding()
                    );
            }
            set { _historyUpdateEventBinding = value; }
        }

        [DataMember]
        public HistoryEventBinding HistoryDeleteEventBinding
        {
            get
            {
                return LazyInitializer.EnsureInitialized(ref _historyDeleteEventBinding
                    , () => new HistoryEventBinding()
                    );
            }
            set { _historyDeleteEventBinding = value; }
        }

        HistoryEventBinding _historyCheckOutEventBinding;

        [DataMember]
        public HistoryEventBinding HistoryCheckOutEventBinding
        {
            get
            {
                return LazyInitializer.EnsureInitialized(ref _historyCheckOutEventBinding
                    , () => new HistoryEventBinding()
                    );
            }
            set { _historyCheckOutEventBinding = value; }
        }

        [DataMember]
        public string CheckedOutToken
        {
            get;
            set;
        }

        [DataMember]
        public string ConflictSuffix { get; set; }

        /// <summary>
        /// Uri.EscapeDataString makes Id usable inside a key: Id "My File" gives "My%20File", and
        /// IsTemplateKeyEqual unescapes that back to "My File" before an exact, case-sensitive
        /// comparison with Id.
        /// </summary>
        public string TemplateKey => Uri.EscapeDataString(this.Id);

        public bool IsTemplateKeyEqual(string key)
        {
            return Uri.UnescapeDataString(key) == this.Id;
        }

        [DataMember]
        public string Thumbnail { get; set; }

        public const int DefaultThumbnailSize = 48;

        [DataMember]
        public int ThumbnailWidth { get; set; }

        [DataMember]
        public int ThumbnailHeight { get; set; }

        /// <summary>
        /// Normalises RootPath to end with a separator: "files" becomes "files\", while "files\" or
        /// "data/" are returned unchanged; null or empty gives null, so callers skip adding a
        /// prefix.
        /// </summary>
        string GetValidRootPath()
        {
            string folder = RootPath;

            if (string.IsNullOrEmpty(folder))
                return null;

            if (folder.EndsWith(@"/") || folder.EndsWith(@"\"))
                return folder;
            else
                return folder + @"\";
        }

        /// <summary>
        /// Combines root file folder and file data item value and returns
        /// file's full path
        /// </summary>
        /// <param name="diPath"></param>
        /// <returns></returns>
        public string GetFullPath(string diPath)
        {
            // An empty record value counts as no file, so the result is null rather than the bare
            // root folder.
            string fileName = diPath;
            if (fileName != null && fileName.Length == 0)
                fileName = null;

            string rootFolder = GetValidRootPath();
            // Plain concatenation with no normalisation: root "files" and value "a\b.pdf" give
            // "files\a\b.pdf"; without a RootPath the value comes back unchanged.
            if (fileName != null && rootFolder != null)
                fileName = rootFolder + fileName;
            return fileName;
        }

        public string GetDataItemPath(string fullPath)
        {
            string fileName = fullPath;
            string rootFolder = GetValidRootPath();
            if (fileName != null && rootFolder != null)
            {
                // Case-insensitive prefix test through ToLower: "FILES\a.pdf" against root
                // "files\" matches, and removing rootFolder.Length (6) characters leaves "a.pdf".
                if (fileName.ToLower().StartsWith(rootFolder.ToLower()))
                {
                    fileName = fileName.Substring(rootFolder.Length);
                }
                else
                {
                    // A full path outside the root throws a MobileException whose message names
                    // both the given path and RootPath.
                    throw MobileException.CreateError(
                    "Wrong full path '" + fullPath + "', root path '" + this.RootPath + "'"
                    , null);
                }
            }
            // A null fullPath, or no RootPath, returns the input as it was.
            return fileName;
        }

        [DataMember]
        public string AntiVirusIsSafe { get; set; }

        [DataMember]
        public string AntiVirusMessage { get; set; }

        /// <summary>
        /// The context menu of the record's file under this binding: open it, and while the
        /// record is in edit, take a new file from the device's storage or remove it.
        /// </summary>
        public System.Collections.Generic.IList<Runtime.Model.ActionItem> GetPopupActions(DataItem di)
        {
            var mh = di.MobileHost;
            var file = mh.Data.File;
            // Local helper for one entry: text and icon come from the menu name's default
            // translation and icon, and the command built through DelegateCommand.CreateWeak for
            // the host ignores its parameter and runs the action.
            Runtime.Model.ActionItem Item(string menuName, Func<Task> action, bool isVisible) => new Runtime.Model.ActionItem
            {
                Text = MobileMenuItem.GetDefaultTranslation(mh, menuName),
                Image = MobileMenuItem.GetDefaultMenuIcon(mh, menuName),
                MenuName = menuName,
                IsVisible = isVisible,
                Command = DelegateCommand.CreateWeak(_ => action(), true, mh)
            };
            // Open is always visible and fetches the file for this binding only when invoked;
            // Create, which takes a file from "Storage", and Delete are visible only if the record
            // is in edit at the moment the list is built.
            return new System.Collections.Generic.List<Runtime.Model.ActionItem>
            {
                Item(MobileMenuItem.DefaultNameForOpen, async () => await file.OpenAsync(await di.GetFileAsync(this).ConfigureAwait(false)).ConfigureAwait(false), true),
                Item(MobileMenuItem.DefaultNameForCreate, () => file.SetFileAsync(di, Id, "Storage"), di.IsEditing),
                Item(MobileMenuItem.DefaultNameForDelete, () => file.DeleteFileAsync(di, Id), di.IsEditing),
            };
        }

        public async Task ClearCheckOutAsync(DataItem di)
        {
            // The check-out history entry is cleared first, then CheckedOutToken is set to null,
            // each awaited in order.
            await this.HistoryCheckOutEventBinding.ClearEntryAsync(di).ConfigureAwait(false);
            await di.SetValueAsync(this.CheckedOutToken, null).ConfigureAwait(false);
        }
    }
}
