/*
 * Carries everything FilterDesigner needs to redraw one criteria area: the panel whose children it
 * swaps, the two object names, the filter getter and setter owned by the caller, and whether the
 * design is limited to the data source.
 */
using System;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer {
    class InDesignCriteria {
        public InDesignCriteria(Layout<View> panel, string objectName, string filterObjectName, System.Func<Model.Filter> getFilter, System.Action<Model.Filter> setFilter, bool limitToDataSource) {
            Panel = panel;
            ObjectName = objectName;
            FilterObjectName = filterObjectName;
            GetFilter = getFilter;
            SetFilter = setFilter;
            LimitToDataSource = limitToDataSource;
        }

        public Layout<View> Panel { get; set; }
        public string ObjectName { get; set; }
        public string FilterObjectName { get; }
        public Func<Model.Filter> GetFilter { get; set; }
        public Action<Model.Filter> SetFilter { get; set; }
        public bool LimitToDataSource { get; }
    }
}
