/*
 * Lets the user create, edit and delete one filter criteria inside a grid that switches between
 * two states: a FilterDesignBox when a filter exists, or a create button when it does not. The
 * filter itself belongs to the caller and is read and written only through the getFilter and
 * setFilter delegates carried in an InDesignCriteria. Creating, deleting and each edit reported by
 * the box are followed by SaveChanges. InsertInOrder separately places a tree item among a
 * filter's children according to the kind of its data.
 */
using System.Collections.Generic;
using Evdanex.AppStudio.Client.Designer.Views;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer {
    internal class FilterDesigner : CommonDesigner {
        /// <summary>
        /// These three constructor options are handed unchanged to every FilterDesignBox built
        /// here.
        /// </summary>
        private readonly bool _showRelation;
        private readonly ObjectAlias[] _aliases;
        private readonly System.Func<List<MobileParameter>> _getParameters;

        public FilterDesigner(MobileHost mh, bool showRelation = true, ObjectAlias[] aliases = null, System.Func<List<MobileParameter>> getParameters = null) : base(mh) {
            _showRelation = showRelation;
            _aliases = aliases;
            _getParameters = getParameters;
        }

        internal View BuildDesignCriteriaView(string objectName, string filterObjectName, System.Func<Model.Filter> getFilter, System.Action<Model.Filter> setFilter, bool limitToDataSource = false) {
            SmartGrid pnPanel;
            pnPanel = new SmartGrid();

            InDesignCriteria par;
            par = new InDesignCriteria(pnPanel, objectName, filterObjectName, getFilter, setFilter, limitToDataSource);

            // The starting state depends only on whether getFilter returns a filter at the moment
            // the view is built.
            if (getFilter() != null) {
                AppendDesignCriteriaView_Edit(par);
            }
            else {
                AppendDesignCriteriaView_Create(par);
            }
            return pnPanel;

        }

        private void AppendDesignCriteriaView_Edit(InDesignCriteria par) {
            FilterDesignBox pnDesign;

            pnDesign = BuildFilterDesign(par.ObjectName, par.FilterObjectName, par.GetFilter, _aliases, par.LimitToDataSource);
            // Clearing first keeps the grid to a single child, so switching state replaces the
            // view rather than stacking a second one.
            par.Panel.Children.Clear();
            par.Panel.Children.Add(pnDesign);

            // Deleting sets the filter to null through the caller, saves, then shows the create
            // button in the same grid.
            pnDesign.DeleteFilter += (s, e) => {
                par.SetFilter(null);
                SaveChanges();
                AppendDesignCriteriaView_Create(par);
            };
        }

        private void AppendDesignCriteriaView_Create(InDesignCriteria par) {
            // In read-only mode no button is added and the panel keeps whatever it already holds,
            // which is nothing on the first build.
            if (IsReadOnly) { return; }

            View btCreate;

            btCreate = new MobileButton() {
                SystemImage = AppStudio.Extensions.SystemImage.SystemReplaceTextualWithIcon,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Text = MobileHost.Translator["Criteria.Create"],
                Command = DelegateCommand.CreateWeak(_ => {
                    // Creating stores a new empty Filter through the caller, saves, then switches
                    // the same grid to the design box for it.
                    par.SetFilter(new Model.Filter());
                    SaveChanges();
                    AppendDesignCriteriaView_Edit(par);
                })
            };

            par.Panel.Children.Clear();
            par.Panel.Children.Add(btCreate);
        }

        private FilterDesignBox BuildFilterDesign(string objectName, string filterCriteriaObjectName, System.Func<Model.Filter> getFilter, ObjectAlias[] aliases, bool limitToDataSource) {
            Model.Filter filter;

            // getFilter is read once, and that same filter is both passed to the box and set as
            // its BindingContext.
            filter = getFilter();
            FilterDesignBox ctrDesign = new FilterDesignBox(MobileHost, objectName, filterCriteriaObjectName, _showRelation, filter, aliases, limitToDataSource, _getParameters) {
                BindingContext = filter
            };
            ctrDesign.SaveChanges += (s, e) => {
                SaveChanges();
            };
            return ctrDesign;
        }

        /// <summary>
        /// Inserts tvi before the first child that is an insertion point for its kind, or appends
        /// it when there is none; a child whose header is a FilterItemDesignBox is never an
        /// insertion point. A FilterCondition goes before the first FilterCondition or
        /// FilterSelfCondition, a FilterSelfCondition before the first FilterCondition or Filter,
        /// and a Filter before the first FilterCondition. Any kind goes before a child whose data
        /// is none of these three. For example, with children [Filter, FilterCondition], a new
        /// FilterSelfCondition lands at index 0.
        /// </summary>
        public static void InsertInOrder(TreeViewItem tviFilter, TreeViewItem tvi) {
            var isFilterCondition = tvi.DataContext is FilterCondition;
            var isFilterSelfCondition = tvi.DataContext is FilterSelfCondition;

            var inserted = false;
            for (var i = 0; i < tviFilter.Items.Count; i++) {
                var item = tviFilter.Items[i];
                if (item.Header is FilterItemDesignBox) {
                    continue;
                }

                var itemIsFilterCondition = item.DataContext is FilterCondition;
                var itemIsFilterSelfCondition = item.DataContext is FilterSelfCondition;
                var itemIsFilter = item.DataContext is Model.Filter;

                if (!(itemIsFilterCondition ||
                      (itemIsFilterSelfCondition && isFilterCondition) ||
                      (!itemIsFilterSelfCondition && !(itemIsFilter && !isFilterSelfCondition)))) {
                    continue;
                }

                inserted = true;
                tviFilter.Insert(i, tvi);
                break;
            }

            if (!inserted) {
                tviFilter.Add(tvi);
            }
        }
    }
}
