using System;
using System.IO;
using System.IO.Compression;

namespace Evdanex.AppStudio.IO
{
    /// <summary>
    /// A folder that files are written to and read from: a folder on disk or a folder inside a
    /// zip archive (an exported application bundle). Names use '/' between folders.
    /// </summary>
    public class SmartFolder
    {
        private readonly ZipArchive _zip;
        private readonly string _path;

        /// <summary>
        /// The root folder of a zip archive.
        /// </summary>
        public SmartFolder(ZipArchive zip) : this(zip, string.Empty)
        {
        }

        private SmartFolder(ZipArchive zip, string path)
        {
            _zip = zip ?? throw new ArgumentNullException(nameof(zip));
            _path = path;
        }

        /// <summary>
        /// A folder on disk; it is created when missing.
        /// </summary>
        public SmartFolder(string path)
        {
            _path = path ?? throw new ArgumentNullException(nameof(path));
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// The folder's path: on disk, or inside the archive ("" for its root).
        /// </summary>
        public string Path => _path;

        private string GetEntryName(string name) => _path.Length == 0 ? name : _path + "/" + name;

        public SmartFolder GetFolder(string name)
        {
            if (_zip != null)
                return new SmartFolder(_zip, GetEntryName(name));
            return new SmartFolder(System.IO.Path.Combine(_path, name));
        }

        /// <summary>
        /// Creates (or replaces) the file and opens it for writing.
        /// </summary>
        public Stream CreateFile(string name)
        {
            if (_zip != null)
            {
                var entryName = GetEntryName(name);
                if (_zip.Mode != ZipArchiveMode.Create)
                    _zip.GetEntry(entryName)?.Delete();
                return _zip.CreateEntry(entryName).Open();
            }
            return File.Create(System.IO.Path.Combine(_path, name));
        }

        /// <summary>
        /// Opens an existing file for reading; null when there is no such file.
        /// </summary>
        public Stream OpenFile(string name)
        {
            if (_zip != null)
                return _zip.GetEntry(GetEntryName(name))?.Open();
            var path = System.IO.Path.Combine(_path, name);
            return File.Exists(path) ? File.OpenRead(path) : null;
        }
    }
}
