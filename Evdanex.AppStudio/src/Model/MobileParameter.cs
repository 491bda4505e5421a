/*
 * Holds one named parameter whose value comes from a fixed string, a workflow run, a property of
 * the application settings item, or a property of a given data item, chosen by Type.
 * GetSerializedValueAsync resolves that source and returns the value as a serialized string. The
 * typed getters deserialize that string into nullable booleans, integers or decimals.
 * GetPropertyAsync and SubscribeToValueChangedAsync reach the same underlying property for
 * Settings and DataItem parameters, so callers can read it directly or react to its changes.
 * TemplateKey and EqualsSafe let instances be found and compared by their serialized fields.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Reactive.Disposables;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class MobileParameter
    {
        [DataMember]
		public string Name { get; set; }
		/// <summary>
		/// Backing field; None here means no type was stored, and the Type getter then infers one.
		/// </summary>
		MobileParameterType _type;
        [DataMember]
		public MobileParameterType Type
		{
			get
			{
				// An unset type is inferred: with Action null or empty it reads as Constant,
				// otherwise as Function, so a parameter stored with only Value or only Action
				// still resolves to a source.
				return (_type == MobileParameterType.None) ? (string.IsNullOrEmpty(Action) ? MobileParameterType.Constant : MobileParameterType.Function) : _type;
			}
			set { _type = value; }
		}
        [DataMember]
		public string Value { get; set; }
        [DataMember]
		public string Action { get; set; }
		// The name this member had in older definitions; the binary serializer maps it on reading.
		public const string Script = nameof(Script);
        [DataMember]
		public string PropertyName { get; set; }
        
        #region ITemplateKey

        public string TemplateKey
        {
            // Uri.EscapeDataString throws on a null Name, so Name must be set before the key is
            // read; for example "a b" becomes "a%20b".
            get { return Uri.EscapeDataString(Name); }
        }
        
        public bool IsEmpty
        {
            get
            {
                // Checked against the effective Type, so an untyped parameter with neither Action
                // nor Value counts as empty (inferred Constant with an empty Value).
                return Type == MobileParameterType.None ||
                       Type == MobileParameterType.Constant && string.IsNullOrEmpty(Value) ||
                       Type == MobileParameterType.Function && string.IsNullOrEmpty(Action) ||
                       Type == MobileParameterType.DataItem && PropertyName == null ||
                       Type == MobileParameterType.Settings && PropertyName == null;
            }
        }
        
        public bool IsTemplateKeyEqual(string key)
        {
            // Unescapes the key and compares it with the raw Name, the inverse of TemplateKey.
            return Uri.UnescapeDataString(key) == Name;
        }
        
        public virtual bool EqualsSafe(MobileParameter o)
        {
            // Compares the effective Type, so a parameter with no stored type and an empty Action
            // equals one explicitly typed Constant with the same other fields.
            return o != null && o.Name == Name && o.Type == Type && 
                o.Value == Value && o.Action == Action && o.PropertyName == PropertyName;
        }

        #endregion
        
        public MobileParameter() { }

        public MobileParameter(string v) 
        { 
            Type = MobileParameterType.Constant;
            Value = v;
        }
        
        public MobileParameter(bool v) 
        { 
            Type = MobileParameterType.Constant;
            Value = MobileObjectProperty.SerializeValueAutomatic(v);
        }
        
        public MobileParameter(MobileParameterType type, string s) 
        { 
            Type = type;
            // Stores s in the field that matches the source; for any other type s is discarded.
            switch (type)
            {
                case MobileParameterType.Constant:
                    Value = s;
                    break;
                case MobileParameterType.Function:
                    Action = s;
                    break;
                case MobileParameterType.Settings:
                    PropertyName = s;
                    break;
                case MobileParameterType.DataItem:
                    PropertyName = s;
                    break;
            }
        }
        
        public Task<string> GetSerializedValueAsync(DataItem di)
        {
            // di must not be null here, since its MobileHost is read before the call; di is also
            // passed on for Function and DataItem sources.
            return GetSerializedValueAsync(di.MobileHost, di);
        }

        public async Task<bool?> GetNullableBooleanAsync(DataItem di)
        {
            // Delegates to the resolving overload and deserializes the string as Boolean; the
            // Integer and Decimal getters below follow the same pattern.
            return (bool?)MobileObjectProperty.DeserializeValue(MobileObjectType.Boolean, await GetSerializedValueAsync(di).ConfigureAwait(false));
        }

        public async Task<bool?> GetNullableBooleanAsync(MobileHost mh)
        {
            return (bool?)MobileObjectProperty.DeserializeValue(MobileObjectType.Boolean, await GetSerializedValueAsync(mh).ConfigureAwait(false));
        }

        public async Task<int?> GetNullableIntegerAsync(DataItem di)
        {
            return (int?)MobileObjectProperty.DeserializeValue(MobileObjectType.Integer, await GetSerializedValueAsync(di).ConfigureAwait(false));
        }

        public async Task<int?> GetNullableIntegerAsync(MobileHost mh)
        {
            return (int?)MobileObjectProperty.DeserializeValue(MobileObjectType.Integer, await GetSerializedValueAsync(mh).ConfigureAwait(false));
        }

        public async Task<decimal?> GetNullableDecimalAsync(DataItem di)
        {
            return (decimal?)MobileObjectProperty.DeserializeValue(MobileObjectType.Decimal, await GetSerializedValueAsync(di).ConfigureAwait(false));
        }

        public async Task<decimal?> GetNullableDecimalAsync(MobileHost mh)
        {
            return (decimal?)MobileObjectProperty.DeserializeValue(MobileObjectType.Decimal, await GetSerializedValueAsync(mh).ConfigureAwait(false));
        }

        public async Task SetValueAsync(DataItem di, object value)
        {
            // Only DataItem parameters are writable; other types, or a PropertyName not found on
            // di, leave everything unchanged without error.
            if (Type == MobileParameterType.DataItem)
            {
                var pi = di.GetProperty(PropertyName);
                if (pi != null)
                    await pi.SetValueAsync(value).ConfigureAwait(false);
            }
        }
        
		public async Task<string> GetSerializedValueAsync(MobileHost mh, DataItem di = null, string baseSerializedValue = null, DataItemProperty.ChangeContext ctx = null)
		{
            string serializedValue = null;
            object resValue = null;
			switch (Type)
			{
				case MobileParameterType.Constant:
                    // A caller-supplied serialized value takes precedence over the stored Value,
                    // and only for constants; the other sources ignore baseSerializedValue.
                    serializedValue = baseSerializedValue ?? Value;
                    break;
                case MobileParameterType.Function:
                    // The workflow receives the data item under the key "di", which may be null
                    // when no item was given.
                    resValue = await mh.ExecuteWorkflowAsync(Action, new System.Collections.Generic.Dictionary<string, object> { { "di", di } }).ConfigureAwait(false);
                    break;
    			case MobileParameterType.Settings:
                    var pi = (await mh.GetSettingsAsync().ConfigureAwait(false)).GetProperty(PropertyName);
                    if (pi != null)
                        resValue = await pi.GetValueAsync().ConfigureAwait(false);
	    			break;
			    case MobileParameterType.DataItem:
				    // Unlike the Settings branch, a DataItem source cannot be resolved without an
				    // item, so this fails with an exception instead of returning null.
				    if (di == null)
					    throw new InvalidOperationException("MobileParameter cannot get property '" + PropertyName + "' - DataItem missing");
                    var di_pi = di.GetProperty(PropertyName);
                    if (di_pi != null)
                        resValue = await di_pi.GetValueAsync(ctx).ConfigureAwait(false);
				    break;
			}
            // Only resolved objects are serialized; a constant is already a string and skips this,
            // while a null result or a missing property yields null.
            if (resValue != null)
                serializedValue = MobileObjectProperty.SerializeValueAutomatic(resValue);
            
            return serializedValue;
		}
        
        public Task<DataItemProperty> GetPropertyAsync(DataItem di)
        {
            // Same rule as GetSerializedValueAsync(DataItem): di must not be null.
            return GetPropertyAsync(di.MobileHost, di);
        }

		public async Task<DataItemProperty> GetPropertyAsync(MobileHost mh, DataItem di = null)
		{
			// Constant and Function parameters have no backing property, so they fall through to
			// null.
			switch (Type)
			{
				case MobileParameterType.Settings: 
                    return (await mh.GetSettingsAsync().ConfigureAwait(false)).GetProperty(PropertyName);
                case MobileParameterType.DataItem:
                    return di?.GetProperty(PropertyName);
			}
            return null;
		}

        public async Task SubscribeToValueChangedAsync(DataItem di, MobileHost mh, Action action, CompositeDisposable cd)
        {
            DataItemProperty dip = null;
            if (Type == MobileParameterType.Settings)
            {
                // For settings parameters the settings item replaces di, so the subscription
                // targets the settings property, not the caller's item.
                di = await mh.GetSettingsAsync().ConfigureAwait(false);
                dip = di?[PropertyName];
            }
            else if (Type == MobileParameterType.DataItem)
                dip = di?[PropertyName];
            // The subscription handle joins cd, so disposing cd ends it; with no property found,
            // or for Constant and Function types, nothing is subscribed.
            if (dip != null)
                cd.Add(dip.SubscribeToValueChanged(action));
        }
    }
}
