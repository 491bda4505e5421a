/*
 * Indexes a MobileApplication's objects and properties by name and by numeric id, and assigns ids
 * to items that have none. Each constructor runs Calculate once. The one-application form keeps
 * existing ids and numbers zero ids after the application's stored counters. The two-application
 * form clears every id, carries ids over from the previous application by name, and saves the
 * advanced counters back. Nested Object and Property wrap the model items. Object.Add fills both
 * the object's name map and the Metadata-wide property id map, so property ids share one space
 * across all objects.
 */
namespace Evdanex.AppStudio.Model.Database
{
    using System;
    using System.Collections.Generic;

    public class Metadata
    {
        #region Fields

        private readonly MobileApplication _application;
        private readonly Dictionary<int, Object> _mapObjectId = new Dictionary<int, Object>();
        private readonly Dictionary<string, Object> _mapObjectName = new Dictionary<string, Object>();
        private readonly Dictionary<int, Property> _mapPropertyId = new Dictionary<int, Property>();
        /// <summary>
        /// Both start at -1, but Calculate overwrites them before any use. After that, each holds
        /// the last id it issued.
        /// </summary>
        private int _objectCounter = -1;
        private int _propertyCounter = -1;

        #endregion

        #region Life Cycle

        public Metadata(MobileApplication application)
        {
            _application = application;
            Calculate(false);
        }

        public Metadata(MobileApplication application, MobileApplication previousApplication)
        {
            _application = application;
            Calculate(true, previousApplication);
        }

        #endregion

        #region Methods

        private void Calculate(bool detectNew, MobileApplication previousApplication = null)
        {
            _objectCounter = _application.MetadataCounter.ObjectIdCounter;
            _propertyCounter = _application.MetadataCounter.PropertyIdCounter;

            // If detectNew is set but no previous application is given, every id is cleared and
            // then renumbered above the application's own counters.
            if (detectNew && previousApplication != null)
            {
                _objectCounter = previousApplication.MetadataCounter.ObjectIdCounter;
                _propertyCounter = previousApplication.MetadataCounter.PropertyIdCounter;
            }

            foreach (MobileObject mobileObject in _application.Objects)
            {
                if (detectNew)
                {
                    // All ids are zeroed first, filter properties included, so only the matches
                    // found below keep an id.
                    mobileObject.ObjectId = 0;

                    foreach (MobileObjectProperty mobileObjectProperty in mobileObject.Properties)
                    {
                        mobileObjectProperty.PropertyId = 0;
                    }

                    foreach (MobileObjectProperty mobileObjectProperty in mobileObject.FilterProperties)
                    {
                        mobileObjectProperty.PropertyId = 0;
                    }

                    var previousObjectProperty = previousApplication?.GetObject(mobileObject.Name, false);
                    if (previousObjectProperty != null)
                    {
                        mobileObject.ObjectId = previousObjectProperty.ObjectId;

                        foreach (MobileObjectProperty mobileObjectProperty in mobileObject.Properties)
                        {
                            var previousMobileObjectProperty = previousObjectProperty.GetProperty(mobileObjectProperty.Name, false);
                            if (previousMobileObjectProperty != null)
                            {
                                // A property keeps its old id only when its name, type and
                                // persistence all match. Otherwise it stays 0 and gets a new id.
                                // Example: with a previous counter of 12, a retyped property
                                // receives 13.
                                if (mobileObjectProperty.Type == previousMobileObjectProperty.Type
                                    && mobileObjectProperty.IsPersistent == previousMobileObjectProperty.IsPersistent)
                                {
                                    mobileObjectProperty.PropertyId = previousMobileObjectProperty.PropertyId;                                    
                                }
                            }
                        }
                    }
                }

                // The wrapper is created before the id is set. Its Id reads MobileObject.ObjectId
                // live, so the map entry below uses the new id.
                var metadataObject = new Object(this, mobileObject);

                if (mobileObject.ObjectId == 0)
                {
                    // Pre-increment: with a counter of 5, the object gets 6 and the counter
                    // becomes 6. This keeps 0 free to mean unassigned.
                    mobileObject.ObjectId = ++_objectCounter;
                }

                // Indexer assignment means a duplicate id or name silently replaces the earlier
                // entry.
                _mapObjectId[metadataObject.Id] = metadataObject;
                _mapObjectName[metadataObject.Name] = metadataObject;

                foreach (MobileObjectProperty mobileObjectProperty in mobileObject.Properties)
                {
                    var metadataObjectProperty = new Property(metadataObject, mobileObjectProperty);

                    if (mobileObjectProperty.PropertyId == 0)
                    {
                        mobileObjectProperty.PropertyId = ++_propertyCounter;
                    }

                    // Add runs after the id is assigned because it keys the shared id map on
                    // property.Id.
                    metadataObject.Add(metadataObjectProperty);
                }
            }

            // Counters are written back only when detectNew is set. Otherwise any id issued above
            // leaves the stored counters behind, and ValidateIdCounters then reports the gap.
            if(detectNew)
            {
                _application.MetadataCounter.ObjectIdCounter = _objectCounter;
                _application.MetadataCounter.PropertyIdCounter = _propertyCounter;
            }
        }

