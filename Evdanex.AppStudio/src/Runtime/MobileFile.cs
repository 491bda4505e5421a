using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Model;
using NLog;

namespace Evdanex.AppStudio.Runtime
{
    /// <summary>
    /// Files of a host (MobileHost.Data.File). A record's file under a binding is named by the
    /// binding's path property; its content on this device is a local copy under the
    /// application's "binary" folder ({StoragePath}/binary/{item id}/{file name}), uploaded to
    /// the server and downloaded from it while the application is online.
    /// </summary>
    public class MobileFile
    {
        private static readonly Logger Log = LogManager.GetLogger("MobileFile");

        /// <summary>
        /// Where a file for a record can come from (Setter/Creator "Source").
        /// </summary>
        public static readonly string[] FileSources = { "Storage", "Camera", "Scanner" };

        public const string MediaTypeImageJpeg = "image/jpeg";

        private readonly MobileHost _mh;
        private FilePoolManager _pool;
        private readonly Dictionary<int, IDisposable> _editedFiles = new Dictionary<int, IDisposable>();

        public MobileFile(MobileHost mh)
        {
            _mh = mh;
        }

        /// <summary>
        /// Watches the local copies of files being edited and uploads their changes.
        /// </summary>
        private FilePoolManager Pool => LazyInitializer.EnsureInitialized(ref _pool, () => new FilePoolManager(this));
        public FilePoolManager PoolManager => Pool;

        private ApplicationService Service => _mh.ApplicationService;

        private string GetLocalCopyPath(int itemId, string fileName)
        {
            var folder = Path.Combine(Service.StoragePath, "binary", itemId.ToString());
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, Path.GetFileName(fileName));
        }

        private static byte[] ComputeHash(string path)
        {
            using (var s = System.IO.File.OpenRead(path))
            using (var sha = SHA256.Create()) {
                return sha.ComputeHash(s);
            }
        }

        #region Files written for the user

        /// <summary>
        /// Writes a text file for the user: with ask the user picks the place, otherwise it goes
        /// to the documents folder. Returns the path, or null when the user cancels.
        /// </summary>
        public Task<string> WriteAllTextAsync(string fileName, string content, bool ask)
        {
            return WriteAllBytesAsync(fileName, Encoding.UTF8.GetBytes(content ?? ""), ask);
        }

        public async Task<string> WriteAllBytesAsync(string fileName, byte[] content, bool ask)
        {
            string path;
            if (ask) {
                var sf = await Service.UserExperience.PickSaveFileAsync(fileName).ConfigureAwait(false);
                if (sf == null) {
                    return null;
                }
                path = sf.Path;
            }
            else {
                var folder = MobileHost.Configuration.StorageDocumentsDirectory;
                if (string.IsNullOrEmpty(folder)) {
                    folder = Service.StoragePath;
                }
                Directory.CreateDirectory(folder);
                path = Path.Combine(folder, Path.GetFileName(fileName));
            }
            System.IO.File.WriteAllBytes(path, content);
            return path;
        }

        #endregion Files written for the user

        #region Files of records

        /// <summary>
        /// Path of a copy of the file on this device: the local copy, the file itself when its path
        /// is a local file, or a copy downloaded from the server while online; null when there is
        /// none.
        /// </summary>
        public async Task<string> GetDefaultCopyAsync(DataItemFile dif)
        {
            if (dif == null) return null;
            if (dif.LocalPath != null && System.IO.File.Exists(dif.LocalPath)) {
                return dif.LocalPath;
            }
            if (dif.Path == null) {
                return null;
            }
            if (Path.IsPathRooted(dif.Path) && System.IO.File.Exists(dif.Path)) {
                return dif.LocalPath = dif.Path;
            }
            var copy = GetLocalCopyPath(dif.Id, dif.Path);
            if (System.IO.File.Exists(copy)) {
                return dif.LocalPath = copy;
            }
            if (!_mh.IsOnline || Service.Connection == null) {
                return null;
            }
            var ms = await Service.Connection.DownloadStreamAsync(copy, new MobileStream {
                Path = dif.Path,
                Name = dif.Name,
                DataSourceId = dif.DataSourceId,
                LocalPath = copy
            }, null, CancellationToken.None).ConfigureAwait(false);
            dif.OriginalHash = ms?.Hash ?? ComputeHash(copy);
            return dif.LocalPath = copy;
        }

