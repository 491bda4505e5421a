/*
 * Builds the designer panel for a mobile object's query configuration: a list of source objects,
 * each with selected properties, joins and a join type. BuildBinding_Content creates the top-level
 * list. Each source object gets a card from CreateObjectView, whose add buttons open pickers from
 * GetPropertySelector and GetJoinSelector. The _showDictFilter flag is shared across these methods
 * and decides whether dictionary split and filter options are offered. Confirming a property also
 * mirrors it into the designed object's own property list through ApplyProperty.
 */
namespace Evdanex.AppStudio.Client.Designer
{
    using Layouts;
    using Evdanex.AppStudio.Extensions;
    using Evdanex.AppStudio.Model;
    using Evdanex.AppStudio.Runtime;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using Views;
    using Xamarin.Forms;
    using static Evdanex.AppStudio.Client.Designer.CommonDesigner;
    using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;
    using Label = Evdanex.AppStudio.Client.Views.Label;

    internal class QueryConfigurationDesigner : GenericConfigurationDesigner<MobileObject>
    {
        /// <summary>
        /// Set by RefreshState to the inverse of FetchSourceObjects, and read later by
        /// CreatePropertyView and AppendPropertyEditor. Views built before a toggle keep the state
        /// they were built with until the list is rebuilt.
        /// </summary>
        private bool _showDictFilter = false;
        /// <summary>
        /// The base class receives the two translated captions used to create and delete the
        /// configuration.
        /// </summary>
        public QueryConfigurationDesigner(MobileHost mh) : base(mh,
            mh.Translator["Query.Configuration.Create"],
            mh.Translator["Query.Configuration.Delete"])
        { }

        /// <summary>
        /// Configuration counts as present exactly when QueryConfiguration is non-null. Setting
        /// true assigns a fresh empty QueryConfiguration and setting false clears it.
        /// </summary>
        protected override bool IsConfigured
        {
            get { return ConfigurationObject.QueryConfiguration != null; }
            set { ConfigurationObject.QueryConfiguration = value ? new QueryConfiguration() : null; }
        }

        /// <summary>
        /// Adds the FetchSourceObjects checkbox above a vertical panel holding the source-object
        /// list. Toggling the checkbox rebuilds that list so every card picks up the new
        /// _showDictFilter value.
        /// </summary>
        protected override void BuildBinding_Content(MobileObject obj, StackLayout sp)
        {
            var qc = obj.QueryConfiguration;
            var spList = new StackLayout { Orientation = StackOrientation.Vertical };

            var cb = AppendBooleanEditor(sp, qc, "FetchSourceObjects", "QueryConfiguration.FetchSourceObjects", false);

            sp.Children.Add(spList);
            // The subscription is tied to this designer's lifetime through Stick.
            cb.WhenStateChanged.Subscribe(v =>
            {
                RefreshState();
            }).Stick(this);

            // Runs once at build time so the list and _showDictFilter exist before any toggle.
            RefreshState();

            // The flag is updated before the list is rebuilt, because the card and property views
            // read it while they are being created.
            void RefreshState()
            {
                _showDictFilter = !qc.FetchSourceObjects;
                spList.Children.Clear();
                AppendGenericList(spList, qc.SourceObjects, null, CreateObjectView,
                    () => GetObjectSelector());
            }
        }

        /// <summary>
        /// Lays out one source object in a grid with three columns in a 3:1:3 ratio. Row 0 holds
        /// the name with a navigation button, the alias, and the join type editor. Row 1 holds the
        /// property list in column 0 and the join list in column 2.
        /// </summary>
        private View CreateObjectView(QueryConfiguration.SourceObject so)
        {
            var g = new SmartGrid
            {
                BackgroundColor = System.Drawing.Color.LightBlue,
                Margin = 1,
                Padding = 2,
                DefaultRowHeight = GridLength.Auto
            };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });

            string objName = so.Name ?? "";
            var name = new Label { Text = objName, TextStyle = "BoldData" };
            g.Children.Add(ShowDesignerSettings_CreateViewWithGoButtonToObject(name, objName));
            Grid.SetColumn(AppendHeader(g, so.Alias), 1);

            var objPropsPan = new StackLayout { Orientation = StackOrientation.Vertical };
            var objJoinsPan = new StackLayout { Orientation = StackOrientation.Vertical };

