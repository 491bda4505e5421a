/*
 * Converts property values to and from the invariant text form in which values and defaults are
 * stored, and reads loose words as booleans. SerializeValue turns a value into text by
 * MobileObjectType and DeserializeValue reverses it. The instance overloads use the property's own
 * Type, and for booleans SerializedDefaultValue is the fallback. SerializeValueAutomatic picks the
 * type from the runtime value instead. Overflow and format failures during parsing are rethrown as
 * a MobileException that names the text and the target type.
 */
using System;
using Newtonsoft.Json;
using System.Resources;
using System.Globalization;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Serialization;
using Evdanex.AppStudio.Model;
using System.Reactive.Linq;
using JetBrains.Annotations;
using NLog;
using static Evdanex.AppStudio.Runtime.ValidationException;
using TimeZoneConverter;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Extensions;

namespace Evdanex.AppStudio.Model
{
  public partial class MobileObjectProperty : ITemplate
  {
		#region Serializaws
    // ============================================================================================================= Serialize

		public string SerializeValue(object value) {
			return SerializeValue(Type, value);
		}

		/// <summary>
		/// Picks the type from the runtime value; any unlisted type is written as Text through
		/// ToString. int, long and double share the Decimal branch, which formats them with the
		/// invariant culture, e.g. 2.5 becomes "2.5".
		/// </summary>
		public static string SerializeValueAutomatic(object value) {
			MobileObjectType type = MobileObjectType.Text;

      if (value is Guid) {
        type = MobileObjectType.Guid;
      } else if (value is DateTime) {
        type = MobileObjectType.DateTime;
      } else if (value is bool) {
        type = MobileObjectType.Boolean;
      } else if (value is TimeSpan) {
        type = MobileObjectType.Time;
      } else if (value is byte[]) {
        type = MobileObjectType.Binary;
      } else if (value is int || value is long || value is double || value is decimal) {
        type = MobileObjectType.Decimal;
      }

      return SerializeValue(type, value);
		}

    public static string SerializeValue(MobileObjectType type, object value) {
      // Null gives null, and so does any type without a case below, such as Unknown.
      if (value != null) {
        switch (type) {
          case MobileObjectType.LongInteger:
          case MobileObjectType.Integer:
          case MobileObjectType.Double:
          case MobileObjectType.Decimal:
            return Convert.ToString(value, CultureInfo.InvariantCulture);

          case MobileObjectType.Boolean:
            // Booleans are stored as "0" or "1"; a value that is not a boxed bool throws
            // InvalidCastException.
            return ((bool)value == false) ? "0" : "1";

          case MobileObjectType.Text:
            return (value as string) ?? value.ToString();

          case MobileObjectType.Date:
            return ((DateTime)value).ToString("yyyy'-'MM'-'dd", CultureInfo.InvariantCulture);

          case MobileObjectType.Time:
            return ((TimeSpan)value).ToString("c", CultureInfo.InvariantCulture);

          case MobileObjectType.DateTime:
            // The round-trip "o" format keeps fractional seconds and, for Utc or Local values, the
            // Z or offset marker.
            return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);

          case MobileObjectType.Binary:
            return Convert.ToBase64String((byte[])value);

          case MobileObjectType.Guid:
						return value.ToString();
				}
			}
			return null;
		}
    // ============================================================================================================= DeserializeValue

		public object DeserializeValue(string serializedValue) {
			return DeserializeValue(Type, serializedValue, SerializedDefaultValue);
		}

		private static MobileException CreateDeserializeException(Exception ex, string serializedValue, MobileObjectType type) {
			return MobileException.CreateError($"{ex.Message} '{serializedValue}' => {type}", null);
		}

		/// <summary>
		/// An empty string gives null for the numeric, date, time and Guid types, because their
		/// cases break to the final return. Text returns it as is, and Binary decodes it to an
		/// empty array.
		/// </summary>
		public static object DeserializeValue(MobileObjectType type, string serializedValue, string serializedDefaultValue = null) {
			if (serializedValue != null) {
				try {
					switch (type) {
            case MobileObjectType.LongInteger:
              if (serializedValue.Length > 0) {
                return Int64.Parse(serializedValue);                
              }
              break;
            case MobileObjectType.Integer:
              if (serializedValue.Length > 0) {
                return Int32.Parse(serializedValue);
              }
              break;
            case MobileObjectType.Double:
              if (serializedValue.Length > 0) {
                return Double.Parse(serializedValue, CultureInfo.InvariantCulture);
              }
              break;
            case MobileObjectType.Decimal:
              if (serializedValue.Length > 0) {
                return Decimal.Parse(serializedValue, CultureInfo.InvariantCulture);
              }
              break;
            case MobileObjectType.Boolean:
            {
              // Only the exact texts "0" and "1" are read. Anything else, including an empty
              // string, falls back to the default's "0" or "1" and then to false.
              if(serializedValue == "0") return false;
              if(serializedValue == "1") return true;
              if (serializedDefaultValue == "0") return false;
              if (serializedDefaultValue == "1") return true;
              return false;
            }
            case MobileObjectType.Text:
              return serializedValue; // OK
            case MobileObjectType.Date:
              if (serializedValue.Length > 0) {
                // The text is parsed as a DateTimeOffset and only its calendar date as written is
                // kept; the offset and the time are dropped.
                return DateTimeOffset.Parse(serializedValue, CultureInfo.InvariantCulture).Date;
              }
              break;
            case MobileObjectType.Time:
              if (serializedValue.Length > 0) {
                return TimeSpan.Parse(serializedValue, CultureInfo.InvariantCulture);
              }
              break;
            case MobileObjectType.DateTime:
              if (serializedValue.Length > 0) {
                // The offset is discarded and the clock time is kept as written, e.g. 10:00 with a
                // +02:00 offset comes back as 10:00 with Kind Unspecified.
                return DateTimeOffset.Parse(serializedValue, CultureInfo.InvariantCulture).DateTime;
              }
              break;
            case MobileObjectType.Binary:
              return Convert.FromBase64String(serializedValue);
            case MobileObjectType.Guid:
              if (serializedValue.Length > 0) {
                return Guid.Parse(serializedValue);
              }
              break;
          }
        }
        catch (OverflowException ex) {
					throw CreateDeserializeException(ex, serializedValue, type);
				}
				catch (FormatException ex) {
					throw CreateDeserializeException(ex, serializedValue, type);
				}
			}
			return null;
		}
    #endregion Serialize/Deserialize


		#region Validate


    /// <summary>
    /// Matching is case-insensitive through ToLower, so "YES" and "True" give true; null and any
    /// other text give false.
    /// </summary>
    internal static bool Conv_String2Boolean(string val) {
			if (val != null) {
				switch (val.ToLower()) {
          case "yes":
          case "y":
          case "1":
          case "t":
          case "true":
            return true;
        }
			}
			return false;
		}
		#endregion
	}
}