        /// <summary>
        /// The content of the record's file under the binding (null or empty for the default
        /// binding), or null when it has none on this device.
        /// </summary>
        public async Task<byte[]> ReadAllBytesAsync(DataItem di, string bindingName)
        {
            var path = await GetDefaultCopyAsync(await di.GetFileAsync(bindingName).ConfigureAwait(false)).ConfigureAwait(false);
            return path == null ? null : System.IO.File.ReadAllBytes(path);
        }

        /// <summary>
        /// Stores the content as the record's file under the binding: a local copy named after
        /// the file, whose path goes into the binding's path property; the record's
        /// synchronisation uploads it.
        /// </summary>
        public async Task WriteAllBytesAsync(DataItem di, string bindingName, byte[] content, string fileName, string contentType)
        {
            var fb = di.GetFileBinding(bindingName);
            if (fb?.Path == null) {
                throw MobileException.CreateError($"The record '{di.ObjectName}' has no file '{bindingName ?? FileBinding.DefaultId}'.");
            }
            var path = GetLocalCopyPath(di.Id, fileName);
            System.IO.File.WriteAllBytes(path, content);
            await di[fb.Path].SetValueAsync(path).ConfigureAwait(false);
            if (Service.LocalCache != null) {
                await Service.LocalCache.RegisterFileBindingForDataItemAsync(di.Id, fb.Id).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Makes the file at the path the record's file under the binding (the record must be in
        /// edit).
        /// </summary>
        public async Task SetDataItemFileAsync(string sourcePath, DataItem di, string bindingName = null)
        {
            await WriteAllBytesAsync(di, bindingName, System.IO.File.ReadAllBytes(sourcePath), Path.GetFileName(sourcePath), null).ConfigureAwait(false);
        }

        public async Task SetFileAsync(SmartFile file, DataItem di, string bindingName)
        {
            await WriteAllBytesAsync(di, bindingName, file.ReadBytes(), file.Name, file.ContentType).ConfigureAwait(false);
        }

        /// <summary>
        /// Lets the user take the record's file from the source ("Storage": a file picker,
        /// "Scanner": the scanner); nothing changes when the user cancels.
        /// </summary>
        public async Task SetFileAsync(DataItem di, string bindingName, string source)
        {
            var ux = Service.UserExperience;
            SmartFile sf;
            switch (source) {
                case "Scanner":
                    sf = await ux.ScanImageAsync("image/png").ConfigureAwait(false);
                    break;
                default:
                    sf = await ux.PickSingleFileAsync(null, source).ConfigureAwait(false);
                    break;
            }
            if (sf == null) {
                return;
            }
            using (sf) {
                await SetFileAsync(sf, di, bindingName).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Removes the record's file under the binding and its local copy.
        /// </summary>
        public async Task DeleteFileAsync(DataItem di, string bindingName)
        {
            var dif = await di.GetFileAsync(bindingName).ConfigureAwait(false);
            if (dif?.Path != null) {
                var copy = GetLocalCopyPath(di.Id, dif.Path);
                if (System.IO.File.Exists(copy)) {
                    System.IO.File.Delete(copy);
                }
            }
            var fb = di.GetFileBinding(bindingName);
            if (fb?.Path != null) {
                await di[fb.Path].SetValueAsync(null).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A new record of the object (in edit) whose file is the given file.
        /// </summary>
        public async Task<DataItem> CreateDataItemFromFileAsync(SmartFile file, string objectName, string bindingName = null)
        {
            var mo = _mh.Application.GetObject(objectName);
            var di = await mo.CreateDataItemAsync(_mh).ConfigureAwait(false);
            await di.BeginEditAsync().ConfigureAwait(false);
            await SetFileAsync(file, di, bindingName).ConfigureAwait(false);
            return di;
        }

        /// <summary>
        /// Lets the user pick files of the media type and makes a new record of the object (in
        /// edit) for each.
        /// </summary>
        public async Task<List<DataItem>> CreateDataItemsFromFilesAsync(string objectName, string mediaType)
        {
            var files = await Service.UserExperience.PickMultipleFilesAsync(mediaType == null ? null : new[] { mediaType }).ConfigureAwait(false);
            var result = new List<DataItem>();
            if (files == null) {
                return result;
            }
            foreach (var sf in files) {
                using (sf) {
                    result.Add(await CreateDataItemFromFileAsync(sf, objectName).ConfigureAwait(false));
                }
            }
            return result;
        }

        /// <summary>
        /// Opens the file with the device's viewer.
        /// </summary>
        public async Task OpenAsync(DataItemFile dif)
        {
            var path = await GetDefaultCopyAsync(dif).ConfigureAwait(false);
            if (path == null) {
                throw MobileException.CreateUserError(_mh.Translator["!Error.FileNotAvailable"]);
            }
            Service.UserExperience.LaunchFile(path, Path.GetFileName(dif.Path ?? path));
        }

        /// <summary>
        /// Opens the file for editing; changes to its local copy are polled and uploaded until the
        /// file is checked in.
        /// </summary>
        public async Task EditAsync(DataItemFile dif)
        {
            await OpenAsync(dif).ConfigureAwait(false);
            if (dif.LockStatus == FileLockStatus.Ready) {
                dif.LockStatus = FileLockStatus.CheckedOut;
            }
            lock (_editedFiles) {
                if (!_editedFiles.ContainsKey(dif.Id)) {
                    _editedFiles[dif.Id] = Pool.SubscribeToChange(dif);
                }
            }
        }

        /// <summary>
        /// Uploads the local copy of the file to the server (while online).
        /// </summary>
        public async Task UploadAsync(DataItemFile dif)
        {
            var connection = Service.Connection;
            if (!_mh.IsOnline || connection == null) {
                throw MobileException.CreateUserError(_mh.Translator["!Offline"]);
            }
            if (dif.LocalPath == null) {
                await GetDefaultCopyAsync(dif).ConfigureAwait(false);
            }
            var ms = await dif.ToUploadMobileStreamAsync().ConfigureAwait(false);
            await connection.UploadStreamAsync(ms, CancellationToken.None).ConfigureAwait(false);
            if (dif.LocalPath != null) {
                dif.OriginalHash = ComputeHash(dif.LocalPath);
            }
        }

        /// <summary>
        /// Uploads an edited file and ends its check-out.
        /// </summary>
        public async Task CheckInAsync(DataItemFile dif)
        {
            await UploadAsync(dif).ConfigureAwait(false);
            dif.LockStatus = FileLockStatus.Ready;
            IDisposable watch;
            lock (_editedFiles) {
                if (_editedFiles.TryGetValue(dif.Id, out watch)) {
                    _editedFiles.Remove(dif.Id);
                }
            }
            watch?.Dispose();
        }

        /// <summary>
        /// Uploads the local copy when it changed since it was downloaded or last uploaded; with
        /// force it is uploaded anyway.
        /// </summary>
        public async Task PoolChangesAsync(DataItemFile dif, bool force)
        {
            var path = dif.LocalPath;
            if (path == null || !System.IO.File.Exists(path)) {
                return;
            }
            var original = dif.OriginalHash;
            if (force || original == null || !ComputeHash(path).SequenceEqual(original)) {
                Log.Info($"Changed file of item {dif.Id}: {path}");
                await UploadAsync(dif).ConfigureAwait(false);
            }
        }

        #endregion Files of records
    }
}