        /// <summary>
        /// Throws when the stored counters differ from the computed ones. Example: with a stored
        /// ObjectIdCounter of 5, an object with id 0 is given 6, so this throws with 5 != 6.
        /// </summary>
        public void ValidateIdCounters()
        {
            var metadataCounter = _application.MetadataCounter;
            if (metadataCounter.ObjectIdCounter != _objectCounter)
                throw new InvalidOperationException($"Not computed ObjectId: {metadataCounter.ObjectIdCounter} != {_objectCounter}");
            if (metadataCounter.PropertyIdCounter != _propertyCounter)
                throw new InvalidOperationException($"Not computed PropertyId: {metadataCounter.PropertyIdCounter} != {_propertyCounter}");
        }

        public bool TryGetObject(string objectName, out Object obj)
        {
            return _mapObjectName.TryGetValue(objectName, out obj);
        }

        public bool TryGetObject(int id, out Object obj)
        {
            return _mapObjectId.TryGetValue(id, out obj);
        }

        public bool TryGetProperty(string objectName, string propertyName, out Property property)
        {
            // Needed because a failed object lookup short-circuits the second call, which would
            // leave the out parameter unassigned.
            property = null;

            return TryGetObject(objectName, out var obj) && obj.TryGetProperty(propertyName, out property);
        }

        public bool TryGetProperty(int id, out Property property)
        {
            return _mapPropertyId.TryGetValue(id, out property);
        }

        #endregion

        #region Database

        /// <summary>
        /// Enumerates the id map, so objects that shared an id appear only once.
        /// </summary>
        public IEnumerable<Object> Objects => _mapObjectId.Values;

        /// <summary>
        /// This and the other Get methods return null when the key is not found.
        /// </summary>
        public Object GetObject(string objectName)
        {
            TryGetObject(objectName, out var obj);
            return obj;
        }

        public Object GetObject(int id)
        {
            TryGetObject(id, out var obj);
            return obj;
        }

        public Property GetProperty(int id)
        {
            TryGetProperty(id, out var prop);
            return prop;
        }

        /// <summary>
        /// An unknown id makes GetProperty return null, so the dereference throws
        /// NullReferenceException. GetPropertyType behaves the same way.
        /// </summary>
        public string GetPropertyName(int propertyId)
        {
            var property = GetProperty(propertyId);
            return property.Name;
        }

        public MobileObjectType GetPropertyType(int propertyId)
        {
            var property = GetProperty(propertyId);
            return property.MobileObjectProperty.Type;
        }

        /// <summary>
        /// The null-conditional chain returns null when either the object name or the property name
        /// is unknown.
        /// </summary>
        public MobileObjectProperty GetMobileObjectProperty(string objectName, string propertyName)
        {
            return GetObject(objectName)?.GetProperty(propertyName)?.MobileObjectProperty;
        }

        /// <summary>
        /// Wraps one MobileObject and holds its properties by name. Their ids live in the owning
        /// Metadata's shared map.
        /// </summary>
        public class Object
        {
            #region Fields

            private readonly Metadata _metadata;
            private readonly Dictionary<string, Property> _mapPropertyName = new Dictionary<string, Property>();

            #endregion

            #region Life Cycle

            public Object(Metadata metadata, MobileObject mobileObject)
            {
                _metadata = metadata;

                MobileObject = mobileObject;
            }

            #endregion

            #region Properties

            public MobileObject MobileObject { get; }

            public int Id => MobileObject.ObjectId;

            public string Name => MobileObject.Name;

            #endregion

            #region Methods

            public bool TryGetProperty(string propertyName, out Property property)
            {
                return _mapPropertyName.TryGetValue(propertyName, out property);
            }

            /// <summary>
            /// Searches the Metadata-wide map, so it can return a property of a different object
            /// that has this id.
            /// </summary>
            public bool TryGetProperty(int propertyId, out Property property)
            {
                return _metadata._mapPropertyId.TryGetValue(propertyId, out property);
            }

            /// <summary>
            /// Registers the property under its name here and under its id in the owner. A repeated
            /// name or id replaces the earlier entry.
            /// </summary>
            internal void Add(Property property)
            {
                _mapPropertyName[property.Name] = property;
                _metadata._mapPropertyId[property.Id] = property;
            }

            public IEnumerable<Property> Properties => _mapPropertyName.Values;

            public Property GetProperty(string propertyName)
            {
                TryGetProperty(propertyName, out var prop);
                return prop;
            }

            public Property GetProperty(int propertyId)
            {
                TryGetProperty(propertyId, out var prop);
                return prop;
            }

            #endregion
        }

        /// <summary>
        /// Wraps one MobileObjectProperty. Id and Name read the model live, so later model changes
        /// do not update keys already stored in the maps.
        /// </summary>
        public class Property
        {
            #region Properies

            public Object Object { get;  protected set; }

            public MobileObjectProperty MobileObjectProperty { get; }

            public int Id => MobileObjectProperty.PropertyId;

            public string Name => MobileObjectProperty.Name;

            #endregion

            #region Life Cycle

            public Property(Object obj, MobileObjectProperty mobileObjectProperty)
            {
                Object = obj;
                MobileObjectProperty = mobileObjectProperty;
            }

            #endregion
        }

        #endregion
    }
}