            var panJoinType = new StackLayout { Orientation = StackOrientation.Vertical };
            g.Children.Add(panJoinType);
            Grid.SetColumn(panJoinType, 2);

            // RefreshVisibility is handed to the enum editor and also run once right after it, so
            // the join list's initial visibility matches the loaded JoinType.
            void RefreshVisibility()
            {
                // Joins make sense only for a joined object, so the join list is hidden when the
                // join type is Union (the object starts a branch and joins nothing).
                objJoinsPan.IsVisible = so.JoinType != QueryConfiguration.JoinType.Union;
            }

            AppendEnumEditor<QueryConfiguration.JoinType>(panJoinType, so, "JoinType", "JoinType", "JoinType.", null, RefreshVisibility);
            RefreshVisibility();

            // Property and join lists are added only when the named object can be found in the
            // application. Without it there is no property set to pick from, so the card shows
            // just its header row.
            var obj = DesignedHost.Application.GetObject(so.Name, false);
            if (obj != null)
            {
                g.Children.Add(objPropsPan);
                Grid.SetRow(objPropsPan, 1);
                // The last argument builds an editor pre-filled from an existing entry, so editing
                // reuses GetPropertySelector with that entry as its base.
                AppendGenericList(objPropsPan, so.Properties, null, CreatePropertyView,
                    () => GetPropertySelector(obj), false, null, null,
                    (m) => GetPropertySelector(obj, m));

                g.Children.Add(objJoinsPan);
                Grid.SetRow(objJoinsPan, 1);
                Grid.SetColumn(objJoinsPan, 2);
                AppendGenericList(objJoinsPan, so.Joins, null, CreateJoinView,
                    () => GetJoinSelector(obj));
            }

