using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Database;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Runtime.Serialization;
using Newtonsoft.Json;

namespace Evdanex.AppStudio.Runtime
{
	/// <summary>
	/// Persistence of a record: delete, refresh, the contract, JSON and XML forms, keys and the
	/// binary record of the local database and the worker protocol.
	/// </summary>
	public partial class DataItem
	{
		#region Delete and refresh

		/// <summary>
		/// Deletes the record through its data factory; a record that was never stored is only
		/// marked deleted. A running edit is cancelled first.
		/// </summary>
		public async Task DeleteAsync()
		{
			if (await RaiseDeferralEventAsync(BeforeDelete).ConfigureAwait(false))
				return;
			if (_isEditing && !IsPersistent)
				await CancelEditAsync().ConfigureAwait(false);
			if (IsPersistent || IsCreated)
			{
				if (_isEditing)
					await CancelEditAsync().ConfigureAwait(false);
				var df = DataFactory;
				if (df != null)
					await df.DeleteAsync(this, null).ConfigureAwait(false);
			}
			IsDeleted = true;
			OnPropertyChanged(nameof(CanUndo));
		}

		/// <summary>
		/// Reads the record again from the server (or the local store when offline) and takes the
		/// values read. A record being edited keeps its values unless force is set; another record
		/// read by the same key (one the server refused for its key) leaves this one as it is.
		/// </summary>
		public async Task RefreshFromServerAsync(bool force = false, bool immediately = false)
		{
			if (_isDisposed || Id == 0 || MobileHost == null)
				return;
			if (_isEditing && !force)
				return;
			if (!immediately)
				await Task.Yield();
			var key = await GetDataItemKeyAsync().ConfigureAwait(false);
			if (key?.Values == null || key.Values.All(v => v == null))
				return;
			var fresh = await MobileHost.Data.GetDataItemAsync(key, true, false).ConfigureAwait(false);
			if (fresh == null || ReferenceEquals(fresh, this) || fresh.Id != Id)
				return;
			await RestorePropertiesAsync(fresh).ConfigureAwait(false);
			Name = fresh.Name ?? Name;
			Version = fresh.Version;
			IsFilled = fresh.IsFilled || IsFilled;
			IncrementChangeId();
		}

		#endregion

		#region Name

		/// <summary>
		/// Builds the display name of the record from the display values of its key properties (the
		/// first text property when the object has no key).
		/// </summary>
		public async Task GenerateNameAsync()
		{
			var mo = MobileObject;
			if (mo == null)
				return;
			var props = mo.KeyProperties.Select(kp => GetProperty(kp.Name, false)).Where(p => p != null).ToList();
			if (props.Count == 0)
				props = Properties.Where(p => p.Metadata.Type == MobileObjectType.Text).Take(1).ToList();
			var parts = new List<string>();
			foreach (var p in props)
			{
				var s = await p.GetDisplayValueAsync().ConfigureAwait(false);
				if (!string.IsNullOrEmpty(s))
					parts.Add(s);
			}
			Name = string.Join(" ", parts);
		}

		#endregion

		#region Keys

		/// <summary>
		/// The key of the record: object name and serialized values of its key properties.
		/// </summary>
		public async Task<DataItemKey> GetDataItemKeyAsync()
		{
			var kps = MobileObject?.KeyProperties ?? Enumerable.Empty<MobileObjectProperty>();
			var names = new List<string>();
			var values = new List<string>();
			foreach (var kp in kps)
			{
				var dip = GetProperty(kp.Name, false);
				names.Add(kp.Name);
				values.Add(dip == null ? null : await dip.GetSerializedValueAsync().ConfigureAwait(false));
			}
			return new DataItemKey(ObjectName, values.ToArray()) { PropertyNames = names.ToArray() };
		}

		/// <summary>
		/// The key from the values held now, without waiting for calculations (for logs).
		/// </summary>
		public DataItemKey GetDataItemKeyInternal()
		{
			var kps = MobileObject?.KeyProperties ?? Enumerable.Empty<MobileObjectProperty>();
			var names = new List<string>();
			var values = new List<string>();
			foreach (var kp in kps)
			{
				var dip = GetProperty(kp.Name, false);
				names.Add(kp.Name);
				values.Add(dip == null ? null : kp.SerializeValue(dip.InternalValue));
			}
			return new DataItemKey(ObjectName, values.ToArray()) { PropertyNames = names.ToArray() };
		}

		public async Task<string[]> GetKeyValuesAsync()
		{
			return (await GetDataItemKeyAsync().ConfigureAwait(false)).Values;
		}

