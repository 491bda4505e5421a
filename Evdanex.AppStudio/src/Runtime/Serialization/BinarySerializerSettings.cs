/*
 * Holds a binary serializer's options: which data format to write, and two async callbacks, each
 * given an object and a stream, stored here for reading or writing.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Runtime.Serialization {
	public class BinarySerializerSettings {
		public BinarySerializer.DataFormat WriteFormat { get; set; }
		[Obsolete]
		public Evdanex.AppStudio.Model.MobileApplication MobileApplication { get; set; }
		
		public Func<object, Stream, Task> ReadStreamTailAsync { get; set; }
		public Func<object, Stream, Task> WriteStreamTailAsync { get; set; }
	}
}