            return g;
        }

        /// <summary>
        /// Offers the names of non-virtual application objects, sorted, and preselects the first
        /// one when the list is not empty.
        /// </summary>
        private ViewAndModel<QueryConfiguration.SourceObject> GetObjectSelector()
        {
            var cbObjects = new Picker
            {
                ItemsSource = DesignedHost.Application.Objects.Where(o => !o.IsVirtual)
                    .Select(p => p.Name)
                    .OrderBy(n => n)
                    .ToList(),
                MinimumWidthRequest = 200
            };
            if (cbObjects.Items.Count > 0)
            {
                cbObjects.SelectedIndex = 0;
            }

            return new ViewAndModel<QueryConfiguration.SourceObject>
            {
                View = cbObjects,
                GetModelFunc = () =>
                {
                    string alias = cbObjects.SelectedItem as string;
                    // The alias starts as the object name and gets a numeric suffix while it
                    // clashes with an existing alias. For example, if "Order" and "Order2" exist,
                    // ++i first yields "Order2", which clashes, then "Order3", which is accepted.
                    int i = 1;

                    // zajistim unikatni alias
                    while (ConfigurationObject.QueryConfiguration?.SourceObjects.Any(o => o.Alias == alias) == true)
                    {
                        alias = string.Format("{0}{1}", cbObjects.SelectedItem, ++i);
                    }

                    return new QueryConfiguration.SourceObject
                    {
                        Name = cbObjects.SelectedItem as string,
                        Alias = alias
                    };
                }
            };
        }

        /// <summary>
        /// Renders a property as "alias ⬅ source". Constants show their translated type and name,
        /// or NULL when no constant value is set. Dictionary properties show the name plus split
        /// and filter markers.
        /// </summary>
        private View CreatePropertyView(QueryConfiguration.Property p)
        {
            var sp = new StackLayout { Orientation = StackOrientation.Horizontal };
            AppendHeader(sp, p.Alias, "BoldData");
            AppendHeader(sp, " ⬅ ");
            switch (p.Source)
            {
                case MobileParameterType.Constant:
                    var strType = $"({MobileHost.Translator[$"Property.Type.{p.Type}"]}) {p.Name}";

                    // pokud je pri pridani property zadan typ stringu, ale nevyplni se mu hodnota je to null, coz se nacte jako NULL
                    if(p.ConstantValue == null)
                        strType = "NULL";
                    
                    AppendHeader(sp, strType, "BoldData");
                    break;
                case MobileParameterType.Dictionary:
                    AppendHeader(sp, p.Name, "BoldData");
                    // The markers appear only in the mode that offers those options, so they stay
                    // hidden once FetchSourceObjects is switched on.
                    if (_showDictFilter)
                    {
                        if (p.SplitMultiSelectDictionary)
                        {
                            AppendHeader(sp, " ✂");
                        }

                        if (p.DictionaryObjectFilter != null)
                        {
                            AppendHeader(sp, $" 🔎 '{p.DictionaryObjectFilter}'");
                        }
                    }
                    break;
            }
            return sp;
        }

        /// <summary>
        /// Edits a working copy in model so that cancelling leaves baseProperty untouched. The real
        /// property is written only when GetModelFunc runs.
        /// </summary>
        private ViewAndModel<QueryConfiguration.Property> GetPropertySelector(MobileObject obj, QueryConfiguration.Property baseProperty = null)
        {
            var sp = new StackLayout { Orientation = StackOrientation.Vertical };

            var model = new QueryConfiguration.Property();

            if (baseProperty != null)
            {
                // prekopiruju vychozi data
                model.FillFrom(baseProperty);
            }

            var spName = new StackLayout { Orientation = StackOrientation.Vertical };

            // False only during the first RefreshName call, so values copied from baseProperty
            // survive the first render. After that, every source change resets the fields that
            // belong to the other source kind.
            bool wasFill = false;

            void RefreshName()
            {
                // zajistim vyvolani aktualizace

                spName.Children.Clear();

                // Each call clears and rebuilds spName for the current Source. The Source picker
                // allows only Dictionary and Constant, so no other case is reached.
                switch (model.Source)
                {
                    case MobileParameterType.Dictionary:
                        if (wasFill)
                        {
                            // smazu vse co muze nastavit parametr constant
                            model.Type = MobileObjectType.Unknown;
                            model.SplitMultiSelectDictionary = false;
                            model.DictionaryObjectFilter = null;
                        }
                        AppendPropertyEditor(spName, model, obj);
                        break;
                    case MobileParameterType.Constant:
                        AppendEnumEditor<MobileObjectType>(spName, model,
                            nameof(QueryConfiguration.Property.Type),
                            "Property.Type", "Property.Type.", null, null, true);

                        if (wasFill)
                        {
                            // smazu vse co muze nastavit parametr dictionary
                            model.Name = null;
                        }
                        AppendTextEditor(spName, model, nameof(QueryConfiguration.Property.Name), "");
                        AppendTextEditor(spName, model, nameof(QueryConfiguration.Property.Alias), "Name");
                        break;
                }

                wasFill = true;
            }

            // RefreshName is passed to the Source editor and called once immediately to build the
            // initial name editors.
            AppendEnumEditor<MobileParameterType>(sp, model, nameof(QueryConfiguration.Property.Source),
                null, "MobileParameterType.", pt => (pt == MobileParameterType.Dictionary || pt == MobileParameterType.Constant), RefreshName);
            RefreshName();

            sp.Children.Add(spName);

            return new ViewAndModel<QueryConfiguration.Property>
            {
                View = sp,
                GetModelFunc = () =>
                {
                    // When editing, the existing entry is updated in place with FillFrom.
                    // Otherwise a new Property is created, so callers get back the same instance
                    // they passed in.
                    var retVal = baseProperty ?? new QueryConfiguration.Property();
                    retVal.FillFrom(model);
                    if (retVal.Alias == null)
                    {
                        // pokud nevyplnim alias, tak se pouzije puvodni face
                        retVal.Alias = retVal.Name;
                    }

                    // Also registers or adjusts the matching property on the designed object,
                    // keyed by the final alias.
                    ApplyProperty(obj, retVal);
                    return retVal;
                }
            };
        }

        /// <summary>
        /// Adds a property picker, an alias box and two option panels. It keeps model.Name,
        /// SplitMultiSelectDictionary and DictionaryObjectFilter consistent with the selected
        /// property's reference info.
        /// </summary>
        private void AppendPropertyEditor(StackLayout sp, QueryConfiguration.Property model, MobileObject obj)
        {
            var cbProperties = CreatePropertyPicker(obj);
            // Both panels start as null and are captured by refresh. They are assigned before
            // refresh first runs and before the picker's handler is attached.
            StackLayout spDictMulti = null;
            StackLayout spDictObjectName = null;

            System.Action applyProperty = () =>
            {
                model.Name = cbProperties.SelectedItem as string;
            };

            System.Action refresh = () =>
            {
                var refInfo = obj.GetProperty(cbProperties.SelectedItem as string)?.ReferenceInfo;
                var isMultiSelect = refInfo?.IsMultiSelect ?? false;
                spDictMulti.IsVisible = isMultiSelect;
                spDictMulti.Children.Clear();

                // When the split option is not offered, the flag is forced to false so a hidden
                // value cannot be left set.
                if (_showDictFilter && isMultiSelect)
                {
                    AppendBooleanEditor(spDictMulti, model, nameof(QueryConfiguration.Property.SplitMultiSelectDictionary), "= ✂", false);
                }
                else
                {
                    model.SplitMultiSelectDictionary = false;
                }

                var refObjectName = refInfo?.SerializeObjectNames ?? false;
                spDictObjectName.IsVisible = refObjectName;
                spDictObjectName.Children.Clear();

                // Filter choices are the distinct referenced object names, sorted. When they are
                // not offered, the filter is cleared for the same reason as the split flag.
                if (_showDictFilter && refObjectName)
                {
                    var itms = refInfo.ReferencedObjects.Select(i => i.ObjectName).Distinct().OrderBy(n => n).ToList();
                    AppendPickerEditor(spDictObjectName, model,
                        nameof(QueryConfiguration.Property.DictionaryObjectFilter), itms,
                        "QueryConfiguration.Property.DictionaryObjectFilter");
                }
                else
                {
                    model.DictionaryObjectFilter = null;
                }
            };

            sp.Children.Add(cbProperties);
            // A stored name still present in the list is reselected. Otherwise model.Name takes
            // the picker's default selection, which is the first item, or null for an empty list.
            if (cbProperties.Items.Contains(model.Name))
            {
                cbProperties.SelectedItem = model.Name;
            }
            else
            {
                applyProperty();
            }
            AppendTextEditor(sp, model, nameof(QueryConfiguration.Property.Alias), "Name");
            spDictMulti = new StackLayout { Orientation = StackOrientation.Vertical };
            sp.Children.Add(spDictMulti);
            spDictObjectName = new StackLayout { Orientation = StackOrientation.Vertical };
            sp.Children.Add(spDictObjectName);

            // The handler is attached only after the initial selection, so that setup does not
            // trigger it.
            cbProperties.SelectedIndexChanged += (s, e) =>
            {
                applyProperty();
                refresh();
            };

            refresh();
        }

        /// <summary>
        /// Only adds a property to the designed object when none with the alias exists. A
        /// dictionary property is cloned from the source object's property and renamed to the
        /// alias. A constant becomes a new property with the chosen type.
        /// </summary>
        private void ApplyProperty(MobileObject sourceObject, QueryConfiguration.Property sourceProperty)
        {
            // zalozim property pokud neexistuje
            var newProp = ConfigurationObject.GetProperty(sourceProperty.Alias);
            if (newProp == null)
            {
                switch (sourceProperty.Source)
                {
                    case MobileParameterType.Dictionary:
                        var sourceProp = sourceObject.GetProperty(sourceProperty.Name);
                        // When the source object has no property by that name, nothing is
                        // appended.
                        newProp = sourceProp?.CloneUsingSerialization();
                        if (newProp != null)
                        {
                            newProp.Name = sourceProperty.Alias;

                            // pripadne RI jeste osekam o vybrany objekt, pokud je nastaven
                            var refInfo = newProp.ReferenceInfo;
                            if (refInfo != null)
                            {
                                if (sourceProperty.DictionaryObjectFilter != null)
                                {
                                    refInfo.ReferencedObjects.RemoveAll(ro => ro.ObjectName != sourceProperty.DictionaryObjectFilter);
                                }

                                // a vyprazdnim joins

                                foreach (var ro in refInfo.ReferencedObjects)
                                {
                                    ro.ResultPropertyJoins.Clear();
                                    ro.PropertyJoins.Clear();
                                }
                            }
                            ConfigurationObject.AppendProperty(newProp);
                        }
                        break;
                    case MobileParameterType.Constant:
                        ConfigurationObject.AppendProperty(new MobileObjectProperty
                        {
                            Name = sourceProperty.Alias,
                            Type = sourceProperty.Type
                        });
                        break;
                }
            }
            // For a Constant the newly appended property is not assigned to newProp, so the method
            // returns here. For an existing alias, the flags below are applied to that existing
            // property.
            var cfg = newProp?.ReferenceInfo;
            if (cfg == null) return;


            // Order matters: splitting turns off IsMultiSelect first, which then lets a set filter
            // also turn off SerializeObjectNames. For example, with split on and filter set, both
            // become false; with only the filter set on a multi-select reference, neither changes.
            if (sourceProperty.SplitMultiSelectDictionary)
            {
                cfg.IsMultiSelect = false;
            }

            if (sourceProperty.DictionaryObjectFilter != null && !cfg.IsMultiSelect)
            {
                cfg.SerializeObjectNames = false;
            }
        }

        /// <summary>
        /// Lists property names that are either allowed in query configuration or non-virtual,
        /// sorted. The first one is preselected when any exist.
        /// </summary>
        private static Picker CreatePropertyPicker(MobileObject obj)
        {
            var picker = new Picker
            {
                ItemsSource = obj.Properties
                    .Where(p => p.IsAllowedInQueryConfiguration || !p.IsVirtual)
                    .Select(p => p.Name)
                    .OrderBy(n => n)
                    .ToList(),
                MinimumWidthRequest = 200
            };
            if (picker.Items.Count > 0)
            {
                picker.SelectedIndex = 0;
            }

            return picker;
        }

        /// <summary>
        /// Shows a join as "property = alias2.property2".
        /// </summary>
        private View CreateJoinView(QueryConfiguration.Join j)
        {
            var sp = new StackLayout { Orientation = StackOrientation.Horizontal };
            AppendHeader(sp, j.PropertyName, "BoldData");
            AppendHeader(sp, " = ");
            AppendHeader(sp, j.ObjectAlias2, "BoldData");
            AppendHeader(sp, ".");
            AppendHeader(sp, j.PropertyName2, "BoldData");
            return sp;
        }

        /// <summary>
        /// Builds a join editor: a property of this object, an alias picker over all source
        /// objects, and a property picker for the object behind the chosen alias.
        /// </summary>
        private ViewAndModel<QueryConfiguration.Join> GetJoinSelector(MobileObject obj)
        {
            var sp = new StackLayout { Orientation = StackOrientation.Horizontal };
            var cbProperties = CreatePropertyPicker(obj);
            sp.Children.Add(cbProperties);
            sp.Children.Add(new Label()
            {
                Text = " = ",
                TextStyle = "Data",
                VerticalOptions = LayoutOptions.Center
            });
            var cbObjectAlias2 = new Picker
            {
                ItemsSource = ConfigurationObject.QueryConfiguration.SourceObjects
                    .Select(p => p.Alias)
                    .OrderBy(n => n)
                    .ToList(),
                MinimumWidthRequest = 200
            };
            if (cbObjectAlias2.Items.Count > 0)
            {
                cbObjectAlias2.SelectedIndex = 0;
            }
            sp.Children.Add(cbObjectAlias2);

            // Replaced on every alias change, so GetModelFunc must read the field rather than a
            // captured picker instance.
            Picker cbProperties2 = null;

            void PickObj(object s, System.EventArgs e)
            {
                var alias2 = cbObjectAlias2.SelectedItem as string;
                var o2 = ConfigurationObject.QueryConfiguration.SourceObjects.FirstOrDefault(p => p.Alias == alias2);
                var obj2 = DesignedHost.Application.GetObject(o2?.Name, false);
                // The old right-hand picker is removed before a new one is added. Without this,
                // each alias change would leave an extra picker in the row.
                if (cbProperties2 != null)
                {
                    sp.Children.Remove(cbProperties2);
                }
                if (obj2 != null)
                {
                    cbProperties2 = CreatePropertyPicker(obj2);
                    sp.Children.Add(cbProperties2);
                }
                else
                {
                    cbProperties2 = null;
                }
            }

            cbObjectAlias2.SelectedIndexChanged += PickObj;
            // Called directly once so the right-hand picker exists for the preselected alias.
            PickObj(null, null);

            // Reads the pickers at confirmation time. PropertyName2 is null when the alias
            // resolves to no known object.
            return new ViewAndModel<QueryConfiguration.Join>
            {
                View = sp,
                GetModelFunc = () => new QueryConfiguration.Join
                {
                    PropertyName = cbProperties.SelectedItem as string,
                    ObjectAlias2 = cbObjectAlias2.SelectedItem as string,
                    PropertyName2 = cbProperties2?.SelectedItem as string
                }
            };
        }
    }
}
