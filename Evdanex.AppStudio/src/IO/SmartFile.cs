using System;
using System.IO;
using System.Text;

namespace Evdanex.AppStudio.IO
{
    /// <summary>
    /// A file handed between the platform (pickers, camera, scanner, image editor) and the
    /// runtime: its content is a file on disk, a stream or a byte array. The content can be read
    /// any number of times; a stream that cannot seek is read into memory on first use.
    /// </summary>
    public partial class SmartFile : IDisposable
    {
        private readonly object _sync = new object();
        private byte[] _data;
        private Stream _stream;
        private string _temporaryPath;
        private bool _isDisposed;

        /// <param name="data">The content.</param>
        /// <param name="name">The file name, or only its format ("jpeg", "png") when the content
        /// has no name yet; the name is then "file." and the format in lower case.</param>
        public SmartFile(byte[] data, string name)
        {
            _data = data ?? throw new ArgumentNullException(nameof(data));
            Name = string.IsNullOrEmpty(name) || name.Contains(".")
                ? name
                : "file." + name.ToLowerInvariant();
        }

        private SmartFile(string name)
        {
            Name = name;
        }

        public static SmartFile CreateFromStream(Stream stream, string name)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            return new SmartFile(name) { _stream = stream };
        }

        /// <param name="path">The file on disk.</param>
        /// <param name="name">The name shown and stored; the file name of the path when null.</param>
        public static SmartFile CreateFromPath(string path, string name = null)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));
            return new SmartFile(name ?? System.IO.Path.GetFileName(path)) { Path = path };
        }

        public string Name { get; }

        /// <summary>
        /// The file on disk the content comes from; null for content in memory or in a stream.
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// The extension of the name with its dot, e.g. ".pdf".
        /// </summary>
        public string Extension => System.IO.Path.GetExtension(Name ?? Path ?? string.Empty);

        public long Length
        {
            get
            {
                lock (_sync)
                {
                    CheckDisposed();
                    if (Path != null)
                        return new FileInfo(Path).Length;
                    EnsureSeekableContent();
                    return _data?.LongLength ?? _stream.Length;
                }
            }
        }

        /// <summary>
        /// The whole content.
        /// </summary>
        public byte[] Data => ReadBytes();

        /// <summary>
        /// Opens the content from its start. Disposing the returned stream leaves this file usable.
        /// </summary>
        public Stream OpenStreamForRead()
        {
            lock (_sync)
            {
                CheckDisposed();
                if (Path != null)
                    return new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                EnsureSeekableContent();
                if (_data != null)
                    return new MemoryStream(_data, false);
                _stream.Position = 0;
                return new NoDisposingWrappingStream(_stream);
            }
        }

        /// <summary>
        /// Opens the file for new content, dropping the old: a file on disk is truncated; content
        /// in memory is replaced by what was written once the returned stream is disposed.
        /// </summary>
        public Stream OpenStreamForCreate()
        {
            lock (_sync)
            {
                CheckDisposed();
                if (Path != null)
                    return new FileStream(Path, FileMode.Create, FileAccess.Write, FileShare.None);
                return new ContentStream(this);
            }
        }

        /// <summary>
        /// Collects written bytes and makes them the content of the file when disposed.
        /// </summary>
        private sealed class ContentStream : MemoryStream
        {
            private SmartFile _file;

            public ContentStream(SmartFile file)
            {
                _file = file;
            }

            protected override void Dispose(bool disposing)
            {
                var file = System.Threading.Interlocked.Exchange(ref _file, null);
                if (disposing && file != null)
                {
                    var data = ToArray();
                    lock (file._sync)
                    {
                        // A file disposed meanwhile has nowhere to keep the content.
                        if (!file._isDisposed)
                        {
                            file._stream?.Dispose();
                            file._stream = null;
                            file._data = data;
                        }
                    }
                }
                base.Dispose(disposing);
            }
        }

        public byte[] ReadBytes()
        {
            lock (_sync)
            {
                CheckDisposed();
                if (Path != null)
                    return File.ReadAllBytes(Path);
                EnsureSeekableContent();
                if (_data != null)
                    return _data;
                using (var ms = new MemoryStream())
                {
                    _stream.Position = 0;
                    _stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// The content as text; the encoding is taken from a byte order mark, else UTF-8.
        /// </summary>
        public string ReadText()
        {
            using (var s = OpenStreamForRead())
            using (var sr = new StreamReader(s, Encoding.UTF8, true))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// A path on disk that holds the content: the file's own path, or a temporary copy made
        /// on the first call and deleted when this file is disposed.
        /// </summary>
        public string CopyToPath()
        {
            lock (_sync)
            {
                CheckDisposed();
                if (Path != null)
                    return Path;
                if (_temporaryPath != null && File.Exists(_temporaryPath))
                    return _temporaryPath;

                var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                var fileName = PathBuilder.RemoveReserved(Name);
                if (string.IsNullOrEmpty(fileName))
                    fileName = "file";
                var path = System.IO.Path.Combine(folder, fileName);
                using (var source = OpenStreamForRead())
                using (var target = File.Create(path))
                    source.CopyTo(target);
                _temporaryPath = path;
                return path;
            }
        }

        private void EnsureSeekableContent()
        {
            if (_data != null || _stream == null || _stream.CanSeek)
                return;
            // A forward-only stream can be read once, so it is kept in memory from here on.
            using (var ms = new MemoryStream())
            {
                _stream.CopyTo(ms);
                _data = ms.ToArray();
            }
            _stream.Dispose();
            _stream = null;
        }

        private void CheckDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(SmartFile), Name);
        }

        public override string ToString() => Name;

        public void Dispose()
        {
            lock (_sync)
            {
                if (_isDisposed)
                    return;
                _isDisposed = true;
                _stream?.Dispose();
                _stream = null;
                _data = null;
                if (_temporaryPath != null)
                {
                    try
                    {
                        File.Delete(_temporaryPath);
                        Directory.Delete(System.IO.Path.GetDirectoryName(_temporaryPath));
                    }
                    catch (IOException)
                    {
                        // A copy still open elsewhere stays in the temporary folder.
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                    _temporaryPath = null;
                }
            }
        }
    }
}
