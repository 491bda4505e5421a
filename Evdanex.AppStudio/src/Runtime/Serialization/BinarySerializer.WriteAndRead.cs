/*
 * Serializes an object graph into a compact binary layout and reads it back. Writing runs in two
 * passes. BudujSchemat walks the graph under _bsLock and fills a fresh Dane with the types, every
 * reference object and its index, property links, value-typed properties and collection contents.
 * WriteObjectInternal then emits type metadata, reference links, structure values and collection
 * sections in that order, remapping object indexes to dense written ids. Reading starts in
 * ReadObjectAsync, which consumes the header bytes, skips remote status records, unwraps deflate
 * and hands the body to ReadObject_InternalAsync. Both directions set the shared currentFormat
 * field, which gates optional fields, and run between a cache restore and SaveCache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.Counters;
using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Runtime.Serialization
{
    public partial class BinarySerializer : IDisposable
    {
        #region Helpers
        /// <summary>
        /// Returns true when the root's type is a structure: the stream then holds only the type
        /// count, the root type name, its size from format 7, and the value written by its
        /// serializer. Returns false after writing the full reference layout, whose sections must
        /// be written in exactly this order.
        /// </summary>
        private bool WriteObjectInternal(object graph, Stream dataStream, bool compress, bool threadSafe)
        {
            using (var ywriter = new StructBinaryWriter(dataStream))
            {
                var exception = graph as Exception;
                // An exception root is swapped for its mobile contract before the schema is built,
                // so the contract graph is what gets written; ReadObjectAsync turns a read
                // contract back into a thrown MobileException.
                if (exception != null) graph = MobileException.CreateException(exception, true).GetMobileExceptionContract();

                // The cache restore sits outside the try, while SaveCache runs in the finally, so
                // the cache is saved even when building or writing throws.
                RestoreWriteObjectCache();
                try
                {
                    using (var tcWO = new TimeCounter($"BinarySerializer.WriteObject, compression={compress}"))
                    {
                        Dane dane;
                        // The BudujSchemat helpers share _bsDane and _bsThreadSafe as instance
                        // fields, so only one schema build may run at a time. Copying _bsDane into
                        // the local dane lets the rest of the write proceed outside the lock even
                        // if another call replaces the field.
                        lock (_bsLock)
                        {
                            _bsDane = new Dane();
                            _bsThreadSafe = threadSafe;
                            tcWO.Mark("Start build schema");
                            BudujSchemat(graph);
                            dane = _bsDane;
                        }
                        // BudujSchemat registers the root's type before any type reached through
                        // it, so index 0 is the root type.
                        tcWO.Mark("Schema built for: " + dane.listaTypów[0].Name);
                        // Maps indexes in dane.obiekty to written ids. BudujSchemat returns 0 for
                        // a null value, so the 0→0 entry keeps nulls as 0 in every section that
                        // remaps ids.
                        Dictionary<int, int> remapId = new Dictionary<int, int> { { 0, 0 } };

                        // Drops reference types that have no recorded objects. Structure types are
                        // mapped to null, and the IsReference test comes first so their null list
                        // is never read.
                        dane.listaTypów.RemoveAll(ti => ti.IsReference && dane.mapowanieTypów[ti].Count == 0);

                        // Position of each type in the written type list. The dynamic-value
                        // dictionary section uses it to tag each inline value with its type.
                        var type2Id = new Dictionary<Type, int>();
                        var idU = 1;
                        var serializationId = 0;
                        var listaTypówCount = dane.listaTypów.Count;

                        // Per type, the metadata is: name, data size from format 7, then for
                        // reference types the object count plus a length per array or collection,
                        // then the property table.
                        ywriter.Write7BitEncodedInt32(listaTypówCount);

                        var first = true;
                        for (var i = 0; i < listaTypówCount; i++)
                        {
                            var ti = dane.listaTypów[i];
                            var list = dane.mapowanieTypów[ti];

                            type2Id[ti.Type] = i;

                            ywriter.Write(ti.Name);
                            if ((byte)currentFormat >= 7) ywriter.Write7BitEncodedInt32(ti.DataSize);

                            if (ti.IsReference)
                            {
                                ywriter.Write7BitEncodedInt32(list.Count);
                                for (var j = 0; j < list.Count; j++)
                                {
                                    var key = list[j];
                                    // Written ids are handed out consecutively in type order, then
                                    // object order, starting at 1. Example: type A with 2 objects
                                    // and then B with 3 gives A ids 1–2 and B ids 3–5. The root,
                                    // first object of the first type, always gets id 1, which is
                                    // the slot ReadObject_InternalAsync returns.
                                    remapId[key] = idU;
                                    idU++;
                                    // Each array, IList or IDictionary instance is followed by its
                                    // element count; a collection that is neither an IList nor an
                                    // IDictionary writes no count.
                                    if (ti.IsArray)
                                        ywriter.Write7BitEncodedInt32((dane.obiekty[key] as Array).Length);
                                    else if (ti.IsCollection)
                                    {
                                        var o = dane.obiekty[key];
                                        if (o is IList) ywriter.Write7BitEncodedInt32((o as IList).Count);
                                        else if (o is IDictionary) ywriter.Write7BitEncodedInt32((o as IDictionary).Count);
                                    }
                                }
                            }
                            else
                            {
                                // Only a structure type at index 0, the root itself, ends the
                                // write early. Structure types found later, such as the types of
                                // value properties, just get their metadata.
                                if (first)
                                {
                                    GetSerializator(ti.Type)(ywriter, graph);
                                    return true;
                                }
                                serializationId++;
                            }
                            first = false;

                            // For each property: its serialization id, its name and, from format
                            // 8, the size of its property type.
                            if (ti.Properties != null)
                            {
                                var propCount = ti.Properties.Length;
                                ywriter.Write7BitEncodedInt32(propCount);
                                for (var j = 0; j < propCount; j++)
                                {
                                    var pi = ti.Properties[j];
                                    ywriter.Write7BitEncodedInt32(propertyInfo2SerializationId[pi]);
                                    ywriter.Write(pi.Name);
                                    if ((byte)currentFormat >= 8) ywriter.Write7BitEncodedInt32(GetTypeSize(pi.PropertyType));
                                }
                            }
                        }
                        tcWO.Mark("Metadata done: listaTypówCount: " + listaTypówCount);
                        int referencesCount = 0;
                        // Reference section: for each property id, a list of (owner id, target id)
                        // pairs. Both ids go through remapId, so a pair built from obiekty indexes
                        // comes out in written ids.
                        ywriter.Write7BitEncodedInt32(dane.property2ref.Count);
                        foreach (var e in dane.property2ref.Keys)
                        {
                            var l = dane.property2ref[e];
                            var c = l.Count;
                            ywriter.Write7BitEncodedInt32(e);
                            ywriter.Write7BitEncodedInt32(c);
                            for (var i = 0; i < c; i++)
                            {
                                var t = l[i];
                                ywriter.Write7BitEncodedInt32(remapId[t.Item1]);
                                ywriter.Write7BitEncodedInt32(remapId[t.Item2]);
                                referencesCount++;
                            }
                        }
                        tcWO.Mark("References done: " + referencesCount);
                        var structsCount = 0;
                        // Structure section: for each value-typed property, its id and count, then
                        // per owning object its written id followed by the value read through the
                        // cached getter. The serializer and getter are looked up once per
                        // property, and only when it has entries.
                        ywriter.Write7BitEncodedInt32(dane.valueProperties.Count); //liczba property w dane.valueProperties
                        if (dane.valueProperties.Count > 0)
                        {
                            foreach (var pi in dane.valueProperties.Keys)
                            {
                                var l = dane.valueProperties[pi];
                                var c = l.Count;
                                var id = propertyInfo2SerializationId[pi];
                                ywriter.Write7BitEncodedInt32(id);
                                ywriter.Write7BitEncodedInt32(c);
                                if (c > 0)
                                {
                                    var serializator = GetSerializator(pi.PropertyType);
                                    var getValue = CreateGetValueMethodCached(pi);
                                    for (var j = 0; j < c; j++)
                                    {
                                        var bsId = l[j];
                                        ywriter.Write7BitEncodedInt32(remapId[bsId]);
                                        var value = getValue(dane.obiekty[bsId]);
                                        serializator(ywriter, value);
                                        structsCount++;
                                    }
                                }
                            }
                        }
                        tcWO.Mark("Structs done: " + structsCount);
                        // The collection section count covers all three maps. Each entry begins
                        // with the written id and a tag byte: 0 for element ids, 1 for inline
                        // structure elements, or the CollectionType byte for dictionaries.
                        ywriter.Write7BitEncodedInt32(dane.collection2references.Count + dane.collection2structuresCount.Count + dane.collectionDicts2structuresCount.Count);
                        foreach (var id in dane.collection2references.Keys)
                        {
                            ywriter.Write7BitEncodedInt32(remapId[id]);
                            ywriter.Write((byte)0);
                            var ii = dane.collection2references[id];
                            var count = ii.Length;
                            ywriter.Write7BitEncodedInt32(count);
                            for (var j = 0; j < count; j++)
                                ywriter.Write7BitEncodedInt32(remapId[ii[j]]);
                        }

                        foreach (var id in dane.collection2structuresCount.Keys)
                        {
                            var obiekt = dane.obiekty[id];
                            ywriter.Write7BitEncodedInt32(remapId[id]);
                            ywriter.Write((byte)1);
                            var arr = obiekt;
                            var ti = GetTypeInfo(arr.GetType());
                            // The element type is the array element type or, for generic
                            // collections, the first generic argument.
                            var elementTi = GetCollectionElementTypeInfo(ti);
                            ywriter.Write7BitEncodedInt32(dane.collection2structuresCount[id]);

                            // A string array is written straight from the array with nullable
                            // strings, so null elements survive. Other structure collections are
                            // written from the stored list, which for an IEnumerable is the
                            // snapshot taken while the schema was built.
                            var array = arr as string[];
                            if (array != null)
                            {
                                foreach (var value in array)
                                    ywriter.WriteNullableString(value);
                            }
                            else
                            {
                                var serializator = GetSerializator(elementTi.Type);
                                var ilist = dane.collection2structuresObject[id];
                                if (ilist != null)
                                {
                                    var count = ilist.Count;
                                    for (var i = 0; i < count; i++)
                                    {
                                        var values = ilist[i];
                                        serializator(ywriter, values);
                                    }
                                }
                            }
                        }

                        foreach (var id in dane.collectionDicts2structuresCount.Keys)
                        {
                            var dict = dane.obiekty[id] as IDictionary;
                            var list = dane.collectionDicts2structuresCount[id];
                            var ti = GetTypeInfo(dict.GetType());
                            var keyType = GetTypeInfo(ti.GenericArguments[0]);
                            var valueType = GetTypeInfo(ti.GenericArguments[1]);
                            // Picks the dictionary layout. An object value type gives
                            // DictionaryDynamicValue. A string value type with at least one null
                            // value gives DictionaryStringValue. Anything else gives Dictionary.
                            // Example: Dictionary<int,string> holding "a" and null writes
                            // DictionaryStringValue; holding "a" and "b" it writes Dictionary.
                            CollectionType type = CollectionType.Dictionary;

                            if (valueType.Type == typeof(object))
                            {
                                type = CollectionType.DictionaryDynamicValue;
                            }
                            else if (valueType.Type == typeof(string))
                            {
                                var any = list.Any(i => i.Value == null);
                                if (any) type = CollectionType.DictionaryStringValue;
                            }
                            ywriter.Write7BitEncodedInt32(remapId[id]);
                            ywriter.Write((byte)type);
                            ywriter.Write7BitEncodedInt32(list.Count);

                            Action<StructBinaryWriter, object> serializatorKey = null;
                            Action<StructBinaryWriter, object> serializatorValue = null;
                            foreach (var entry in list)
                            {
                                // An idKey of -1 marks a key kept inline by
                                // BudujSchemat_Dictionary; any other value is an obiekty index and
                                // is written as its remapped id. The key serializer is fetched
                                // once, on the first inline key.
                                if (entry.idKey == -1)
                                {
                                    if (serializatorKey == null) serializatorKey = GetSerializator(keyType.Type);
                                    serializatorKey(ywriter, entry.Key);
                                }
                                else
                                {
                                    ywriter.Write7BitEncodedInt32(remapId[entry.idKey]);
                                }
                                switch (type)
                                {
                                    case CollectionType.DictionaryDynamicValue:
                                        // An inline dynamic value is prefixed by its runtime
                                        // type's id in the type list. A boxed structure value went
                                        // through BudujSchemat_Structure, which registered its
                                        // type, so type2Id has an entry for it. The serializer is
                                        // fetched per entry because the type can change from one
                                        // entry to the next.
                                        if (entry.idValue == -1)
                                        {
                                            var t = (entry.Value).GetType();
                                            ywriter.Write7BitEncodedInt32(type2Id[t]);
                                            serializatorValue = GetSerializator(t);
                                            serializatorValue(ywriter, entry.Value);
                                        }
                                        else
                                        {
                                            // -1 in the type-id slot tells a referenced value from
                                            // an inline one, and the value's written id follows.
                                            ywriter.Write7BitEncodedInt32(-1);
                                            ywriter.Write7BitEncodedInt32(remapId[entry.idValue]);
                                        }
                                        break;
                                    case CollectionType.DictionaryStringValue:
                                        {
                                            ywriter.WriteNullableString(entry.Value as string);
                                            break;
                                        }
                                    default:
                                        // Same inline-or-id rule as for keys, with the value
                                        // serializer fetched once on first use.
                                        if (entry.idValue == -1)
                                        {
                                            if (serializatorValue == null) serializatorValue = GetSerializator(valueType.Type);
                                            serializatorValue(ywriter, entry.Value);
                                        }
                                        else
                                        {
                                            ywriter.Write7BitEncodedInt32(remapId[entry.idValue]);
                                        }
                                        break;
                                }
                            }
                        }
                        tcWO.Mark("collections done");
                        // Flushed before the writer is disposed at the end of the using block.
                        ywriter.Flush();
                        return false;
                    }
                }
                finally
                {
                    SaveCache();
                }
            }
        }

        /// <summary>
        /// Returns the deflate wrapper when compressing and null otherwise, and dataStream always
        /// receives the stream to write the body to.
        /// </summary>
        private Stream WriteObjectCreateZip(Stream stream, bool compress, out Stream dataStream)
        {
            Stream zip = null;
            if (compress)
            {
                zip = GetDeflateCompressStream(stream, compressionLevel);
            }
            dataStream = zip ?? stream;
            return zip;
        }

        /// <summary>
        /// Writes the header: a format byte, which is Null for a null graph and CurrentDataFormat
        /// otherwise, then a compression flag byte. Returns true when no body should follow, that
        /// is for a null stream or a null graph. It also sets currentFormat, which
        /// WriteObjectInternal reads, so it must run first.
        /// </summary>
        private bool WriteObjectFormat(Stream stream, object graph, bool compress)
        {
            if (stream == null) return true;
            currentFormat = graph == null ? DataFormat.Null : CurrentDataFormat;
            using (var ywriter = new StructBinaryWriter(stream))
            {
                ywriter.Write((byte)(currentFormat)); //format
                if (currentFormat == DataFormat.Null)
                    return true;
                ywriter.Write((byte)(compress ? 1 : 0));
            }
            return false;
        }

        /// <summary>
        /// Arrays take their element type and other collections take their first generic argument.
        /// </summary>
        private TypeInfo GetCollectionElementTypeInfo(TypeInfo ti) => GetTypeInfo(ti.IsArray ? ti.Type.GetElementType() : ti.GenericArguments[0]);

        #region Schema building
        /// <summary>
        /// Returns 0 for null, -1 for a structure type, and otherwise the object's index in
        /// _bsDane.obiekty. Callers use these three results to decide where a value is recorded.
        /// </summary>
        private int BudujSchemat(object graph, TypeInfo ti = null, object parent = null)
        {
            int retId = 0;
            if (graph != null)
            {
                if (ti == null) ti = GetTypeInfo(graph.GetType());
                if (ti.IsReference)
                    retId = BudujSchemat_Reference(graph, ti, parent);
                else
                    retId = BudujSchemat_Structure(ti);
            }
            return retId;
        }

        /// <summary>
        /// Build schema for specfic object (as structure) type in serialized format
        /// </summary>
        /// <param name="ti">type info</param>
        /// <returns>Serialization id</returns>
        private int BudujSchemat_Structure(TypeInfo ti)
        {
            // A structure type is registered once with a null list because its instances are not
            // tracked one by one. The value itself is recorded by the caller, based on the -1
            // result.
            if (!_bsDane.mapowanieTypów.ContainsKey(ti))
            {
                _bsDane.listaTypów.Add(ti);
                _bsDane.mapowanieTypów[ti] = null;
            }
            return -1;
        }

        /// <summary>
        /// Build schema for specfic object (as reference) type in serialized format. Add all reference to this object.
        /// </summary>
        /// <param name="graph">Object</param>
        /// <param name="ti">type info</param>
        /// <param name="graphParent">Parent object</param>
        /// <returns>Unique id of graph object</returns>
        private int BudujSchemat_Reference(object graph, TypeInfo ti, object graphParent = null)
        {
            int id;
            // An object seen before returns its existing index. This keeps shared objects recorded
            // once and stops recursion on cycles.
            if (_bsDane.mapObjectToId.TryGetValue(graph, out id))
            {//już jest
                return id;
            }
            List<int> mapToId;
            if (!_bsDane.mapowanieTypów.TryGetValue(ti, out mapToId))
            {
                _bsDane.listaTypów.Add(ti);
                _bsDane.mapowanieTypów[ti] = mapToId = new List<int>();
            }
            id = _bsDane.obiekty.Count; //nowy obiekt będzie miał takie id
            _bsDane.obiekty.Add(graph); //ważne dodać przed przetwarzaniem graph!
            // Keeps parents parallel to obiekty, but only when the Dane instance has a parent
            // list.
            if (_bsDane.obiektyParent != null)
                _bsDane.obiektyParent.Add(graphParent);

            mapToId.Add(id); //ważne dodać po dodaniu do obiekty!!!
            // Registering the object before the recursion below means a cycle back to it returns
            // here at the lookup above.
            _bsDane.mapObjectToId[graph] = id;

            // Custom-serialized types record only their index unless they are collections.
            // Collections are tried as IList, then IDictionary, then plain IEnumerable, so a type
            // implementing both of the first two is handled as a list.
            if (ti.IsCustomSerialized)
            {
                if (ti.IsCollection)
                {
                    var ilist = graph as System.Collections.IList;
                    if (ilist != null)
                        BudujSchemat_List(id, ilist);
                    else
                    {
                        var dict = graph as System.Collections.IDictionary;
                        if (dict != null)
                            BudujSchemat_Dictionary(ti, id, dict);
                        else
                            BudujSchemat_IEnumerable(graph, id);
                    }
                }
            }
            else
                BudujSchemat_Reference_General(graph, ti, id);
            return id;
        }

        private void BudujSchemat_Reference_General(object graph, TypeInfo ti, int id)
        {
            var isDataItemProperty = false;
            var ignoreSerializedValue = false;
            if (ti.IsReference)
            {
                if (graph is DataItemProperty dataItemProperty)
                {
                    isDataItemProperty = true;
                    ignoreSerializedValue = dataItemProperty.Metadata.IsPureCalculated;
                }
            }

            for (var i = 0; i < ti.Properties.Length; i++)
            {
                var pi = ti.Properties[i];

                // Since && binds tighter than ||, References is skipped for every
                // DataItemProperty, while SerializedValue is skipped only when its metadata marks
                // it as pure calculated.
                if (isDataItemProperty && pi.Name == "References" || ignoreSerializedValue && pi.Name == "SerializedValue")
                {
                    continue;
                }
                BudujSchemat_GetValue(_bsDane, graph, id, pi);
            }
        }

        private void BudujSchemat_IEnumerable(object graph, int id)
        {
            var enumerable = graph as System.Collections.IEnumerable;
            var listOfEnumeratedElements = new List<int>();
            var anyReferenceType = false;
            var result = 0;
            var targetList = new List<object>();
            bool isEnumerated = false;
            // Enumeration is retried from an empty list when it reports a concurrent change. Any
            // other exception propagates.
            while (!isEnumerated)
            {
                try
                {
                    foreach (var item in enumerable) targetList.Add(item);
                    isEnumerated = true;
                }
                catch (InvalidOperationException)
                {
                    targetList.Clear();
                }
            }
            // The loop stops at the first structure element. Example: [objA, null] yields [idA, 0]
            // and is recorded as references. Boxed [5, 6] returns -1 on the first element, so the
            // whole snapshot is stored as two structure elements. A collection of only nulls is
            // recorded in neither map.
            for (var i = 0; result != -1 && i < targetList.Count; i++)
            {
                result = BudujSchemat(targetList[i], null, graph);

                listOfEnumeratedElements.Add(result);
                if (result != 0)
                    anyReferenceType = true;
            }
            if (targetList.Count > 0)
            {
                if (result != -1)
                {
                    if (anyReferenceType)
                        _bsDane.collection2references[id] = listOfEnumeratedElements.ToArray();
                }
                else
                {
                    _bsDane.collection2structuresCount[id] = targetList.Count;
                    _bsDane.collection2structuresObject[id] = (System.Collections.IList)targetList;
                }
            }
        }

        private void BudujSchemat_List(int id, System.Collections.IList list)
        {
            var count = list.Count;
            if (count > 0)
            {
                // In thread-safe mode the list is copied by index first. If the list shrinks
                // during the copy, the index throws, and the copy restarts with the new count.
                if (_bsThreadSafe)
                {
                    var l = new List<object>(count);
                    bool isCopied = false;
                    while (!isCopied)
                    {
                        try
                        {
                            for (var i = 0; i < count; i++) l.Add(list[i]);
                            isCopied = true;
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            count = list.Count;
                            l.Clear();
                        }
                    }
                    list = l;
                    count = list.Count;
                }
                var anyReference = false;
                var items = new int[count];
                for (var i = 0; i < count; i++)
                {
                    // At the first structure element the whole list is recorded with its count and
                    // the loop ends. Reference items are kept as an index array only if at least
                    // one element was a non-null object.
                    var result = BudujSchemat(list[i], null, list);
                    items[i] = result;
                    if (result == -1)
                    {
                        _bsDane.collection2structuresCount[id] = items.Length;
                        _bsDane.collection2structuresObject[id] = list;
                        break;
                    }
                    if (result != 0)
                        anyReference = true;
                }
                if (anyReference)
                    _bsDane.collection2references[id] = items;
            }
        }

        private void BudujSchemat_Dictionary(TypeInfo ti, int id, System.Collections.IDictionary dict)
        {
            if (dict.Count > 0)
            {
                // Entries are snapshotted first, and the snapshot is rebuilt from scratch whenever
                // enumeration reports a concurrent change.
                var enumerable = new List<System.Collections.DictionaryEntry>(dict.Count);
                bool isEnumerated = false;
                while (!isEnumerated)
                {
                    try
                    {
                        foreach (System.Collections.DictionaryEntry item in dict) enumerable.Add(item);
                        isEnumerated = true;
                    }
                    catch (InvalidOperationException)
                    {
                        enumerable.Clear();
                    }
                }
                // The count is taken again because the dictionary may have emptied before the
                // snapshot finished.
                var count = enumerable.Count;
                if (count > 0)
                {
                    var keyt = GetTypeInfo(ti.GenericArguments[0]);
                    var valuet = GetTypeInfo(ti.GenericArguments[1]);

                    var keyIsReference = keyt.IsReference;
                    var valueIsReference = valuet.IsReference;
                    var dictlist = new List<Dane.DictionaryEntryWithTypeId>();
                    foreach (var entry in enumerable)
                    {
                        var key = entry.Key;
                        // Only reference-typed keys and values get an id, and for them the entry
                        // keeps just the id. Others get -1 and are stored inline. A null reference
                        // value gets id 0 and is later written as 0.
                        var idKey = keyIsReference ? BudujSchemat(key, null, dict) : -1;
                        var value = entry.Value;
                        var idValue = valueIsReference ? BudujSchemat(value, null, dict) : -1;
                        var newEntry = new Dane.DictionaryEntryWithTypeId { idKey = idKey, idValue = idValue };
                        if (idKey == -1) newEntry.Key = key;
                        if (idValue == -1) newEntry.Value = value;
                        dictlist.Add(newEntry);
                    }
                    _bsDane.collectionDicts2structuresCount[id] = dictlist;
                }
            }
        }

        private void BudujSchemat_GetValue(Dane dane, object graph, int id, PropertyInfoWrapper pi)
        {
            int result = 0;
            // Value-typed properties are not read here; the structure section reads them through
            // the getter at write time.
            if (pi.ReflectionPropertyTypeInfo.IsValueType)
                result = -1;
            else
            {
                var getMethod = CreateGetValueMethodCached(pi);
                result = BudujSchemat(getMethod(graph), null, graph);
            }
            // A positive result becomes a (owner, target) link under the property's serialization
            // id. A -1 result, such as a boxed structure in a reference-typed property, lists the
            // owner under the property. A null value records nothing.
            if (result > 0)
            {
                //referencja
                var propertyId = propertyInfo2SerializationId[pi];

                var lst = dane.property2ref.GetValueOrCreateNew(propertyId);
                lst.Add(new Tuple<int, int>(id, result));
            }
            else if (result == -1)
            {
                //StrucureDanych
                var lst = dane.valueProperties.GetValueOrCreateNew(pi);
                lst.Add(id);
            }
        }
        #endregion Schema building
        #endregion Helpers

        #region Read Object
        public async Task<object> ReadObjectAsync(Stream stream)
        {
            if (stream == null)
                return null;
            var compress = false;
            DataFormat format;
            bool foundDataContract;

            // Each pass reads one format byte. A RemoteStatus record is read, raised through
            // RemoteStatusChanged, and followed by another format byte; every other format leaves
            // the loop or returns.
            while (true) // w loopie, żeby skip status ominąć
            {
                foundDataContract = false;
                using (var yreader = new StructBinaryReader(stream))
                {
                    format = (DataFormat)yreader.ReadByte();
                }

                switch (format)
                {
                    case DataFormat.Null: return null;
                    case DataFormat.DataSync:
                        {
                            var ds = new DataSync
                            {
                                ImportDeserializeTask = ImportDeserializeTask,
                            };
                            await ds.DeserializeAsync(stream).ConfigureAwait(false);
                            return ds;
                        }
                    case DataFormat.RemoteStatus:
                        foundDataContract = true;
                        using (var rs = new RemoteStatus(stream))
                        {
                            var status = rs.Read();
                            RemoteStatusChanged?.Invoke(status);
                        }
                        break;//do ponownego wykonania
                    case DataFormat.DataContract:
                        throw new NotImplementedException("DataFormat.DataContract");
                    case DataFormat.DataContract2Compression:
                    case DataFormat.DataContract2Compression_NullableArrays:
                    case DataFormat.DataContract3:
                    case DataFormat.DataContract4:
                        // Formats in this group carry a compression flag byte after the format
                        // byte; DataContract2 has none.
                        compress = true;
                        break;
                    case DataFormat.DataContract2:
                        break;
                    default:
                        throw new NotImplementedException($"Unknown DataFormat = {(byte)format}");
                }
                if (!foundDataContract)
                    break;
            }
            // zipped starts true, so DataContract2 is always decompressed, while the other formats
            // follow their flag byte.
            bool zipped = true;
            if (compress)
            {
                using (var yreader = new StructBinaryReader(stream))
                {
                    zipped = yreader.ReadByte() == 1;
                }
            }

            Stream dataStream = null;
            if (zipped)
            {
                dataStream = await GetDeflateDecompressStreamAsync(stream).ConfigureAwait(false);
                stream = dataStream;
            }
            object retObject;
            // When the stream was not zipped, dataStream is null and the using disposes nothing,
            // so the caller's stream is left open.
            using (dataStream)
            {
                try
                {
                    // Must be set before the body is read because ReadObject_InternalAsync derives
                    // the format-6 switch from it.
                    currentFormat = format;
                    retObject = await ReadObject_InternalAsync(stream).ConfigureAwait(false);
                }
                catch(Exception ex)
                {
                    Log.Error(ex, "ReadObject error");
                    throw;
                }
            }
            if (retObject is Evdanex.AppStudio.Model.MobileExceptionContract contract) throw new MobileException(contract);
            return retObject;
        }

        /// <summary>
        /// Reads a body without the header, so the stream must start at the body, and
        /// CurrentDataFormat is assumed. Unlike ReadObject_InternalAsync, it runs none of the
        /// collected post-process tasks, no UpgradeModelCorrect and no tail reader, and it returns
        /// obiekty[1] unless the fast read returned an object directly.
        /// </summary>
        public object ReadObjectWithoutTailAndCompression(Stream stream)
        {
            object retObject;
            try
            {
                currentFormat = CurrentDataFormat;
                var isbc = (byte)currentFormat >= 6;
                RestoreReadObjectCache();
                try
                {
                    var correction = new Correction();
                    var postProces = new List<Func<Task>>();
                    if (ReadObjectInternalFast(stream, correction, postProces, isbc, out retObject, out var obiekty)) return retObject;
                    retObject = obiekty[1];
                }
                finally
                {
                    SaveCache();
                }
            }
            catch(Exception ex)
            {
                Log.Error(ex, "ReadObject error");
                throw;
            }
            return retObject;
        }

        /// <summary>
        /// When ReadObjectInternalFast reports true, its out object is returned with no further
        /// steps. Otherwise the post-process tasks are awaited one by one in order, model
        /// corrections are applied, and the root is taken from id 1. Any tail reader in Settings
        /// then receives the root and the stream positioned after the body.
        /// </summary>
        private async Task<object> ReadObject_InternalAsync(Stream dataStream)
        {
            var isbc = (byte)currentFormat >= 6;
            RestoreReadObjectCache();
            try
            {
                var correction = new Correction();
                var postProces = new List<Func<Task>>();
                if (ReadObjectInternalFast(dataStream, correction, postProces, isbc, out var retObject, out var obiekty)) return retObject;

                foreach (var item in postProces)
                    await item().ConfigureAwait(false);
                UpgradeModelCorrect(correction, obiekty);
                var resObiekt = obiekty[1];

                var f = Settings?.ReadStreamTailAsync;
                if (f != null)
                    await f(resObiekt, dataStream).ConfigureAwait(false);
                return resObiekt;
            }
            finally
            {
                SaveCache();
            }
        }
        #endregion Read Object

    }
}
