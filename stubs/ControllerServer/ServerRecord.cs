using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model.Database;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Runtime.Serialization;

namespace Evdanex.AppStudio.ControllerServer
{
    /// <summary>
    /// A record as the server keeps it: the record header of the client's DataSync format and its
    /// property values in storage form, keyed by the Metadata property id (null = NULL).
    /// </summary>
    public class ServerRecord
    {
        public int Id { get; set; }
        public int ObjectId { get; set; }
        public int Version { get; set; }
        public string Name { get; set; }
        public bool IsFilled { get; set; }
        public bool IsDeleted { get; set; }

        /// <summary>
        /// The store's change counter at the last change; GetDataChange sends what is newer.
        /// </summary>
        public long ChangeNumber { get; set; }

        public SortedDictionary<int, object> Values { get; } = new SortedDictionary<int, object>();

        /// <summary>
        /// Reads a record header (id, object id, version, name, is filled) as
        /// DataItem.WriteToAsync writes it.
        /// </summary>
        public static ServerRecord ReadHeader(BinarySerializer.StructBinaryReader br)
        {
            var r = new ServerRecord { Id = br.Read7BitEncodedInt32() };
            r.ObjectId = br.Read7BitEncodedInt32();
            r.Version = br.Read7BitEncodedInt32();
            r.Name = br.ReadString();
            r.IsFilled = br.ReadBoolean();
            return r;
        }

        /// <summary>
        /// Reads a property section (values, then the ids of NULL properties) into the values.
        /// </summary>
        public void ReadProperties(BinarySerializer.StructBinaryReader br, Metadata md)
        {
            for (var pid = br.Read7BitEncodedInt32(); pid != 0; pid = br.Read7BitEncodedInt32())
                Values[pid] = ReadValue(br, md.GetProperty(pid).MobileObjectProperty.GetStorageObjectType());
            for (var pid = br.Read7BitEncodedInt32(); pid != 0; pid = br.Read7BitEncodedInt32())
                Values[pid] = null;
        }

        /// <summary>
        /// Writes the record under the id the receiving client database knows it by.
        /// </summary>
        public void WriteTo(BinarySerializer.StructBinaryWriter bw, Metadata md, int id)
        {
            bw.Write7BitEncodedInt32(id);
            bw.Write7BitEncodedInt32(ObjectId);
            bw.Write7BitEncodedInt32(Version);
            bw.Write(Name ?? string.Empty);
            bw.Write(IsFilled);
            foreach (var kv in Values)
            {
                if (kv.Value == null)
                    continue;
                bw.Write7BitEncodedInt32(kv.Key);
                WriteValue(bw, md.GetProperty(kv.Key).MobileObjectProperty.GetStorageObjectType(), kv.Value);
            }
            bw.Write7BitEncodedInt32(0);
            foreach (var kv in Values)
                if (kv.Value == null)
                    bw.Write7BitEncodedInt32(kv.Key);
            bw.Write7BitEncodedInt32(0);
        }

        public byte[] ToBytes(Metadata md, int id)
        {
            using (var mem = new MemoryStream())
            {
                using (var bw = new BinarySerializer.StructBinaryWriter(mem))
                    WriteTo(bw, md, id);
                return mem.ToArray();
            }
        }

        /// <summary>
        /// The record as the client's DataItem, for evaluating a query over it.
        /// </summary>
        public async Task<DataItem> ToDataItemAsync(Metadata md, int id)
        {
            using (var mem = new MemoryStream(ToBytes(md, id)))
            using (var br = new BinarySerializer.StructBinaryReader(mem))
                return await DataItem.ReadFromAsync(br, md).ConfigureAwait(false);
        }

        static object ReadValue(BinarySerializer.StructBinaryReader br, StorageObjectType type)
        {
            switch (type)
            {
                case StorageObjectType.LongInteger: return br.ReadInt64();
                case StorageObjectType.Integer: return br.ReadInt32();
                case StorageObjectType.Double: return br.ReadDouble();
                case StorageObjectType.Decimal: return br.ReadDecimal();
                case StorageObjectType.Boolean: return br.ReadByte() != 0;
                case StorageObjectType.Guid: return br.ReadBytes(16);
                case StorageObjectType.Binary: return br.ReadByteArray();
                default: return br.ReadString();
            }
        }

        static void WriteValue(BinarySerializer.StructBinaryWriter bw, StorageObjectType type, object value)
        {
            switch (type)
            {
                case StorageObjectType.LongInteger: bw.Write((long)value); break;
                case StorageObjectType.Integer: bw.Write((int)value); break;
                case StorageObjectType.Double: bw.Write((double)value); break;
                case StorageObjectType.Decimal: bw.Write((decimal)value); break;
                case StorageObjectType.Boolean: bw.Write((byte)((bool)value ? 1 : 0)); break;
                case StorageObjectType.Guid: bw.Write((byte[])value); break;
                case StorageObjectType.Binary: bw.WriteByteArray((byte[])value); break;
                default: bw.Write((string)value); break;
            }
        }
    }
}
