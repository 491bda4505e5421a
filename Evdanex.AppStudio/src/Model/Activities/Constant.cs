/*
 * Holds a typed literal as a serialized string plus a MobileObjectType tag, and decodes it again
 * on every read of Value. Factory methods build constants from a typed value, a runtime CLR value
 * or an already serialized string. ToJson writes the constant either as a bare JSON token or as an
 * object that also carries its other bindings. Repair folds Value and Type child bindings that
 * hold single constants back into the two properties.
 */
using System.Threading.Tasks;
using System;
using Newtonsoft.Json;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model.Activities
{
    /// <summary>
    /// Provides a method to specify a value constant.
    /// </summary>
    [ActivityCategory(ActivityCategory.Data)]
    [ActivityCategory(ActivityCategory.SimpleValue)]
    public class Constant : Activity
    {
        /// <summary>
        /// These keys are written by ToJson itself and are looked up as bindings by Repair.
        /// </summary>
        const string PropertyNameValue = "Value";
        const string PropertyNameType = "Type";

        #region Properties


        public MobileObjectType Type { get; set; }

        public string SerializedValue { get; set; }

        /// <summary>
        /// The value is not cached: each read deserializes SerializedValue with the current Type,
        /// so changing Type changes how the same string is read.
        /// </summary>
        public object Value
        {
            get { return MobileObjectProperty.DeserializeValue(Type, SerializedValue); }
            // Serialization uses the current Type, which is why Create assigns Type before Value
            // in its object initializer; initializers run in written order.
            private set { SerializedValue = MobileObjectProperty.SerializeValue(Type, value); }
        }


        #endregion

        #region Public Methods

        public static Constant Create(MobileObjectType type, object value)
        {
            return new Constant { Type = type, Value = value };
        }

        /// <summary>
        /// Maps the runtime type of the value to a MobileObjectType, for example 5L to LongInteger.
        /// A null value, or a type not listed here such as float or char, returns null instead of a
        /// constant.
        /// </summary>
        public static Constant CreateFromValue(object value)
        {
            Constant res = null;

            if (value is string)
                res = Create(MobileObjectType.Text, value);
            else if (value is int)
                res = Create(MobileObjectType.Integer, value);
            else if (value is long)
                res = Create(MobileObjectType.LongInteger, value);
            else if (value is byte[])
                res = Create(MobileObjectType.Binary, value);
            else if (value is bool)
                res = Create(MobileObjectType.Boolean, value);
            else if (value is DateTime)
                res = Create(MobileObjectType.DateTime, value);
            else if (value is decimal)
                res = Create(MobileObjectType.Decimal, value);
            else if (value is double)
                res = Create(MobileObjectType.Double, value);
            else if (value is Guid)
                res = Create(MobileObjectType.Guid, value);
            else if (value is TimeSpan)
                res = Create(MobileObjectType.Time, value);

            return res;
        }

        /// <summary>
        /// The string is stored as given and is only decoded when Value is read.
        /// </summary>
        public static Constant CreateFromSerializedValue(MobileObjectType type, string value)
        {
            return new Constant { Type = type, SerializedValue = value };
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Each execution deserializes the value again rather than reusing an earlier result.
        /// </summary>
        protected override Task<object> OnExecuteAsync(ActivityContext context)
        {
            return Task.FromResult(Value);
        }

        /// <summary>
        /// A simple constant with no bindings is written as a bare token, so an Integer 5 becomes
        /// 5. Every other constant becomes an object with Type set to "Constant", followed by its
        /// remaining bindings and then the Value key.
        /// </summary>
        public override void ToJson(JsonTextWriter writer)
        {
            if (IsSimpleValue)
            {
                if ((ActivityBindings?.Count ?? 0) == 0)
                {
                    WriteSimpleValue(writer);
                    return;
                }
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropertyNameType);
            writer.WriteValue("Constant");

            if (ActivityBindings != null)
            {
                foreach (var a in ActivityBindings)
                {
                    // Bindings named Value or Type are skipped because this method writes those
                    // keys itself.
                    if (a.Name != PropertyNameValue && a.Name != PropertyNameType)
                    {
                        writer.WritePropertyName(a.Name);
                        a.ToJson(writer);
                    }
                }
            }
            // Simple values are written without a type name, since their JSON token (boolean,
            // number, string or null) is all that is kept.
            if (!IsSimpleValue)
            {
                writer.WritePropertyName(PropertyNameType);
                writer.WriteValue(Type.ToString());
            }
            writer.WritePropertyName(PropertyNameValue);
            WriteSimpleValue(writer);
            writer.WriteEndObject();
        }

        /// <summary>
        /// True when there is no value, or when the type is Boolean, Integer or Text.
        /// </summary>
        bool IsSimpleValue
        {
            get
            {
                return SerializedValue == null || Type == MobileObjectType.Boolean || Type == MobileObjectType.Integer || Type == MobileObjectType.Text;
            }
        }

        /// <summary>
        /// A missing value becomes JSON null. Decoded bool, int and long values become native JSON
        /// tokens, and every other type, such as decimal or DateTime, is written as its serialized
        /// string.
        /// </summary>
        void WriteSimpleValue(JsonTextWriter writer)
        {
            var s = SerializedValue;

            if (s == null)
            {
                writer.WriteValue((string)null);
                return;
            }

            switch (Value)
            {
                case bool v:
                    writer.WriteValue(v);
                    break;
                case int v:
                    writer.WriteValue(v);
                    break;
                case long v:
                    writer.WriteValue(v);
                    break;
                default:
                    writer.WriteValue(s);
                    break;
            }
        }

        /// <summary>
        /// Produces text such as "(&lt;translated type name&gt;) 42", or the literal "null" when no
        /// value is stored.
        /// </summary>
        public override string GetHeaderText(Evdanex.AppStudio.Runtime.MobileHost mh, bool includeType)
        {
            if (SerializedValue != null)
                return "(" + mh.Translator[string.Format("Property.Type.{0}", Type)] + ") " + SerializedValue;
            return "null";
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// A Value binding holding exactly one Constant gives up its type and serialized value, and
        /// is then removed. The Type block runs afterwards, so a Type binding holding one Constant
        /// overrides the type just copied. Enum.Parse throws if that string is not a
        /// MobileObjectType name.
        /// </summary>
        public void Repair()
        {
            {
                var ab = GetActivityBinding(PropertyNameValue, false);
                if (ab != null && ab.Activities.Count == 1)
                {
                    if (ab.Activities[0] is Constant ac)
                    {
                        Type = ac.Type;
                        SerializedValue = ac.SerializedValue;
                        ActivityBindings.Remove(ab);
                    }
                }
            }

            {
                var ab = GetActivityBinding(PropertyNameType, false);
                if (ab != null && ab.Activities.Count == 1)
                {
                    if (ab.Activities[0] is Constant ac)
                    {
                        Type = (MobileObjectType)Enum.Parse(typeof(MobileObjectType), ac.SerializedValue);
                        ActivityBindings.Remove(ab);
                    }
                }
            }
        }
        #endregion
    }
}
