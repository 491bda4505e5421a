/*
 * Serializable transfer form of a DataItem: an object name, an Id, flags, property values kept as
 * serialized strings keyed by property name, and named reference lists. ToDataItemAsync turns it
 * back into a live DataItem through the application's object definition. The indexers, comparison
 * and clone methods work directly on the string dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Evdanex.AppStudio.Runtime;
using System.Diagnostics;
using Evdanex.AppStudio.Net;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    [DebuggerDisplay("ObjectName={ObjectName}")]
    public class DataItemContract
    {
        [DataMember]
        [System.ComponentModel.DefaultValue(0)]
        public int Id { get; set; }

        [DataMember]
        public string ObjectName { get; set; }

        /// <summary>
        /// Initialized to an empty dictionary so the indexers work on a fresh instance; a missing
        /// key and a key stored with a null value are both read as null by IsDBNull and by the
        /// comparison.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> SerializedValues { get; set; } = new Dictionary<string, string>();

        [DataMember]
        public Dictionary<string, List<DataItemReferenceContract>> References {
            get; set;
        }

        [DataMember]
        [System.ComponentModel.DefaultValue(false)]
        public bool IsPersistent { get; set; }

        /// <summary>
        /// It's true when object is saved locally or was sent to server.
        /// Edited after was saved will still have IsCreated=true
        /// </summary>
        [DataMember]
        [System.ComponentModel.DefaultValue(false)]
        public bool IsCreated { get; set; }

        [DataMember]
        [System.ComponentModel.DefaultValue(false)]
        public bool IsFilter { get; set; }

        /// <summary>
        /// A dictionary with original serialized values. Used if in ResyncMode=Partial. It's used by client.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> OriginalSerializedValues { get; set; }

        public Task<DataItem> ToDataItemAsync(MobileHost mh)
        {
            return ToDataItemAsync(mh.Application, mh);
        }

        public async Task<DataItem> ToDataItemAsync(MobileApplication app, MobileHost mh = null)
        {
            if (app == null)
            {
                throw new ArgumentNullException("app");
            }
            // An ObjectName the application does not know raises InvalidOperationException rather
            // than returning null.
            var obj = app.GetObject(ObjectName, false);
            if (obj == null)
            {
                throw new InvalidOperationException("Object '" + ObjectName + "' not found (DataItemContract.ToDataItem)");
            }
            DataItem di;
            // Filter contracts become filter items and all others become data items; Id and
            // IsCreated are set before the contract's values are applied.
            if (this.IsFilter)
            {
                di = await obj.CreateFilterItemAsync(false, mh).ConfigureAwait(false);
            }
            else
            {
                di = await obj.CreateDataItemAsync(false, mh).ConfigureAwait(false);
            }
            di.Id = this.Id;
            di.IsCreated = IsCreated;
            
            // This will convert values, resolve uploaded file content, resolve references
            await di.SetPropertiesFromContractAsync(this).ConfigureAwait(false);
            
            return di;
        }

        /// <summary>
        /// Gets or sets the value of property with specified name.
        /// </summary>
        public string this[string name]
        {
            get
            {
                return this[name, false];
            }
            set
            {
                // The setter adds the name or overwrites an existing value, with no check against
                // the object definition.
                this.SerializedValues[name] = value;
            }
        }

        public string this[string name, bool nullWhenMissing]
        {
            get
            {
                string serValue;
                // A key stored with a null value is found, so null is returned here even when
                // nullWhenMissing is false; only a truly absent key throws.
                if (this.SerializedValues.TryGetValue(name, out serValue))
                    return serValue;
                if (nullWhenMissing)
                    return null;
                throw new KeyNotFoundException("Property '" + name + "' not found in '" + ObjectName + "'");
            }
        }

        /// <summary>
        /// Vraća imena svojstava koja imaju različitu vrednost uključujući i ona koja su dodata
        /// a izostala su iz datog DataItemContract-a
        /// </summary>
        public IEnumerable<string> GetDifferentPropertyNames(DataItemContract dic)
        {
            // Runs lazily as an iterator. The first pass reports keys of this contract whose value
            // differs from the other's, treating a key missing there as null; the second pass
            // reports keys only the other has. Example: this {A:"1", B:null} against {A:"2",
            // C:"x"} yields A then C, and B is skipped because null matches a missing key.
            foreach (string propName in this.SerializedValues.Keys)
            {
                string value;
                this.SerializedValues.TryGetValue(propName, out value);
                string other;
                dic.SerializedValues.TryGetValue(propName, out other);
                if (value != other)
                    yield return propName;
            }
            foreach (var otherName in dic.SerializedValues.Keys)
            {
                if (!this.SerializedValues.ContainsKey(otherName))
                    yield return otherName;
            }
        }

        /// <summary>
        /// Provides the C# equivalent to SQL's IS NULL operator.
        /// </summary>
        public bool IsDBNull(string propertyName)
        {
            // Missing value also means a null
            string value;
            this.SerializedValues.TryGetValue(propertyName, out value);
            return value == null;
        }

        /// <summary>
        /// Compares only ObjectName and the serialized values; Id, the flags, References and
        /// OriginalSerializedValues are ignored.
        /// </summary>
        public bool Equals(DataItemContract dic)
        {
            if (this.ObjectName != dic.ObjectName)
            {
                return false;
            }
            return !GetDifferentPropertyNames(dic).Any();
        }

        public DataItemContract Clone()
        {
            // MemberwiseClone copies the scalar fields; the dictionaries are then replaced with
            // copies, so editing the clone's values does not change this instance.
            var clone = (DataItemContract)this.MemberwiseClone();
            if (this.SerializedValues != null)
            {
                clone.SerializedValues = new Dictionary<string, string>(SerializedValues);
            }
            if (this.OriginalSerializedValues != null)
            {
                clone.OriginalSerializedValues = new Dictionary<string, string>(OriginalSerializedValues);
            }
            if (this.References != null)
            {
                clone.References = new Dictionary<string, List<DataItemReferenceContract>>();
                foreach (var refName in this.References.Keys)
                {
                    // Each reference list is rebuilt from the items' own Clone results; a null
                    // list stays null under its key.
                    var refList = this.References[refName]?.Select(i => i.Clone()).ToList();
                    clone.References[refName] = refList;
                }
            }
            return clone;
        }
    }
}
