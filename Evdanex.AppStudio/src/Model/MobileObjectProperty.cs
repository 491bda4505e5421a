/*
 * Defines one property of a mobile object as a serializable description: name, type, type-specific
 * metadata, reference and picklist settings, default-value source, calculation and permission
 * actions. Setting Type keeps TypeInfo on the matching metadata class. That class's ValidateAsync
 * chain (custom action, range, digits or length) checks a DataItemProperty's value at run time and
 * throws ValidationException. Static helpers decide whether a change to one property invalidates a
 * calculated value or a reference on another, and ReferencedObject builds lookup queries from
 * joins and criteria. The class also converts loose input to the canonical value for Type, writes
 * and reads values in the binary format, and derives filter, change and confirm copies of itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Serialization;
using Newtonsoft.Json;
using NLog;
using TimeZoneConverter;
using static Evdanex.AppStudio.Model.MobileObjectProperty.PropertyCalculationDefinition;

namespace Evdanex.AppStudio.Model {

  [DataContract]
  [DebuggerDisplay("{Name}: {Type}")]
  public partial class MobileObjectProperty : ITemplate {

    #region SystemFilter

    /// <summary>
    /// The operator is part of the prefix, so one property can carry separate =, &gt;= and &lt;=
    /// filter values, e.g. System.Filter&gt;=.Amount and System.Filter&lt;=.Amount.
    /// </summary>
    private const string SystemFilterPrefix = "System.Filter.";
    private const string SystemFilterGEPrefix = "System.Filter>=.";
    private const string SystemFilterLEPrefix = "System.Filter<=.";

    /// <summary>
    /// Equal, GreaterEqual and LessEqual each map to their own prefix; any other operator throws
    /// IndexOutOfRangeException.
    /// </summary>
    public static string SetSystemFilterPrefix(string name, FilterConditionOperator op = FilterConditionOperator.Equal) {
      switch (op) {
        case FilterConditionOperator.Equal:
          return SystemFilterPrefix + name;
        case FilterConditionOperator.GreaterEqual:
          return SystemFilterGEPrefix + name;
        case FilterConditionOperator.LessEqual:
          return SystemFilterLEPrefix + name;
        default:
          throw new IndexOutOfRangeException("op can be Equal, GreaterEqual or LessEqual");
      }
    }

    /// <summary>
    /// Reverses SetSystemFilterPrefix. The plain prefix cannot swallow the others, because in them
    /// the character after Filter is '&gt;' or '&lt;' rather than '.'. A name with no prefix is
    /// returned unchanged with Equal and false; a null name throws NullReferenceException.
    /// </summary>
    public static bool TryResolveFilterPrefix(string prefixedName, out string name, out FilterConditionOperator op) {
      op = FilterConditionOperator.Equal;
      if (prefixedName.StartsWith(SystemFilterPrefix)) {
        name = prefixedName.Substring(SystemFilterPrefix.Length);
      } else if (prefixedName.StartsWith(SystemFilterGEPrefix)) {
        op = FilterConditionOperator.GreaterEqual;
        name = prefixedName.Substring(SystemFilterGEPrefix.Length);
      } else if (prefixedName.StartsWith(SystemFilterLEPrefix)) {
        op = FilterConditionOperator.LessEqual;
        name = prefixedName.Substring(SystemFilterLEPrefix.Length);
      } else {
        name = prefixedName;
        return false;
      }
      return true;
    }

    #endregion

    /// <summary>
    /// Kept out of JSON but written by the data contract; 0 means unassigned, and
    /// WriteValueWithPropertyId refuses it.
    /// </summary>
    [JsonIgnore]
    [DataMember]
    [DefaultValue(0)]
    public int PropertyId { get; set; }

    [DataMember]
    public string Name { get; set; }

    [DataMember]
    public string tidDisplayName { get; set; }

    [DataMember]
    public string Help { get; set; }

    [DataMember, DefaultValue(false)]
    public bool IsPrimaryKey { get; set; }

    #region Reference

    [DataContract]
    public enum ReferenceType { [EnumMember]Standard, [EnumMember]LookupEditable, [EnumMember]Lookup }

    /// <summary>
    /// Only the Standard kind counts; Lookup and LookupEditable references give false.
    /// </summary>
    public bool IsReference => ReferenceInfo?.Type == ReferenceType.Standard;

    [DataMember]
    public ReferenceMetadata ReferenceInfo { get; set; }

    /// <summary>
    /// Describes how the property's value refers to rows of one or more other objects, with one
    /// ReferencedObject entry per possible target.
    /// </summary>
    [DataContract]
    public class ReferenceMetadata : IMobileDictionary {

      [DataMember]
      public ReferenceType Type { get; set; }

      private List<ReferencedObject> _referencedObjects;

      /// <summary>
      /// Created empty on first read, so it is never null for callers.
      /// </summary>
      [DataMember]
      public List<ReferencedObject> ReferencedObjects { get => _referencedObjects ?? (_referencedObjects = new List<ReferencedObject>()); set => _referencedObjects = value; }

      /// <summary>
      /// When set, multi-select filter conditions use each key's serialized form with the object
      /// name instead of the bare key value.
      /// </summary>
      [DataMember, DefaultValue(false)]
      public bool SerializeObjectNames { get; set; }

      [DataMember, DefaultValue(false)]
      public bool IsMultiSelect { get; set; }

      [DataMember, DefaultValue(false)]
      public bool IsAggregation { get; set; }

      [DataMember, DefaultValue(false)]
      public bool SelectFromCache { get; set; }

      [DataMember]
      public string tidHeader { get; set; }

      [DataMember, DefaultValue(false)]
      public bool ShowSelected { get; set; }

      [DataMember, DefaultValue(false)]
      public bool SelectFirstAsDefault { get; set; }

      /// <summary>
      /// True as soon as any referenced object has a result join.
      /// </summary>
      public bool HasResultProperties {
        get {
          foreach (ReferencedObject refObj in ReferencedObjects) {
            if (refObj.ResultPropertyJoins.Count > 0) {
              return true;
            }
          }
          return false;
        }
      }

      [DataMember, DefaultValue(false)]
      public bool AllowLink { get; set; }

      /// <summary>
      /// Builds the key of a referenced row. The referenced object entry is chosen by the item's
      /// object name, and the item's values for that entry's PropertyNames are read in serialized
      /// form, in that order. An item whose object is not referenced throws
      /// InvalidOperationException.
      /// </summary>
      public async Task<DataItemKey> GetDataItemKeyAsync([NotNull] DataItem di) {
        ReferencedObject roSelected = ReferencedObjects.FirstOrDefault(i => i.ObjectName == di.ObjectName);
        if (roSelected == null) {
          throw new InvalidOperationException("Object '" + di.ObjectName + "' not found in ReferencedObjects");
        }
        List<string> serializedValues = new List<string>();
        foreach (string pn in roSelected.PropertyNames) {
          string serializedValue = await di[pn, true].GetSerializedValueAsync().ConfigureAwait(false);
          serializedValues.Add(serializedValue);
        }
        return new DataItemKey(di.ObjectName, serializedValues.ToArray());
      }

      [DataMember, DefaultValue(";")]
      public string ListSeparator { get; set; } = ";";

      [DataMember, DefaultValue(true)]
      public bool IsUnresolvedReferenceVisible { get; set; } = true;

      // Lookup

      [DataContract]
      public class ReferencedObject : IListViewsCollection, IViewItemParameters {

        /// <summary>
        /// When set, GetQueryAsync runs the lookup through this path from the current item, and
        /// Validate checks list view queries against the object at the path's end.
        /// </summary>
        [DataMember]
        public string NavigationPath { get; set; }

        [DataMember]
        public string ObjectName { get; set; }

        // Wyróżnika zachowano dla kompatybilności z aplikacją

        [DataMember]
        public string[] PropertyNames { get; set; }

        /// <summary>
        /// Obsolete
        /// </summary>
        [Obsolete("W definicji powinno zawsze być podane PropertyNames")]
        public string[] GetPropertyNames(MobileApplication app) {
          // Falls back to the key property names of the referenced object when PropertyNames is
          // missing; returns null when that object cannot be found.
          string[] r = PropertyNames;
          if (r == null) {
            MobileObject mo = app.GetObject(ObjectName, false);
            if (mo == null) return null;
            r = mo.KeyProperties.Select(p => p.Name).ToArray();
          }
          return r;
        }

        /// <summary>
        /// A fixed filter that GetQueryAsync always ANDs into the lookup query.
        /// </summary>
        [DataMember]
        public Filter LookupCriteria { get; set; }

        private List<PropertyJoin> _propertyJoins;

        /// <summary>
        /// Left names are properties of the current item and right names are properties of the
        /// referenced object. GetQueryAsync turns each join into a filter, and
        /// GetInvalidateReferenceOnPropertyChanged uses the left names to spot changes.
        /// </summary>
        [DataMember]
        public List<PropertyJoin> PropertyJoins {
          get => _propertyJoins ?? (_propertyJoins = new List<PropertyJoin>());
          set => _propertyJoins = value;
        }

        private List<PropertyJoin> _resultPropertyJoins;

        /// <summary>
        /// Left names are properties of the owning object tied to the referenced row;
        /// GetReferenceResultPropertyNames and GetSourcePropertyNames read them.
        /// </summary>
        [DataMember]
        public List<PropertyJoin> ResultPropertyJoins {
          get => _resultPropertyJoins ?? (_resultPropertyJoins = new List<PropertyJoin>());
          set => _resultPropertyJoins = value;
        }

        [DataMember, DefaultValue(false)]
        public bool AllowEmptyKey { get; set; }

        #region LookupList

        /// <summary>
        /// Builds the lookup query in steps. It starts with LookupCriteria AND criteria, then ANDs
        /// one condition per usable property join. It then takes either the default list view's
        /// query or a bare query on ObjectName, wraps it for NavigationPath, and finally sets the
        /// distinct columns. Returns null when the referenced object is not found.
        /// </summary>
        public async Task<MobileQuery> GetQueryAsync([NotNull] DataItem di, Filter criteria = null, bool useDefaultListView = false, DataItemProperty.ChangeContext ctx = null) {
          MobileHost mh = di.MobileHost;
          MobileObject obj = mh.Application.GetObject(ObjectName, true);
          if (obj == null) return null;

          Filter f = Filter.Combine(FilterType.And, LookupCriteria, criteria);

          if (PropertyJoins.Count > 0) {
            Filter fJoin = new Filter();
            foreach (PropertyJoin pj in PropertyJoins) {
              DataItemProperty pjLeft = di.GetProperty(pj.LeftPropertyName, false);
              // Joins whose left property is missing on the item, or whose right property is
              // missing on the referenced object, are ignored rather than failing.
              if (pjLeft == null) continue;

              MobileObjectProperty mdRight = obj.GetProperty(pj.RightPropertyName, false);
              if (mdRight == null) continue;

              string serializedValue = await pjLeft.GetSerializedValueAsync(ctx).ConfigureAwait(false);

              // A weak left property with no value adds no condition, so an empty field does not
              // narrow the list.
              if (pj.IsLeftPropertyWeak && serializedValue == null) {
                continue;
              }

              FilterCondition fc;
              // A multi-select left property holds several references, so the condition is built
              // from all of them instead of one equality on the serialized text.
              if (pjLeft.Metadata.ReferenceInfo?.IsMultiSelect ?? false) {
                fc = await mdRight.CreateFilterConditionToMultiSelectReferenceAsync(pjLeft).ConfigureAwait(false);
              } else {
                fc = new FilterCondition(pj.RightPropertyName, serializedValue);
              }
              // A weak right side also accepts rows where the right property is null, e.g. a left
              // value 42 gives (Right = 42 OR Right is null).
              if (pj.IsRightPropertyWeak) {
                fJoin.Filters.Add(new Filter {
                  Type = FilterType.Or,
                  Conditions = { fc, new FilterCondition(pj.RightPropertyName, FilterConditionOperator.Null) }
                });
              } else {
                fJoin.Conditions.Add(fc);
              }
            }
            // The join filter is added only when at least one condition or subfilter was produced.
            if (fJoin.Conditions.Count + fJoin.Filters.Count > 0) {
              f = Filter.Combine(FilterType.And, f, fJoin);
            }
          }

          // The list view is consulted only on request; otherwise the query is built directly from
          // ObjectName and the combined filter.
          MobileObjectListView listView = useDefaultListView ? this.GetDefaultListView(mh.Application) : null;
          MobileQuery query;
          if (listView != null) {
            query = listView.Query.Clone();
            query.AddCriteria(f);            
          } else {
            query = new MobileQuery { ObjectName = ObjectName, Criteria = f };
          }
          if (NavigationPath != null) {
            query = new MobileQueryForDetails(di, NavigationPath, query);
          }
          // Distinct columns come from GetPropertyNames, so they fall back to the referenced
          // object's key properties when PropertyNames is not set.
          if (IsDistinct) query.Distinct = GetPropertyNames(mh.Application);

          return query;
        }

        #endregion

        #region LookupForm

        private List<MobileObjectListView> _listViews;

        [DataMember]
        public List<MobileObjectListView> ListViews { get => _listViews ?? (_listViews = new List<MobileObjectListView>()); set => _listViews = value; }

        [DataMember]
        public string DefaultListViewName { get; set; }

        /// <summary>
        /// The reference's own default list view, else the default list view of the referenced
        /// object.
        /// </summary>
        public MobileObjectListView GetDefaultListView(MobileApplication app) {
          // Tries, in order, the list view named DefaultListViewName, the first own list view,
          // then the referenced object's default. Returns null when none applies, or when app is
          // null and there are no own list views.
          return ListViews.FirstOrDefault(lv => lv.Name == DefaultListViewName) ?? ListViews.FirstOrDefault()
            ?? app?.GetObject(ObjectName, false)?.GetDefaultListView();
        }

        [DataMember]
        public MobileObjectViewType? DefaultViewType { get; set; }

        [DataMember]
        public string DefaultViewName { get; set; }

        #endregion

        [DataMember]
        public MobileParametersSettings Parameters { get; set; }

        [DataMember, DefaultValue(false)]
        public bool IsDistinct { get; set; }

        /// <summary>
        /// Checks that both the owning and the referenced object exist, then the referenced
        /// PropertyNames, then every join pair. A missing referenced object gets an auto-repair
        /// that removes this entry from the property's ReferenceInfo and clears ReferenceInfo once
        /// no entries remain. Property checks stop when either object is missing.
        /// </summary>
        public void Validate(MobileApplicationValidation mav, Action<MobileApplicationValidationResultItem> action, bool isLeftFilter) {
          MobileObject mo = mav.Application.GetObjectForValidate(mav.MobileObject.Name, action);
          MobileObject mo2 = mav.Application.GetObjectForValidate(ObjectName, vri => {
            if (mav.AutoRepair) {
              vri.AutoRepairMessage = mav.Host.Translator["Confirm.AutoRepair.Remove.Reference{objectName,propertyName,dstObjectName}", new object[] { mav.MobileObject.Name, mav.MobileObjectProperty.Name, ObjectName }];
              vri.AutoRepairAction = () => {
                MobileObjectProperty.ReferenceMetadata referenceInfo = mav.MobileObjectProperty.ReferenceInfo;
                if (referenceInfo != null) {
                  if (referenceInfo.ReferencedObjects.Remove(this)) {
                    if (referenceInfo.ReferencedObjects.Count == 0) {
                      mav.MobileObjectProperty.ReferenceInfo = null;
                    }
                  }
                }
              };
            }
            action(vri);
          });
          if (mo == null || mo2 == null) {
            return;
          }
          if (PropertyNames != null) {
            foreach (string pn2 in PropertyNames) {
              // Referenced key names are never checked as filter properties, whatever isLeftFilter
              // says.
              MobileObjectProperty mp = mo2.GetPropertyForValidate(pn2, action, false);
            }
          }
          // Both join lists are checked, and Union drops repeated entries. Left names are looked
          // up on the owning object and right names on the referenced one, and
          // MobileApplication.Validate compares each pair.
          foreach (PropertyJoin pj in PropertyJoins.Union(ResultPropertyJoins)) {
            MobileObjectProperty mp1 = mo.GetPropertyForValidate(pj.LeftPropertyName, action, isLeftFilter);
            MobileObjectProperty mp2 = mo2.GetPropertyForValidate(pj.RightPropertyName, action, false);
            MobileApplication.Validate(mo.Name, mp1, mo2.Name, mp2, action);
          }
        }

        /// <summary>
        /// Collects every parameter the lookup can need from the criteria, the navigation path, the
        /// list views (the entry's own, else the referenced object's) and the quick-find minimum
        /// length. DistinctBy keeps the first occurrence of each name, so earlier sources win.
        /// </summary>
        public List<MobileParameter> GetParameters(MobileObject leftObj, MobileObject rightObj) {
          List<MobileParameter> list = new List<MobileParameter>();
          if (LookupCriteria != null) {
            list.AddRange(LookupCriteria.GetParameters());
          }
          if (NavigationPath != null) {
            NavigationPath navigationPath = leftObj.GetNavigationPath(NavigationPath);
            if (navigationPath != null) {
              list.AddRange(navigationPath.GetParameters());
            }
          }
          foreach (MobileObjectListView listView in ListViews.Count > 0 ? ListViews : rightObj.ListViews) {
            list.AddRange(listView.GetParameters());
          }
          list.Add(new MobileParameter { Name = "QuickFind.CriteriaMinimumLength" });
          list = list.DistinctBy(item => item.Name).ToList();
          return list;
        }

        [DataMember]
        public string UnionKey { get; set; }

        [DataMember, DefaultValue(true)]
        public bool IsSelectable { get; set; } = true;

      } // class ReferencedObject

    } // class ReferenceMetadata

    #endregion

    #region Type

    /// <summary>
    /// A new instance starts as Unknown, and because the setter ignores an unchanged value,
    /// TypeInfo stays null until Type is set to something else.
    /// </summary>
    private MobileObjectType _type = MobileObjectType.Unknown;

    /// <summary>
    /// Each type change makes TypeInfo the metadata class for that type. Date and DateTime share
    /// DateTimeTypeMetadata, so switching between them keeps its settings. Any other switch
    /// replaces TypeInfo with a fresh instance and loses the old limits. Time, Guid and Unknown get
    /// the plain TypeMetadata.
    /// </summary>
    [DataMember, DefaultValue(MobileObjectType.Unknown)]
    public MobileObjectType Type {
      get => _type;
      set {
        if (_type == value) {
          return;
        }
        _type = value;
        switch (value) {
          case MobileObjectType.LongInteger:
            CheckTypeInfo<LongIntegerTypeMetadata>();
            break;
          case MobileObjectType.DateTime:
            CheckTypeInfo<DateTimeTypeMetadata>();
            break;
          case MobileObjectType.Integer:
            CheckTypeInfo<IntegerTypeMetadata>();
            break;
          case MobileObjectType.Date:
            CheckTypeInfo<DateTimeTypeMetadata>();
            break;
          case MobileObjectType.Double:
            CheckTypeInfo<DoubleTypeMetadata>();
            break;
          case MobileObjectType.Decimal:
            CheckTypeInfo<DecimalTypeMetadata>();
            break;
          case MobileObjectType.Text:
            CheckTypeInfo<TextTypeMetadata>();
            break;
          case MobileObjectType.Boolean:
            CheckTypeInfo<BooleanTypeMetadata>();
            break;
          case MobileObjectType.Binary:
            CheckTypeInfo<BinaryTypeMetadata>();
            break;
          default:
            CheckTypeInfo<TypeMetadata>();
            break;
        }
      }
    }

    public bool IsNumber => (IsIntegerNumber || IsRealNumber);
    public bool IsIntegerNumber=> ((Type == MobileObjectType.LongInteger) || (Type == MobileObjectType.Integer));
    public bool IsRealNumber => ((Type == MobileObjectType.Decimal) || (Type == MobileObjectType.Double));

    [DataMember]
    public string ExternalType { get; set; }

    [DataMember]
    public string ExternalTypeConstraints { get; set; }

    /// <summary>
    /// A case-insensitive substring test on the external constraints; false when they are null.
    /// </summary>
    public bool Is_MySQL_AutoIncrement => ExternalTypeConstraints?.ToLower().Contains("auto_increment") ?? false;

    /// <summary>
    /// Compares exact runtime types, so a subclass does not count: asking for TypeMetadata while
    /// TypeInfo holds DecimalTypeMetadata replaces it.
    /// </summary>
    private void CheckTypeInfo<T>() where T : TypeMetadata, new() {
      Type t = typeof(T);
      if ((this.TypeInfo == null) || (this.TypeInfo.GetType() != t)) {
        this.TypeInfo = new T();
      }
    }

    private static readonly Logger Log = LogManager.GetLogger(nameof(MobileObjectProperty));

    #region Metadata
    /// <summary>
    /// Kept matching Type by the Type setter; each TypeInfoAs accessor below returns null when
    /// TypeInfo is another class.
    /// </summary>
    [DataMember]
    public TypeMetadata TypeInfo { get; set; }

    public BooleanTypeMetadata TypeInfoAsBoolean => TypeInfo as BooleanTypeMetadata;

    public TextTypeMetadata TypeInfoAsText => TypeInfo as TextTypeMetadata;

    public DateTimeTypeMetadata TypeInfoAsDateTime => TypeInfo as DateTimeTypeMetadata;

    public DoubleTypeMetadata TypeInfoAsDouble => TypeInfo as DoubleTypeMetadata;

    public DecimalTypeMetadata TypeInfoAsDecimal => TypeInfo as DecimalTypeMetadata;

    public IntegerTypeMetadata TypeInfoAsInteger => TypeInfo as IntegerTypeMetadata;

    public LongIntegerTypeMetadata TypeInfoAsLongInteger => TypeInfo as LongIntegerTypeMetadata;


    public BinaryTypeMetadata TypeInfoAsBinary => TypeInfo as BinaryTypeMetadata;

    /// <summary>
    /// Non-null only for the NumberTypeMetadata family; ConvertToTimeSpanAsync uses it for its unit
    /// settings.
    /// </summary>
    public INumberTypeMetadata TypeInfoAsINumberTypeMetadata => TypeInfo as INumberTypeMetadata;

    public interface INumberTypeMetadata {
      int MaximumNumberOfDigits { get; set; }
      string tidErrorMessageForMaximumNumberOfDigits { get; set; }
      int DecimalPlaces { get; set; }
      string tidErrorMessageForDecimalPlaces { get; set; }
      UnitType UnitType { get; set; }
      MobileParameter UnitName { get; set; }
    }

    /// <summary>
    /// Implemented by TextTypeMetadata and NumberTypeMetadata; GetCalculatedTapAction reads it to
    /// offer a phone call.
    /// </summary>
    public interface ITypeMetadataIsPhone {
      bool IsPhone { get; set; }
    }

    /// <summary>
    /// TypeMetadata
    /// </summary>
    [DataContract]
    public class TypeMetadata {
      [DataMember]
      public string tidValidationErrorMessage { get; set; }

      [DataMember]
      public string ValidationAction { get; set; }
      // The name this member had in older definitions; the binary serializer maps it on reading.
      public const string ValidationScript = nameof(ValidationScript);

      [DataMember]
      public string Format { get; set; }

      [DataMember]
      public string EditFormat { get; set; }

      #region Validate

      /// <summary>
      /// Runs ValidationAction, if any, as an activity with the item as "di" and the property name
      /// as "pn". A string result is taken as an error translation id and thrown, prefixed with
      /// '=', as a ValidationException; any other result, null included, passes. Nothing runs when
      /// the item has no host. The subclasses call this first.
      /// </summary>
      internal virtual async Task ValidateAsync(DataItemProperty dip, bool autoCorrect, bool useInternalValue) {
        if (ValidationAction != null) {
          MobileHost mh = dip.DataItem?.MobileHost;
          if (mh!=null) {
            Activities.Activity activity = Activities.Activity.Create(ValidationAction);
            object result = await new WorkflowApplication(mh, activity).RunAsync(new Dictionary<string, object> { ["di"] = dip.DataItem, ["pn"] = dip.Metadata.Name }).ConfigureAwait(false);
            if (result is string tidValidationErrorMessage) {
              throw CreateValidationException(dip, new ValidationException.ValidationError("=" + tidValidationErrorMessage));
            }
          }
        }
      }

      /// <summary>
      /// Produces one error keyed by the property name under the item's object name; the caller
      /// throws it.
      /// </summary>
      protected ValidationException CreateValidationException(DataItemProperty dip, ValidationException.ValidationError err) {
        DataItem di = dip.DataItem;

        ValidationException ex = new ValidationException(di.ObjectName) {
          PropertyValidationErrors = { { dip.Metadata.Name, err } }
        };

        return ex;
      }

      #endregion

    } // class TypeMetadata

    /// <summary>
    /// Setting this on content metadata makes IsDataSourceOrDeduplication true for the property.
    /// </summary>
    [DataContract]
    public class DeduplicationDefinition {

      [DataMember]
      public string ContentId { get; set; }

      [DataMember]
      public string ContentObjectName { get; set; }

      [DataMember]
      public string Id { get; set; }

      [DataMember]
      public string Content { get; set; }

      [DataMember]
      public string Hash { get; set; }

    } // class DeduplicationDefinition

    /// <summary>
    /// Shared base of text and binary metadata, holding the length limit and the deduplication
    /// settings.
    /// </summary>
    [DataContract]
    public class ContentTypeMetadata : TypeMetadata {

      private int _maximumLength = Int32.MaxValue;

      /// <summary>
      /// Int32.MaxValue means no limit; any negative value is stored as that, so -1 turns the limit
      /// off.
      /// </summary>
      [DataMember, DefaultValue(Int32.MaxValue)]
      public int MaximumLength {
        get => _maximumLength;
        set {
          if (_maximumLength != value) {
            _maximumLength = value < 0 ? Int32.MaxValue : value;
          }
        }
      }

      [DataMember]
      public string tidErrorMessageForMaximumLength { get; set; }

      [DataMember]
      public DeduplicationDefinition DeduplicationDefinition { get; set; }

    } // class ContentTypeMetadata

    // string
    /// <summary>
    /// TextTypeMetadata
    /// </summary>
    [DataContract]
    public class TextTypeMetadata : ContentTypeMetadata, ITypeMetadataIsPhone {
      [DataMember, DefaultValue(false)]
      public bool IsSecure { get; set; }

      [DataMember, DefaultValue(false)]
      public bool IsPhone { get; set; }

      private bool _isEmail;
      /// <summary>
      /// Obsolete flag kept in step with Validator: setting it to true selects the Email validator,
      /// while setting it to false leaves Validator unchanged.
      /// </summary>
      [Obsolete("Use Validator after 2019.0.2225"), DataMember, DefaultValue(false)]
      public bool IsEmail {
        get => _isEmail;
        set {
          if (_isEmail == value) {
            return;
          }
          _isEmail = value;
          if (value) {
            Validator = ValidatorType.Email;
          }
        }
      }

      [DataMember, DefaultValue(false)]
      public bool IsHtml { get; set; }

      [DataMember, DefaultValue(false)]
      public bool IsJavaScriptNotifyEnabled { get; set; }

      [DataMember, DefaultValue(false)]
      public bool IsXaml { get; set; }

      private bool _isUri;
      [Obsolete("Use Validator after 2019.0.2225"), DataMember, DefaultValue(false)]
      public bool IsUri {
        get => _isUri;
        set {
          if (_isUri == value) {
            return;
          }
          _isUri = value;
          if (value) {
            Validator = ValidatorType.Uri;
          }
        }
      }

      private ValidatorType _validator;
      /// <summary>
      /// Setting the validator updates both obsolete flags, and the equality guards end the mutual
      /// calls. Validator = Email sets IsEmail to true, whose setter sets Validator to Email again
      /// and returns at once; then IsUri becomes false.
      /// </summary>
      [DataMember, DefaultValue(ValidatorType.None)]
      public ValidatorType Validator {
        get => _validator;
        set {
          if (_validator == value) {
            return;
          }
          _validator = value;
          IsEmail = _validator == ValidatorType.Email;
          IsUri = _validator == ValidatorType.Uri;
        }
      }

      [DataMember, DefaultValue(false)]
      public bool IsCaseInsensitive { get; set; }

      /// <summary>
      /// Not serialized; it reads and writes IsCaseInsensitive with the opposite value.
      /// </summary>
      public bool IsCaseSensitive { get => !IsCaseInsensitive; set => IsCaseInsensitive = !value; }

      [DataMember, DefaultValue(0)]
      public int MinimumLength { get; set; }

      [DataMember]
      public string tidErrorMessageForMinimumLength { get; set; }

      // new since 2018.0.1153

      [DataMember]
      public string RegularExpression { get; set; }
      [DataMember]
      public string tidErrorMessageForRegularExpression { get; set; }

      #region Validate

      /// <summary>
      /// Skips everything, the custom ValidationAction included, when validation is disabled on the
      /// property. Null and empty strings pass the length, pattern and validator checks. Checks run
      /// as maximum length, minimum length, pattern, then validator, and the first failure is
      /// thrown; e.g. MaximumLength 5 and "abcdef" throw the maximum-length error with 5 as its
      /// argument.
      /// </summary>
      internal override async Task ValidateAsync(DataItemProperty dip, bool autoCorrect, bool useInternalValue) {
        if (!dip.IsValidationEnabled) {
          return;
        }

        await base.ValidateAsync(dip, autoCorrect, useInternalValue).ConfigureAwait(false);

        // The value is read only when some limit is set, since MaximumLength defaults to
        // Int32.MaxValue and MinimumLength to 0.
        if (this.MaximumLength < Int32.MaxValue || this.MinimumLength > 0 || this.RegularExpression != null) {
          object value = useInternalValue ? dip.InternalValue : await dip.GetValueAsync(null, false).ConfigureAwait(false);
          if (value is string s) {
            if (!string.IsNullOrEmpty(s)) {
              if (this.MaximumLength < s.Length) {
                throw CreateValidationException(dip, new ValidationException.ValidationError(tidErrorMessageForMaximumLength ?? "!Validation.Error.MaximumLength{1}", MaximumLength));
              }
              if (this.MinimumLength > s.Length) {
                throw CreateValidationException(dip, new ValidationException.ValidationError(tidErrorMessageForMinimumLength ?? "!Validation.Error.MinimumLength{1}", MinimumLength));
              }
              // Regex.IsMatch succeeds on a match anywhere in the text, so a pattern must be
              // anchored with ^ and $ to cover the whole value.
              if (this.RegularExpression != null && !Regex.IsMatch(s, this.RegularExpression)) {
                throw CreateValidationException(dip, new ValidationException.ValidationError(tidErrorMessageForRegularExpression ?? "!Validation.Error.RegularExpression{1}", this.RegularExpression));
              }
            }
          }
        }

        if (this.Validator != ValidatorType.None) {
          object value = useInternalValue ? dip.InternalValue : await dip.GetValueAsync(null, false).ConfigureAwait(false);
          if (value is string s) {
            if (!string.IsNullOrEmpty(s)) {
              Validator validator = new Validator(Validator);
              if (!validator.Validate(s)) {
                // Without a custom message, the validator's own translation id is used.
                throw CreateValidationException(dip, new ValidationException.ValidationError(tidValidationErrorMessage ?? validator.DefaultTranslationId));
              }
            }
          }
        }
      }
      #endregion

      [DataMember, DefaultValue(false)]
      public bool IsAnsiString { get; set; }

      [DataMember, DefaultValue(false)]
      public bool IsMultiline { get; set; }

      [DataMember]
      public string Collation { get; set; }

      [DataMember, DefaultValue(false)]
      public bool IsEmptyValidIfRequired { get; set; }

      [DataMember, DefaultValue(false)]
      public bool IsCursorVisibleIfReadOnly { get; set; }

    } // class TextTypeMetadata

    // double
    /// <summary>
    /// DoubleTypeMetadata
    /// </summary>
    [DataContract]
    public class DoubleTypeMetadata : NumberTypeMetadata<Double> {

      /// <summary>
      /// Formats with 30 fixed decimals so the base class can count digits after trimming trailing
      /// zeros.
      /// </summary>
      protected override async Task<string> GetInvariantCultureStringAsync(DataItemProperty dip, bool useInternalValue = false) {
        double? v = await dip.GetNullableDoubleAsync(useInternalValue).ConfigureAwait(false);
        return v?.ToString("F30", CultureInfo.InvariantCulture);
      }
    }

    /// <summary>
    /// Adds inclusive minimum and maximum checks for value types; unset bounds are skipped and a
    /// null value passes.
    /// </summary>
    [DataContract]
    public class ComparableTypeMetadata<T> : TypeMetadata where T : struct, System.IComparable<T> {

      [DataMember]
      public T? MaximumValue { get; set; }

      [DataMember]
      public string tidErrorMessageForMaximumValue { get; set; }

      [DataMember]
      public T? MinimumValue { get; set; }

      [DataMember]
      public string tidErrorMessageForMinimumValue { get; set; }

      #region Validate

      internal override async Task ValidateAsync(DataItemProperty dip, bool autoCorrect, bool useInternalValue) {
        await base.ValidateAsync(dip, autoCorrect, useInternalValue).ConfigureAwait(false);

        if (MaximumValue != null || MinimumValue != null) {
          object value = useInternalValue ? dip.InternalValue : await dip.GetValueAsync(null, false).ConfigureAwait(false);
          if (value == null) {
            return;
          }
          T v = (T)value;

          // CompareTo(v) < 0 means the maximum is below the value, so with MaximumValue 10 the
          // value 10 passes and 11 fails.
          if (MaximumValue != null && MaximumValue.Value.CompareTo(v) < 0) {
            throw CreateValidationException(dip, new ValidationException.ValidationError(tidErrorMessageForMaximumValue ?? "!Validation.Error.MaximumValue{1}", MaximumValue.Value));
          }

          if (MinimumValue != null && MinimumValue.Value.CompareTo(v) > 0) {
            throw CreateValidationException(dip, new ValidationException.ValidationError(tidErrorMessageForMinimumValue ?? "!Validation.Error.MinimumValue{1}", MinimumValue.Value));
          }

        }
      }

      #endregion
    }

    /// <summary>
    /// Adds digit-count and decimal-place limits. Both default to Int32.MaxValue, which means no
    /// limit, and are checked after the range checks of the base class.
    /// </summary>
    [DataContract]
    public class NumberTypeMetadata<T> : ComparableTypeMetadata<T>, INumberTypeMetadata, ITypeMetadataIsPhone where T : struct, System.IComparable<T> {

      [DataMember, DefaultValue(Int32.MaxValue)]
      public int MaximumNumberOfDigits { get; set; } = Int32.MaxValue;

      [DataMember]
      public string tidErrorMessageForMaximumNumberOfDigits { get; set; }

      [DataMember, DefaultValue(Int32.MaxValue)]
      public int DecimalPlaces { get; set; } = Int32.MaxValue;

      [DataMember]
      public string tidErrorMessageForDecimalPlaces { get; set; }

      [DataMember, DefaultValue(false)]
      public bool IsPhone { get; set; }

      [DataMember]
      public UnitType UnitType { get; set; }

      private MobileParameter _UnitName;
      [DataMember]
      public MobileParameter UnitName { get => _UnitName ?? (_UnitName = new MobileParameter()); set => _UnitName = value; }

      /// <summary>
      /// Null means the type has no text form to inspect, so ValidateAsync counts digits through
      /// GetNumberOfDigitsAsync instead; the double and decimal classes override this.
      /// </summary>
      protected virtual Task<string> GetInvariantCultureStringAsync(DataItemProperty dip, bool useInternalValue = false) {
        return Task.FromResult((string)null);
      }

      /// <summary>
      /// Counts the decimal digits of the absolute value, e.g. for 12345 Log10 is about 4.09, floor
      /// gives 4, and adding 1 gives 5.
      /// </summary>
      protected int GetNumberOfDigits(long value) {
        return (int)(Math.Floor(Math.Log10(Math.Abs(value)) + 1) + 0.5);
      }

      protected virtual Task<int> GetNumberOfDigitsAsync(DataItemProperty dip) {
        return Task.FromResult(0);
      }

      /// <summary>
      /// Works on the invariant text of the value. Take a decimal with DecimalPlaces 2 and value
      /// 12.345: the F30 text is trimmed to "12.345" with the point at index 2, so `liczbaCyfr` is
      /// 5 and there are 3 decimals. That is one too many, so autoCorrect stores the rounded value
      /// and otherwise the decimal-places error is thrown. Then `liczbaCyfr` becomes 5 + 2 - 3 = 4
      /// and is compared with MaximumNumberOfDigits.
      /// </summary>
      internal override async Task ValidateAsync(DataItemProperty dip, bool autoCorrect, bool useInternalValue) {
        await base.ValidateAsync(dip, autoCorrect, useInternalValue).ConfigureAwait(false);

        string s = await GetInvariantCultureStringAsync(dip, useInternalValue).ConfigureAwait(false);
        if (s != null) {
          int delimiterIndex = s.IndexOf('.');
          if (delimiterIndex >= 0) {
            // Removing zero at end
            int len = s.Length;
            // Trailing zeros are removed, and a bare trailing point with them, e.g. "100.000"
            // becomes "100", which is then treated as having no point.
            for (; s[len - 1] == '0'; len--) {
              continue;
            }
            if (s[len - 1] == '.') {
              len--;
              delimiterIndex = -1;
            }
            if (s.Length != len) {
              s = s.Substring(0, len);
            }
          }

          int liczbaCyfr = s.Length;
          if (delimiterIndex >= 0) {
            liczbaCyfr--;
          }
          // Neither the point nor a leading minus sign counts as a digit.
          if (s.StartsWith("-")) {
            liczbaCyfr--;
          }

          if (DecimalPlaces < Int32.MaxValue) {
            int currentDecimalPlaces = 0;
            if (delimiterIndex >= 0) {
              currentDecimalPlaces = s.Length - 1 - delimiterIndex;
            }

            // UWAGA: Jak autoCorrect to zaokrąglam !!! Bez podnoszenia wyjątku.
            if (typeof(T) == typeof(decimal)) {
              if (DecimalPlaces < currentDecimalPlaces) {
                if (autoCorrect) {
                  // Math.Round uses banker's rounding here, so 12.345 rounds to 12.34 and 12.355
                  // to 12.36; the checks go on with the unrounded text.
                  decimal dv = Math.Round(decimal.Parse(s, CultureInfo.InvariantCulture), DecimalPlaces);
                  await dip.SetSerializedValueInternalAsync(dip.Metadata.SerializeValue(dv)).ConfigureAwait(false);
                } else {
                  throw CreateValidationException(dip, new ValidationException.ValidationError(tidErrorMessageForDecimalPlaces ?? "!Validation.Error.DecimalPlaces{1}", DecimalPlaces));
                }
              }
              // The digit count is adjusted as if the value had exactly DecimalPlaces decimals,
              // e.g. 12.3 with 2 places counts as 4 digits.
              liczbaCyfr += DecimalPlaces - currentDecimalPlaces;
            } else {
              DecimalPlaces = Int32.MaxValue;
            }
          }

          if (MaximumNumberOfDigits < liczbaCyfr) {
            throw CreateValidationException(dip, new ValidationException.ValidationError(tidErrorMessageForMaximumNumberOfDigits ?? "!Validation.Error.MaximumNumberOfDigits{1}", MaximumNumberOfDigits));
          }
        } else {
          // Types with no text form are counted here, and only when a digit limit is set; a null
          // value counts as 0 digits.
          if (MaximumNumberOfDigits < Int32.MaxValue) {
            int numberOfDigits = await GetNumberOfDigitsAsync(dip).ConfigureAwait(false);
            if (MaximumNumberOfDigits < numberOfDigits) {
              throw CreateValidationException(dip, new ValidationException.ValidationError(tidErrorMessageForMaximumNumberOfDigits ?? "!Validation.Error.MaximumNumberOfDigits{1}", MaximumNumberOfDigits));
            }
          }
        }
      }

    }  // class NumberTypeMetadata<T>

    // long
    /// <summary>
    /// LongIntegerTypeMetadata
    /// </summary>
    [DataContract]
    public class LongIntegerTypeMetadata : NumberTypeMetadata<Int64> {

      protected override async Task<int> GetNumberOfDigitsAsync(DataItemProperty dip) {
        long? v = await dip.GetNullableLongIntegerAsync().ConfigureAwait(false);
        return v == null ? 0 : GetNumberOfDigits(v.Value);
      }

    }

    // int
    /// <summary>
    /// IntegerTypeMetadata
    /// </summary>
    [DataContract]
    public class IntegerTypeMetadata : NumberTypeMetadata<Int32> {

      protected override async Task<int> GetNumberOfDigitsAsync(DataItemProperty dip) {
        int? v = await dip.GetNullableIntegerAsync().ConfigureAwait(false);
        return v == null ? 0 : GetNumberOfDigits(v.Value);
      }
    }

    // decimal
    /// <summary>
    /// DecimalTypeMetadata
    /// </summary>
    [DataContract]
    public class DecimalTypeMetadata : NumberTypeMetadata<Decimal> {

      /// <summary>
      /// Holds zeros with scales 0 to 28: rounding a zero of scale 28 to i places leaves a zero
      /// with i decimal places.
      /// </summary>
      static decimal[] decimalZeros;
      static DecimalTypeMetadata() {
        var z = new decimal(0, 0, 0, false, 28);
        decimalZeros = new decimal[29];
        for (int i = 0; i < decimalZeros.Length; i++) {
          decimalZeros[i] = Math.Round(z, i);
        }
      }

      /// <summary>
      /// Decimals default to 2 decimal places, unlike the unlimited default of the base class.
      /// </summary>
      public DecimalTypeMetadata() {
        DecimalPlaces = 2;
      }

      protected override async Task<string> GetInvariantCultureStringAsync(DataItemProperty dip, bool useInternalValue = false) {
        decimal? v = await dip.GetNullableDecimalAsync(useInternalValue).ConfigureAwait(false);
        return v?.ToString("F30", CultureInfo.InvariantCulture); // Back compatible
      }

      /// <summary>
      /// Adding the zero of the configured scale forces at least that many decimal places before
      /// rounding, e.g. with DecimalPlaces 2 the value 5 becomes 5.00 and 1.234 becomes 1.23.
      /// </summary>
      public decimal Normalize(decimal d) {
        decimal z = decimalZeros[Math.Min(decimalZeros.Length - 1, DecimalPlaces)];
        return Math.Round(d + z, DecimalPlaces);
      }
    }

    // DateTime
    [DataContract]
    public class DateTimeTypeMetadata : ComparableTypeMetadata<DateTime> {
      /// <summary>
      /// The time zone id into which ConvertToGenericDateTime converts values with a known offset
      /// or kind before storing them as unspecified clock time.
      /// </summary>
      [DataMember]
      public string StorageTimeZone { get; set; }
    }

    // bool
    [DataContract]
    public class BooleanTypeMetadata : TypeMetadata {

      [DataMember, DefaultValue(false)]
      public bool IsFlag { get; set; }

    }

    // binary
    [DataContract]
    public class BinaryTypeMetadata : ContentTypeMetadata, IContentTypeFileBinding {

      private MobileParameter _contentType;
      /// <summary>
      /// LazyInitializer creates each of these parameters on first read, so they are never null.
      /// </summary>
      [DataMember]
      public MobileParameter ContentType { get => LazyInitializer.EnsureInitialized(ref _contentType, () => new MobileParameter()); set => _contentType = value; }

      private MobileParameter _fileNameWithoutExtension;
      [DataMember]
      public MobileParameter FileNameWithoutExtension { get => LazyInitializer.EnsureInitialized(ref _fileNameWithoutExtension, () => new MobileParameter()); set => _fileNameWithoutExtension = value; }

      private MobileParameter _fileName;
      [DataMember]
      public MobileParameter FileName { get => LazyInitializer.EnsureInitialized(ref _fileName, () => new MobileParameter()); set => _fileName = value; }

      private MobileParameter _fileExtension;
      [DataMember]
      public MobileParameter FileExtension { get => LazyInitializer.EnsureInitialized(ref _fileExtension, () => new MobileParameter()); set => _fileExtension = value; }

      private MobileParameter _quality;
      [DataMember]
      public MobileParameter Quality { get => LazyInitializer.EnsureInitialized(ref _quality, () => new MobileParameter()); set => _quality = value; }

      /// <summary>
      /// An unset quality means 100, and the result is clamped to 0..100, e.g. 150 gives 100 and -5
      /// gives 0.
      /// </summary>
      public async Task<int> GetQualityAsync(DataItem di) {
        int quality = (await Quality.GetNullableIntegerAsync(di).ConfigureAwait(false)) ?? 100;
        if (quality < 0) {
          return 0;
        }
        if (quality > 100) {
          return 100;
        }
        return quality;
      }

    }

    #endregion

    #endregion

    [DataMember, DefaultValue(false)]
    public bool IsValidForCreate { get; set; }

    [DataMember, DefaultValue(false)]
    public bool IsValidForUpdate { get; set; }

    /// <summary>
    /// The default in the text form of SerializeValue; a Constant default source requires it.
    /// </summary>
    [DataMember]
    public string SerializedDefaultValue { get; set; }

    [DataMember, DefaultValue(DefaultValueSource.None)]
    public DefaultValueSource DefaultValueSource { get; set; }

    [DataMember]
    public MobileAction DefaultValueFunction { get; set; }

    [DataMember]
    public MobileSequenceBinding DefaultValueSequence { get; set; }

    /// <summary>
    /// Reads the default by deserializing it with the property Type. Setting converts loose input
    /// first, then stores its text and switches the source to Constant. If the input converts to
    /// null, the source becomes None instead, e.g. a blank string on an Integer property clears the
    /// default. Either way, any Sequence or Function source is replaced.
    /// </summary>
    public object DefaultValue {
      get {
        return DeserializeValue(SerializedDefaultValue);
      }
      set {
        object v = ConvertToGenericValue(value);
        SerializedDefaultValue = SerializeValue(v);
        DefaultValueSource = (v != null) ? DefaultValueSource.Constant : DefaultValueSource.None;
      }
    }

    [DataMember]
    public MobileAction ValueChangedAction { get; set; }

    [DataMember]
    public string ValueChangedInteractiveAction { get; set; }
    // The names these members had in older definitions; the binary serializer maps them on reading.
    public const string ValueChangedScript = nameof(ValueChangedScript);
    public const string ValueChangedInteractiveScript = nameof(ValueChangedInteractiveScript);

    [DataMember]
    public MobileAction IsReadAllowedAction { get; set; }

    [DataMember]
    public MobileAction IsWriteAllowedAction { get; set; }

    #region Calculated
    [DataMember]
    public PropertyCalculationDefinition CalculationDefinition { get; set; }

    public bool IsCalculated => CalculationDefinition != null;
    public bool IsPureCalculated => CalculationDefinition != null && IsPureVirtual;

    /// <summary>
    /// Zwraca true kiedy właściwość nie znajduje się w data baseie i nie jest liczona
    /// </summary>
    public bool IsPureVirtual => !IsPersistent && IsVirtual;

    /// <summary>
    /// True for virtual, non-persistent, non-calculated properties whose value comes from a
    /// constant or function default.
    /// </summary>
    internal bool IsPureVirtualDefault => IsPureVirtual && !IsCalculated && (DefaultValueSource == DefaultValueSource.Function || DefaultValueSource == DefaultValueSource.Constant);

    /// <summary>
    /// Ustala czy obliczana właściwość musi być przeliczona - nieref. lub ref.
    /// </summary>
    /// <param name="ctx"></param>
    /// <returns></returns>
    internal static bool GetInvalidateCalculatedValueOnPropertyChanged(DataItemProperty dipTarget, DataItemProperty dipSource, DataItemProperty.ChangeContext ctx = null) {
      // test paramerów
      if (dipTarget == dipSource) return false;                     // własnych nie sprawdzam
      // Values loaded from the local cache invalidate only pure virtual targets.
      if (ctx?.IsFromLocalCache == true && !dipTarget.Metadata.IsPureVirtual) return false;
      // A target that the change context is itself setting is not invalidated.
      if (ctx?.GetIsTriggeringProperty(dipTarget) == true) return false;

      PropertyCalculationDefinition pcdTarget = dipTarget.Metadata.CalculationDefinition;
      if (pcdTarget == null) return false;     // nie ma obliczeń
      // Rejects the case where the target is stored, the source is pure virtual, the item exists
      // and is not being edited, and the context does not mark the source as persistent.
      if (!(dipTarget.Metadata.IsPureVirtual || !(dipSource.Metadata.IsPureVirtual && dipTarget.DataItem?.IsEditing == false) || (ctx != null && ctx.SourceIsPersistent))) return false;
      string pnSource = dipSource.Metadata.Name;

      // (2) Wartość wyliczana przez ValueFunction(metoda Propert.ValueChanged)
      if (pcdTarget.IsReactive) {
        // Reactive object functions recalculate when the source is listed in SourcePropertyNames
        // and the function has content for the side chosen by IsClientLogicEnabled.
        if (pcdTarget.ValueFunction != null && pcdTarget.SourcePropertyNames != null) {
          if (pcdTarget.SourcePropertyNames.Contains(pnSource)) {
            // UWAGA: Dodałem tutaj stringa pusty w przypadku ClientLogic - raczej ma to uzasadnienie funkcjonalne
            if (!string.IsNullOrEmpty(pcdTarget.ValueFunction.GetContent(dipTarget.DataItem.IsClientLogicEnabled))) {
              return true;
            }
          }
        }
      }

      // (3.1) Wartość wyliczana przez z hosta - parametry Triggering
      List<MobileParameter> aParameter = pcdTarget.Parameters?.Items;
      // Host-calculated values recalculate when one of their DataItem parameters reads the source
      // property.
      if (aParameter != null && aParameter.Any(par => par.Type == MobileParameterType.DataItem && par.PropertyName == pnSource)) {
        return true;
      }

      //dłuższa ścieżka
      if (pcdTarget.AggregatePath != null) {
        // Aggregates recalculate when the source is the left property of a join on the aggregate's
        // navigation relation.
        PropertyJoin pj = dipTarget.DataItem?.MobileObject?.GetNavigationPath(pcdTarget.AggregatePath)?.Relation?.Join?.PropertyJoins.FirstOrDefault(j => j.LeftPropertyName == dipSource.Metadata.Name);
        if (pj != null) {
          return true;
        }
      }
      return false;
    }
    internal static bool GetInvalidateReferenceOnPropertyChanged(DataItemProperty dipTarget, DataItemProperty dipSource, object value, DataItemProperty.ChangeContext ctx) {
      // test paramerów
      if (ctx?.IsFromLocalCache == true && !dipTarget.Metadata.IsPureVirtual) {
        return false;
      }
      string changedPropertyName = dipSource.Metadata.Name;
      ReferenceMetadata referenceMetadata = dipTarget.Metadata.ReferenceInfo;
      if (referenceMetadata == null) {
        return false;
      }
      // When the context is setting the target itself, every property the context lists for the
      // item is marked as a valid calculated value, and nothing is invalidated.
      if (ctx?.GetIsTriggeringProperty(dipTarget) == true) {
        foreach (DataItemProperty dip in ctx.GetProperties(dipTarget.DataItem)) {
          dip.SetIsValidCalculatedBindableValue(true);
        }
        return false;
      }

      // A reference is invalidated when a property join reads the changed property, or when a
      // DataItem parameter of a referenced object reads it.
      foreach (ReferenceMetadata.ReferencedObject referencedObject in referenceMetadata.ReferencedObjects) {
        foreach (PropertyJoin pj in referencedObject.PropertyJoins) {
          if (pj.LeftPropertyName != changedPropertyName) {
            continue;
          }
          // A weak left join ignores a change to null and moves on to the next join, so clearing
          // the value keeps the reference unless another join or parameter matches.
          if (pj.IsLeftPropertyWeak) {
            if (value == null) {
              continue;
            }
            return true;
          }
          return true;
        }
        if (referencedObject.Parameters != null) {
          if (referencedObject.Parameters.Items.Any(mp => mp.Type == MobileParameterType.DataItem && mp.PropertyName == changedPropertyName)) {
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Describes how a calculated property gets its value: either as an aggregate over a navigation
    /// path, or as an object-level ValueFunction that reacts to source properties, optionally with
    /// host parameters.
    /// </summary>
    [DataContract]
    public class PropertyCalculationDefinition : IViewItemParameters {
      public static string[] AggregateFunctions = new string[] { AggregateFunction_Sum, AggregateFunction_Max, AggregateFunction_Min, AggregateFunction_Average, AggregateFunction_Count, AggregateFunction_WeightedArithmeticMean };

      public const string AggregateFunction_Sum = "Sum";
      public const string AggregateFunction_Max = "Max";
      public const string AggregateFunction_Min = "Min";
      public const string AggregateFunction_Average = "Average";
      public const string AggregateFunction_Count = "Count";
      public const string AggregateFunction_WeightedArithmeticMean = "WeightedArithmeticMean";

      /// <summary>
      /// Gives the number of quoted AggregateInit values each aggregate expects; -1 marks an
      /// unknown name, which validation accepts with any count.
      /// </summary>
      public static int GetAggregateParametersCount(string name) {
        switch (name) {
          case AggregateFunction_Sum:
          case AggregateFunction_Max:
          case AggregateFunction_Min:
          case AggregateFunction_Average:
            return 1;
          case AggregateFunction_Count:
            return 0;
          case AggregateFunction_WeightedArithmeticMean:
            return 2;
        }
        return -1;
      }

      [DataMember]
      public MobileAction ValueFunction { get; set; }

      /// <summary>
      /// LockPropertyName
      /// Wszystkie wyliczone oraz te nieliczone powinny mieć blokady
      /// </summary>
      [DataMember]
      public string LockPropertyName { get; set; }

      [DataMember]
      public string[] SourcePropertyNames { get; set; }

      [DataMember]
      public bool UseDefaultIfSourceHasNullValue { get; set; }

      [DataMember, DefaultValue(true)]
      public bool IsReactive { get; set; } = true;

      [DataMember, DefaultValue(false)]
      public bool IgnoreNullValue { get; set; }

      [DataMember]
      public string AggregatePath { get; set; }

      [DataMember]
      public string AggregateName { get; set; }

      [DataMember]
      public string AggregateInit { get; set; }

      /// <summary>
      /// Parses AggregateInit as comma-separated single-quoted values with doubled quotes as
      /// escapes; unquoted items are dropped, e.g. "'a', 'it''s', x" gives a and it's.
      /// </summary>
      public string[] GetAggregateInitParameters() {
        List<string> rv = new List<string>();
        if (AggregateInit != null) {
          foreach (string p in AggregateInit.Split(',')) {
            string v = p.Trim();
            if ((v.Length >= 2) && v.StartsWith("'") && v.EndsWith("'")) {
              rv.Add(v.Substring(1, v.Length - 2).Replace("''", "'"));
            }
          }
        }
        return rv.ToArray();
      }

      /// <summary>
      /// Inverse of GetAggregateInitParameters, e.g. a and it's become "'a','it''s'"; an empty
      /// array gives an empty string.
      /// </summary>
      public void SetAggregateInitParameters(string[] args) {
        StringBuilder sb = new StringBuilder();
        foreach (string p in args) {
          if (sb.Length > 0) {
            sb.Append(',');
          }

          sb.Append("'").Append(p.Replace("'", "''")).Append("'");
        }
        AggregateInit = sb.ToString();
      }

      [DataMember]
      public MobileParametersSettings Parameters { get; set; }

      [DataMember, DefaultValue(false)]
      public bool IsOnDemand { get; set; }

      [DataMember, DefaultValue(false)]
      public bool UseDirectSource { get; set; }

      /// <summary>
      /// 0 Oznacza, że nie jest to właściwość KeepValueUpToDate
      /// </summary>
      [DataMember, DefaultValue(0)]
      public int AutoRefreshInterval { get; set; }

      /// <summary>
      /// Setting true clears the aggregate fields. Setting false goes through IsAggregate = true,
      /// which clears SourcePropertyNames and ValueFunction but sets no path. Both IsObject and
      /// IsAggregate then read false until AggregatePath is assigned.
      /// </summary>
      public bool IsObject {
        get => (ValueFunction != null) && AggregatePath == null;
        set {
          if (value) {
            AggregateInit = null;
            AggregateName = null;
            AggregatePath = null;
          } else {
            IsAggregate = true;
          }
        }
      }

      /// <summary>
      /// Setting false goes through IsObject = true, which clears the aggregate fields; IsObject
      /// then reads true only if a ValueFunction is set.
      /// </summary>
      public bool IsAggregate {
        get => AggregatePath != null;
        set {
          if (value) {
            SourcePropertyNames = null;
            ValueFunction = null;
          } else {
            IsObject = true;
          }
        }
      }

    } // class PropertyCalculationDefinition 

    #endregion

    // Właściwość umieszczona w bazie danych
    [DataMember, DefaultValue(true)]
    public bool IsPersistent { get; set; } = true;

    [DataMember, DefaultValue(true)]
    public bool IsFilterable { get; set; } = true;

    [DataMember, DefaultValue(true)]
    public bool IsAffectingHistory { get; set; } = true;

    [DataMember]
    public PicklistMetadata PicklistInfo { get; set; }

    /// <summary>
    /// Builds a condition on this property from the references currently selected in propFilter.
    /// The operator is Contains when this property is itself a multi-select reference, and In
    /// otherwise. Each reference contributes its single key value, or its full serialized key when
    /// the key has several values or SerializeObjectNames is on.
    /// </summary>
    public async Task<FilterCondition> CreateFilterConditionToMultiSelectReferenceAsync(DataItemProperty propFilter) {
      bool useObjectName = ReferenceInfo?.SerializeObjectNames ?? false;
      FilterConditionOperator multiselectOperator = FilterConditionOperator.In;
      if (ReferenceInfo?.IsMultiSelect ?? false) {
        multiselectOperator = FilterConditionOperator.Contains;
      }
      List<DataItemReference> dirc = await propFilter.GetSafeReferencesAsync(false).ConfigureAwait(false);
      return new FilterCondition(
        Name,
        multiselectOperator,
        dirc.Select(r => {
          return (!useObjectName && (r.Key.Values.Length <= 1)) ? r.Key.Values[0] : r.Key.GetSerializedValue(useObjectName);
        }).ToArray()
      );
    }

    [DataMember, DefaultValue(false)]
    public bool IsRequired { get; set; }

    [DataMember]
    public Filter IsRequiredCriteria { get; set; }

    /// <summary>
    /// A missing filter yields the fixed default; otherwise the filter is evaluated against the
    /// item.
    /// </summary>
    private static async Task<bool> ResolveAsync(Filter cr, bool def, DataItem di) {
      if (cr == null) {
        return def;
      }
      return await cr.ResolveAsync(di).ConfigureAwait(false);
    }

    /// <summary>
    /// Never required when the value is produced at the data source, or for a virtual property
    /// while client logic is off. Otherwise IsRequiredCriteria, when present, decides alone and
    /// IsRequired is ignored.
    /// </summary>
    public async Task<bool> GetIsRequiredResolveAsync(DataItem di) {
      if (WillBeCalculatedAtDataSource) {
        return false;
      }
      if (IsVirtual && !di.IsClientLogicEnabled) {
        return false;
      }
      return await ResolveAsync(IsRequiredCriteria, IsRequired, di).ConfigureAwait(false);
    }

    [DataMember, DefaultValue(false)]
    public bool IsReadOnly { get; set; }

    [DataMember, DefaultValue(false)]
    public bool IsAlwaysEditable { get; set; }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a Function default counts only when the function is
    /// marked as server-side.
    /// </summary>
    public bool WillBeCalculatedAtDataSource => (DefaultValueSource == DefaultValueSource.DataSource || DefaultValueSource == DefaultValueSource.Sequence || DefaultValueSource == DefaultValueSource.Function && (DefaultValueFunction?.IsServer ?? false));

    [DataMember, DefaultValue(false)]
    public bool IsVirtual { get; set; }

    [DataMember, DefaultValue(0)]
    public int ExpirationTimeout { get; set; }

    /// <summary>
    /// Depends on the static DefaultMobileHostSide: on the server every non-virtual property
    /// counts, on the client every persistent one, and on any other side none.
    /// </summary>
    public bool IsDataSource => (MobileAction.DefaultMobileHostSide == MobileHostSide.Server) ? !IsVirtual : ((MobileAction.DefaultMobileHostSide == MobileHostSide.Client) ? IsPersistent : false);

    public bool IsDataSourceOrDeduplication => IsDataSource || ((TypeInfo as ContentTypeMetadata)?.DeduplicationDefinition != null);

    /// <summary>
    /// Virtual properties are allowed only when they have a constant default.
    /// </summary>
    public bool IsAllowedInQueryConfiguration => (!IsVirtual) || (IsVirtual && DefaultValueSource == DefaultValueSource.Constant);

    [DataMember]
    public string TapAction { get; set; }

    /// <summary>
    /// An explicit TapAction wins. Otherwise a phone property gets the phone-call action and an
    /// Email-validated text gets email compose, with email winning when both apply. The inline JSON
    /// invoke is used when the application defines no content for that action; with no app, only
    /// TapAction is returned.
    /// </summary>
    public string GetCalculatedTapAction(MobileApplication app) {
      string res=null;
      if (!string.IsNullOrEmpty(this.TapAction)) {
        res = this.TapAction;
      }
      if (res == null && app != null) {
        if (TypeInfo is ITypeMetadataIsPhone mdindp && mdindp.IsPhone) {
            res = app.GetActionContent("System.PhoneCall") ?? "{ \"Type\" : \"Invoke\", \"Name\" : \"System.PhoneCall\"  }";
        }
        if (TypeInfo is TextTypeMetadata tt && tt.Validator == ValidatorType.Email) {
            res = app.GetActionContent("System.EmailCompose") ?? "{ \"Type\" : \"Invoke\", \"Name\" : \"System.EmailCompose\"  }";
        }
      }
      return res;
    }

    #region Write/Read

    /// <summary>
    /// Writes the 7-bit encoded id before the value, so a reader must read the id, find the
    /// property and call its ReadValue.
    /// </summary>
    public void WriteValueWithPropertyId([NotNull] BinarySerializer.StructBinaryWriter bw, object val) {
      if (PropertyId == 0) {
        throw new InvalidOperationException("PropertyId is 0");
      }

      bw.Write7BitEncodedInt32(PropertyId);
      WriteValue(bw, val);
    }

    /// <summary>
    /// Unboxes by Type, so the value must be a boxed instance of exactly that CLR type; null or
    /// another type throws. Unknown throws IndexOutOfRangeException.
    /// </summary>
    public void WriteValue([NotNull] BinarySerializer.StructBinaryWriter bw, object val) {
      switch (Type) {
        case MobileObjectType.LongInteger:
          bw.Write((Int64)val);
          break;
        case MobileObjectType.Integer:
          bw.Write((Int32)val);
          break;
        case MobileObjectType.Double:
          bw.Write((Double)val);
          break;
        case MobileObjectType.Decimal:
          bw.Write((Decimal)val);
          break;
        case MobileObjectType.Boolean:
          bw.Write((Boolean)val);
          break;
        case MobileObjectType.Text:
          bw.Write((string)val);
          break;
        case MobileObjectType.Date:
          DateTime d = (DateTime)val;
          // Dates are stored as whole days since DateTime.MinValue; the time of day is truncated.
          bw.Write((Int32)(d.Ticks / TimeSpan.TicksPerDay));
          break;
        case MobileObjectType.Time:
          TimeSpan ts = (TimeSpan)val;
          bw.Write(ts.Ticks);
          break;
        case MobileObjectType.DateTime:
          DateTime dt = (DateTime)val;
          // Only the ticks are written; the Kind is not kept.
          bw.Write(dt.Ticks);
          break;
        case MobileObjectType.Binary: {
            byte[] ba = (byte[])val;
            bw.WriteByteArray(ba);
          }
          break;
        case MobileObjectType.Guid:
          bw.Write((Guid)val);
          break;
        default:
          throw new IndexOutOfRangeException("Type");
      }
    }

    /// <summary>
    /// Mirrors WriteValue and must be called with the same Type the value was written with, because
    /// nothing in the stream marks the type.
    /// </summary>
    public object ReadValue([NotNull] BinarySerializer.StructBinaryReader br) {
      switch (Type) {
        case MobileObjectType.LongInteger:
          return br.ReadInt64();
        case MobileObjectType.Integer:
          return br.ReadInt32();
        case MobileObjectType.Double:
          return br.ReadDouble();
        case MobileObjectType.Decimal:
          return br.ReadDecimal();
        case MobileObjectType.Boolean:
          return br.ReadBoolean();
        case MobileObjectType.Text:
          return br.ReadString();
        case MobileObjectType.Date:
          Int32 ti = br.ReadInt32();
          // Rebuilds midnight of the stored day; DateTime values come back with Kind Unspecified.
          return new DateTime((Int64)ti * TimeSpan.TicksPerDay);
        case MobileObjectType.Time: {
            Int64 ts = br.ReadInt64();
            return new TimeSpan(ts);
          }
        case MobileObjectType.DateTime: {
            Int64 dt = br.ReadInt64();
            return new DateTime(dt);
          }
        case MobileObjectType.Binary: {
            return br.ReadByteArray(-1);
          }
        case MobileObjectType.Guid:
          return br.ReadGuid();
      }

      throw new IndexOutOfRangeException($"Type={Type.ToString()}");
    }

    #endregion

    #region tid

    /// <summary>
    /// Uses the metadata's custom message or a per-type id, e.g. "!Validation.Error.Integer";
    /// TypeInfo must be set.
    /// </summary>
    public string Get_tidValidationErrorMessage() {
      return TypeInfo.tidValidationErrorMessage ?? $"!Validation.Error.{Type.ToString()}";
    }

    #endregion

    #region Convert

    /// <summary>
    /// Only numeric properties with UnitType Time convert, using the unit name that UnitName gives
    /// for the item, e.g. 90 with unit "m" gives 1:30:00. An unknown or missing unit gives null.
    /// </summary>
    internal async Task<TimeSpan?> ConvertToTimeSpanAsync(DataItem di, object val) {
      var vc = TypeInfoAsINumberTypeMetadata;
      if (vc != null && vc.UnitType == UnitType.Time) {
        string unit = (await vc.UnitName.GetSerializedValueAsync(di).ConfigureAwait(false)) ?? "";
        switch (unit) {
          case "tick":
            return TimeSpan.FromTicks(Convert.ToInt64(val));
          case "ms":
            return TimeSpan.FromMilliseconds(Convert.ToDouble(val));
          case "s":
            return TimeSpan.FromSeconds(Convert.ToDouble(val));
          case "m":
            return TimeSpan.FromMinutes(Convert.ToDouble(val));
          case "h":
            return TimeSpan.FromHours(Convert.ToDouble(val));
          case "d":
            return TimeSpan.FromDays(Convert.ToDouble(val));
        }
      }
      return null;
    }

    /// <summary>
    /// ConvertToGeneric
    /// </summary>
    /// <param name="autoRepair"></param>
    internal object ConvertToGenericValue(object value, bool autoRepair = false) {
      // Turns loose input such as text or other numeric types into the CLR value for Type; null
      // stays null. The inner catch logs the type and value and the outer one the property name,
      // and both rethrow the original exception.
      try {
        if (value == null) {
          return null;
        }

        try {

          if (value is string s) {
            switch (Type) {

              case MobileObjectType.LongInteger:
              case MobileObjectType.Integer:
              case MobileObjectType.Double:
              case MobileObjectType.Decimal:
                // All whitespace is removed from numeric text, e.g. "1 234.5" becomes "1234.5",
                // and text that is only whitespace converts to null.
                for (int i = s.Length - 1; i >= 0; i--) {
                  if (Char.IsWhiteSpace(s, i)) {
                    s = s.Remove(i, 1);
                  }
                }
                if (string.IsNullOrWhiteSpace(s)) {
                  return null;
                }
                value = s;
                break;

              // Text and Binary keep blank strings; every other type treats them as no value.
              case MobileObjectType.Text:
              case MobileObjectType.Binary:
                break;
              default:
                if (string.IsNullOrWhiteSpace(s)) {
                  return null;
                }
                break;
            }
          }

          switch (Type) {

            case MobileObjectType.LongInteger:
              return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            case MobileObjectType.Integer:
              return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            case MobileObjectType.Double:
              return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            case MobileObjectType.Decimal: {
                Decimal plnAmount = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                // With autoRepair, the value is rounded to the decimal metadata's DecimalPlaces.
                if (autoRepair) {
                  return Math.Round(plnAmount, TypeInfoAsDecimal.DecimalPlaces);
                } else {
                  return plnAmount;
                }
              }
            case MobileObjectType.Boolean:
              // Text goes through Conv_String2Boolean, so unrecognised words give false instead of
              // throwing; other values use Convert.ToBoolean, where any nonzero number is true.
              if (value is string s2) {
                return Conv_String2Boolean(s2);
              } else {
                return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
              }
            case MobileObjectType.Text: {
                if (value is byte[] ba) {
                  return Convert.ToBase64String(ba);
                } else {
                  return Convert.ToString(value, CultureInfo.InvariantCulture);
                }
              }
            case MobileObjectType.Date: {
                DateTime date;
                if (value is string vs) {
                  // Text made only of whitespace, '.', '/', ':', '0' and '-' counts as an empty
                  // date, e.g. "00.00.0000".
                  if (Regex.IsMatch(vs, "^[\\s./:0-]*$")) {
                    return null;
                  }
                  // The calendar date is taken as written in the text; AssumeLocal only decides
                  // the offset, which .Date ignores.
                  date = DateTimeOffset.Parse(vs, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal).Date;
                } else if (value is DateTimeOffset vdto) {
                  date = vdto.Date;
                } else {
                  date = Convert.ToDateTime(value, CultureInfo.InvariantCulture).Date;
                }

                // 2016-02-01 Zamieniam na DateTimeKind.Unspecified 
                return new DateTime(date.Ticks, DateTimeKind.Unspecified);
              }
            case MobileObjectType.Time: {
                if (value is string vs1) {
                  return TimeSpan.Parse(vs1, CultureInfo.InvariantCulture);
                } else if (value is DateTime dt) {
                  return new TimeSpan(dt.Ticks);
                } else if (value is DateTimeOffset dto) {
                  return new TimeSpan(dto.Ticks);
                } else {
                  return (TimeSpan)value;
                }
              }
            case MobileObjectType.DateTime: {
                return ConvertToGenericDateTime(value, TypeInfoAsDateTime?.StorageTimeZone);
              }
            case MobileObjectType.Binary: {
                if (value is string vs2) {
                  return Convert.FromBase64String(vs2);
                } else {
                  return (byte[])value;
                }
              }
            case MobileObjectType.Guid: {
                if (value is string vs3) {
                  return System.Guid.Parse(vs3);
                } else {
                  return (Guid)value;
                }
              }
          }

          // Reached only for types without a case, such as Unknown.
          throw new InvalidOperationException();
        } catch {
          Log.Error("Type={0}, Value={1}", Type, value);
          throw;
        }
      } catch (Exception ex) {
        Log.Error(ex, "PropertyName=" + Name + ", value=" + value.GetString());
        throw;
      }
    }

    /// <summary>
    /// Normalises a value to a DateTime with Kind Unspecified in the storage zone. Text without
    /// zone information keeps its clock time. Text with Z or an offset, DateTimeOffset values, and
    /// DateTime values of Local or Utc Kind are converted to storageTimeZone when one is given,
    /// e.g. 08:00+00:00 with a zone at +02:00 becomes 10:00. When the zone lookup returns null,
    /// this is logged and the value is kept unconverted.
    /// </summary>
    public static DateTime ConvertToGenericDateTime(object value, string storageTimeZone) {
      if (value is string vs) {
        DateTime dt = DateTime.Parse(vs, CultureInfo.InvariantCulture);
        if (dt.Kind == DateTimeKind.Unspecified) {
          value = dt;
        } else {
          value = DateTimeOffset.Parse(vs, CultureInfo.InvariantCulture);
        }
      }

      DateTime date;
      if (value is DateTimeOffset dto) {
        if (storageTimeZone != null) {
          TimeZoneInfo tz = TZConvert.GetTimeZoneInfo(storageTimeZone);
          if (tz == null) {
            Log.Error("TimeZone '" + storageTimeZone + "' not found (DateTimeOffset)");
          } else {
            dto = TimeZoneInfo.ConvertTime(dto, tz);
          }
        }
        date = dto.DateTime;
      } else {
        date = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
        if (date.Kind != DateTimeKind.Unspecified && storageTimeZone != null) {
          TimeZoneInfo tz = TZConvert.GetTimeZoneInfo(storageTimeZone);
          if (tz == null) {
            Log.Error("TimeZone '" + storageTimeZone + "' not found");
          } else {
            date = TimeZoneInfo.ConvertTime(date, tz);
          }
        }
      }
      return new DateTime(date.Ticks, DateTimeKind.Unspecified);
    }

    public bool IsCount => CalculationDefinition?.AggregateName == PropertyCalculationDefinition.AggregateFunction_Count;

    #endregion Conver

    #region FilterProperty

    /// <summary>
    /// Builds a copy for filter forms. Reference and picklist metadata are copied so edits do not
    /// reach the original, IsRequired is off, and other settings are not carried over. The Type
    /// setter gives the copy fresh default TypeInfo, so length and range limits are dropped.
    /// </summary>
    public static MobileObjectProperty CreateFilterProperty([NotNull] MobileObjectProperty prop) {
      ReferenceMetadata rm = prop.ReferenceInfo?.CloneUsingSerialization();
      return new MobileObjectProperty {
        Name = prop.Name,
        Type = prop.Type,
        PicklistInfo = prop.PicklistInfo?.Clone(),
        IsVirtual = prop.IsVirtual,
        IsPersistent = prop.IsPersistent,
        IsRequired = false,
        ReferenceInfo = rm
      };
    }
    #endregion

    #region ITemplate

    /// <summary>
    /// The name is URI-escaped, e.g. "a b" gives "a%20b"; IsTemplateKeyEqual unescapes a key before
    /// comparing it with Name.
    /// </summary>
    public string TemplateKey => Uri.EscapeDataString(Name);

    private Dictionary<string, string> _interactiveActions;
    [DataMember]
    public Dictionary<string, string> InteractiveActions { get => LazyInitializer.EnsureInitialized(ref _interactiveActions, () => new Dictionary<string, string> { }); set => _interactiveActions = value; }

    public bool IsTemplateKeyEqual(string key) => GetKeyFromTemplateKey(key) == Name;
    public static string GetKeyFromTemplateKey(string key) => Uri.UnescapeDataString(key);
    #endregion

    #region for View
    // Lista referencji właściwości (zbiorcza - dla kolumn) dla widoków
    public IEnumerable<string> GetReferenceResultPropertyNames() {
      // Yields the left names of all result joins across the referenced objects, in order and each
      // name once; nothing runs until the caller iterates.
      ReferenceMetadata r = ReferenceInfo;
      if (r == null) yield break;
      List<string> duplikaty = new List<string>();
      foreach (var referencedObject in r.ReferencedObjects) {
        foreach (PropertyJoin pj in referencedObject.ResultPropertyJoins) {
          if (duplikaty.Contains(pj.LeftPropertyName)) continue;
          duplikaty.Add(pj.LeftPropertyName);
          yield return pj.LeftPropertyName;
        }
      }
    }

    #endregion Readonly

    /// <summary>
    /// Copies the values of "X:new" properties onto "X", e.g. "Price:new" onto "Price". All values
    /// are read before any is written, so a write cannot change a value still to be read. Targets
    /// missing on the item are skipped.
    /// </summary>
    public static async Task AcceptChangePropertiesAsync(DataItem di) {
      Dictionary<string, string> d = new Dictionary<string, string>();
      foreach (DataItemProperty changeProp in MobileObjectProperty.GetChangeProperties(di)) {
        string srcName = changeProp.Metadata.Name;
        string dstName = srcName.Substring(0, srcName.Length - SuffixChangeProperty.Length);
        d[dstName] = await changeProp.GetSerializedValueAsync().ConfigureAwait(false);
      }

      foreach (string dstName in d.Keys) {
        DataItemProperty dip = di.GetProperty(dstName);
        if (dip != null) {
          await dip.SetSerializedValueAsync(d[dstName]).ConfigureAwait(false);
        }
      }
    }

    public static List<DataItemProperty> GetChangeProperties(DataItem di) {
      return di.Properties.Where(prop => prop.Metadata.Name.EndsWith(MobileObjectProperty.SuffixChangeProperty)).ToList();
    }

    /// <summary>
    /// Suffixes appended to a property name by CreateChangeProperty and CreateConfirmProperty.
    /// </summary>
    internal const string SuffixChangeProperty = ":new";
    const string SuffixConfirmProperty = ":confirm";

    /// <summary>
    /// Makes a deep copy through serialization and renames it with the change suffix, which
    /// AcceptChangePropertiesAsync later maps back to this property.
    /// </summary>
    public MobileObjectProperty CreateChangeProperty(string tidNewDisplayName) {
      MobileObjectProperty p = this.CloneUsingSerialization();
      p.Name = Name + SuffixChangeProperty;
      p.tidDisplayName = tidNewDisplayName;
      return p;
    }

    /// <summary>
    /// Makes a copy named with the confirm suffix whose ValidationAction yields
    /// "!Validation.Error.ConfirmValue" when the copy's value differs from this property's value.
    /// TypeMetadata.ValidateAsync treats that text result as an error. Any ValidationAction copied
    /// from the original is replaced, and TypeInfo must be set.
    /// </summary>
    public MobileObjectProperty CreateConfirmProperty(string tidNewDisplayName) {
      MobileObjectProperty p = this.CloneUsingSerialization();
      p.Name = Name + SuffixConfirmProperty;
      p.tidDisplayName = tidNewDisplayName;
      string eif = $"[{MobileAction.StringToExpression(Name, false)}] != [{MobileAction.StringToExpression(p.Name, false)}]";
      string code = "{\n" + $"    \"Type\" : \"If\",\n    \"Condition\" : {MobileAction.StringToExpression(eif, true)},\n    \"Then\" : {{ \"Type\" : \"Text\", \"tid\" : \"!Validation.Error.ConfirmValue\" }}\n" + "}";
      p.TypeInfo.ValidationAction = code;
      return p;
    }

    /// <summary>
    /// Text properties get the text mask "00001"; other types get a sequence with no mask.
    /// </summary>
    public MobileSequenceBinding CreateDefaultValueSequence() {
      string textMask = null;
      if (Type == MobileObjectType.Text) {
        textMask = "00001";
      }
      return new MobileSequenceBinding {
        Sequence = new MobileSequence {
          TextMask = textMask
        }
      };
    }

    /// <summary>
    /// MemberwiseClone copies references, so the clone shares TypeInfo, ReferenceInfo, PicklistInfo
    /// and the other metadata objects with this property.
    /// </summary>
    public MobileObjectProperty ShallowClone() {
      return (MobileObjectProperty)MemberwiseClone();
    }

    /// <summary>
    /// Collects the names this property is linked to: the left names of its own reference joins,
    /// the names of other properties whose result joins point at this property, and the sources of
    /// a reactive object calculation. Duplicates are removed, and the list is sorted with the
    /// default culture-aware string comparer.
    /// </summary>
    public List<string> GetSourcePropertyNames(List<MobileObjectProperty> properties) {
      List<string> res = new List<string>();

      ReferenceMetadata r = ReferenceInfo;
      if (r != null) {
        foreach (var referencedObject in r.ReferencedObjects) {
          foreach (PropertyJoin pj in referencedObject.PropertyJoins) {
            res.Add(pj.LeftPropertyName);
          }
        }
      }

      foreach (MobileObjectProperty p in properties) {
        var referenceInfo = p.ReferenceInfo;
        if (referenceInfo != null) {
          foreach (var referencedObject1 in referenceInfo.ReferencedObjects) {
            foreach (PropertyJoin pj1 in referencedObject1.ResultPropertyJoins) {
              if (pj1.LeftPropertyName == Name) {
                res.Add(p.Name);
              }
            }
          }
        }
      }

      PropertyCalculationDefinition pcd = CalculationDefinition;
      if (pcd != null && pcd.IsObject && pcd.IsReactive && pcd.SourcePropertyNames != null) {
        res.AddRange(pcd.SourcePropertyNames);
      }

      res = res.Distinct().ToList();
      res.Sort();
      return res;
    }

    #region Validate

    /// <summary>
    /// Types match when they are equal, or when either side is a Text property holding a
    /// multi-select reference.
    /// </summary>
    public static bool ValidateType(MobileObjectProperty prop1, MobileObjectProperty prop2) {
      if (prop1.Type == prop2.Type) return true;
      if (prop1.Type == MobileObjectType.Text) {
        if (prop1.ReferenceInfo?.IsMultiSelect ?? false) {
          return true;
        }
      }

      if (prop2.Type == MobileObjectType.Text) {
        if (prop2.ReferenceInfo?.IsMultiSelect ?? false) {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Properties without ContentTypeMetadata count as Int32.MaxValue, the no-limit value.
    /// </summary>
    public static bool ValidateMaximumLength(MobileObjectProperty prop1, MobileObjectProperty prop2, bool allowLongerProp2 = false) {
      int length1 = Int32.MaxValue;
      int length2 = Int32.MaxValue;
      if (prop1.TypeInfo is ContentTypeMetadata tm1) {
        length1 = tm1.MaximumLength;
      }
      if (prop2.TypeInfo is ContentTypeMetadata tm2) {
        length2 = tm2.MaximumLength;
      }
      if (length1 == length2) {
        return true;
      }
      if (allowLongerProp2 && length1 < length2) {
        return true;
      }
      if (prop1.IsVirtual && length1 == Int32.MaxValue) {
        return true;
      }
      if (prop2.IsVirtual && length2 == Int32.MaxValue) {
        return true;
      }

      return true;
    }

    #endregion
  }
}