		/// <summary>
		/// SHA-256 of the serialized key (object name included).
		/// </summary>
		public async Task<byte[]> GetKeyHashAsync()
		{
			var key = await GetDataItemKeyAsync().ConfigureAwait(false);
			using (var sha = SHA256.Create())
				return sha.ComputeHash(Encoding.UTF8.GetBytes(key.GetSerializedValue(true)));
		}

		/// <summary>
		/// A filter that selects this record by its key values.
		/// </summary>
		public async Task<Filter> GetFilterForKeyValuesAsync()
		{
			var key = await GetDataItemKeyAsync().ConfigureAwait(false);
			return MobileObject.GetFilterForKey(key);
		}

		/// <summary>
		/// The key properties as a property section (see WritePropertiesAsync).
		/// </summary>
		public Task<byte[]> GetKeyAsByteArrayAsync()
		{
			var keyNames = new HashSet<string>(MobileObject.KeyProperties.Select(kp => kp.Name));
			return GetPropertiesAsByteArrayAsync(p => keyNames.Contains(p.Metadata.Name));
		}

		/// <summary>
		/// SHA-256 of the persistent property section, to compare the record with the server's
		/// copy.
		/// </summary>
		public async Task<byte[]> GetDataHashAsync()
		{
			var data = await GetPropertiesAsByteArrayAsync(p => p.Metadata.IsPersistent).ConfigureAwait(false);
			using (var sha = SHA256.Create())
				return sha.ComputeHash(data);
		}

		#endregion

		#region Binary record

		Metadata GetMetadata()
		{
			return DataCache?.Metadata ?? MobileHost?.Application?.Metadata;
		}

		internal async Task<byte[]> GetPropertiesAsByteArrayAsync(Func<DataItemProperty, bool> predicate)
		{
			var md = GetMetadata();
			using (var mem = new MemoryStream())
			{
				using (var bw = new BinarySerializer.StructBinaryWriter(mem))
					await WritePropertiesAsync(bw, md, Properties.Where(predicate)).ConfigureAwait(false);
				return mem.ToArray();
			}
		}

		/// <summary>
		/// Applies a property section (the key, the original values or a key given by the server)
		/// to the record; properties not in it keep their values.
		/// </summary>
		public async Task SetPropertiesFromByteArrayAsync(byte[] data)
		{
			if (data == null || data.Length == 0)
				return;
			var md = GetMetadata();
			using (var mem = new MemoryStream(data, false))
			using (var br = new BinarySerializer.StructBinaryReader(mem))
				await ReadPropertiesAsync(br, md, this, true).ConfigureAwait(false);
			OnPropertyChanged_Indexer();
		}

		/// <summary>
		/// Writes the record: header (Id, ObjectId, Version, Name, IsFilled) and the section of its
		/// persistent properties, all of them or only the named ones.
		/// </summary>
		public async Task WriteToAsync(BinarySerializer.StructBinaryWriter bw, Metadata md, bool header = true, List<string> propertyNames = null)
		{
			var mdo = md.GetObject(ObjectName);
			bw.Write7BitEncodedInt32(Id);
			bw.Write7BitEncodedInt32(mdo.Id);
			bw.Write7BitEncodedInt32(Version);
			bw.Write(Name ?? string.Empty);
			bw.Write(IsFilled);
			var props = Properties.Where(p => p.Metadata.IsPersistent && (propertyNames == null || propertyNames.Contains(p.Metadata.Name)));
			await WritePropertiesAsync(bw, md, props).ConfigureAwait(false);
		}

		/// <summary>
		/// Reads one record written by WriteToAsync; null at the end-of-run marker (Id 0).
		/// </summary>
		public static async Task<DataItem> ReadFromAsync(BinarySerializer.StructBinaryReader br, Metadata md)
		{
			var id = br.Read7BitEncodedInt32();
			if (id == 0)
				return null;
			var objectId = br.Read7BitEncodedInt32();
			var mdo = md.GetObject(objectId);
			var di = new DataItem { MobileObject = mdo.MobileObject, ObjectName = mdo.Name };
			di.Id = id;
			di.Version = br.Read7BitEncodedInt32();
			di.Name = br.ReadString();
			di.IsFilled = br.ReadBoolean();
			await ReadPropertiesAsync(br, md, di, false).ConfigureAwait(false);
			di.LastImportDateTime = DateTime.UtcNow;
			return di;
		}

