using System;
using System.Threading;
using System.Threading.Tasks;

using Evdanex.AppStudio.Runtime.Serialization;

namespace Evdanex.AppStudio.Net
{
    /// <summary>
    /// Provides methods to serialize/deserialize data to/from RequestReceiver format.
    /// </summary>
    public class RequestReceiver
    {
        #region instance variables
        System.IO.Stream stream;
        object _Data;
        #endregion

        #region public interface
        /// <summary>
        /// Reads request header and prepares Request for reading.
        /// Compression and custom headers are not supported.
        /// </summary>
        /// <param name="data">data to read</param>
        public RequestReceiver(byte[] data)
        {
            InitStream(new System.IO.MemoryStream(data));
        }

        /// <summary>
        /// Reads request header and prepares Request for reading.
        /// Compression and custom headers are not supported.
        /// </summary>
        public RequestReceiver(System.IO.Stream stream, CancellationToken cancellationToken)
        {
            CancellationToken = cancellationToken;
            InitStream(stream);
        }

        /// <summary>
        /// Reads request header and prepares Request for reading. Extension to the specification.
        /// Compression and custom headers are not supported.
        /// </summary>
        public RequestReceiver(System.IO.Stream stream)
        {
            InitStream(stream);
        }
        #endregion

        /// <summary>
        /// The header is a version followed by an optional session id of at most 100 bytes; both
        /// are read before the data.
        /// </summary>
        private void InitStream(System.IO.Stream stream)
        {
            this.stream = stream;
            SessionId = null;
            // Disposing this reader must leave the stream open, since GetDataAsync reads the body
            // from it afterwards.
            using (var reader = new BinarySerializer.StructBinaryReader(stream))
            {
                Version = reader.ReadVersion(true);
                byte[] sid = reader.ReadByteArray(100);
                if (sid != null)
                {
                    this.SessionId = sid;
                }
            }
        }

        /// <summary>
        /// Optional SessionId specified by the protocol.
        /// </summary>
        public byte[] SessionId { get; private set; }

        public Version Version { get; private set; }

        public async Task<ChannelObjectType> GetDataTypeAsync()
        {
            Type dataType = (await GetDataAsync().ConfigureAwait(false)).GetType();
            // The data's runtime type name must match a ChannelObjectType member, or Enum.Parse
            // throws.
            return (ChannelObjectType)Enum.Parse(typeof(ChannelObjectType), dataType.Name);
        }

        private async Task<object> GetDataAsync()
        {
            // The body is read once and cached; the stream reference is dropped afterwards, so
            // later calls return the cached object.
            if ((_Data == null) && (stream != null))
            {
                using (var bs = new BinarySerializer())
                {
                    bs.Settings = new BinarySerializerSettings() { ReadStreamTailAsync = this.ReadStreamTailAsync };
                    var d = await bs.ReadObjectAsync(stream).ConfigureAwait(false);
                    _Data = d;
                }
                stream = null;
            }
            return _Data;
        }

        public async Task<T> GetTypedDataAsync<T>() where T:class
        {
            // Returns null when the data is not of type T.
            return await GetDataAsync().ConfigureAwait(false) as T;
        }

        /// <summary>
        /// In case of ChannelObject, the stream needs to be read passed the data (in Node.js)
        /// </summary>
        public Func<object, System.IO.Stream, Task> ReadStreamTailAsync { get; set; }

        public CancellationToken CancellationToken { get; private set; }
    }
}
