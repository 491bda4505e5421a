/*
 * Holds sync result data and passes decoding to a pluggable callback, which runs only when the
 * stream's first byte matches the DataSync format value.
 */
using Evdanex.AppStudio.Model.Worker;
using System;
using System.Threading.Tasks;
using System.IO;

namespace Evdanex.AppStudio.Runtime.Serialization {
	public class DataSync : ViewModelBase {
		public GetDataResult Data { get; set; }
		public Func<DataSync, Stream, Task> ImportDeserializeTask { get; set; }

		public async Task DeserializeAsync(Stream stream) {
			if (stream.ReadByte() == (byte)BinarySerializer.DataFormat.DataSync) {
				await ImportDeserializeTask(this, stream).ConfigureAwait(false);
			}
		}

	}
}