		/// <summary>
		/// Property section: pairs of property id and value for the set properties ending with 0,
		/// then the ids of the properties that are null ending with 0. Values are written in their
		/// storage form.
		/// </summary>
		static async Task WritePropertiesAsync(BinarySerializer.StructBinaryWriter bw, Metadata md, IEnumerable<DataItemProperty> props)
		{
			var nulls = new List<int>();
			foreach (var dip in props)
			{
				var pid = dip.Metadata.PropertyId;
				if (pid == 0 && md != null && md.TryGetProperty(dip.DataItem.ObjectName, dip.Metadata.Name, out var mdp))
					pid = mdp.Id;
				if (pid == 0)
					continue;
				var value = dip.Metadata.ConvertToStorageValue(await dip.GetValueAsync().ConfigureAwait(false));
				if (value == null)
				{
					nulls.Add(pid);
					continue;
				}
				bw.Write7BitEncodedInt32(pid);
				WriteStorageValue(bw, dip.Metadata.GetStorageObjectType(), value);
			}
			bw.Write7BitEncodedInt32(0);
			foreach (var pid in nulls)
				bw.Write7BitEncodedInt32(pid);
			bw.Write7BitEncodedInt32(0);
		}

		static async Task ReadPropertiesAsync(BinarySerializer.StructBinaryReader br, Metadata md, DataItem di, bool notify)
		{
			for (var pid = br.Read7BitEncodedInt32(); pid != 0; pid = br.Read7BitEncodedInt32())
			{
				var mop = md.GetProperty(pid).MobileObjectProperty;
				var value = mop.ConvertFromStorageValue(ReadStorageValue(br, mop.GetStorageObjectType()));
				await SetReadValueAsync(di, mop, value, notify).ConfigureAwait(false);
			}
			for (var pid = br.Read7BitEncodedInt32(); pid != 0; pid = br.Read7BitEncodedInt32())
			{
				var mop = md.GetProperty(pid).MobileObjectProperty;
				await SetReadValueAsync(di, mop, null, notify).ConfigureAwait(false);
			}
		}

		static async Task SetReadValueAsync(DataItem di, MobileObjectProperty mop, object value, bool notify)
		{
			var dip = di.GetProperty(mop.Name, false);
			if (dip == null)
				return;
			var tok = await dip.SetCachedInternalValueAsync(value, notify).ConfigureAwait(false);
			if (tok?.DelayedActionAsync != null)
				await tok.DelayedActionAsync().ConfigureAwait(false);
		}

