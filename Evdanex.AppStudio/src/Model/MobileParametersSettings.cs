/*
 * Holds a parameter list and a view name attached to a view item, and turns them into runtime
 * values. ParseParametersAsync evaluates each MobileParameter into a name-to-string dictionary.
 * When a matching Edit view exists on the Settings object, it also records that view's composite
 * name. GetParametersFullViewName builds the composite "Parameters:" name from the object, view
 * and optional navigation path. GetValidViewName parses it back, returning the view name only when
 * object and path fit the given item. Validate checks that settings and data item parameters refer
 * to existing properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
	[DataContract]
	public class MobileParametersSettings
	{
        /// <summary>
        /// Marks view names that encode a query string of Object, ViewName and an optional Path
        /// rather than a plain name.
        /// </summary>
        public const string FullViewNamePrefix = "Parameters:";
        
        List<MobileParameter> _items;
        [DataMember]
		public List<MobileParameter> Items
		{
			// Created on first read, so Items is never null, even after being set to null.
			get { return LazyInitializer.EnsureInitialized(ref _items, () => new List<MobileParameter>()); }
            set { _items = value; }
		}
        
        [DataMember]
        public string ViewName { get; set; }

        public bool EqualsSafe(MobileParametersSettings o)
        {
            if (o == null || o.ViewName != ViewName)
                return false;
            // Both lists are sorted by Name first, so item order does not affect equality.
            var itemsOther = o.Items.OrderBy(i => i.Name).ToArray();
            var items = Items.OrderBy(i => i.Name).ToArray();
            return ClassExtensions.ArraysEqual(itemsOther, items, (i1, i2) => i1.EqualsSafe(i2));
        }

		public MobileParametersSettings()
		{
        }

        internal static string GetObjectName(IViewItemParameters baseItem, string objectName = null)
        {
            // An explicit objectName wins; otherwise it comes from a navigation item or from a
            // list view's query, and stays null for other item kinds.
            if (objectName == null)
            {
                var ivin = baseItem as ViewItemNavigation;
                var molv = baseItem as MobileObjectListView;
                if (ivin != null)
                    objectName = ivin.ObjectName;
                if (molv != null)
                    objectName = molv.Query?.ObjectName;
            }
            return objectName;
        }

        public static string GetValidViewName(MobileObjectView mov, IViewItemParameters baseItem, string objectName)
        {
            // Only Edit views with the prefixed name are candidates; any other view returns null.
            if (mov.ViewType == MobileObjectViewType.Edit && mov.Name != null && mov.Name.StartsWith(FullViewNamePrefix))
            {
                var ivinp = baseItem as ViewItemNavigationPath;
                var ivin = baseItem as ViewItemNavigation;
                var molv = baseItem as MobileObjectListView;

                objectName = GetObjectName(baseItem, objectName);
                var q = QueryString.Create(mov.Name.Substring(FullViewNamePrefix.Length));
                // Navigation and list view items match only a name without Path, while a
                // navigation path item needs Path equal to its PathName; Object must match in both
                // cases.
                if (q["Object"] == objectName && ((ivin != null || molv != null) && q["Path"] == null || ivinp != null && q["Path"] == ivinp.PathName))
                    return q["ViewName"];
            }
            return null;
        }

        public static string GetParametersFullViewName(IViewItemParameters baseItem, string objectName, string name = null)
        {
            var ivinp = baseItem as ViewItemNavigationPath;

            objectName = GetObjectName(baseItem, objectName);
            // When name is null, baseItem.Parameters must be set, since its ViewName is read.
            var q = QueryString.Create(null).SetValue("Object", objectName).SetValue("ViewName", name ?? baseItem.Parameters.ViewName);
            if (ivinp != null)
                q.SetValue("Path", ivinp.PathName);
                
            return FullViewNamePrefix + q;
        }

        public static Task<Dictionary<string, string>> ParseParametersAsync(DataItem di, IViewItemParameters baseItem, Dictionary<string, string> baseParams = null, DataItemProperty.ChangeContext ctx = null)
        {
            // di supplies the host, the object name and the item that DataItem and Function
            // parameters resolve against.
            return ParseParametersAsync(di.MobileHost, baseItem, di.ObjectName, baseParams, di, ctx);
        }
            
        public static async Task<Dictionary<string, string>> ParseParametersAsync(MobileHost mh, IViewItemParameters baseItem, string objectName = null, Dictionary<string, string> baseParams = null, DataItem diBase = null, DataItemProperty.ChangeContext ctx = null)
        {
            var pset = baseItem?.Parameters;
            // Null, not an empty dictionary, tells the caller the item has no parameter set.
            if (pset == null)
                return null;

            var ps = new Dictionary<string, string>();
            foreach (var p in pset.Items)
            {
                string bp = null;
                // A base value only changes the result of Constant parameters;
                // GetSerializedValueAsync ignores it for other types.
                if (baseParams != null && baseParams.ContainsKey(p.Name))
                    bp = baseParams[p.Name];
                // Parameters are evaluated one at a time in list order; a repeated Name keeps the
                // last value.
                ps[p.Name] = await p.GetSerializedValueAsync(mh, diBase, bp, ctx).ConfigureAwait(false);
            }
            
            if (pset.ViewName != null)
            {
                var fullViewName = GetParametersFullViewName(baseItem, objectName);
                if (fullViewName != null)
                {
                    // The full name is only published when the Settings object actually defines an
                    // Edit view by that name.
                    var isSettingsParameters =
                        mh.Application.GetObject(MobileSystemObjectName.Settings)?.GetView(MobileObjectViewType.Edit, fullViewName) != null;
                    if (isSettingsParameters)
                        ps["System.ParametersFullViewName"] = fullViewName;
                }
            }
            
            return ps;
        }

        public void Validate(MobileApplicationValidation mav, Action<MobileApplicationValidationResultItem> action, bool isFilter)
        {
            foreach (var mp in Items)
            {
                MobileObject mob = null;
                var itemIsFilter = isFilter;
                switch (mp.Type)
                {
                    case MobileParameterType.Settings: 
                        mob = mav.Application.GetObject(MobileSystemObjectName.Settings); 
                        // Settings properties are always checked as non-filter; other items keep
                        // the caller's flag.
                        itemIsFilter = false;
                        break;
                    case MobileParameterType.DataItem: 
                        mob = mav.MobileObject;
                        break;
                }
                // Parameter types other than Settings and DataItem leave mob null and are skipped.
                mob?.GetPropertyForValidate(mp.PropertyName, 
                    vr => {
                        // Trim drops the leading space when there were no details, so empty
                        // Details gives "Parameter: DataItem 'Price'".
                        vr.Details = (vr.Details + string.Format(" Parameter: {0} '{1}'", mp.Type, mp.PropertyName)).Trim();
                        action(vr);
                    }, 
                    itemIsFilter);
            }
        }
	}
}
