/*
 * Shows a filter designer for the query and keeps the current filter in _filter. The designer
 * reads the filter through a getter and writes it back through a callback; both paths raise
 * FilterChanged. Assigning Filter also rebuilds the whole designer view.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Linq;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer
{
    /// <summary>
    /// Criteria editor of a query: the filter designer over the query's object aliases (the
    /// default alias names the object). Creating or deleting the filter raises FilterChanged.
    /// </summary>
    public class QueryBuilder : ContentView
    {
        readonly MobileHost _mh;
        readonly ObjectAlias[] _aliases;
        readonly bool _limitToDataSource;
        Filter _filter;

        public event EventHandler FilterChanged;

        public QueryBuilder(MobileHost mh, ObjectAlias[] aliases, bool limitToDataSource)
        {
            _mh = mh;
            _aliases = aliases;
            _limitToDataSource = limitToDataSource;
            Build();
        }

        public Filter Filter
        {
            get => _filter;
            set
            {
                // Assigning the same instance again skips the rebuild and the event.
                if (_filter == value)
                    return;
                _filter = value;
                Build();
                FilterChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        void Build()
        {
            // The default alias, or else the first, supplies the object name; with null or no
            // aliases, a null object name is passed.
            var alias = _aliases?.FirstOrDefault(a => a.IsDefault) ?? _aliases?.FirstOrDefault();
            Content = new FilterDesigner(_mh, true, _aliases).BuildDesignCriteriaView(alias?.ObjectName, null, () => _filter, f =>
            {
                // The designer's own edits only store the filter, without rebuilding.
                _filter = f;
                FilterChanged?.Invoke(this, EventArgs.Empty);
            }, _limitToDataSource);
        }
    }
}