		static void WriteStorageValue(BinarySerializer.StructBinaryWriter bw, StorageObjectType type, object value)
		{
			switch (type)
			{
				case StorageObjectType.LongInteger:
					bw.Write(Convert.ToInt64(value));
					break;
				case StorageObjectType.Integer:
					bw.Write(Convert.ToInt32(value));
					break;
				case StorageObjectType.Double:
					bw.Write(Convert.ToDouble(value));
					break;
				case StorageObjectType.Decimal:
					bw.Write(Convert.ToDecimal(value));
					break;
				case StorageObjectType.Boolean:
					bw.Write((byte)(Convert.ToBoolean(value) ? 1 : 0));
					break;
				case StorageObjectType.Guid:
					bw.Write(value is byte[] gb ? gb : ((Guid)value).ToByteArray());
					break;
				case StorageObjectType.Binary:
					bw.WriteByteArray((byte[])value);
					break;
				default:
					bw.Write(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
					break;
			}
		}

		static object ReadStorageValue(BinarySerializer.StructBinaryReader br, StorageObjectType type)
		{
			switch (type)
			{
				case StorageObjectType.LongInteger:
					return br.ReadInt64();
				case StorageObjectType.Integer:
					return br.ReadInt32();
				case StorageObjectType.Double:
					return br.ReadDouble();
				case StorageObjectType.Decimal:
					return br.ReadDecimal();
				case StorageObjectType.Boolean:
					return br.ReadByte() != 0;
				case StorageObjectType.Guid:
					return br.ReadBytes(16);
				case StorageObjectType.Binary:
					return br.ReadByteArray();
				default:
					return br.ReadString();
			}
		}

		/// <summary>
		/// A record read by a command query of the local database: the columns become values of a
		/// record of the command's object (or of a record of name/value pairs). A row of the
		/// database's own items (Id and ObjectId, as the local changes list them) is the stored
		/// record itself.
		/// </summary>
		public static async Task<DataItem> CreateAsync(DbDataReader reader, MobileHost mh)
		{
			var di = new DataItem { MobileHost = mh };
			for (var i = 0; i < reader.FieldCount; i++)
			{
				var name = reader.GetName(i);
				if (string.Equals(name, "ObjectName", StringComparison.OrdinalIgnoreCase) && !reader.IsDBNull(i))
					di.ObjectName = reader.GetString(i);
				if (string.Equals(name, "ObjectId", StringComparison.OrdinalIgnoreCase))
					return await mh.ApplicationService.LocalCache.GetDataItemAsync(Convert.ToInt32(reader["Id"]), false).ConfigureAwait(false);
			}
			for (var i = 0; i < reader.FieldCount; i++)
			{
				var name = reader.GetName(i);
				if (string.Equals(name, "Id", StringComparison.OrdinalIgnoreCase) && !reader.IsDBNull(i))
				{
					di.Id = Convert.ToInt32(reader.GetValue(i));
					continue;
				}
				var dip = di.GetProperty(name, false);
				if (dip == null)
					continue;
				var value = reader.IsDBNull(i) ? null : dip.Metadata.ConvertFromStorageValue(reader.GetValue(i));
				await dip.SetCachedInternalValueAsync(value, false).ConfigureAwait(false);
			}
			di.IsFilled = true;
			return di;
		}

		#endregion

		#region Copies

		/// <summary>
		/// A detached copy of the record with the same identity and state; with allProperties (or
		/// cacheInstance, a copy kept to compare with later) the virtual (not stored) values are
		/// copied too, else only the persistent ones.
		/// </summary>
		public async Task<DataItem> CloneDataAsync(bool allProperties = false, bool cacheInstance = false)
		{
			var clone = new DataItem
			{
				MobileHost = MobileHost,
				ObjectName = ObjectName,
				IsFilterItem = IsFilterItem,
			};
			if (_mobileObject != null)
				clone._mobileObject = _mobileObject;
			clone._id = _id;
			clone._version = _version;
			clone._name = _name;
			clone._isPersistent = _isPersistent;
			clone._isCreated = _isCreated;
			clone._isUpdated = _isUpdated;
			clone._isDeleted = _isDeleted;
			clone._isFilled = _isFilled;
			clone.DataCache = DataCache;
			clone.EnsureProperties();
			foreach (var src in Properties)
			{
				if (!allProperties && !cacheInstance && !src.Metadata.IsPersistent)
					continue;
				var dst = clone.GetProperty(src.Metadata.Name, false);
				dst?.SetFromProperty(src);
			}
			return clone;
		}

		/// <summary>
		/// Takes the values of the other record; with persistentOnly only the stored ones.
		/// The other flags choose whether references are taken and changes raised.
		/// </summary>
		public async Task SetPropertiesAsync(DataItem source, string[] propertyNames, bool persistentOnly, bool withReferences, bool notify)
		{
			foreach (var dip in Properties)
			{
				var name = dip.Metadata.Name;
				if (propertyNames != null && !propertyNames.Contains(name))
					continue;
				if (persistentOnly && !dip.Metadata.IsPersistent)
					continue;
				var src = source.GetProperty(name, false);
				if (src == null)
					continue;
				if (withReferences || !dip.Metadata.IsReference)
				{
					if (await dip.RestoreDataAsync(src).ConfigureAwait(false) && notify)
						dip.UpdateBindingDestination();
				}
				else
				{
					dip.SetInternalValue(await src.GetInternalValueAsync().ConfigureAwait(false));
				}
			}
			OnPropertyChanged_Indexer();
		}

		#endregion

		#region Contract, JSON and XML

		public Task<DataItemContract> ToDataItemContractAsync()
		{
			return ToDataItemContractAsync(false);
		}

		/// <summary>
		/// The serializable form of the record. With allValues every property is written, else
		/// only the persistent ones; propertyNames limits it further. With withReferences the
		/// references of the properties are added, with withOriginal the values when the edit
		/// began.
		/// </summary>
		public async Task<DataItemContract> ToDataItemContractAsync(bool allValues, bool withReferences = true, bool withOriginal = false, string[] propertyNames = null)
		{
			var dic = new DataItemContract
			{
				Id = Id,
				ObjectName = ObjectName,
				IsPersistent = IsPersistent,
				IsCreated = IsCreated,
				IsFilter = IsFilterItem,
			};
			foreach (var dip in Properties)
			{
				var name = dip.Metadata.Name;
				if (propertyNames != null && !propertyNames.Contains(name))
					continue;
				if (!allValues && !dip.Metadata.IsPersistent && !IsFilterItem)
					continue;
				dic.SerializedValues[name] = await dip.GetSerializedValueAsync().ConfigureAwait(false);
				if (withReferences && (dip.Metadata.IsReference || dip.HasCalculatedReferences))
				{
					var refs = await dip.GetDataItemReferenceContractsAsync().ConfigureAwait(false);
					if (refs != null && refs.Count > 0)
					{
						if (dic.References == null)
							dic.References = new Dictionary<string, List<DataItemReferenceContract>>();
						dic.References[name] = refs;
					}
				}
			}
			if (withOriginal && _original != null)
			{
				dic.OriginalSerializedValues = new Dictionary<string, string>();
				foreach (var dip in _original.Properties)
				{
					if (dic.SerializedValues.ContainsKey(dip.Metadata.Name))
						dic.OriginalSerializedValues[dip.Metadata.Name] = await dip.GetSerializedValueAsync().ConfigureAwait(false);
				}
			}
			return dic;
		}

		/// <summary>
		/// Takes the serialized values of the contract; properties it does not name keep their
		/// values.
		/// </summary>
		public async Task SetPropertiesFromContractAsync(DataItemContract dic)
		{
			if (dic?.SerializedValues == null)
				return;
			foreach (var kv in dic.SerializedValues)
			{
				var dip = GetProperty(kv.Key, false);
				if (dip == null)
					continue;
				await dip.SetSerializedValueAsync(kv.Value).ConfigureAwait(false);
				if (dic.References != null && dic.References.TryGetValue(kv.Key, out var refs) && refs != null)
				{
					dip.ClearReferences(true);
					foreach (var r in refs)
						await dip.AddReferenceAsync(r.ToDataItemReference(), false, false).ConfigureAwait(false);
				}
			}
			OnPropertyChanged_Indexer();
		}

		/// <summary>
		/// The serialized values as a JSON object of name/value strings.
		/// </summary>
		public async Task<string> ToJsonAsync(bool allValues, bool indented = true)
		{
			var values = await GetSerializedValuesAsync(allValues).ConfigureAwait(false);
			return JsonConvert.SerializeObject(values, indented ? Formatting.Indented : Formatting.None);
		}

		public async Task SetPropertiesFromJsonAsync(string json)
		{
			if (string.IsNullOrEmpty(json))
				return;
			var values = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
			await SetSerializedValuesAsync(values).ConfigureAwait(false);
		}

		/// <summary>
		/// The serialized values as XML: one element per property named after it, holding its
		/// value; a null value has no element.
		/// </summary>
		public async Task<string> ToXmlAsync(bool allValues, bool indented = true)
		{
			var values = await GetSerializedValuesAsync(allValues).ConfigureAwait(false);
			var root = new XElement("DataItem", new XAttribute("ObjectName", ObjectName ?? string.Empty));
			foreach (var kv in values)
			{
				if (kv.Value == null)
					continue;
				root.Add(new XElement("Property", new XAttribute("Name", kv.Key), kv.Value));
			}
			return root.ToString(indented ? SaveOptions.None : SaveOptions.DisableFormatting);
		}

		public async Task SetPropertiesFromXmlAsync(string xml)
		{
			if (string.IsNullOrEmpty(xml))
				return;
			var root = XElement.Parse(xml);
			var values = new Dictionary<string, string>();
			foreach (var e in root.Elements("Property"))
			{
				var name = (string)e.Attribute("Name");
				if (name != null)
					values[name] = e.Value;
			}
			await SetSerializedValuesAsync(values).ConfigureAwait(false);
		}

		async Task<Dictionary<string, string>> GetSerializedValuesAsync(bool allValues)
		{
			var values = new Dictionary<string, string>();
			foreach (var dip in Properties)
			{
				if (!allValues && !dip.Metadata.IsPersistent && !IsFilterItem)
					continue;
				if (dip.Metadata.IsCalculated && !dip.Metadata.IsPersistent)
					continue;
				values[dip.Metadata.Name] = await dip.GetSerializedValueAsync().ConfigureAwait(false);
			}
			return values;
		}

		async Task SetSerializedValuesAsync(Dictionary<string, string> values)
		{
			if (values == null)
				return;
			foreach (var kv in values)
			{
				var dip = GetProperty(kv.Key, false);
				if (dip == null || dip.Metadata.IsCalculated && !dip.Metadata.IsPersistent)
					continue;
				await dip.SetSerializedValueAsync(kv.Value).ConfigureAwait(false);
			}
			OnPropertyChanged_Indexer();
		}

		#endregion
	}
}
