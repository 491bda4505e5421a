using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;

namespace Evdanex.AppStudio.Runtime
{
    /// <summary>
    /// Files of a host (MobileHost.Data.File): the files bound to records and files the
    /// application writes for the user.
    /// </summary>
    public class MobileFile
    {
        /// <summary>
        /// Where a file for a record can come from (Setter/Creator "Source").
        /// </summary>
        public static readonly string[] FileSources = { "Storage", "Camera", "Scanner" };

        public const string MediaTypeImageJpeg = "image/jpeg";

        private readonly MobileHost _mh;

        public MobileFile(MobileHost mh)
        {
            _mh = mh;
        }

        /// <summary>
        /// Folder of the application's local file copies.
        /// </summary>
        private string BinaryFolder {
            get {
                var path = Path.Combine(_mh.ApplicationService.StoragePath, "binary");
                Directory.CreateDirectory(path);
                return path;
            }
        }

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
            if (ask) {
                var sf = await _mh.ApplicationService.UserExperience.PickSaveFileAsync(fileName, null).ConfigureAwait(false);
                if (sf == null) {
                    return null;
                }
                System.IO.File.WriteAllBytes(sf.Path, content);
                return sf.Path;
            }
            var folder = MobileHost.Configuration.StorageDocumentsDirectory;
            if (string.IsNullOrEmpty(folder)) {
                folder = _mh.ApplicationService.StoragePath;
            }
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, Path.GetFileName(fileName));
            System.IO.File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// The content of the record's file (of the binding, or its default file), or null when
        /// it has none on this device.
        /// </summary>
        public async Task<byte[]> ReadAllBytesAsync(DataItem di, FileBinding fileBinding)
        {
            var dif = await di.GetFileAsync(fileBinding?.Id).ConfigureAwait(false);
            var path = dif?.LocalPath;
            if (path == null || !System.IO.File.Exists(path)) {
                return null;
            }
            return System.IO.File.ReadAllBytes(path);
        }

        /// <summary>
        /// Stores the content as the record's file: a local copy under the application's
        /// binary folder, named after the file, becomes the file of the binding.
        /// </summary>
        public async Task WriteAllBytesAsync(DataItem di, FileBinding fileBinding, byte[] content, string fileName, string contentType)
        {
            var dif = await di.GetFileAsync(fileBinding?.Id).ConfigureAwait(false);
            if (dif == null) {
                throw MobileException.CreateError($"The record '{di.ObjectName}' has no file '{fileBinding?.Id ?? FileBinding.DefaultId}'.");
            }
            var folder = Path.Combine(BinaryFolder, di.Id.ToString());
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, Path.GetFileName(fileName));
            System.IO.File.WriteAllBytes(path, content);
            dif.Name = Path.GetFileName(fileName);
            dif.LocalPath = path;
        }

        /// <summary>
        /// A new record of the object whose file is the given file.
        /// </summary>
        public async Task<DataItem> CreateDataItemFromFileAsync(SmartFile file, string objectName, FileBinding fileBinding = null)
        {
            var mo = _mh.Application.GetObject(objectName);
            var di = await mo.CreateDataItemAsync(_mh).ConfigureAwait(false);
            await di.BeginEditAsync().ConfigureAwait(false);
            await WriteAllBytesAsync(di, fileBinding, file.ReadBytes(), file.Name, file.ContentType).ConfigureAwait(false);
            await di.EndEditAsync().ConfigureAwait(false);
            return di;
        }
    }
}
