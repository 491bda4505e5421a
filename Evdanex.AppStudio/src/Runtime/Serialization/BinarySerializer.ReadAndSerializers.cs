/*
 * Rebuilds an object graph from a binary stream laid out in sections: a type table that gives
 * instance counts and property ids, then reference property links, then struct property values,
 * then collection contents. Every object is addressed by its index in one flat array, where slot 0
 * stands for null. Reader and writer delegates are built per type on demand and kept in instance
 * dictionaries. SaveCache copies new entries into shared, format-specific tables, and the Restore
 * methods copy those tables back, under a lock. Failed property casts go to ResolveInvalidCast,
 * which queues conversion actions in the caller's list instead of applying them at once.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.Counters;
using Evdanex.AppStudio.Model;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using TimeZoneConverter;

namespace Evdanex.AppStudio.Runtime.Serialization
{
    public partial class BinarySerializer : IDisposable
    {
        /// <summary>
        /// Returns true with result null when the stream holds no types. Returns true with result
        /// set when the first type is a value type, and then obiekty stays null. Returns false once
        /// the whole graph is read: result stays null and obiekty holds every created instance.
        /// </summary>
        private bool ReadObjectInternalFast(Stream dataStream, BinarySerializer.Correction correction, List<Func<Task>> resolveActions, bool allowNullableArrays, out object result, out object[] obiekty)
        {
            // Both out parameters must be assigned before any of the early returns below.
            result = null;
            obiekty = null;
            using (StructBinaryReader stream_br = new StructBinaryReader(dataStream))
            {
                // Read a number of types.
                int typeCount = stream_br.Read7BitEncodedInt32();
                // A zero type count is an empty payload, so both outputs stay null.
                if (typeCount == 0)
                {
                    return true;
                }
                if (typeCount < 0)
                {
                    throw new InvalidDataException("Invalid type count: " + typeCount);
                }

                // Order matters here: values in object-reference dictionaries name their type by
                // its position in this list.
                List<TypeInfo> objTypeDataList = new List<TypeInfo>();
                using (var timeCounter = new TimeCounter("BinarySerializer.ReadObject", false, null))
                {
                    // Maps each stream property id to its wrapper, or to null when the property is
                    // unknown. The later sections look ids up with the indexer, so an id that was
                    // never declared in the type table throws KeyNotFoundException there.
                    Dictionary<int, PropertyInfoWrapper> originalPropMap = new Dictionary<int, PropertyInfoWrapper>(); //map should contain EVERY propotyID that was serialized
                    // Keeps the name and recorded byte size of properties this model does not
                    // have, so that their values can be skipped later.
                    Dictionary<int, PropertyInfoWrapper> unknownPropMap = new Dictionary<int, PropertyInfoWrapper>();

                    // Instances are appended in type-table order, so indexes follow from the
                    // counts. For example, type A with 2 objects and then type B with 3 puts A at
                    // 1..2 and B at 3..5.
                    List<object> objectsList = new List<object>(1000) { null }; //First object is null, index 0 means (object) null reference;
                    
                    for (int cnt = 0; cnt < typeCount; cnt++)
                    {
                        // Read a type name.
                        var ti = GetTypeInfo(stream_br.ReadString());
                        // From V7 on, each type entry carries a data size after its name.
                        if (currentFormat >= DataFormat.V7)
                        {
                            ti.DataSize = stream_br.Read7BitEncodedInt32();
                        }
                        objTypeDataList.Add(ti);
                        // Only the first type is named in the timing mark.
                        if (cnt == 0) timeCounter.Mark(string.Format("Object: {0} (Types count: {1})", ti.Name, typeCount));
                        
                        if (ti.IsReference)
                        {
                            // Reference types list how many instances to create now. Their
                            // property values are filled in by the later sections.
                            int objCount = stream_br.Read7BitEncodedInt32();
                            // For counted collections, each instance is preceded by its own count,
                            // which is passed to CreateInstance. For example, objCount 2 with
                            // counts 3 and 0 creates two instances built with 3 and 0.
                            if (ti.IsCountedCollection)
                            {
                                for (int i = 0; i < objCount; i++)
                                {
                                    int count = stream_br.Read7BitEncodedInt32();
                                    objectsList.Add(ti.CreateInstance(count));
                                }
                            }
                            else
                            {
                                for (int i = 0; i < objCount; i++) objectsList.Add(ti.CreateInstance());
                            }
                        }
                        else
                        {
                            // A value type in first position means the payload is a single value.
                            // It is read with its deserializer and returned, and no other sections
                            // are read. Value types in later positions create no objects.
                            if (cnt == 0)
                            {
                                result = GetDeserializator(ti.Type).Invoke(stream_br);
                                return true;
                            }
                        } //else

                        if (ti.Properties != null)
                        {
                            // The property table pairs a stream-local id with a name. Values in
                            // the later sections refer to the id, not the name.
                            int propCount = stream_br.Read7BitEncodedInt32();
                            for (int cnt2 = 0; cnt2 < propCount; cnt2++)
                            {
                                int propId = stream_br.Read7BitEncodedInt32();
                                string propName = stream_br.ReadString();
                                int dataSize = 0;
                                // From V8 on, each property carries its value size, which is used
                                // to skip values of unknown properties.
                                if (currentFormat >= DataFormat.V8)
                                {
                                    dataSize = stream_br.Read7BitEncodedInt32();
                                }
                                PropertyInfoWrapper pi;
                                ti.AllProperties.TryGetValue(propName, out pi);
                                // A name missing from the model is passed to UpgradeModelProperty,
                                // which may set pi to a replacement property and return that
                                // property's name.
                                if (pi == null)
                                {
                                    string newPropName = UpgradeModelProperty(correction, ti, propName, ref pi);
                                    if (pi == null)
                                    {
                                        unknownPropMap[propId] = new PropertyInfoWrapper(null) { Name = propName, DataSize = dataSize };
                                    }
                                    else
                                    {
                                        // The later type-specific checks must compare against the
                                        // replacement name, not the name read from the stream.
                                        propName = newPropName; //UpgradeModelProperty sets new propName 
                                    }
                                }
                                //Patch : ContentType is string in constant fx
                                if (pi != null)
                                {
                                    // These assignments change the wrapper object held in pi
                                    // itself, so the overrides stay on it after this read.
                                    if (ti.Type == typeof(Evdanex.AppStudio.Model.MobileObjectProperty.BinaryTypeMetadata) && propName == nameof(Evdanex.AppStudio.Model.MobileObjectProperty.BinaryTypeMetadata.ContentType))
                                    {
                                        pi.StructPropertyType = typeof(string);
                                        pi.MobileParameterType = MobileParameterType.Constant;
                                    }
                                    else if (ti.Type == typeof(Evdanex.AppStudio.Model.FileBinding))
                                    {
                                        // Three FileBinding properties are switched to string
                                        // values of DataItem parameter type.
                                        if (propName == nameof(FileBinding.DataSourceId) || propName == nameof(FileBinding.IsReadOnly) || propName == nameof(FileBinding.FileName))
                                        {
                                            pi.StructPropertyType = typeof(string);
                                            pi.MobileParameterType = MobileParameterType.DataItem;
                                        }
                                    }
                                }
                                // The id is stored even when pi is null, so the later sections can
                                // find it and skip its values instead of failing on the lookup.
                                originalPropMap[propId] = pi;
                            }
                        }
                    } //for (int cnt = 0; cnt < typeCount; cnt++)
                    // The array is used for checked type-index lookups in the object-reference
                    // dictionary section.
                    TypeInfo[] objTypeData = objTypeDataList.ToArray();
                    timeCounter.Mark("Metadata read");

                    // The object set is fixed from here on. Every index read later is checked
                    // against this array's length by ReadIndex.
                    obiekty = objectsList.ToArray();
                    timeCounter.Mark("Metadata to array");

                    // Read object ref properties.
                    int objRefPropCount = stream_br.Read7BitEncodedInt32();
                    for (int cnt2 = 0; cnt2 < objRefPropCount; cnt2++)
                    {
                        int propId = stream_br.Read7BitEncodedInt32();
                        PropertyInfoWrapper pi = originalPropMap[propId];
                        int count = stream_br.Read7BitEncodedInt32();
                        Action<object, object> setValue = null;
                        // For an unknown property, setValue stays null. The pairs are still read
                        // to keep the stream aligned, but nothing is assigned.
                        if (pi != null)
                        {
                            setValue = pi.Get_SetValueMethod(this);
                        }
                        for (int i = 0; i < count; i++)
                        {
                            int idxLeft = ReadIndex(stream_br, obiekty.Length);
                            int idxRight = ReadIndex(stream_br, obiekty.Length);
                            if (setValue != null)
                            {
                                // Both objects are captured so that ResolveInvalidCast can inspect
                                // them if the setter rejects the value.
                                object objLeft = obiekty[idxLeft];
                                object objRight = obiekty[idxRight];
                                try
                                {
                                    setValue.Invoke(obiekty[idxLeft], obiekty[idxRight]);
                                }
                                catch (ArgumentException)
                                {
                                    if (!ResolveInvalidCast(resolveActions, pi, objLeft, objRight)) throw;
                                }
                                catch (InvalidCastException)
                                {
                                    if (!ResolveInvalidCast(resolveActions, pi, objLeft, objRight)) throw;
                                }
                            }
                        }
                    } //for (int cnt2 = 0; cnt2 < objRefPropCount; cnt2++)
                    timeCounter.Mark("Reference properties read");

                    // Read properties.
                    int nonObjRefPropCount = stream_br.Read7BitEncodedInt32();
                    for (int cnt2 = 0; cnt2 < nonObjRefPropCount; cnt2++)
                    {
                        int propId = stream_br.Read7BitEncodedInt32();
                        PropertyInfoWrapper pi = originalPropMap[propId];
                        int count = stream_br.Read7BitEncodedInt32();
                        Func<StructBinaryReader, object> getValue;
                        Action<object, object> setValue = null;
                        if (pi != null)
                        {
                            setValue = pi.Get_SetValueMethod(this);
                            getValue = pi.Get_StructDeserializator(this);
                        }
                        else
                        {
                            // Unknown values must still be consumed. With no recorded size
                            // (DataSize 0), Deserialize_TypeNull reads one byte array. Otherwise
                            // exactly DataSize bytes are skipped.
                            PropertyInfoWrapper unknownPI = unknownPropMap[propId];
                            if (unknownPI.DataSize == 0)
                            {
                                getValue = GetDeserializator((Type)null);
                            }
                            else
                            {
                                getValue = (r) => { r.ReadBytes(unknownPI.DataSize); return null; };
                            }
                            // The warning is logged once per unknown property id, not once per
                            // value.
                            Log.Warn($"Unknown struct property '{unknownPI.Name}' (propId={propId}, dataSize={unknownPI.DataSize})");
                        }
                        for (int i = 0; i < count; i++)
                        {
                            int idxParent = ReadIndex(stream_br, obiekty.Length); 
                            // The value is read before the setter check so that the stream stays
                            // aligned even when nothing is assigned.
                            object value = getValue.Invoke(stream_br);
                            // Null values are not assigned, so the property keeps whatever value
                            // it had when the instance was created.
                            if (setValue != null && value != null)
                            {
                                object parent = obiekty[idxParent];
                                try
                                {
                                    setValue.Invoke(parent, value);
                                }
                                catch (InvalidCastException)
                                {
                                    if (!ResolveInvalidCast(resolveActions, pi, parent, value)) throw;
                                }
                            }
                        }
                    } //for (int cnt2 = 0; cnt2 < nonObjRefPropCount; cnt2++)
                    timeCounter.Mark("Struct properties read");

                    // Read collections.
                    int collCount = stream_br.Read7BitEncodedInt32();
                    for (int cnt2 = 0; cnt2 < collCount; cnt2++)
                    {
                        int idx = ReadIndex(stream_br, obiekty.Length);
                        byte collType = stream_br.ReadByte(); //0:StructArray, 1:ObjRefArray, 2:StructDictionary, 3:ObjRefDictionary, 4:NullableStringArrayType
                        int itemCount = stream_br.Read7BitEncodedInt32();
                        object collection = obiekty[idx];
                       
                        #region StructArrayType or ObjRefArrayType
                        if (collType == 0 || collType == 1) //(c.Type == StructArrayType || c.Type == ObjRefArrayType)
                        {
                            // With allowNullableArrays, string arrays are filled one slot per
                            // element as nullable strings. The loop uses the array's own length,
                            // not itemCount.
                            if (allowNullableArrays && collection is string[])
                            {
                                string[] stringCollection = collection as string[];
                                for (int i1 = 0; i1 < stringCollection.Length; i1++)
                                {
                                    stringCollection[i1] = stream_br.ReadNullableString();
                                }
                            }
                            else
                            {
                                // When collType is 0, the element info stays null, so
                                // GetDeserializator returns the index reader. When collType is 1,
                                // the element type decides: reference elements are read as object
                                // indexes, and value elements are read with their type
                                // deserializer.
                                TypeInfo? collElementInfo = null;
                                if (collType == 1)
                                {
                                    var collInfo = GetTypeInfo(collection.GetType());
                                    collElementInfo = GetCollectionElementTypeInfo(collInfo);
                                }
                                Func<StructBinaryReader, object> getValue = GetDeserializator(collElementInfo, obiekty);
                                // Arrays are filled by position, so itemCount must not exceed the
                                // length the array was created with, or SetValue throws. Other
                                // collections are appended to through IList.
                                if (collection is Array)
                                {
                                    Array arr = collection as Array;
                                    for (int i = 0; i < itemCount; i++)
                                    {
                                        object value = getValue.Invoke(stream_br);
                                        // An UnknownType item leaves its slot at the default
                                        // value, but i still advances, so later items keep their
                                        // positions.
                                        if (!(value is UnknownType))
                                        {
                                            arr.SetValue(value, i);
                                        }
                                    }
                                }
                                else
                                {
                                    IList il = collection as IList;
                                    for (int i = 0; i < itemCount; i++)
                                    {
                                        object value = getValue.Invoke(stream_br);
                                        if (!(value is UnknownType))
                                        {
                                            il.Add(value);
                                            // The correction flag is raised the first time a
                                            // MobileStyleLayout item is added to a list.
                                            if (!correction.MobileStyleLayout && value is MobileStyleLayout) correction.MobileStyleLayout = true;
                                        }
                                    }
                                }
                            }
                        } //end if type == StructArrayType || type == ObjRefArrayType
                        #endregion
                        #region StructDictionaryType or NullableStringDictionaryType
                        else if (collType == 2 || collType == 4)
                        {
                            // The key type comes from the collection's first generic argument.
                            // Kind 4 reads values as nullable strings, and kind 2 reads them by
                            // the second generic argument.
                            TypeInfo typeInfo = GetTypeInfo(collection.GetType());
                            TypeInfo keyTypeInfo = GetTypeInfo(typeInfo.GenericArguments[0]);
                            Func<StructBinaryReader, object> getKey = GetDeserializator(keyTypeInfo, obiekty);
                            Func<StructBinaryReader, object> getValue;
                            if (collType == 4)
                            {
                                getValue = (sbr) =>
                                {
                                    return sbr.ReadNullableString();
                                };
                            }
                            else
                            {
                                TypeInfo valueTypeInfo = GetTypeInfo(typeInfo.GenericArguments[1]);
                                getValue = GetDeserializator(valueTypeInfo, obiekty);
                            }
                            System.Collections.IDictionary target = collection as System.Collections.IDictionary;
                            for (int i = 0; i < itemCount; i++)
                            {
                                object key = getKey.Invoke(stream_br);
                                object value = getValue.Invoke(stream_br);
                                // A pair is dropped when its key or value is UnknownType.
                                // Assigning through the indexer means a repeated key keeps the
                                // last value read.
                                if (!(key is UnknownType) && !(value is UnknownType))
                                {
                                    target[key] = value;
                                }
                            }
                        } //if collType==2 || collType==4
                        #endregion
                        #region ObjRefDictionaryType
                        else if (collType == 3) //else if c.Type == ObjRefDictionaryType
                        {
                            TypeInfo typeInfo = GetTypeInfo(collection.GetType());
                            TypeInfo keyTypeInfo = GetTypeInfo(typeInfo.GenericArguments[0]);
                            Func<StructBinaryReader, object> getKey = GetDeserializator(keyTypeInfo, obiekty);
                            System.Collections.IDictionary target = collection as System.Collections.IDictionary;
                            for (int i = 0; i < itemCount; i++)
                            {
                                object key = getKey.Invoke(stream_br);
                                TypeInfo? valueTypeInfo = null;
                                // A type index of -1 leaves valueTypeInfo null, so the value is
                                // read as an object index. Any other index must lie in 0..Length-1
                                // of the type table. For example, 2 selects the third type read in
                                // the header.
                                int valueType = stream_br.Read7BitEncodedInt32();
                                if (valueType != -1)
                                {
                                    if (valueType < 0 || valueType >= objTypeData.Length)
                                    {
                                        throw new InvalidDataException("Invalid type index: " + valueType);
                                    }
                                    valueTypeInfo = objTypeData[valueType];
                                }
                                // A reference type at that index is also read as an object index.
                                // A value type uses its own deserializer.
                                object value = GetDeserializator(valueTypeInfo, obiekty).Invoke(stream_br);
                                if (!(key is UnknownType) && !(value is UnknownType))
                                {
                                    target[key] = value;
                                }
                            }
                        } //if collType==3
                        #endregion
                    } //for (int cnt2 = 0; cnt2 < collCount; cnt2++)
                    timeCounter.Mark("Collections read");
                } //using (var timeCounter = new TimeCounter(...))
            } //using (StructBinaryReader stream_br = new StructBinaryReader(dataStream))       
            // Reaching this point means every section was read, and obiekty holds the graph.
            return false;
        }

        /// <summary>
        /// Reads a 7-bit encoded index and accepts only 0..length-1. With length 6, 0..5 pass, and
        /// 0 selects the null slot. Any other value throws InvalidDataException.
        /// </summary>
        private static int ReadIndex(StructBinaryReader br, int length)
        {
            int idx = br.Read7BitEncodedInt32();
            if (idx < 0 || idx >= length)
            {
                throw new InvalidDataException("Invalid object index: " + idx);
            }
            return idx;
        }

        /// <summary>
        /// Matches known mismatches by property name and runtime types, then queues an action that
        /// converts or wraps the value and assigns it later. The caller's list decides when those
        /// actions run. Any unmatched case throws, so a normal return always gives true.
        /// </summary>
        private bool ResolveInvalidCast(List<Func<Task>> actions, PropertyInfoWrapper pi, object objLeft, object objRight)
        {
            bool success = true;
            // A parameter list read for the Parameters property is wrapped in a new
            // MobileParametersSettings as its Items.
            if (pi.Name == "Parameters" && objRight is List<MobileParameter> && objLeft is ViewItemNavigationPath)
            {
                actions.Add(() =>
                {
                    ViewItemNavigationPath p = objLeft as ViewItemNavigationPath;
                    MobileParametersSettings mp = new MobileParametersSettings()
                    {
                        Items = objRight as List<MobileParameter>
                    };
                    p.Parameters = mp;
                    return Task.CompletedTask;
                });
            }
            else if (pi.Name == "SubObjects" && objRight is List<MobileObject> && objLeft is MobileObject)
            {
                actions.Add(() =>
                {
                    var mo1 = objLeft as MobileObject;
                    foreach (MobileObject mo2 in objRight as List<MobileObject>)
                    {
                        var mso = new MobileSubObject() { Object = mo2 };
                        mso.InitializePropertyBindingByName(mo1);
                        mo1.SubObjects.Add(mso);
                    }
                    return Task.CompletedTask;
                });
            }
            else if (pi.Name == "FileBindings" && objRight is Dictionary<string, FileBinding> && objLeft is MobileObject)
            {
                actions.Add(() =>
                {
                    var mo1 = objLeft as MobileObject;
                    foreach (var fb in objRight as Dictionary<string, FileBinding>)
                    {
                        fb.Value.Id = fb.Key;
                        mo1.FileBindings.Add(fb.Value);
                    }
                    return Task.CompletedTask;
                });
            }
            else if (objRight is DataItemContract dic && pi.PropertyType == typeof(DataItem))
            {
                actions.Add(async () =>
                {
                    var sv = pi.Get_SetValueMethod(this);
                    DataItem? dataItem = await dic.ToDataItemAsync(Settings?.MobileApplication, (MobileHost)null).ConfigureAwait(false);
                    sv.Invoke(objLeft, dataItem);
                });
            }
            else if (objRight is DataItem di && pi.PropertyType == typeof(DataItemContract))
            {
                actions.Add(async () =>
                {
                    var sv = pi.Get_SetValueMethod(this);
                    DataItemContract dataItem = await di.ToDataItemContractAsync(true, false, false, null).ConfigureAwait(false);
                    sv.Invoke(objLeft, dataItem);
                });
            }
            else
            {
                // The error text names the property type, the owner type, the property name and
                // the value type, and uses "(null)" for missing objects.
                success = false;
                StringBuilder errMsg = new StringBuilder();
                errMsg.AppendLine("ResolveInvalidCast");
                errMsg.AppendLine($"{pi.PropertyType.Name} {objLeft?.GetType().Name ?? "(null)"}.{pi.Name} = {objRight?.GetType().Name ?? "(null)"}");
                throw MobileException.CreateError(errMsg.ToString(), null);
            }
            return success; 
        }

        public event Action<string> RemoteStatusChanged;

        public Func<DataSync, Stream, Task> ImportDeserializeTask { get; set; }

        /// <summary>
        /// Wraps reflection SetValue in a delegate so it can sit in the same caches as other
        /// setters.
        /// </summary>
        static Action<object,object> CreateSetValueMethod(PropertyInfo pi)
        {
            return (target,value) => pi.SetValue(target, value);
        }

        static Func<object,object> CreateGetValueMethod(PropertyInfo pi)
        {
            return target => pi.GetValue(target);
        }

        /// <summary>
        /// Returns the name of the first property on parent whose cached getter returns the same
        /// reference as item. The result is null when parent is null, its type is not in the global
        /// cache, or nothing matches. The comparison is by reference, so boxed values never match.
        /// </summary>
        internal static string GetObjectPath(object parent, object item)
        {
            if (parent == null) return null;

            lock (cacheSync)
            {
                TypeInfo ti;
                global_type2InfoCache.TryGetValue(parent.GetType(), out ti);
                if (ti == null) return null;
                // Properties that have no getter in global_cacheGetValueMethod are skipped. Only
                // getters already published by SaveCache are searched.
                foreach (PropertyInfoWrapper pi in ti.Properties)
                {
                    Func<object, object> getValue;
                    global_cacheGetValueMethod.TryGetValue(pi, out getValue);
                    if (getValue != null)
                    {
                        object child = getValue.Invoke(parent);
                        if (item == child) return pi.Name;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the property named path from parent through the global caches. The result is null
        /// when parent is null, the type is not cached, the name is absent, or no getter has been
        /// published.
        /// </summary>
        internal static object GetObjectItem(object parent, string path)
        {
            if (parent == null) return null;
            lock (cacheSync)
            {
                TypeInfo ti;
                global_type2InfoCache.TryGetValue(parent.GetType(), out ti);
                if (ti == null) return null;
                foreach (PropertyInfoWrapper pi in ti.Properties)
                {
                    if (pi.Name != path) continue;
                    Func<object, object> getValue;
                    global_cacheGetValueMethod.TryGetValue(pi, out getValue);
                    if (getValue != null)
                    {
                        return getValue.Invoke(parent);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Publishes only the keys this instance added, overwriting any shared entry with the same
        /// key. The format picks the V7 tables (Serializers3/Deserializers3) or the older ones
        /// (Serializers2/Deserializers2).
        /// </summary>
        void SaveCache()
        {
            lock (cacheLock)
            {
                if (cacheGetValueMethodChanged != null)
                {
                    foreach (var key in cacheGetValueMethodChanged)
                    {
                        global_cacheGetValueMethod[key] = cacheGetValueMethod[key];
                    }
                }
                if (LocalSerializersChanged != null)
                {
                    if (currentFormat >= DataFormat.V7)
                    {
                        foreach (var key in LocalSerializersChanged)
                        {
                            Serializers3[key] = LocalSerializers[key];
                        }
                    }
                    else
                    {
                        foreach (var key in LocalSerializersChanged)
                        {
                            Serializers2[key] = LocalSerializers[key];
                        }
                    }
                }
                if (LocalDeserializersChanged != null)
                {
                    if (currentFormat >= DataFormat.V7)
                    {
                        foreach (var key in LocalDeserializersChanged)
                        {
                            Deserializers3[key] = LocalDeserializers[key];
                        }
                    }
                    else
                    {
                        foreach (var key in LocalDeserializersChanged)
                        {
                            Deserializers2[key] = LocalDeserializers[key];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts reads from a copy of the shared deserializer table for the current format.
        /// Additions then stay local until SaveCache runs.
        /// </summary>
        void RestoreReadObjectCache()
        {
            lock (cacheLock)
            {
                if (currentFormat >= DataFormat.V7)
                {
                    LocalDeserializers = new Dictionary<Type, Func<StructBinaryReader, object>>(Deserializers3);
                }
                else
                {
                    LocalDeserializers = new Dictionary<Type, Func<StructBinaryReader, object>>(Deserializers2);
                }
            }
        }

        /// <summary>
        /// Starts writes from copies of the shared getter cache and of the serializer table for the
        /// current format.
        /// </summary>
        void RestoreWriteObjectCache()
        {
            lock (cacheLock)
            {
                cacheGetValueMethod = new Dictionary<PropertyInfoWrapper, Func<object, object>>(global_cacheGetValueMethod);
                if (currentFormat >= DataFormat.V7)
                {
                    LocalSerializers = new Dictionary<Type, Action<StructBinaryWriter, object>>(Serializers3);
                }
                else
                {
                    LocalSerializers = new Dictionary<Type, Action<StructBinaryWriter, object>>(Serializers2);
                }
            }
        }

        /// <summary>
        /// On a miss, builds a reflection getter, caches it and records the key so that SaveCache
        /// can publish it.
        /// </summary>
        Func<object, object> CreateGetValueMethodCached(PropertyInfoWrapper pi)
        {
            Func<object, object> getValue;
            if (!cacheGetValueMethod.TryGetValue(pi, out getValue))
            {
                getValue = CreateGetValueMethod(pi.PropertyInfo);
                cacheGetValueMethod[pi] = getValue;
                if (cacheGetValueMethodChanged == null) cacheGetValueMethodChanged = new List<PropertyInfoWrapper>();
                cacheGetValueMethodChanged.Add(pi);
            }
            return getValue;
        }
        
        /// <summary>
        /// A null or reference type gets a closure that reads a checked index and returns the
        /// object in obiekty. The closure keeps that array. Other types use the per-type
        /// deserializer.
        /// </summary>
        Func<StructBinaryReader, object> GetDeserializator(BinarySerializer.TypeInfo? ti, object[] obiekty)
        {
            Func<StructBinaryReader, object> deserializer;

            if (ti == null || ti.IsReference)
            {
                deserializer = (sbr) =>
                {
                    int idx = ReadIndex(sbr, obiekty.Length);
                    return obiekty[idx];
                };
            }
            else
            {
                deserializer = GetDeserializator(ti.Type);
            }

            return deserializer;
        } //private Func<StructBinaryReader, object> GetDeserializator(BinarySerializer.TypeInfo? ti, object[] obiekty)

        /// <summary>
        /// Consumes one byte array from the stream and discards it. It is used where a value has to
        /// be skipped.
        /// </summary>
        object Deserialize_TypeNull(StructBinaryReader br)
        {
            br.ReadByteArray(-1);
            return null;
        }

        /// <summary>
        /// Serves deserializers from LocalDeserializers. On a miss, it builds one only for
        /// Nullable&lt;T&gt; and enums, throws for anything else, and caches each new entry for
        /// SaveCache.
        /// </summary>
        Func<StructBinaryReader, object> GetDeserializator(Type type)
        {
            Func<StructBinaryReader, object> deserializer = null;

            if (type == null)
            {
                deserializer = Deserialize_TypeNull;
            }
            //Process standard types
            else if (!LocalDeserializers.TryGetValue(type, out deserializer))
            {
                System.Reflection.TypeInfo ti = type.GetTypeInfo();
                if (ti.IsGenericType)
                {
                    if (type.GetGenericTypeDefinition() == typeof(Nullable<>))
                    {
                        Type[] arr = ti.GenericTypeArguments;
                        // In V7, a nullable value is prefixed by its size, and 0 means null. This
                        // mirrors GetSerializator, which writes the underlying type's fixed size
                        // before the value.
                        if (currentFormat >= DataFormat.V7)
                        {
                            Func<StructBinaryReader, object> des = GetDeserializator(arr[0]);
                            deserializer = (br) =>
                            {
                                int typeSize = br.Read7BitEncodedInt32();
                                if (typeSize == 0) return null;
                                return des.Invoke(br);
                            };
                        }
                        else
                        {
                            // Before V7, there is no prefix, and a nullable is read exactly like
                            // its underlying type.
                            deserializer = GetDeserializator(arr[0]);
                        }
                    }
                }
                else if (ti.IsEnum)
                {
                    // In V7, enums are stored as their underlying integer and converted back with
                    // Enum.ToObject.
                    if (currentFormat >= DataFormat.V7)
                    {
                        Type utype = Enum.GetUnderlyingType(type);
                        var desEnum = GetDeserializator(utype);
                        deserializer = (br) =>
                        {
                            var val = desEnum.Invoke(br);
                            return Enum.ToObject(type, val);
                        };
                    }
                    else
                    {
                        // Before V7, enums are stored by name. The lookup table holds every member
                        // name plus a few extra names mapped onto existing members. A name outside
                        // the table goes to Enum.Parse, which throws if the name is undefined. An
                        // empty or null string gives null.
                        var desEnum = GetDeserializator(typeof(string));
                        Dictionary<string, object> dicEnum = Enum.GetValues(type).Cast<object>().ToDictionary(o => o.ToString());
                        if (type == typeof(ApplicationDefinitionPart)) dicEnum["Full"] = ApplicationDefinitionPart.Final;
                        if (type == typeof(MobilePermissionName)) dicEnum["Write"] = MobilePermissionName.Update;
                        if (type == typeof(MobilePermissionName)) dicEnum["FullControl"] = MobilePermissionName.Read;
                        deserializer = (br) =>
                        {
                            var str = desEnum.Invoke(br) as string;
                            if (!string.IsNullOrEmpty(str))
                            {
                                object name;
                                if (dicEnum.TryGetValue(str, out name))
                                {
                                    return name;
                                }
                                return Enum.Parse(type, str);
                            }
                            return null;
                        };
                    }
                }
                // Generic types other than Nullable<T>, and every other type missing from the
                // table, end here with an exception.
                if (deserializer == null)
                {
                    throw new InvalidOperationException("Unknown type: " + type.FullName);
                }
                LocalDeserializers[type] = deserializer;
                if (LocalDeserializersChanged == null) LocalDeserializersChanged = new List<Type>();
                LocalDeserializersChanged.Add(type);
            }
            return deserializer;
        }

        /// <summary>
        /// Mirrors GetDeserializator for writing. It builds serializers only for Nullable&lt;T&gt;
        /// and enums on a miss, and records each new entry for SaveCache.
        /// </summary>
        Action<StructBinaryWriter, object> GetSerializator(Type type)
        {
            Action<StructBinaryWriter, object> serializer = null;
            if (!LocalSerializers.TryGetValue(type, out serializer))
            {
                System.Reflection.TypeInfo ti = type.GetTypeInfo();
                if (ti.IsGenericType)
                {
                    if (type.GetGenericTypeDefinition() == typeof(Nullable<>))
                    {
                        Type[] arr = ti.GenericTypeArguments;
                        Type valueType = arr[0];
                        Action<StructBinaryWriter, object> ser = GetSerializator(valueType);
                        var isEnum = valueType.GetTypeInfo().IsEnum;
                        if (currentFormat >= DataFormat.V7)
                        {
                            // The size comes from Serializers3TypeSize. A type with no entry there
                            // gets 0, which is rejected because 0 is the null marker.
                            int tSize = GetTypeSize(valueType);
                            if (tSize == 0)
                            {
                                throw MobileException.CreateError("Not nullable type: " + type.FullName, null);
                            }
                            serializer = (bw, value) =>
                            {
                                if (value != null)
                                {
                                    bw.Write7BitEncodedInt32(tSize);
                                    ser(bw, value);
                                }
                                else
                                {
                                    bw.Write7BitEncodedInt32(0);
                                }
                            };
                        }
                        else
                        {
                            // Before V7, a null enum value is written as an empty string, which
                            // the enum reader turns back into null. Other null values are written
                            // as a null byte array.
                            serializer = (bw, value) =>
                            {
                                if (value != null)
                                {
                                    ser(bw, value);
                                }
                                else if (isEnum)
                                {
                                    bw.Write(string.Empty);
                                }
                                else
                                {
                                    bw.WriteByteArray(null);
                                }
                            };
                        }
                    }
                }
                else if (ti.IsEnum)
                {
                    // In V7, the enum is written with its underlying type's serializer. Before V7,
                    // it is written as its ToString name.
                    if (currentFormat >= DataFormat.V7)
                    {
                        Type utype = Enum.GetUnderlyingType(type);
                        serializer = GetSerializator(utype);
                    }
                    else
                    {
                        var serEnum = GetSerializator(typeof(string));
                        serializer = (bw, value) =>
                        {
                            serEnum(bw, value.ToString());
                        };
                    }
                }
                if (serializer == null)
                {
                    throw MobileException.CreateError("Unknown type: " + type.FullName, null);
                }
                LocalSerializers[type] = serializer;
                if (LocalSerializersChanged == null) LocalSerializersChanged = new List<Type>();
                LocalSerializersChanged.Add(type);
            }
            return serializer;
        }

        /// <summary>
        /// An enum's size is that of its underlying type and must be present in
        /// Serializers3TypeSize, or the indexer throws. Any other type missing from the table gets
        /// 0 from TryGetValue.
        /// </summary>
        private static int GetTypeSize(Type type, System.Reflection.TypeInfo ti = null)
        {
            if (ti == null) ti = type.GetTypeInfo();
            int size;
            if (ti.IsEnum)
            {
                Type t = Enum.GetUnderlyingType(type);
                size = Serializers3TypeSize[t];
            }
            else if (Serializers3TypeSize.TryGetValue(type, out size)) { }
            return size;
        }

        /// <summary>
        /// The public entry point passes false as the root flag.
        /// </summary>
        public static void FillTypeInfo(Type startType, string methodName)
        {
            FillTypeInfo(startType, methodName, false);
        }

        static void FillTypeInfo(Type startType, string methodName, bool isRoot)
        {
        }

        /// <summary>
        /// Runs the three setup steps in order: FillTypeInfo for BinarySerializer with the
        /// generator's name, the generator itself, and then FillTypeInfo_Commit.
        /// </summary>
        static void FillTypeInfo()
        {
            FillTypeInfo(typeof(BinarySerializer), nameof(FillTypeInfo_Generator), true);
            FillTypeInfo_Generator();
            FillTypeInfo_Commit();
        }

        /// <summary>
        /// Internal method for initializing type and object cache. It must be called
        /// from outside EXE assembly.
        /// </summary>
        public static void FillTypeInfo_Commit()
        {
            // Throws unless allowFillTypeInfo_Commit is set. Each new property gets the map's
            // current count as its id, so ids run consecutively from 0. For example, a first type
            // with three properties gets 0..2, and the next new property gets 3. The loop stops on
            // a type's first property that already has an id, which leaves the rest of that type
            // unchanged.
            lock (cacheSync)
            {
                if (allowFillTypeInfo_Commit == false) throw new Exception("allowFillTypeInfo_Commit = false");
                foreach (TypeInfo ti in global_type2InfoCache.Values)
                {
                    if (ti.Properties == null) continue;
                    for (int i = 0; i < ti.Properties.Length; i++)
                    {
                        PropertyInfoWrapper pi = ti.Properties[i];
                        if (global_propertyInfo2SerializationId.ContainsKey(pi)) break;
                        global_propertyInfo2SerializationId[pi] = global_propertyInfo2SerializationId.Count;
                    }
                }
            }
        }
    }
}
