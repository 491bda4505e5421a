/*
 * Sends one status string over a stream as a frame made of the RemoteStatus format byte, an Int32
 * byte count and the encoded string. Write always remembers the latest status and only writes it
 * while a stream is attached; Attach replays that remembered status onto the new stream. Read
 * starts at the Int32 count, decodes the string and then detaches the stream, so each attached
 * stream yields one status. Attach, Read, Write and Dispose share one lock; after Dispose, Read
 * returns null and Write only records the status.
 */
using System;
using System.Text;
using System.IO;
using Evdanex.AppStudio.Extensions;

namespace Evdanex.AppStudio.Runtime.Serialization {
	public class RemoteStatus : IDisposable, IRemoteStatus {
		private string lastStatusWrite = null;
		private Action WriteFlush = null;
		private bool disposed = false;

		public Stream Stream { get; private set; } = null;
		public RemoteStatus() : this(null) { }
		private object syncRoot = new object();
		public RemoteStatus(Stream stream) {
			this.Stream = stream;
		}
		public void Attach(Stream stream, Action WriteFlush = null) {
			lock (syncRoot) {
				this.Stream = stream;
				this.WriteFlush = WriteFlush;
				// Resends the most recent status so that a stream attached after a Write still
				// receives it.
				if (lastStatusWrite != null) Write(lastStatusWrite);
			}
		}
		public string Read() {
			lock (syncRoot) {
				if (this.disposed || this.Stream == null) return null;
				MemoryStream ms;
				string result;
				using (BinaryReader br = new BinaryReader(this.Stream, Encoding.UTF8, true)) {
					int length = br.ReadInt32();
					if (length < 0) throw new InvalidDataException("Invalid status length.");
					ms = new MemoryStream();
					// The buffer is capped at 81920 bytes, so a 100000-byte status is copied in
					// two chunks of 81920 and 18080 bytes.
					byte[] buffer = new byte[Math.Min(length, 81920)];
					while (length > 0) {
						int read = br.Read(buffer, 0, Math.Min(length, buffer.Length));
						if (read <= 0) break;
						ms.Write(buffer, 0, read);
						length -= read;
					}
					ms.Position = 0;
				}

				using (ms)
				using (BinarySerializer.StructBinaryReader br = new BinarySerializer.StructBinaryReader(ms))
					result = br.ReadNullableString();
				// Detaching makes later Read calls return null until Attach supplies another
				// stream.
				this.Stream = null;
				return result;
			}
		}


		public void Write(string status) {
			lock (syncRoot) {
				this.lastStatusWrite = status;
				if (this.disposed || this.Stream == null) return;
				this.InternalWrite(status);
			}
		}
		private void InternalWrite(string status) {
			this.FlushStream();
			using (MemoryStream ms = new MemoryStream()) {
				using (BinaryWriter bs = new BinaryWriter(ms, Encoding.UTF8, true)) bs.WriteNullableString(status);
				using (BinaryWriter bw = new BinaryWriter(this.Stream, Encoding.UTF8, true)) {
					bw.Write((byte)BinarySerializer.DataFormat.RemoteStatus);
					bw.Flush();
					this.FlushStream();
					bw.Write((int)ms.Length);
					bw.Write(ms.ToArray());
				}
			}
			this.FlushStream();
		}
		public void FlushStream() {
			this.Stream.Flush();
			if (this.WriteFlush != null) this.WriteFlush();
		}

		public void Dispose() {
			lock (syncRoot) {
				this.disposed = true;
			}
		}

		public bool ResponseSend { get; set; }
	}
}
