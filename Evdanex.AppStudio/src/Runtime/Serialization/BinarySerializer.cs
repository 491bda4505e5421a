/*
 * Converts objects to and from a byte stream and keeps per-type metadata in process-wide caches
 * that all serializer instances share. The global maps from Type and type name to TypeInfo, and
 * from property to serialization id, are replaced rather than edited in place: RegisterTypeInfo
 * and each instance build clones and then swap the references under cacheSync. An instance starts
 * by borrowing the global maps, clones them the first time it must add an entry, and publishes its
 * copies back in Dispose. The static constructor builds two tables of read and write delegates:
 * one puts a size prefix, checked by CheckIsNull, before fixed-width values, and one writes raw
 * values whose widths are listed in Serializers3TypeSize.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;
using NLog;

#endregion

namespace Evdanex.AppStudio.Runtime.Serialization
{
	/// <summary>
	///     Controls the conversion among <see cref="T" /> objects and their <see cref="byte" />-stream
	///     representations. Used for serialization and deserialization.
	///</summary>
	public partial class BinarySerializer : IDisposable
	{
		/// <summary>
		/// Logger named after the class, used for the cache trace messages below.
		/// </summary>
		private static readonly Logger Log = LogManager.GetLogger(nameof(BinarySerializer));

		/// <summary>
		/// The parameterless constructor copies this into each instance, and the int constructor
		/// then overrides it.
		/// </summary>
		private static int defaultCompressionLevel = 8;
		private int compressionLevel;

		/// <summary>
		/// Format for the current write; WriteObjectWithoutTailAndCompression fills it from
		/// CurrentDataFormat.
		/// </summary>
		private DataFormat currentFormat;

		/// <summary>
		/// Guards reading and swapping the three global_ maps below. They are published by
		/// replacing references, so code that took a reference earlier keeps its old snapshot.
		/// </summary>
		private static object cacheSync = new object();

		/// <summary>
		/// Process-wide map from Type to TypeInfo; every constructor starts from this reference.
		/// </summary>
		private static Dictionary<Type, TypeInfo> global_type2InfoCache =
			new Dictionary<Type, TypeInfo>();

		/// <summary>
		/// Process-wide map from type name to TypeInfo, including the alias names added by
		/// GetTypeInfo(string).
		/// </summary>
		private static Dictionary<string, TypeInfo> global_typeName2InfoCache =
			new Dictionary<string, TypeInfo>();

		/// <summary>
		/// Process-wide map from property to serialization id; AddTypeInfo assigns the ids.
		/// </summary>
		private static Dictionary<PropertyInfoWrapper, int> global_propertyInfo2SerializationId =
			new Dictionary<PropertyInfoWrapper, int>();

		/// <summary>
		/// True once this instance has cloned the shared maps. Until then its maps are the global
		/// objects and must not be written, and Dispose publishes only when it is true.
		/// </summary>
		private bool wasGlobalChange;

		/// <summary>
		/// Uses the Optimal level, and the final true leaves the underlying stream open when the
		/// wrapper is disposed; disposing the wrapper is what flushes the compressed data.
		/// </summary>
		public static System.IO.Stream GetDeflateCompressStream(System.IO.Stream stream, int compressionLevel = -1)
		{
			return new System.IO.Compression.DeflateStream(
				stream,
				System.IO.Compression.CompressionLevel.Optimal,
				true);
		}

		/// <summary>
		/// Inflates the whole input into memory and returns a MemoryStream rewound to 0. The source
		/// stays open, and the Deflate wrapper is disposed only after the copy completes.
		/// </summary>
		public static async Task<System.IO.Stream> GetDeflateDecompressStreamAsync(System.IO.Stream stream)
		{
			using (var zip = new System.IO.Compression.DeflateStream(stream,
				System.IO.Compression.CompressionMode.Decompress, true))
			{
				var ms = new System.IO.MemoryStream();
				await zip.CopyToAsync(ms).ConfigureAwait(false);
				ms.Position = 0;
				return ms;
			}
		}

		public BinarySerializerSettings Settings { get; set; }

		/// <summary>
		/// Copy-on-write registration: both maps are cloned, extended and swapped in, so instances
		/// already holding the old maps do not see the new entry. A name that is already present
		/// returns at once, even if it maps to another Type, and its getters are then not cached
		/// either.
		/// </summary>
		public static void RegisterTypeInfo(TypeInfo ti)
		{
			lock (cacheSync)
			{
				if (global_typeName2InfoCache.ContainsKey(ti.Name)) return;

				var t2i = global_type2InfoCache.Clone();
				var n2i = global_typeName2InfoCache.Clone();
				t2i[ti.Type] = ti;
				n2i[ti.Name] = ti;
				global_type2InfoCache = t2i;
				global_typeName2InfoCache = n2i;
			}

			// The getter map is kept apart from the others, is guarded by cacheLock and is written
			// in place rather than cloned.
			if (ti.AllProperties == null || ti.AllProperties.Count <= 0) return;

			lock (cacheLock)
			{
				foreach (var pi in ti.AllProperties.Values)
				{
					// Properties without a getter delegate are skipped; registering the same
					// property again overwrites its entry.
					if (pi.funcGetValue != null) global_cacheGetValueMethod[pi] = pi.funcGetValue;
				}
			}
		}

		/// <summary>
		/// Hashtable used for cache Type to TypeInfo
		/// </summary>
		private Dictionary<Type, TypeInfo> type2InfoCache =
			new Dictionary<Type, TypeInfo>();

		/// <summary>
		/// Hashtable used for cache containing the TypeName-to-TypeInfo mapping. 
		/// </summary>
		private Dictionary<string, TypeInfo> typeName2InfoCache =
			new Dictionary<string, TypeInfo>();

		/// <summary>
		/// propertyInfo2SerializationId, cacheSync guard
		/// </summary>
		private Dictionary<PropertyInfoWrapper, int> propertyInfo2SerializationId =
			new Dictionary<PropertyInfoWrapper, int>();
		/// <summary>
		/// Сreate a new instance of the <see cref="BinarySerializer" /> class.
		/// </summary>
		public BinarySerializer()
		{
			// Takes references to the global maps, not copies, so instances share them until
			// AddTypeInfo, or an alias in GetTypeInfo(string), forces a private clone.
			if (cacheSync != null) lock (cacheSync)
				{
					compressionLevel = defaultCompressionLevel;

					type2InfoCache = global_type2InfoCache;
					typeName2InfoCache = global_typeName2InfoCache;
					propertyInfo2SerializationId = global_propertyInfo2SerializationId;
				}
		}

		/// <summary>
		///     Overload. Represents the Сreate a new instance of the <see cref="BinarySerializer" /> class method.
		///     Create with specified compressionLevel.
		/// </summary>
		/// <param name="compressionLevel">Compression level in ZLib encoding.</param>
		public BinarySerializer(int compressionLevel) : this()
		{
			// Runs after the parameterless constructor, so this value replaces
			// defaultCompressionLevel.
			this.compressionLevel = compressionLevel;
		}

		/// <summary>
		/// If something was registered in the cache, save it when disposing
		/// </summary>
		public void Dispose()
		{
			// The global maps become this instance's copies as a whole, so the last instance to
			// dispose decides their contents. wasGlobalChange is not reset, so a second Dispose
			// publishes again.
			if (wasGlobalChange)
			{
				Log.Trace("Save to global cache");
				lock (cacheSync)
				{
					// Cleared every time an instance publishes to the global maps.
					allowFillTypeInfo_Commit = false;
					Log.LogData(nameof(type2InfoCache) + ".Count", type2InfoCache.Count);
					Log.LogData(nameof(typeName2InfoCache) + ".Count", typeName2InfoCache.Count);

					global_type2InfoCache = type2InfoCache;
					global_typeName2InfoCache = typeName2InfoCache;

					global_propertyInfo2SerializationId = propertyInfo2SerializationId;
				}
			}
		}

		private TypeInfo GetTypeInfo(Type type)
		{
			bool newlyCreated;
			return GetTypeInfo(type, out newlyCreated);
		}
		
		/// <summary>
		/// On a miss, builds a TypeInfo, adds it through AddTypeInfo (which may clone the shared
		/// maps) and sets newlyCreated.
		/// </summary>
		private TypeInfo GetTypeInfo(Type type, out bool newlyCreated)
		{
			newlyCreated = false;
			if (type2InfoCache.TryGetValue(type, out var ti)) return ti;
			ti = new TypeInfo(type);
			AddTypeInfo(ti);
			newlyCreated = true;
			return ti;
		}
		
		/// <summary>
		/// A cached name wins; otherwise TypeInfo.GetType resolves the name to a Type. If that Type
		/// is already known under its own name, the given name becomes an alias of the existing
		/// TypeInfo, so both names then map to one TypeInfo and no second one is built.
		/// </summary>
		private TypeInfo GetTypeInfo(string typeName)
		{
			if (typeName2InfoCache.TryGetValue(typeName, out var ti)) return ti;
			var type = TypeInfo.GetType(typeName);
			if (!type2InfoCache.TryGetValue(type, out ti))
			{
				ti = new TypeInfo(type);
				AddTypeInfo(ti, typeName);
			}
			else if (typeName != null && typeName != ti.Name)
			{
				// Same clone-before-write step as in AddTypeInfo; writing the alias into the
				// borrowed global map would change it for every instance.
				if (!wasGlobalChange)
				{
					lock (cacheSync)
					{
						type2InfoCache = type2InfoCache.Clone();
						typeName2InfoCache = typeName2InfoCache.Clone();
						propertyInfo2SerializationId = propertyInfo2SerializationId.Clone();
						wasGlobalChange = true;
					}
				}
				typeName2InfoCache[typeName] = ti;
			}

			return ti;
		}

		/// <summary>
		/// Clones the shared maps on this instance's first write, then adds the TypeInfo under its
		/// Type, its name and any caller alias, and gives each new property the next serialization
		/// id.
		/// </summary>
		private void AddTypeInfo(TypeInfo ti, string typeName = null)
		{
			if (!wasGlobalChange)
			{
				Log.Trace("Create local clone from global cache");
				lock (cacheSync)
				{
					type2InfoCache = type2InfoCache.Clone();
					typeName2InfoCache = typeName2InfoCache.Clone();
					propertyInfo2SerializationId = propertyInfo2SerializationId.Clone();
					wasGlobalChange = true;
					Log.LogData(nameof(type2InfoCache) + ".Count", type2InfoCache.Count);
					Log.LogData(nameof(typeName2InfoCache) + ".Count", typeName2InfoCache.Count);
				}
			}

			Log.Trace("AddTypeInfo: {0}", ti.Name);
			
			type2InfoCache[ti.Type] = ti;
			typeName2InfoCache[ti.Name] = ti;

			if (typeName != null && typeName != ti.Name)
			{
				typeName2InfoCache[typeName] = ti;
			}
			if (ti.Properties != null)
			{
				for (int i = 0; i < ti.Properties.Length; i++)
				{
					var pi = ti.Properties[i];
					// A property that is already present keeps its id, so ids depend on the order
					// in which properties are first added.
					if (!propertyInfo2SerializationId.ContainsKey(pi))
					{
						// The id is the map's size before insertion, giving 0, 1, 2 and so on:
						// with 5 entries, the next new property gets 5, then 6.
						propertyInfo2SerializationId[pi] = propertyInfo2SerializationId.Count;
					}
				}
			}
		}

		/// <summary>
		/// Size-prefixed format: each fixed-width value is preceded by WriteBufferSize with its
		/// byte count, which CheckIsNull reads back.
		/// </summary>
		static Dictionary<Type, Action<StructBinaryWriter, object>> Serializers2 = new Dictionary<Type, Action<StructBinaryWriter, object>>();
		static Dictionary<Type, Func<StructBinaryReader, object>> Deserializers2 = new Dictionary<Type, Func<StructBinaryReader, object>>();

		/// <summary>
		/// Raw format with no size prefix; string and byte arrays vary in length and have no entry
		/// in Serializers3TypeSize.
		/// </summary>
		static Dictionary<Type, Action<StructBinaryWriter, object>> Serializers3 = new Dictionary<Type, Action<StructBinaryWriter, object>>();
		static Dictionary<Type, int> Serializers3TypeSize = new Dictionary<Type, int>();
		static Dictionary<Type, Func<StructBinaryReader, object>> Deserializers3 = new Dictionary<Type, Func<StructBinaryReader, object>>();

		static BinarySerializer()
		{
			// Null is written as an empty string, so it reads back as empty, not null.
			Serializers2[typeof(String)] = ((StructBinaryWriter bw,object o) =>
			{
				var s = o as String;
				if (s == null)
				{
					bw.Write(string.Empty);
				}
				else
				{
					bw.Write(s);
				}
			});
			Serializers2[typeof(Guid)] = ((StructBinaryWriter bw,object o) =>
			{
				var guid = (Guid)o;
				var ba = guid.ToByteArray();
				bw.WriteByteArray(ba);
			});
			// Only Ticks are stored, so DateTime.Kind is not kept.
			Serializers2[typeof(DateTime)] = ((StructBinaryWriter bw,object o) =>
			{
				var d = (DateTime) o;
				bw.WriteBufferSize(8);
				bw.Write(d.Ticks);
			});
			Serializers2[typeof(Boolean)] = ((StructBinaryWriter bw, object o) =>
			{
				bw.WriteBufferSize(1);
				bw.Write(((bool)o) ? (byte)1: (byte)0 );
			});
			Serializers2[typeof(Int64)] = ((StructBinaryWriter bw, object o) =>
			{
				bw.WriteBufferSize(8);
				bw.Write((long)o);
			});
			Serializers2[typeof(Int32)] = ((StructBinaryWriter bw, object o) =>
			{
				bw.WriteBufferSize(4);
				bw.Write((int)o);
			});
			Serializers2[typeof(Double)] = ((StructBinaryWriter bw, object o) =>
			{
				bw.WriteBufferSize(8);
				bw.Write((double)o);
			});
			Serializers2[typeof(Decimal)] = ((StructBinaryWriter bw, object o) =>
			{
				bw.WriteBufferSize(16);
				bw.Write((decimal)o);
			});
			// A nested writer fills a buffer that is stored as a byte array, and null goes out as
			// a null array. The reader takes the length through CheckIsNull and then reads the
			// version in place.
			Serializers2[typeof(Version)] = ((StructBinaryWriter bw, object o) =>
			{
				Version v = (Version) o;
				if (v == null)
				{
					bw.WriteByteArray(null);
				}
				else
				{
					using (var ms = new System.IO.MemoryStream())
					{
						using (var bw2 = new StructBinaryWriter(ms))
						{
							bw2.Write(v, true);
						}
						bw.WriteByteArray(ms.ToArray());
					}
				}
			});
			Serializers2[typeof(byte[])] = ((StructBinaryWriter bw, object o) =>
			{
				bw.WriteByteArray(o as byte[]);
			});
			// A single byte has no size prefix, and its reader skips CheckIsNull.
			Serializers2[typeof(byte)] = ((StructBinaryWriter bw, object o) =>
			{
				bw.Write((byte)o);
			});

			Deserializers2[typeof(String)] = ((StructBinaryReader br) =>
			{
				return br.ReadString();
			});
			Deserializers2[typeof(Guid)] = ((StructBinaryReader br) =>
			{
				byte[] b = br.ReadByteArray();
				// A missing or empty array reads back as null rather than as Guid.Empty.
				if (b == null || b.Length == 0)
					return null;
				return new Guid(b);
			});
			Deserializers2[typeof(DateTime)] = ((StructBinaryReader br) =>
			{
				// A prefix of zero or less yields null, and any positive size other than 8 throws.
				if (CheckIsNull(br, 8))
					return null;
				return new DateTime(br.ReadInt64());
			});
			Deserializers2[typeof(Boolean)] = ((StructBinaryReader br) =>
			{
				if (CheckIsNull(br, 1))
					return null; 
				return br.ReadByte() != 0;
			});
			Deserializers2[typeof(Int64)] = ((StructBinaryReader br) =>
			{
				if (CheckIsNull(br, 8))
					return null;
				return br.ReadInt64();
			});
			Deserializers2[typeof(Int32)] = ((StructBinaryReader br) =>
			{
				if (CheckIsNull(br, 4))
					return null;
				return br.ReadInt32();
			});
			Deserializers2[typeof(Double)] = ((StructBinaryReader br) =>
			{
				if (CheckIsNull(br, 8))
					return null;
				return br.ReadDouble();
			});
			Deserializers2[typeof(Decimal)] = ((StructBinaryReader br) =>
			{
				if (CheckIsNull(br, 16))
					return null;
				return br.ReadDecimal();
			});
			Deserializers2[typeof(Version)] = ((StructBinaryReader br) =>
			{
				// No expected size is given, so any positive length is accepted before
				// ReadVersion.
				if (CheckIsNull(br))
					return null;
				return br.ReadVersion(true);
			});
			Deserializers2[typeof(byte[])] = ((StructBinaryReader br) =>
			{
				return br.ReadByteArray();
			});
			Deserializers2[typeof(byte)] = ((StructBinaryReader br) =>
			{
				return br.ReadByte();
			});

			Serializers3[typeof(String)] = ((StructBinaryWriter bw, object o) =>
				{
					bw.Write(o as String ?? String.Empty);
				});
			Serializers3[typeof(Byte[])] = ((StructBinaryWriter bw, object o) =>
			{
				bw.WriteByteArray(o as byte[]);
			});

			Serializers3[typeof(Guid)] = (
				(StructBinaryWriter bw, object o) =>
				{
					var data = ((Guid) o).ToByteArray();
					bw.Write(data);
				});
			Serializers3[typeof(DateTime)] = (
				(StructBinaryWriter bw, object o) =>
				{
					bw.Write(((DateTime) o).Ticks);
				});
			Serializers3[typeof(Boolean)] = (
				(StructBinaryWriter bw, object o) =>
				{
					bw.Write(((bool) o) ? (byte) 1 : (byte) 0);
				});
			Serializers3[typeof(Int64)] = (
				(StructBinaryWriter bw, object o) =>
				{
					bw.Write((long) o);
				});
			Serializers3[typeof(Int32)] = (
				(StructBinaryWriter bw, object o) =>
				{
					bw.Write((int) o);
				});
			Serializers3[typeof(Double)] = (
				(StructBinaryWriter bw, object o) =>
				{
					bw.Write((double) o);
				});
			Serializers3[typeof(Decimal)] = (
				(StructBinaryWriter bw, object o) =>
				{
					bw.Write((decimal) o);
				});
			Serializers3[typeof(Version)] = (
				(StructBinaryWriter bw, object o) =>
				{
					// The flag is false here and true in the size-prefixed table; ReadVersion gets
					// the same value in each table, so the pairs must match.
					bw.Write((Version) o, false);
				});
			Serializers3[typeof(Byte)] = ((StructBinaryWriter bw, object o) =>
			{
				bw.Write((byte)o);
			});
			Serializers3[typeof(UInt64)] = ((StructBinaryWriter bw, object o) =>
			{
				bw.Write((UInt64)o);
			});
			Serializers3[typeof(UInt32)] = ((StructBinaryWriter bw, object o) =>
			{
				bw.Write((UInt32)o);
			});
			Serializers3[typeof(UInt16)] = ((StructBinaryWriter bw, object o) =>
			{
				bw.Write((UInt16)o);
			});

			// Widths in bytes of the raw fixed-size values: Guid, Decimal and Version 16;
			// DateTime, Int64, Double and ulong 8; Int32 and uint 4; ushort 2; Boolean and Byte 1.
			Serializers3TypeSize[typeof(Guid)] = 16;
			Serializers3TypeSize[typeof(DateTime)] = 8;
			Serializers3TypeSize[typeof(Boolean)] = 1;
			Serializers3TypeSize[typeof(Int64)] = 8;
			Serializers3TypeSize[typeof(Int32)] = 4;
			Serializers3TypeSize[typeof(Double)] = 8;
			Serializers3TypeSize[typeof(Decimal)] = 16;
			Serializers3TypeSize[typeof(Version)] = 16;
			Serializers3TypeSize[typeof(Byte)] = 1;
			Serializers3TypeSize[typeof(ulong)] = 8;
			Serializers3TypeSize[typeof(uint)] = 4;
			Serializers3TypeSize[typeof(ushort)] = 2;

			Deserializers3[typeof(String)] = ((StructBinaryReader br) => { return br.ReadString(); });

			Deserializers3[typeof(byte[])] = ((StructBinaryReader br) => { return br.ReadByteArray(); });

			Deserializers3[typeof(Guid)] = ((StructBinaryReader br) => { return br.ReadGuid(); });
			// The writer stores no Kind, so the value is rebuilt as Unspecified.
			Deserializers3[typeof(DateTime)] =
				((StructBinaryReader br) => { return new DateTime(br.ReadInt64(), DateTimeKind.Unspecified); });
			Deserializers3[typeof(Boolean)] = ((StructBinaryReader br) => { return br.ReadByte() != 0; });
			Deserializers3[typeof(Int64)] = ((StructBinaryReader br) => { return br.ReadInt64(); });
			Deserializers3[typeof(Int32)] = ((StructBinaryReader br) => { return br.ReadInt32(); });
			Deserializers3[typeof(Double)] = ((StructBinaryReader br) => { return br.ReadDouble(); });
			Deserializers3[typeof(Decimal)] = ((StructBinaryReader br) => { return br.ReadDecimal(); });
			Deserializers3[typeof(Version)] = ((StructBinaryReader br) => { return br.ReadVersion(false); });
			Deserializers3[typeof(Byte)] = ((StructBinaryReader br) => { return br.ReadByte(); });
			Deserializers3[typeof(ulong)] = ((StructBinaryReader br) => { return br.ReadUInt64(); });
			Deserializers3[typeof(uint)] = ((StructBinaryReader br) => { return br.ReadUInt32(); });
			Deserializers3[typeof(ushort)] = ((StructBinaryReader br) => { return br.ReadUInt16(); });

			// Runs only after all the delegate tables are filled.
			FillTypeInfo();
		}

		/// <summary>
		/// Reads the 7-bit encoded size prefix, which is consumed in every case. Zero or less marks
		/// an absent value and returns true. With an expected size, any other positive size throws;
		/// for example Int32 expects 4, so a prefix of 8 raises "Wrong data size 8 (expected 4)".
		/// </summary>
		private static bool CheckIsNull(StructBinaryReader br, int size = -1)
		{
			var sz = br.Read7BitEncodedInt32();
			if (sz <= 0) return true;
			if (size != -1 && size != sz)
				throw new IndexOutOfRangeException($"Wrong data size {sz} (expected {size})");
			return false;
		}

		/// <summary>
		/// Settings.WriteFormat is used only when it lies strictly between 0 and LatestFormat;
		/// missing Settings, 0, or a value at or above LatestFormat gives LatestFormat.
		/// </summary>
		private DataFormat CurrentDataFormat
		{
			get
			{
				bool llf = Settings != null && Settings.WriteFormat > 0 && Settings.WriteFormat < LatestFormat;
				return llf ? Settings.WriteFormat : LatestFormat;
			}
		}

		/// <summary>
		/// Асинхронная сериализация объекта
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="graph"></param>
		/// <param name="compress"></param>
		/// <param name="threadSafe"></param>
		/// <returns></returns>
		public async Task WriteObjectAsync(System.IO.Stream stream, object graph, bool compress = true, bool threadSafe = false)
		{
			// When WriteObjectFormat returns true, nothing more is written and no compression
			// stream is created.
			if (WriteObjectFormat(stream, graph, compress))
				return;

			System.IO.Stream zip;
			System.IO.Stream _zip;
			// zip is the stream that gets disposed, and _zip is the one written to.
			zip = WriteObjectCreateZip(stream, compress, out _zip);
			try
			{
				// A true result ends the write without the tail.
				if (WriteObjectInternal(graph, _zip, compress, threadSafe))
					return;

				// The tail goes into the same stream before zip is disposed, so its bytes become
				// part of the compressed output.
				if (Settings?.WriteStreamTailAsync != null)
					await Settings.WriteStreamTailAsync(graph, _zip).ConfigureAwait(false);
			}
			finally
			{
				zip?.Dispose();
			}
		}

		/// <summary>
		/// Writes with no compression, no tail and threadSafe false, after setting currentFormat
		/// from Settings; the result of WriteObjectInternal is ignored.
		/// </summary>
		public void WriteObjectWithoutTailAndCompression(System.IO.Stream stream, object graph)
		{
			currentFormat = CurrentDataFormat;
			WriteObjectInternal(graph, stream, false,  false);
		}

		/// <summary>
		/// The newest format, which CurrentDataFormat falls back to.
		/// </summary>
		private DataFormat LatestFormat = DataFormat.DataContract4;

		private readonly object _bsLock = new object();

		private Dictionary<Type, Action<StructBinaryWriter, object>> LocalSerializers;
		private Dictionary<Type, Func<StructBinaryReader, object>> LocalDeserializers;

		private List<Type> LocalSerializersChanged;
		private List<Type> LocalDeserializersChanged;

		private Dane _bsDane;

		private bool _bsThreadSafe;

		private static Type[] SetValueParametersType = new[] { typeof(object), typeof(object) };
		/// <summary>
		/// The single object parameter matches the Func&lt;object, object&gt; getters cached below.
		/// </summary>
		private static Type[] GetValueParametersType = new[] { typeof(object) };

		/// <summary>
		/// Guards global_cacheGetValueMethod, which RegisterTypeInfo fills in place.
		/// </summary>
		private static object cacheLock = new object();

		private static Dictionary<PropertyInfoWrapper, Func<object, object>> global_cacheGetValueMethod =
			new Dictionary<PropertyInfoWrapper, Func<object, object>>();

		private Dictionary<PropertyInfoWrapper, Func<object, object>> cacheGetValueMethod;

		private List<PropertyInfoWrapper> cacheGetValueMethodChanged;

		private static Dictionary<Type, TypeInfo> global_type2InfoCache_FromRoot;

		/// <summary>
		/// Starts true and is cleared whenever Dispose publishes to the global maps.
		/// </summary>
		private static bool allowFillTypeInfo_Commit = true;
	}
}
