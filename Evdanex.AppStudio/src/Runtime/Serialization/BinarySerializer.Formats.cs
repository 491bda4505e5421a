using System;

namespace Evdanex.AppStudio.Runtime.Serialization {
	public partial class BinarySerializer : IDisposable {
		/// <summary>
		/// Registers TypeInfo instances built ahead of time (the text that FillTypeInfo(list, type)
		/// generates) before the first use. It is implemented by a generated part of this class
		/// where one is built; without it the types are registered on first use by reflection.
		/// </summary>
		static partial void FillTypeInfo_Generator();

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
			/// <summary>
			/// First format that stores the data size of each type (DataContract3).
			/// </summary>
			V7 = DataContract3,
			/// <summary>
			/// First format that stores the data size of each property (DataContract4).
			/// </summary>
			V8 = DataContract4,
		}
	}
}
