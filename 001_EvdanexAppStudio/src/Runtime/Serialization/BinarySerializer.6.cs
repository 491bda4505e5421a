using System;

namespace Evdanex.AppStudio.Runtime.Serialization {
	public partial class BinarySerializer : IDisposable {
		/// <summary>
		/// Stored as a byte; reordering members changes the meaning of existing data.
		/// </summary>
		private enum CollectionType : byte {
			Reference,
			StructList,
			Dictionary,
			DictionaryDynamicValue,
			DictionaryStringValue
		}
		/// <summary>
		/// Values are written as single format bytes on the wire, so members must keep their order
		/// and new ones go at the end.
		/// </summary>
		public enum DataFormat : byte {
			Null,
			[Obsolete("Use DataContract2 for new objects")]
			DataContract,
			DataSync,
			RemoteStatus,
			DataContract2,
			DataContract2Compression,
			DataContract2Compression_NullableArrays,
			DataContract3,
			DataContract4,
		}
	}
}
