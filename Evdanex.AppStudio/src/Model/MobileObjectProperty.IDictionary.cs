/*
 * Gives a property a fixed list of allowed values and maps stored values to those options.
 * PicklistMetadata keeps the options together with sort, separator and multi-select settings.
 * GetPicklistOption finds the option for one value, and GetPicklistOptions splits a multi-select
 * string on ListSeparator and matches each piece. AppendPicklistOption creates the metadata on
 * first use before adding to it. Matching uses the class's SerializeValue and DeserializeValue, so
 * it follows the property's Type.
 */
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System;
using Newtonsoft.Json;
using System.Resources;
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
		#region IDictionary

    /// <summary>
    /// Metadane słownika nie nadawalbego się do wyszukiwania
    /// </summary>
    public interface IMobileDictionary {
      string ListSeparator { get; set; }
      bool IsMultiSelect { get; set; }
    }


    [DataContract]
    public class PicklistMetadata : IMobileDictionary 
    {
      private List<PicklistOption> _options;

      /// <summary>
      /// Reading Options creates an empty list when none is set, so callers never see null.
      /// </summary>
      [DataMember]
      public List<PicklistOption> Options { get => _options ?? (_options = new List<PicklistOption>()); set => _options = value; }

			[DataMember, DefaultValue(true)]
			public bool IsSorted { get; set; } = true;

			[DataMember, DefaultValue(";")]
			public string ListSeparator { get; set; } = ";";

      [DataMember, DefaultValue(false)]
      public bool IsMultiSelect { get; set; }


      /// <summary>
      /// The copy gets a new list that holds the same PicklistOption objects, so adding or removing
      /// options on the copy leaves the original list alone.
      /// </summary>
      public PicklistMetadata Clone() {
        return new PicklistMetadata {
          IsSorted = IsSorted,
          ListSeparator = ListSeparator,
          IsMultiSelect = IsMultiSelect,
          Options = Options.ToList()
        };
      }

    } // PicklistMetadata


    public PicklistOption GetPicklistOption(object value) {
      if (PicklistInfo != null) {
        string sv = SerializeValue(value);
        PicklistOption po = PicklistInfo.Options.FirstOrDefault(o => o.SerializedValue == sv);
        // This second pass handles values whose serialized text differs from the stored option
        // text: each option is deserialized with the property Type and compared through
        // SafeEquals. It is skipped when the value serializes to null.
        if (po==null && sv!=null) {
          po = PicklistInfo.Options.FirstOrDefault(o => Activities.Expression.SafeEquals(DeserializeValue(o.SerializedValue), value));
        }
        return po;
      }
      return null;
    }

    public PicklistOption[] GetPicklistOptions(object value) {
      if (PicklistInfo != null) {
        List<PicklistOption> pos = new List<PicklistOption>();
        // Only string values on a multi-select picklist are split; e.g. "a;;b" with ';' gives the
        // pieces a and b, and pieces with no matching option are dropped.
        if((value is string v2) && PicklistInfo.IsMultiSelect) {
          foreach (string s in v2.Split(new string[] { PicklistInfo.ListSeparator }, StringSplitOptions.RemoveEmptyEntries)) {
            var pr = GetPicklistOption(s);
            if (pr != null) {
              pos.Add(pr);
            }
          }
        } else {
          PicklistOption pr = GetPicklistOption(value);
          if (pr == null) {
            return pos.ToArray();
          }
          pos.Add(pr);
        }
        return pos.ToArray();
      }
      return null;
    }

    public PicklistOption AppendPicklistOption(string serializedValue, string tidDisplayName) {
      if (PicklistInfo == null) {
        PicklistInfo = new PicklistMetadata();
      }
      PicklistOption po = new PicklistOption { SerializedValue = serializedValue, tidDisplayName = tidDisplayName };
      PicklistInfo.Options.Add(po);
      return po;
    }

    #endregion
  }
}
