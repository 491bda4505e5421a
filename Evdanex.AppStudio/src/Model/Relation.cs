/*
 * Describes a serializable chain of joins, where each Relation holds a MobileJoin and may nest a
 * FurtherRelation as the next link. Methods walk the chain recursively: the target object comes
 * from the last link, parameters and properties are gathered from every link, and aliases are
 * generated front to back so later joins see earlier aliases. A relation without a further link
 * counts as one-to-many, otherwise many-to-many.
 */
using Evdanex.AppStudio.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Evdanex.AppStudio.Data;

namespace Evdanex.AppStudio.Model
{
  [DataContract]
  public class Relation
  {
    [DataMember]
    public String Name{get;set;}
    
    [DataMember]
    public String tidDisplayName{get;set;}
    
    [DataMember]
    [DefaultValue(false)]
    public Boolean IsHidden { get; set; }

    [DataMember]
    public MobileJoin Join{get;set;}

    [DataMember]
    public Relation FurtherRelation{get;set;}

    public Boolean IsOneToMany 
    {
      get {
        return this.FurtherRelation == null;
      }
    }

    public Boolean IsManyToMany 
    {
      get {
        return this.FurtherRelation != null;
      }
    }
    
    /// <summary>
    /// Recurses to the last link of the chain and returns null when that link has no Join.
    /// </summary>
    public ObjectInfo GetFinalObjectInfo() {
      
      if (this.FurtherRelation != null)
        return this.FurtherRelation.GetFinalObjectInfo();
      else if (this.Join != null)
        return new ObjectInfo() {Name = Join.RightObjectName, ParameterName = Join.RightObjectNameParameterName };
      else
        return null;
    }
    
    public class ObjectInfo {
      public String Name { get; set; }
      public String ParameterName { get; set; }
      /// <summary>
      /// Uses the parameter value only when ParameterName is set and found with a non-null value,
      /// else Name; e.g. ParameterName "p" with {p: "X"} gives "X", but a missing key gives Name.
      /// </summary>
      public String GetName(Dictionary<String,String> parameters) {
        if (parameters == null || this.ParameterName == null)
          return this.Name;
        String name;
        parameters.TryGetValue(this.ParameterName, out name);
        return name ?? this.Name;
      }
    }

    /// <summary>
    /// True when any link's join has a parameterized right object name.
    /// </summary>
    public Boolean IsDynamic {
      get {
        if (this.Join?.RightObjectNameParameterName != null)
          return true;
        return FurtherRelation?.IsDynamic ?? false;
      }
    }

    public List<MobileParameter> GetParameters() {
      var list = new List<MobileParameter>();

      if (this.Join != null)
        list.AddRange(this.Join.GetParameters());
      if (this.FurtherRelation != null)
        list.AddRange(this.FurtherRelation.GetParameters());

      // Keeps the first parameter per Name, so this link's join wins over a further link's
      // parameter of the same name.
      return list.DistinctBy(item => item.Name).ToList();
    }

    internal List<MobileObjectProperty> GetProperties(MobileApplication app) {
      
      var list = new List<MobileObjectProperty>();
      
      if (this.FurtherRelation != null)
        list.AddRange(this.FurtherRelation.GetProperties(app));
      if (this.Join != null)      
        list.AddRange(this.Join.GetProperties(app));

      return list.Distinct().ToList();
    }
    
    public void GenerateAliases(IReadOnlyList<String> knownAliases = null, Boolean autoRepair = false) {

      if (this.Join != null) {
        this.Join.GenerateAliases(knownAliases, autoRepair);
        // Copies knownAliases so the caller's list stays unchanged, then adds this join's alias so
        // the next link avoids it.
        var aliases = knownAliases == null ? new List<String>() : new List<String>(knownAliases);
        aliases.Add(this.Join.Alias);
        this.FurtherRelation?.GenerateAliases(aliases);
      } else {
        this.FurtherRelation?.GenerateAliases(knownAliases);
      }

    }

    /// <summary>
    /// Join must be non-null; the iterator runs lazily, so a null Join throws only when enumeration
    /// starts.
    /// </summary>
    public IEnumerable<String> GetParentPropertyNames() {
      foreach (var item in this.Join.GetParentPropertyNames())
        yield return item;
      if (this.FurtherRelation != null)
        foreach (var item in this.FurtherRelation.GetParentPropertyNames())
          yield return item;
    }
  }
}
