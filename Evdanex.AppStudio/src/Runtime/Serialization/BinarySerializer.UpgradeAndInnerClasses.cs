/*
 * Maps legacy type and property names from older serialized models onto current model types, and
 * supplies the helper types the binary serializer reads and writes with. TypeInfo.GetType resolves
 * a stored type name through short collection prefixes, an old namespace and the removal of
 * assembly names, then falls back to UpgradeModelType and finally UnknownType.
 * UpgradeModelProperty renames stored properties and records in a Correction the repairs that
 * UpgradeModelCorrect must later apply to the loaded objects. TypeInfo and PropertyInfoWrapper
 * cache per-type and per-property reflection data, delegates and compact names, while
 * StructBinaryReader and StructBinaryWriter share one byte format for 7-bit lengths, nullable
 * strings, GUIDs, versions and URIs. Dane holds the state of one BudujSchemat run, and ObjectTree
 * performs such a run under the serializer's lock to expose the collected objects and their
 * parents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Evdanex.AppStudio.Model;
using NLog;
using Evdanex.AppStudio.Extensions;


namespace Evdanex.AppStudio.Runtime.Serialization
{
    public partial class BinarySerializer : IDisposable
    {
        /// <summary>
        /// Flags raised by UpgradeModelProperty while old property names are mapped, so that
        /// UpgradeModelCorrect can repair the loaded objects afterwards; the same instance is
        /// passed to both.
        /// </summary>
        class Correction
        {
            /// <summary>
            /// Set when a MobileImage.Path stored LightThemeFill or DarkThemeFill; makes
            /// UpgradeModelCorrect give each Path a Fill and turn on its correction.
            /// </summary>
            public bool MobileImagePath_Fill { get; set; }
            /// <summary>
            /// Read by UpgradeModelCorrect to move a MobileStyleLayout view hint into the object's
            /// Style.Layout.
            /// </summary>
            public bool MobileStyleLayout { get; set; }
        }

        /// <summary>
        /// Maps a legacy full type name to its current model type by exact string comparison and
        /// returns null when the name is not listed; GetType calls it after Type.GetType has
        /// returned null, and a null here ends in UnknownType. Names must already have their
        /// assembly part removed: "Evdanex.AppStudio.Model.PanelLayout" matches, but the same name
        /// followed by an assembly name does not.
        /// </summary>
        static Type UpgradeModelType(string typeName)
        {
            Type result = null;
            // The '+' is the CLR separator for a nested type, so this matches the GridLength type
            // nested in GridLayoutHint.
            if (typeName == "Evdanex.AppStudio.Model.GridLayoutHint+GridLength")
            {
                result = typeof(MobileGridLength);
            }
            else if (typeName == "Evdanex.AppStudio.Model.ViewItemLabel")
            {
                result = typeof(ViewItemText);
            }
            else if (typeName == "Evdanex.AppStudio.Model.LayoutHint")
            {
                result = typeof(MobileStyleLayout);
            }
            else if (typeName == "Evdanex.AppStudio.Model.LayoutHorizontalAlignment")
            {
                result = typeof(MobileStyleLayout.HorizontalAlignmentEnum);
            }
            else if (typeName == "Evdanex.AppStudio.Model.LayoutVerticalAlignment")
            {
                result = typeof(MobileStyleLayout.VerticalAlignmentEnum);
            }
            else if (typeName == "Evdanex.AppStudio.Model.MobileScript")
            {
                result = typeof(MobileAction);
            }
            else if (typeName == "Evdanex.AppStudio.Model.PanelLayout")
            {
                result = typeof(ListLayout);
            }
            else if (typeName == "Evdanex.AppStudio.Model.EmailBinding+AttachmentBinding")
            {
                result = typeof(AttachmentConfiguration);
            }
            return result;
        }

        /// <summary>
        /// Returns the current name of a property stored under an older name for the type described
        /// by ti, or null when no rename applies; on a rename it also points pi at the matching
        /// wrapper in ti.AllProperties. Each check uses IsOfType, so it also matches classes
        /// derived from the listed one, and the checks are not exclusive: when several match, the
        /// last assignment to newName wins. Example: propName "Property" on a FilterCondition
        /// returns "PropertyName".
        /// </summary>
        static string UpgradeModelProperty(Correction correction, TypeInfo ti, string propName, ref PropertyInfoWrapper pi)
        {
            string newName = null;
            if (ti.IsOfType(typeof(ViewItemNavigationPath)) && (propName == "ViewNameForCreation")) { newName = "ViewNameForCreating"; }
            if (ti.IsOfType(typeof(FilterCondition)) && (propName == "Property")) { newName = "PropertyName"; }
            if (ti.IsOfType(typeof(MobileSequenceBinding)) && (propName == "WithinProperties")) { newName = "SeparatedByProperties"; }
            if (ti.IsOfType(typeof(FileBinding)) && (propName == "Name")) { newName = "FileName"; }

            // LightThemeFill becomes Fill, while DarkThemeFill has no target, so only the flag is
            // set and null is returned, leaving pi as passed in. Both set the flag, so
            // UpgradeModelCorrect later supplies a Fill wherever none was read.
            if (ti.IsOfType(typeof(MobileImage.Path)))
            {
                if (propName == "LightThemeFill") { correction.MobileImagePath_Fill = true; newName = "Fill"; }
                if (propName == "DarkThemeFill") { correction.MobileImagePath_Fill = true; }
            }
            // The Script-to-Action renames below use nameof on both sides, so the old Script
            // members must remain declared on these types for this method to build.
            if (ti.IsOfType(typeof(MobileAction)))
            {
                switch (propName)
                {
                    case nameof(MobileAction.ClientScript): newName = nameof(MobileAction.ClientAction); break;
                    case nameof(MobileAction.ServerScript): newName = nameof(MobileAction.ServerAction); break;
                }
            }
            if (ti.IsOfType(typeof(MobileParameter)))
            {
                if (propName == nameof(MobileParameter.Script)) { newName = nameof(MobileParameter.Action); }
            }
            if (ti.IsOfType(typeof(MobileSequence)))
            {
                switch (propName)
                {
                    case nameof(MobileSequence.PrefixScript): newName = nameof(MobileSequence.PrefixAction); break;
                    case nameof(MobileSequence.SuffixScript): newName = nameof(MobileSequence.SuffixAction); break;
                }
            }
            if (ti.IsOfType(typeof(MobilePermission)))
            {
                if (propName == nameof(MobilePermission.IsEnabledScript)) { newName = nameof(MobilePermission.IsEnabledAction); }
            }
            if (ti.IsOfType(typeof(MobileObject)))
            {
                switch (propName)
                {
                    case nameof(MobileObject.Scripts): newName = nameof(MobileObject.Actions); break;
                    case nameof(MobileObject.InteractiveScripts): newName = nameof(MobileObject.InteractiveActions); break;
                }
            }
            if (ti.IsOfType(typeof(MobileApplication)))
            {
                if (propName == nameof(MobileApplication.Scripts)) { newName = nameof(MobileApplication.Actions); }
            }
            if (ti.IsOfType(typeof(MobileMenuItem)))
            {
                if (propName == nameof(MobileMenuItem.Script)) { newName = nameof(MobileMenuItem.Action); }
            }
            if (ti.IsOfType(typeof(EditViewHint)))
            {
                if (propName == nameof(EditViewHint.TitleScript)) { newName = nameof(EditViewHint.TitleAction); }
            }
            if (ti.IsOfType(typeof(MobileObjectProperty.TypeMetadata)))
            {
                if (propName == nameof(MobileObjectProperty.TypeMetadata.ValidationScript)) { newName = nameof(MobileObjectProperty.TypeMetadata.ValidationAction); }
            }
            if (ti.IsOfType(typeof(MobileObjectProperty)))
            {
                switch (propName)
                {
                    case nameof(MobileObjectProperty.ValueChangedInteractiveScript): newName = nameof(MobileObjectProperty.ValueChangedInteractiveAction); break;
                    case nameof(MobileObjectProperty.ValueChangedScript): newName = nameof(MobileObjectProperty.ValueChangedAction); break;
                }
            }
            if (ti.IsOfType(typeof(MobileSubObject)))
            {
                if (propName == nameof(MobileSubObject.UnionKeyScript)) { newName = nameof(MobileSubObject.UnionKeyAction); }
            }
            if (ti.IsOfType(typeof(EmailBinding)))
            {
                if (propName == nameof(EmailBinding.AttachmentBindings)) { newName = nameof(EmailBinding.AttachmentConfigurations); }
            }

            // TryGetValue sets pi to null when newName is not a key, so a rename to a property
            // that is not both readable and writable leaves the caller with no wrapper, yet the
            // new name is still returned.
            if (newName != null)
            {
                ti.AllProperties.TryGetValue(newName, out pi);
            }
            return newName;
        }


        /// <summary>
        /// Applies the repairs recorded in correction to the loaded objects, once
        /// UpgradeModelProperty has seen the input; each raised flag triggers its own pass over
        /// obiekty. Null entries fail the type patterns and are skipped.
        /// </summary>
        static void UpgradeModelCorrect(Correction correction, object[] obiekty)
        {
            if (correction.MobileImagePath_Fill)
            {
                foreach (var obiekt in obiekty)
                {
                    if (obiekt is MobileImage.Path value)
                    {
                        // An existing Fill, such as one read from the old LightThemeFill, is kept;
                        // only a missing one gets the default brush, and IsCorrectionEnabled is
                        // set on every Path either way.
                        if (value.Fill == null)
                        {
                            value.Fill = MobileThemeSelectorBrush.CreateDefault();
                        }
                        value.IsCorrectionEnabled = true;
                    }
                }
            }
            if (correction.MobileStyleLayout)
            {
                foreach (var obiekt in obiekty)
                {
                    if (obiekt is IViewBuilderCacheable value)
                    {
                        // When the object carries a MobileStyleLayout among its view hints, that
                        // hint becomes the style's layout and is removed from ViewHints, so it is
                        // not kept in both places.
                        var viewHint = value.GetViewHint<MobileStyleLayout>(false);
                        if (viewHint != null)
                        {
                            value.Style.Layout = viewHint;
                            value.ViewHints.Remove(viewHint);
                        }
                    }
                }
            }
        }

        #region inner classes

        /// <summary>
        /// Builds an object list and a parallel parent list by running BudujSchemat over a graph,
        /// for looking up elements by type and walking from an element up through its ancestors.
        /// </summary>
        public class ObjectTree
        {
            private List<object> _obiekty;
            /// <summary>
            /// Handed to the new Dane as obiektyParent before the run, so BudujSchemat fills this
            /// same list instance.
            /// </summary>
            private List<object> _parents = new List<object>();

            /// <summary>
            /// Calls RestoreWriteObjectCache first, then replaces bs._bsDane with a fresh Dane
            /// inside bs._bsLock, so another thread taking the same lock cannot swap _bsDane
            /// between the run and the read of its result. The serializer's _bsDane still refers to
            /// this Dane after the constructor returns, and _obiekty takes its obiekty list, whose
            /// slot 0 is null.
            /// </summary>
            public ObjectTree(BinarySerializer bs, object graph)
            {
                bs.RestoreWriteObjectCache();

                Dane dane;
                lock (bs._bsLock)
                {
                    bs._bsDane = new Dane();
                    bs._bsDane.obiektyParent = _parents;
                    bs.BudujSchemat(graph, null, null);
                    dane = bs._bsDane;
                }
                _obiekty = dane.obiekty;
            }

            /// <summary>
            /// Filters with OfType, which drops the null in slot 0 and keeps list order; a new list
            /// is returned on each call.
            /// </summary>
            public List<T> GetElements<T>()
            {
                return _obiekty.OfType<T>().ToList();            
            }

            /// <summary>
            /// _parents has no entry for the null in slot 0, so the object at index i has its
            /// parent at _parents[i - 1]; the object at index 3, for example, maps to _parents[2].
            /// Returns null when obj is not in the list (IndexOf gives -1) and when the stored
            /// parent is null. IndexOf compares with the default equality of the elements.
            /// </summary>
            public object GetParent(object obj)
            {
                var index = _obiekty.IndexOf(obj);
                if (index > 0)
                {
                    return _parents[index - 1];
                }
                return null;
            }

            /// <summary>
            /// Collects ancestors nearest first by repeating GetParent until it returns null; the
            /// starting object is not included, and an object with no parent gives an empty list.
            /// </summary>
            public List<object> GetParents(object obj)
            {
                var list = new List<object>();
                while ((obj = GetParent(obj)) != null)
                {
                    list.Add(obj);
                }
                return list;
            }
        }

        /// <summary>
        /// Working state for one BudujSchemat run; ObjectTree creates a fresh instance for each
        /// run. obiekty starts with null at index 0, and mapObjectToId maps objects to int ids
        /// under reference equality.
        /// </summary>
        class Dane
        {
            public List<object> obiekty;
            public List<object> obiektyParent;
            public List<TypeInfo> listaTypów = new List<TypeInfo>();
            public List<PropertyInfoWrapper> listaProperties = new List<PropertyInfoWrapper>();
            public Dictionary<PropertyInfoWrapper, int> mapowanieProperties = new Dictionary<PropertyInfoWrapper, int>();

            public Dictionary<TypeInfo, List<int>> mapowanieTypów = new Dictionary<TypeInfo, List<int>>();
            public Dictionary<int, List<Tuple<int, int>>> property2ref = new Dictionary<int, List<Tuple<int, int>>>();
            public Dictionary<PropertyInfoWrapper, List<int>> valueProperties = new Dictionary<PropertyInfoWrapper, List<int>>();

            public Dictionary<object, int> mapObjectToId;

            public Dictionary<int, int[]> collection2references = new Dictionary<int, int[]>();
            public Dictionary<int, int> collection2structuresCount = new Dictionary<int, int>();
            public Dictionary<int, IList> collection2structuresObject = new Dictionary<int, IList>();
            public Dictionary<int, List<DictionaryEntryWithTypeId>> collectionDicts2structuresCount = new Dictionary<int, List<DictionaryEntryWithTypeId>>();

            /// <summary>
            /// Maps a PropertyInfo to a delegate with the same object-to-object shape as
            /// PropertyInfoWrapper.funcGetValue.
            /// </summary>
            public Dictionary<PropertyInfo, Func<object, object>> mapGetValue = new Dictionary<PropertyInfo, Func<object, object>>();

            /// <summary>
            /// Holds one dictionary key and its value, each paired with an int id.
            /// </summary>
            internal class DictionaryEntryWithTypeId
            {
                public int idKey;
                public object Key;
                public int idValue;
                public object Value;
            }

            /// <summary>
            /// The capacity of 1000 avoids early regrowth on large graphs; the null added first
            /// occupies index 0, so the first real object lands at index 1, which
            /// ObjectTree.GetParent relies on.
            /// </summary>
            public Dane()
            {
                obiekty = new List<object>(1000);
                obiekty.Add(null);
                mapObjectToId = new Dictionary<object, int>(1000, new ObjectEqualityComparer());
            }

            /// <summary>
            /// Compares by reference with ==, so two distinct objects whose Equals override reports
            /// them equal still count as different keys; hashing goes through each object's own
            /// GetHashCode.
            /// </summary>
            class ObjectEqualityComparer : IEqualityComparer<object>
            {
                public int GetHashCode(object obj)
                {
                    return obj.GetHashCode();
                }

                public bool Equals(object obj1, object obj2)
                {
                    return obj1 == obj2;
                }
            }
        }

        /// <summary>
        /// Wraps a PropertyInfo with an overridable name and type, an optional substitute type for
        /// struct reading, and cached get and set delegates; the TypeInfo constructor builds one
        /// for each property that has both a getter and a setter.
        /// </summary>
        public class PropertyInfoWrapper
        {
            public PropertyInfoWrapper(PropertyInfo PropertyInfo)
            {
                this.PropertyInfo = PropertyInfo;
            }

            public PropertyInfo PropertyInfo { get; set; }

            /// <summary>
            /// Name is taken from PropertyInfo.Name on first read and then cached; the internal
            /// setter replaces it, and setting null makes the next read fall back to PropertyInfo
            /// again.
            /// </summary>
            private string _Name;
            public string Name
            {
                get
                {
                    if (_Name == null)
                    {
                        _Name = PropertyInfo?.Name;
                    }
                    return _Name;
                }
                internal set
                {
                    _Name = value;
                }
            }

            public int DataSize { get; internal set; }

            /// <summary>
            /// Cached the same way as Name; ConfigureProperty overwrites it with TProperty, after
            /// which the PropertyInfo's own type is no longer consulted.
            /// </summary>
            private Type _PropertyType;
            public Type PropertyType
            {
                get
                {
                    if (_PropertyType == null)
                    {
                        _PropertyType = PropertyInfo?.PropertyType;
                    }
                    return _PropertyType;
                }
                internal set
                {
                    _PropertyType = value;
                }
            }

            /// <summary>
            /// When set, Get_StructDeserializator reads the value as this type instead of as
            /// PropertyType.
            /// </summary>
            public Type StructPropertyType { get; internal set; }

            /// <summary>
            /// Queries attributes, inherited ones included, on every read rather than caching the
            /// answer, and needs a non-null PropertyInfo; TypeInfo uses it to choose the Properties
            /// array.
            /// </summary>
            public bool HasDataMemberAttribute
            {
                get
                {
                    return PropertyInfo.GetCustomAttributes(true).Where(x => x is DataMemberAttribute).FirstOrDefault() != null;
                }
            }

            /// <summary>
            /// Passed to the MobileParameter constructor when a string is read for a
            /// MobileParameter property.
            /// </summary>
            public MobileParameterType MobileParameterType { get; internal set; }

            private System.Reflection.TypeInfo _ti;
            /// <summary>
            /// Cached from PropertyType on first read; a later change to PropertyType does not
            /// refresh it.
            /// </summary>
            public System.Reflection.TypeInfo ReflectionPropertyTypeInfo
            {
                get
                {
                    if (_ti == null)
                    {
                        _ti = PropertyType?.GetTypeInfo();
                    }
                    return _ti;
                }
            }

            /// <summary>
            /// Returns a reading function for this property. With StructPropertyType set, the
            /// lambda looks up that type's deserializer on each call and, when the property is a
            /// MobileParameter read as a string, wraps the text as new
            /// MobileParameter(MobileParameterType, text); any other pairing returns the value as
            /// read. Without it, the deserializer for PropertyType is returned directly. The lambda
            /// reads the wrapper's properties when invoked, not when created.
            /// </summary>
            public Func<StructBinaryReader, object> Get_StructDeserializator(BinarySerializer bs)
            {
                if (StructPropertyType != null)
                {
                    return (StructBinaryReader sbr) =>
                    {
                        var value = bs.GetDeserializator(StructPropertyType)(sbr);
                        if ((PropertyType == typeof(MobileParameter)) && (StructPropertyType == typeof(string)))
                        {
                            value = new MobileParameter(MobileParameterType, value as string);
                        }
                        return value;
                    };
                }
                return bs.GetDeserializator(PropertyType);
            }

            /// <summary>
            /// ConfigureProperty can fill these with typed wrappers; Get_SetValueMethod builds a
            /// setter from PropertyInfo only while actionSetValue is still null.
            /// </summary>
            public Action<object, object> actionSetValue;
            public Func<object, object> funcGetValue;

            /// <summary>
            /// Builds the setter once through CreateSetValueMethod and caches it in actionSetValue,
            /// so a setter installed by ConfigureProperty is returned unchanged.
            /// </summary>
            public Action<object, object> Get_SetValueMethod(BinarySerializer bs)
            {
                if (actionSetValue == null)
                {
                    actionSetValue = CreateSetValueMethod(PropertyInfo);
                }

                return actionSetValue;
            }
        }

        /// <summary>
        /// BinaryReader using UTF-8 with leaveOpen set, so disposing the reader leaves the stream
        /// open; each read method mirrors a StructBinaryWriter method.
        /// </summary>
        public class StructBinaryReader : BinaryReader
        {
            public StructBinaryReader(Stream input) : base(input, Encoding.UTF8, true) { }

            /// <summary>
            /// Reads an int stored 7 bits per byte, lowest group first, with the high bit meaning
            /// another byte follows: bytes 0xAC 0x02 give 0x2C + (0x02 &lt;&lt; 7) = 44 + 256 =
            /// 300. At most five bytes are read (shifts 0, 7, 14, 21, 28), and a fifth byte with
            /// the high bit set throws FormatException. Negative values arrive as five bytes, so FF
            /// FF FF FF 0F decodes to -1.
            /// </summary>
            public int Read7BitEncodedInt32()
            {
                int result = 0;
                int num = 0;
                while (true)
                {
                    if (num == 35)
                    {
                        break;
                    }
                    var b = ReadByte();
                    result |= ((b & 127) << num);
                    num += 7;
                    if ((b & 128) == 0)
                    {
                        return result;
                    }
                }
                throw new FormatException("Too many bytes in what should have been a 7 bit encoded Int32.");
            }

            /// <summary>
            /// Reads length-prefixed bytes as written by WriteByteArray: a negative length gives
            /// null and 0 gives an empty array. When maxSize is not -1 and the length exceeds it,
            /// IndexOutOfRangeException is thrown before any data is read. ReadBytes can return
            /// fewer bytes than size when the stream ends early.
            /// </summary>
            public byte[] ReadByteArray(int maxSize = -1)
            {
                var size = Read7BitEncodedInt32();
                if (size < 0)
                {
                    return null;
                }
                if (size == 0)
                {
                    return new byte[0];
                }
                if ((maxSize != -1) && (maxSize < size))
                    throw new IndexOutOfRangeException(nameof(maxSize));
                return ReadBytes(size);
            }

            /// <summary>
            /// Reads the 16 raw bytes that Write(Guid) produces from Guid.ToByteArray, with no
            /// length prefix.
            /// </summary>
            public Guid ReadGuid()
            {
                return new Guid(base.ReadBytes(0x10));
            }

            /// <summary>
            /// A leading false means null; otherwise a string follows in the format of ReadString.
            /// </summary>
            public string ReadNullableString()
            {
                var falseval = ReadBoolean();
                if (!falseval)
                {
                    return null;
                }
                return ReadString();
            }

            /// <summary>
            /// base.ReadString reads a 7-bit byte count followed by UTF-8 bytes, which is the
            /// layout the writer's Write(string) produces through WriteByteArray. Strings of up to
            /// 64 characters are interned, so repeated short names share one instance; longer ones
            /// are returned as read.
            /// </summary>
            public override string ReadString()
            {
                var s = base.ReadString();
                return s.Length > 64 ? s : string.Intern(s);
            }

            /// <summary>
            /// Reads four components in the form chosen by sevenBitEncoded, which must match the
            /// flag used when writing. A Version built from two or three parts reports -1 for the
            /// missing ones, so build -1 returns a two-part Version and revision -1 a three-part
            /// one; 1, 2, -1, -1 gives 1.2, whose Build and Revision read as -1 again.
            /// </summary>
            public Version ReadVersion(bool sevenBitEncoded)
            {
                int major, minor, build, revision;
                if (sevenBitEncoded)
                {
                    major = Read7BitEncodedInt32();
                    minor = Read7BitEncodedInt32();
                    build = Read7BitEncodedInt32();
                    revision = Read7BitEncodedInt32();
                }
                else
                {
                    major = ReadInt32();
                    minor = ReadInt32();
                    build = ReadInt32();
                    revision = ReadInt32();
                }
                if (build == -1)
                {
                    return new Version(major, minor);
                }
                if (revision == -1)
                {
                    return new Version(major, minor, build);
                }
                return new Version(major, minor, build, revision);
            }

            /// <summary>
            /// A leading boolean chooses between null and a string passed to the Uri constructor.
            /// </summary>
            public Uri ReadUri()
            {
                if (base.ReadBoolean())
                {
                    return new Uri(ReadString());
                }
                return null;
            }

        }

        /// <summary>
        /// BinaryWriter using UTF-8 with leaveOpen set; each method pairs with a read method in
        /// StructBinaryReader.
        /// </summary>
        public class StructBinaryWriter : BinaryWriter
        {
            public StructBinaryWriter(Stream output) : base(output, Encoding.UTF8, true) { }

            /// <summary>
            /// Casting to uint lets the loop end for negatives: -1 becomes 0xFFFFFFFF and is
            /// written as FF FF FF FF 0F. While 128 or more remains, each byte carries the low 7
            /// bits with the high bit set, so 300 is written as 0xAC then 0x02.
            /// </summary>
            public void Write7BitEncodedInt32(int value)
            {
                var uValue = (uint)value;
                while (uValue >= 128)
                {
                    base.Write((byte)(uValue | 128));
                    uValue >>= 7;
                }
                base.Write((byte)uValue);
            }

            /// <summary>
            /// null is written as length -1, five bytes, which ReadByteArray turns back into null;
            /// an empty array writes only a zero length. The data itself goes out through
            /// BinaryWriter.Write(byte[]), which adds no prefix of its own.
            /// </summary>
            public void WriteByteArray(byte[] data)
            {
                if (data == null)
                {
                    Write7BitEncodedInt32(-1);
                }
                else
                {
                    WriteBufferSize(data.Length);
                    Write(data);
                }
            }

            public void WriteBufferSize(int size = 0)
            {
                Write7BitEncodedInt32(size);
            }

            /// <summary>
            /// Writes a presence flag, then the string through the Write(string) override.
            /// </summary>
            public void WriteNullableString(string value)
            {
                if (value == null)
                {
                    base.Write(false);
                }
                else
                {
                    base.Write(true);
                    Write(value);
                }
            }

            /// <summary>
            /// Writes the 16 bytes from Guid.ToByteArray through BinaryWriter.Write(byte[]), which
            /// adds no length, matching ReadGuid.
            /// </summary>
            public void Write(Guid data)
            {
                Write(data.ToByteArray());
            }

            /// <summary>
            /// Replaces BinaryWriter's string format with a 7-bit byte count plus UTF-8 bytes via
            /// WriteByteArray; because the count is in bytes, not characters, base.ReadString reads
            /// it back. Encoding.UTF8.GetBytes throws on null, so null strings go through
            /// WriteNullableString.
            /// </summary>
            public override void Write(string data)
            {
                var value = Encoding.UTF8.GetBytes(data);
                WriteByteArray(value);
            }

            /// <summary>
            /// Writes Build and Revision as they are, -1 included for a Version built from fewer
            /// parts; in 7-bit form each -1 costs five bytes, so 1.2 takes 1 + 1 + 5 + 5 = 12 bytes
            /// against 16 in the fixed form.
            /// </summary>
            public void Write(Version data, bool sevenBitEncoded)
            {
                if (sevenBitEncoded)
                {
                    Write7BitEncodedInt32(data.Major);
                    Write7BitEncodedInt32(data.Minor);
                    Write7BitEncodedInt32(data.Build);
                    Write7BitEncodedInt32(data.Revision);
                }
                else
                {
                    base.Write(data.Major);
                    base.Write(data.Minor);
                    base.Write(data.Build);
                    base.Write(data.Revision);
                }
            }

            /// <summary>
            /// null writes false; otherwise true and the Uri's ToString text, which ReadUri passes
            /// to new Uri.
            /// </summary>
            public void Write(Uri value)
            {
                if (value == null)
                {
                    base.Write(false);
                }
                else
                {
                    base.Write(true);
                    Write(value.ToString());
                }
            }
        }

        /// <summary>
        /// Serialization metadata for one Type: a compact Name, whether it is written by reference
        /// or as a collection, its readable and writable properties, and cached factory delegates.
        /// Name and GetType are inverse mappings for the short collection forms.
        /// </summary>
        public class TypeInfo
        {
            public Type Type { get; protected set; }
            public bool IsArray { get { return Type.IsArray; } }

            public string Name { get; protected set; }
            public bool IsReference { get; protected set; }
            public bool IsCollection { get; protected set; }
            public Type[] GenericArguments { get; set; }

            public bool IsCustomSerialized { get; protected set; }

            public Dictionary<string, PropertyInfoWrapper> AllProperties { get; protected set; }
            public PropertyInfoWrapper[] Properties { get; protected set; }
            public int DataSize { get; internal set; }

            private System.Reflection.TypeInfo _ti;
            public System.Reflection.TypeInfo ReflectionTypeInfo
            {
                get
                {
                    if (_ti == null)
                    {
                        _ti = Type?.GetTypeInfo();
                    }
                    return _ti;
                }
            }

            bool? _IsGenericCountedCollection;

            /// <summary>
            /// Cached on first read; true only for constructed List&lt;&gt;, Dictionary&lt;,&gt;
            /// and ObservableCollection&lt;&gt;, the types CreateInstance(int) can build besides
            /// arrays.
            /// </summary>
            public bool IsGenericCountedCollection
            {
                get
                {
                    if (!_IsGenericCountedCollection.HasValue)
                    {
                        var result = false;
                        if (ReflectionTypeInfo.IsGenericType)
                        {
                            var genDef = Type.GetGenericTypeDefinition();
                            if ((genDef == typeof(List<>)) || (genDef == typeof(Dictionary<,>)) || (genDef == typeof(ObservableCollection<>)))
                            {
                                result = true;
                            }
                        }
                        _IsGenericCountedCollection = result;
                    }
                    return _IsGenericCountedCollection.Value;
                }
            }

            public bool IsCountedCollection { get { return IsArray || IsGenericCountedCollection; } }

            /// <summary>
            /// Either delegate can come from a constructor overload; otherwise each is built on
            /// first use and cached.
            /// </summary>
            Func<int, object> funcCreateInstanceCount;
            Func<object> funcCreateInstance;

            /// <summary>
            /// '+' separates nested type names in CLR names; replacing it gives C# dotted syntax
            /// for the result of NormalizeTypeForCSharp.
            /// </summary>
            public string CSharpName { get { return NormalizeTypeForCSharp(Type).Replace("+", "."); } }

            /// <summary>
            /// Builds a counted collection for the given size and caches the factory on first call.
            /// Arrays get that length; List&lt;&gt; and Dictionary&lt;,&gt; receive the count as
            /// capacity through their int constructor; ObservableCollection&lt;&gt; ignores the
            /// count and uses funcCreateInstance when one is already set, else its parameterless
            /// constructor. Any other type throws InvalidOperationException. A factory passed to
            /// the constructor is used as given, without these checks.
            /// </summary>
            public object CreateInstance(int count)
            {
                if (funcCreateInstanceCount == null)
                {
                    if (IsArray)
                    {
                        funcCreateInstanceCount = (c) => Array.CreateInstance(Type.GetElementType(), c);
                    }
                    else if (IsGenericCountedCollection)
                    {
                        if ((Type.GetGenericTypeDefinition() == typeof(ObservableCollection<>)) && (funcCreateInstance != null))
                        {
                            funcCreateInstanceCount = (c) =>
                            {
                                return funcCreateInstance();
                            };
                        }
                        else
                        {
                            funcCreateInstanceCount = CreateConstructorWithCapacity(Type);
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("Not CountedCollection");
                    }
                }
                return funcCreateInstanceCount(count);
            }

            /// <summary>
            /// ObservableCollection&lt;&gt; has no capacity constructor, so it is created empty;
            /// other types receive the capacity as their single constructor argument through
            /// Activator.
            /// </summary>
            static Func<int, object> CreateConstructorWithCapacity(Type type)
            {
                if (type.GetGenericTypeDefinition() == typeof(ObservableCollection<>))
                {
                    return (capacity) => Activator.CreateInstance(type);
                }
                else
                {
                    return (capacity) => Activator.CreateInstance(type, new object[] { capacity });
                }
            }

            /// <summary>
            /// Needs a public parameterless constructor unless a factory was supplied; the delegate
            /// is cached after first use.
            /// </summary>
            public object CreateInstance()
            {
                if (funcCreateInstance == null)
                {
                    funcCreateInstance = CreateConstructor(Type);
                }
                return funcCreateInstance();
            }

            static Func<object> CreateConstructor(Type type)
            {
                return () => Activator.CreateInstance(type);
            }

            /// <summary>
            /// Short prefixes produced by the constructor and parsed by GetType; the Full strings
            /// are how CLR names of List&lt;&gt; and ObservableCollection&lt;&gt; begin, and
            /// GetType accepts those too. Short names carry no closing bracket, so
            /// List&lt;string&gt; becomes "*L&lt;System.String".
            /// </summary>
            static string prefixList = "*L<";
            static string prefixListFull = "System.Collections.Generic.List`1[[";
            static string prefixObservableCollection = "*OC<";
            static string prefixObservableCollectionFull = "System.Collections.ObjectModel.ObservableCollection`1[[";
            static string prefixDictionary = "*D<";

            static Dictionary<string, Type> registeredTypes = new Dictionary<string, Type>();
            /// <summary>
            /// Names starting with this namespace are moved to the Evdanex.AppStudio. namespace
            /// before lookup.
            /// </summary>
            const string oldNamespace = "Evdanex.MobileConnector.";

            /// <summary>
            /// Assembly names that RemoveKnownAssemblyNames strips, leaving the namespace-qualified
            /// type name.
            /// </summary>
            static string[] knownAssemblyNames = new string[] {
                              "System.Private.CoreLib",
                              "mscorlib",
                              "System.Collections",
                              "Evdanex.AppStudio",
                              "Evdanex.AppStudio.Model"
                              };

            /// <summary>
            /// Resolves a stored type name to a Type. After known assembly names are removed, a
            /// name starting with '*' is read as a short collection name whose arguments are
            /// resolved recursively, with "*D&lt;A;B" split on ';' into key and value. Other names
            /// are moved off the old namespace, unwrapped from the full List or
            /// ObservableCollection form, or remapped for the DataItem types, then looked up with
            /// Type.GetType and then UpgradeModelType. An unresolved name is logged as a warning
            /// and yields typeof(UnknownType), never null.
            /// </summary>
            public static Type GetType(string typeName)
            {
                typeName = RemoveKnownAssemblyNames(typeName);


                // A '*' name with none of the three prefixes falls through to Type.GetType below.
                if (typeName[0] == '*')
                {
                    if (typeName.StartsWith(prefixList))
                    {
                        typeName = typeName.Substring(prefixList.Length);
                        return typeof(List<>).MakeGenericType(new Type[] { GetType(typeName) });
                    }
                    if (typeName.StartsWith(prefixObservableCollection))
                    {
                        typeName = typeName.Substring(prefixObservableCollection.Length);
                        return typeof(ObservableCollection<>).MakeGenericType(new Type[] { GetType(typeName) });
                    }
                    if (typeName.StartsWith(prefixDictionary))
                    {
                        typeName = typeName.Substring(prefixDictionary.Length);
                        string[] types = typeName.Split(';');
                        return typeof(Dictionary<,>).MakeGenericType(new Type[] { GetType(types[0]), GetType(types[1]) });
                    }
                }
                else
                {
                    // Replace changes every occurrence, generic arguments included, and the
                    // recursive call starts resolution over on the new name.
                    if (typeName.StartsWith(oldNamespace))
                    {
                        typeName = typeName.Replace(oldNamespace, "Evdanex.AppStudio.");
                        return GetType(typeName);
                    }
                    else if (typeName.StartsWith(prefixListFull))
                    {
                        // The length minus 2 drops the closing "]]", so
                        // "System.Collections.Generic.List`1[[System.String]]" leaves
                        // "System.String".
                        typeName = typeName.Substring(prefixListFull.Length, typeName.Length - prefixListFull.Length - 2);
                        return typeof(List<>).MakeGenericType(new Type[] { GetType(typeName) });
                    }
                    else if (typeName.StartsWith(prefixObservableCollectionFull))
                    {
                        typeName = typeName.Substring(prefixObservableCollectionFull.Length, typeName.Length - prefixObservableCollectionFull.Length - 2);
                        return typeof(ObservableCollection<>).MakeGenericType(new Type[] { GetType(typeName) });
                    }

                    // These two names map to the full names of the DataItem and DataItemProperty
                    // classes this code is built against.
                    if (typeName == "Evdanex.AppStudio.Model.DataItem")
                    {
                        typeName = typeof(DataItem).FullName;
                    }
                    else if (typeName == "Evdanex.AppStudio.Model.DataItemProperty")
                    {
                        typeName = typeof(DataItemProperty).FullName;
                    }
                }

                // Type.GetType(string) returns null rather than throwing for a name it cannot
                // find, which lets the fallbacks run.
                var result = Type.GetType(typeName) ?? UpgradeModelType(typeName);
                if (result == null)
                {
                    Log.Warn("Unknown type: {0}", typeName);
                    result = typeof(UnknownType);
                }
                return result;
            }


            /// <summary>
            /// For each listed assembly, removes ", Name" at the very end and turns ", Name]"
            /// inside generic arguments into "]".
            /// "System.Collections.Generic.List`1[[System.String, System.Private.CoreLib]],
            /// System.Private.CoreLib" thus becomes
            /// "System.Collections.Generic.List`1[[System.String]]"; unlisted assembly names are
            /// kept.
            /// </summary>
            static string RemoveKnownAssemblyNames(string typeName)
            {
                foreach (var name in knownAssemblyNames)
                {
                    var full = ", " + name;
                    if (typeName.EndsWith(full))
                    {
                        typeName = typeName.Remove(typeName.Length - full.Length);
                    }

                    full += "]";
                    if (typeName.Contains(full))
                    {
                        typeName = typeName.Replace(full, "]");
                    }
                }
                return typeName;
            }

            /// <summary>
            /// Removes each ", Version=…" section up to the next ']' or, when none follows, to the
            /// end, taking Culture and PublicKeyToken with it, then strips known assembly names.
            /// "System.String, System.Private.CoreLib, Version=…, Culture=neutral,
            /// PublicKeyToken=…" becomes "System.String".
            /// </summary>
            static string ShrinkName(string name)
            {
                var idx = 0;
                while ((idx = name.IndexOf(", Version=")) > 0)
                {
                    var last = name.IndexOf(']', idx);
                    if (last >= 0)
                    {
                        name = name.Remove(idx, last - idx);
                    }
                    else
                    {
                        name = name.Remove(idx);
                    }
                }
                return RemoveKnownAssemblyNames(name);
            }

            /// <summary>
            /// True when type is this Type or one of its base classes; interfaces are not checked,
            /// and the BaseType walk ends at null above object.
            /// </summary>
            public bool IsOfType(Type type)
            {
                var t = this.Type;
                while (t != null)
                {
                    if (t == type)
                    {
                        break;
                    }
                    t = t.BaseType;
                }
                return t == type;
            }

            /// <summary>
            /// Supplies a ready factory, which the lazy builders then leave in place.
            /// </summary>
            public TypeInfo(Type type, Func<object> funcCreateInstance) : this(type)
            {
                this.funcCreateInstance = funcCreateInstance;
            }

            public TypeInfo(Type type, Func<int, object> funcCreateInstanceCount) : this(type)
            {
                this.funcCreateInstanceCount = funcCreateInstanceCount;
            }

            /// <summary>
            /// Name starts as the assembly-qualified name and is shrunk. Classes count as
            /// references unless Serializers2 has an entry for the type. Reference arrays and
            /// constructed List&lt;&gt;, ObservableCollection&lt;&gt; and Dictionary&lt;,&gt; are
            /// marked as collections and given short names, so List&lt;string&gt; ends as
            /// "*L&lt;System.String". Collections are custom serialized and get no property tables,
            /// leaving AllProperties and Properties null; other types list properties with getter
            /// and setter, and Properties keeps those marked with DataMemberAttribute.
            /// </summary>
            public TypeInfo(Type type)
            {
                this.Type = type;
                var ti = ReflectionTypeInfo;

                this.Name = Type.AssemblyQualifiedName;
                this.IsReference = ti.IsClass;
                if (IsReference && BinarySerializer.Serializers2.ContainsKey(type))
                {
                    IsReference = false;
                }
                this.Name = ShrinkName(Name);

                if (IsReference)
                {
                    if (Type.IsArray)
                    {
                        IsCollection = true;
                    }
                    else if (ti.IsGenericType)
                    {
                        GenericArguments = ti.GenericTypeArguments;
                        // The Name tested here is already shrunk, so it begins with the CLR form
                        // the Full prefix describes.
                        if (Name.StartsWith(prefixListFull))
                        {
                            IsCollection = true;
                            Name = prefixList + ShrinkName(GenericArguments[0].AssemblyQualifiedName);
                        }
                        else if (Name.StartsWith(prefixObservableCollectionFull))
                        {
                            IsCollection = true;
                            Name = prefixObservableCollection + ShrinkName(GenericArguments[0].AssemblyQualifiedName);
                        }
                        else if (Name.StartsWith("System.Collections.Generic.Dictionary`2[["))
                        {
                            IsCollection = true;
                            // Dictionary arguments are joined with ';', the separator GetType
                            // splits on.
                            Name = prefixDictionary + String.Join(";", GenericArguments.Select(ga => ShrinkName(ga.AssemblyQualifiedName)).ToArray());
                        }
                    }
                }

                this.DataSize = GetTypeSize(type, ti);

                this.IsCustomSerialized = this.IsCollection;

                if (!IsCustomSerialized)
                {
                    var properties = type.GetRuntimeProperties();
                    AllProperties = properties.Where(pi => pi.CanRead && pi.CanWrite)
                                              .Select(pi => new PropertyInfoWrapper(pi))
                                              .ToDictionary(pi => pi.PropertyInfo.Name, pi => pi);
                    Properties = AllProperties.Values.Where(property => property.HasDataMemberAttribute).ToArray();
                }
            }
        }

        /// <summary>
        /// TypeInfo for a type known at compile time, letting ConfigureProperty install strongly
        /// typed accessors.
        /// </summary>
        public class TypeInfo<T> : TypeInfo
        {
            public TypeInfo() : base(typeof(T))
            {
            }

            public TypeInfo(Func<object> funcCreateInstance) : base(typeof(T), funcCreateInstance)
            {
            }

            public TypeInfo(Func<int, object> funcCreateInstanceCount) : base(typeof(T), funcCreateInstanceCount)
            {
            }

            public T TypeForName;

            /// <summary>
            /// Looks up pn among readable and writable properties and does nothing when it is
            /// absent. Non-null delegates are wrapped with casts and replace existing ones, and
            /// PropertyType becomes TProperty, which then drives Get_StructDeserializator; a
            /// ReflectionPropertyTypeInfo that was already read is not refreshed.
            /// </summary>
            public void ConfigureProperty<TProperty>(string pn, Func<T, TProperty> funcGetValue, Action<T, TProperty> actionSetValue)
            {
                if (AllProperties.TryGetValue(pn, out var pi))
                {
                    if (funcGetValue != null)
                    {
                        pi.funcGetValue = (o) => funcGetValue((T)o);
                    }
                    if (actionSetValue != null)
                    {
                        pi.actionSetValue = (o, v) => actionSetValue((T)o, (TProperty)v);
                    }
                    pi.PropertyType = typeof(TProperty);
                }
            }
        }

        /// <summary>
        /// Returned by GetType for names that neither Type.GetType nor UpgradeModelType resolves,
        /// so callers receive a type instead of null.
        /// </summary>
        public class UnknownType { }
        #endregion
    }
}
