using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Runtime
{
	/// <summary>
	/// Properties and typed values of a record. A name may be a path through references
	/// ("Customer.Name"): the part before the first dot names a reference property, the rest is
	/// read from the referenced record.
	/// </summary>
	public partial class DataItem
	{
		readonly object _propertiesLock = new object();
		List<DataItemProperty> _properties;
		Dictionary<string, DataItemProperty> _propertiesByName;

		/// <summary>
		/// One DataItemProperty per property of the object, created on first access.
		/// </summary>
		public IReadOnlyList<DataItemProperty> Properties
		{
			get
			{
				EnsureProperties();
				return _properties ?? (IReadOnlyList<DataItemProperty>)Array.Empty<DataItemProperty>();
			}
		}

		public IEnumerable<string> PropertyNames => Properties.Select(p => p.Metadata.Name);

		void EnsureProperties()
		{
			if (_properties != null || _isDisposed)
				return;
			var mo = MobileObject;
			if (mo == null)
				return;
			lock (_propertiesLock)
			{
				if (_properties != null)
					return;
				var metadata = IsFilterItem ? mo.FilterProperties : mo.Properties;
				var list = new List<DataItemProperty>();
				var map = new Dictionary<string, DataItemProperty>(StringComparer.Ordinal);
				foreach (var mop in metadata)
				{
					if (mop?.Name == null || map.ContainsKey(mop.Name))
						continue;
					var dip = new DataItemProperty { DataItem = this, Metadata = mop };
					list.Add(dip);
					map[mop.Name] = dip;
				}
				_propertiesByName = map;
				_properties = list;
			}
		}

		/// <summary>
		/// The property with the given name; a missing one is null, or throws when throwIfMissing is set.
		/// </summary>
		public DataItemProperty GetProperty(string name, bool throwIfMissing = false)
		{
			DataItemProperty dip = null;
			if (name != null)
			{
				EnsureProperties();
				var map = _propertiesByName;
				map?.TryGetValue(name, out dip);
			}
			if (dip == null && throwIfMissing)
				throw MobileException.CreateError($"Property '{name}' not found in object '{ObjectName}'");
			return dip;
		}

		public DataItemProperty this[string name] => GetProperty(name, true);

		public DataItemProperty this[string name, bool throwIfMissing] => GetProperty(name, throwIfMissing);

		/// <summary>
		/// Resolves a name that may be a reference path to the record and property that hold it.
		/// Null when a record on the path is missing.
		/// </summary>
		async Task<DataItemProperty> GetPropertyByPathAsync(string name)
		{
			var dip = GetProperty(name, false);
			if (dip != null)
				return dip;
			var ix = name?.IndexOf('.') ?? -1;
			if (ix <= 0)
				return GetProperty(name);
			var di = await GetReferencedDataItemAsync(name.Substring(0, ix)).ConfigureAwait(false);
			if (di == null)
				return null;
			return await di.GetPropertyByPathAsync(name.Substring(ix + 1)).ConfigureAwait(false);
		}

		public async Task<object> GetValueAsync(string name)
		{
			var dip = await GetPropertyByPathAsync(name).ConfigureAwait(false);
			return dip == null ? null : await dip.GetValueAsync().ConfigureAwait(false);
		}

		public async Task SetValueAsync(string name, object value)
		{
			await GetProperty(name).SetValueAsync(value).ConfigureAwait(false);
		}

		public async Task<string> GetStringAsync(string name)
		{
			var dip = await GetPropertyByPathAsync(name).ConfigureAwait(false);
			return dip == null ? null : await dip.GetStringAsync().ConfigureAwait(false);
		}

		public async Task<int?> GetNullableIntegerAsync(string name)
		{
			var dip = await GetPropertyByPathAsync(name).ConfigureAwait(false);
			return dip == null ? null : await dip.GetNullableIntegerAsync().ConfigureAwait(false);
		}

		public async Task<int> GetIntegerAsync(string name)
		{
			return (await GetNullableIntegerAsync(name).ConfigureAwait(false)).GetValueOrDefault();
		}

		public async Task<bool?> GetNullableBooleanAsync(string name)
		{
			var dip = await GetPropertyByPathAsync(name).ConfigureAwait(false);
			return dip == null ? null : await dip.GetNullableBooleanAsync().ConfigureAwait(false);
		}

		public async Task<bool> GetBooleanAsync(string name)
		{
			return (await GetNullableBooleanAsync(name).ConfigureAwait(false)).GetValueOrDefault();
		}

		public async Task<DateTime?> GetNullableDateTimeAsync(string name)
		{
			var dip = await GetPropertyByPathAsync(name).ConfigureAwait(false);
			return dip == null ? null : await dip.GetNullableDateTimeAsync().ConfigureAwait(false);
		}

		public async Task<DateTime> GetDateTimeAsync(string name)
		{
			return (await GetNullableDateTimeAsync(name).ConfigureAwait(false)).GetValueOrDefault();
		}

		public async Task<decimal?> GetNullableDecimalAsync(string name)
		{
			var dip = await GetPropertyByPathAsync(name).ConfigureAwait(false);
			return dip == null ? null : await dip.GetNullableDecimalAsync().ConfigureAwait(false);
		}

		public async Task<decimal> GetDecimalAsync(string name)
		{
			return (await GetNullableDecimalAsync(name).ConfigureAwait(false)).GetValueOrDefault();
		}

		public async Task<TimeSpan?> GetNullableTimeAsync(string name)
		{
			var dip = await GetPropertyByPathAsync(name).ConfigureAwait(false);
			return dip == null ? null : await dip.GetNullableTimeAsync().ConfigureAwait(false);
		}

		public async Task<TimeSpan> GetTimeAsync(string name)
		{
			return (await GetNullableTimeAsync(name).ConfigureAwait(false)).GetValueOrDefault();
		}

		public async Task<byte[]> GetBinaryAsync(string name)
		{
			var dip = await GetPropertyByPathAsync(name).ConfigureAwait(false);
			return dip == null ? null : await dip.GetBinaryAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// True when the value is missing (null, or an empty string).
		/// </summary>
		public async Task<bool> IsDBNullAsync(string name)
		{
			var dip = await GetPropertyByPathAsync(name).ConfigureAwait(false);
			return dip == null || await dip.GetIsNullOrEmptyAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// The value as the user sees it (formatted, or the name of the referenced record).
		/// </summary>
		public async Task<string> GetDisplayValueAsync(string name)
		{
			var dip = await GetPropertyByPathAsync(name).ConfigureAwait(false);
			return dip == null ? null : await dip.GetDisplayValueAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// The value of the item's property as the item shows it (a picklist hint included).
		/// </summary>
		public async Task<string> GetDisplayValueAsync(ViewItemData vid)
		{
			var dip = await GetPropertyByPathAsync(vid.PropertyName).ConfigureAwait(false);
			return dip == null ? null : await dip.GetDisplayValueAsync(vid).ConfigureAwait(false);
		}

		/// <summary>
		/// The first record the named reference property points to; null when it is empty.
		/// </summary>
		public async Task<DataItem> GetReferencedDataItemAsync(string name)
		{
			var dip = await GetPropertyByPathAsync(name).ConfigureAwait(false);
			if (dip == null)
				return null;
			var refs = await dip.GetSafeReferencesAsync().ConfigureAwait(false);
			var r = refs?.FirstOrDefault(i => !i.IsEmpty);
			if (r == null)
				return null;
			return await r.GetDataItemAsync(MobileHost).ConfigureAwait(false);
		}

		#region Files

		/// <summary>
		/// The file binding with the given id; null or empty names the default binding (or the
		/// only one).
		/// </summary>
		public FileBinding GetFileBinding(string bindingName)
		{
			var fbs = MobileObject?.FileBindings;
			if (fbs == null)
				return null;
			if (string.IsNullOrEmpty(bindingName))
				return fbs.FirstOrDefault(f => f.Id == FileBinding.DefaultId) ?? fbs.FirstOrDefault();
			return fbs.FirstOrDefault(f => f.Id == bindingName);
		}

		public Task<DataItemFile> GetFileAsync()
		{
			return GetFileAsync((string)null);
		}

		public Task<DataItemFile> GetFileAsync(FileBinding fileBinding)
		{
			return GetFileAsync(fileBinding?.Id);
		}

		/// <summary>
		/// The file of the record under the binding: its path is read from the binding's path
		/// property, its name from the file name parameter. Null when the object has no such
		/// binding.
		/// </summary>
		public async Task<DataItemFile> GetFileAsync(string bindingName)
		{
			var fb = GetFileBinding(bindingName);
			if (fb == null)
				return null;
			var dif = new DataItemFile(MobileHost)
			{
				Id = Id,
				Name = fb.Id,
				DataSourceId = await fb.DataSourceId.GetSerializedValueAsync(this).ConfigureAwait(false),
				IsReadOnly = await fb.IsReadOnlyResolveAsync(this).ConfigureAwait(false)
			};
			if (fb.Path != null && GetProperty(fb.Path, false) != null)
				dif.Path = await GetStringAsync(fb.Path).ConfigureAwait(false);
			if (dif.Path == null && fb.RootPath != null)
				dif.Path = fb.RootPath;
			dif.DataItemIds.Add(Id);
			return dif;
		}

		#endregion
	}
}
