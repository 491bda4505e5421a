/*
 * Identifies a data item by object name, optional key property names and key values, and converts
 * it to and from colon-separated strings. Values are percent-escaped with Uri.EscapeDataString,
 * which also escapes ':', so splitting on ':' in Deserialize recovers the parts, and null values
 * travel as the NullValue token. GetHashCode and Equals use all three members, so keys can serve
 * in hashed collections.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using Evdanex.AppStudio.Extensions;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// Represents DataItem unique key - object name + key property names + key property values.
    /// </summary>
    [DataContract]
    public class DataItemKey
    {
        /// <summary>
        /// Uri.EscapeDataString turns the angle brackets of a real string into %3C and %3E, so this
        /// token can only come from a null value.
        /// </summary>
        const string NullValue = "<null>";

        #region Serializable properties

        [DataMember]
        public string ObjectName { get; set; }

        [DataMember]
        public string[] PropertyNames { get; set; }
        
        [DataMember]
        public string[] Values { get; set; }

        #endregion

        public DataItemKey()
        {
        }

        /// <summary>
        /// Creates a DataItemKey instance with specified values. DataItemKey
        /// created here will not contain PropertyNames, and it's used for example
        /// to represent a primary key.
        /// </summary>
        public DataItemKey(string objectName, params string[] keyValues)
        {
            this.ObjectName = objectName;
            // A null params array, as from passing a single null, becomes one null key value.
            if (keyValues == null)
            {
                this.Values = new string[1];
            }
            else
            {
                this.Values = keyValues;
            }
        }

        public override int GetHashCode()
        {
            int i = 0;
            if (this.ObjectName != null)
            {
                // OR-ing into zero just takes the name's hash; property names and then values are
                // folded in with a multiplier of 31, wrapping on overflow.
                i |= this.ObjectName.GetHashCode();
            }
            if (this.PropertyNames != null)
            {
                foreach (var name in this.PropertyNames)
                    i = unchecked(i * 31 + (name?.GetHashCode() ?? 0));
            }
            if (this.Values != null)
            {
                foreach (var value in this.Values)
                    i = unchecked(i * 31 + (value?.GetHashCode() ?? 0));
            }
            return i;
        }

        public override bool Equals(object obj)
        {
            DataItemKey refKey = this;
            DataItemKey key;
            // A match requires the same ObjectName and name and value arrays that ArraysEqual
            // judges equal element by element.
            if (obj is DataItemKey && refKey.ObjectName == (key = (DataItemKey)obj).ObjectName && refKey.PropertyNames.ArraysEqual(key.PropertyNames) && refKey.Values.ArraysEqual(key.Values))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Serialize object name and key values. A form "ObjectName:PropertyValue" or
        /// "ObjectName:PropertyValue1:PropertyValue2" will be returned.
        /// </summary>
        public string GetSerializedValue(bool display)
        {
            var sb = new StringBuilder();
            // With display, the escaped object name and ':' come first; for example, ObjectName
            // "Order" with Values ["a b", null] gives "Order:a%20b:<null>", and without display
            // just "a%20b:<null>".
            if (display)
            {
                sb.Append(Uri.EscapeDataString(this.ObjectName));
                sb.Append(":");
            }
            if (this.Values != null)
            {
                for (int i = 0; i < this.Values.Length; i++)
                {
                    if (i > 0) sb.Append(':');
                    sb.Append(EscapeData(this.Values[i]));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Serialize only key values. Parts are escaped and joined by ':' character.
        /// </summary>
        public static string JoinKeyParts(string[] parts)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0) sb.Append(':');
                sb.Append(EscapeData(parts[i]));
            }
            return sb.ToString();
        }
 
        public static string EscapeData(string data)
        {
            if (data == null)
            {
                return NullValue;
            }
            return Uri.EscapeDataString(data);
        }

        public static string UnescapeData(string data)
        {
            if (data == NullValue)
            {
                return null;
            }
            return Uri.UnescapeDataString(data);
        }

        /// <summary>
        /// Creates a DataItemKey instance from a serialized string.
        /// </summary>
        public static DataItemKey Deserialize(string objectNameAndKeys)
        {
            if (string.IsNullOrEmpty(objectNameAndKeys))
            {
                return null;
            }
            // The first part is the object name, unescaped without the null-token check and then
            // interned; each later part is one value. Example: "Order:12:<null>" gives ObjectName
            // "Order" and Values ["12", null], while "Order" alone gives an empty Values array.
            // PropertyNames stays null.
            string[] parts = objectNameAndKeys.Split(new char[] { ':' });
            var key = new DataItemKey()
            {
                ObjectName = string.Intern(Uri.UnescapeDataString(parts[0])),
                Values = new string[parts.Length - 1]
            };
            for (int i = 1; i < parts.Length; i++)
            {
                key.Values[i - 1] = UnescapeData(parts[i]);
            }
            return key;
        }

        /// <summary>
        /// Creates a DataItemKey instance from a serialized string, where object name is
        /// specified separately.
        /// </summary>
        public static DataItemKey Deserialize(string objectName, string keys)
        {
            // Pairs with GetSerializedValue(false): keys must not be null, and an empty string
            // yields one empty value rather than none.
            var parts = keys.Split(new char[] { ':' });
            var key = new DataItemKey()
            {
                ObjectName = objectName,
                Values = new string[parts.Length],
            };
            for (int i = 0; i < parts.Length; i++)
            {
                key.Values[i] = UnescapeData(parts[i]);
            }
            return key;
        }

        #region New

        public override string ToString()
        {
            return ToString(true);
        }

        /// <summary>
        /// Produces a different, readable format from GetSerializedValue, with ';' between entries
        /// and "name=value" pairs when PropertyNames is set. Example: ObjectName "Order",
        /// PropertyNames ["Id"], Values ["7"] gives "Order:Id=7". PropertyNames is indexed by value
        /// position, so it must be at least as long as Values. Without escape, nulls become empty
        /// strings and cannot be told apart from empty values.
        /// </summary>
        public string ToString(bool escape)
        {
            var sb = new StringBuilder();
            sb.Append(escape ? Uri.EscapeDataString(this.ObjectName ?? "") : this.ObjectName ?? "").Append(":");
            if (this.Values == null)
                return sb.ToString();

            for (int i = 0; i < this.Values.Length; i++)
            {
                if (i > 0)
                    sb.Append(';');
                if (this.PropertyNames != null)
                {
                    string propName = this.PropertyNames[i];
                    sb.Append(escape ? EscapeData(propName) : propName ?? "").Append('=');
                }
                string value = this.Values[i];
                sb.Append(escape ? EscapeData(value) : value ?? "");
            }
            return sb.ToString();
        }

        #endregion

        public DataItemKey Clone()
        {
            // Both arrays are copied, so changing an element in the clone leaves this key, and its
            // hash, unchanged.
            var clone = (DataItemKey)this.MemberwiseClone();
            if (this.PropertyNames != null)
            {
                clone.PropertyNames = (string[])this.PropertyNames.Clone();
            }
            if (this.Values != null)
            {
                clone.Values = (string[])this.Values.Clone();
            }
            return clone;
        }
    }
}
