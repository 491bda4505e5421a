/*
 * A tree view item for one activity property that shows its leaf image and mesh, and carries the
 * property's ActivityBinding and a settable UpdateHeader action.
 */
using System;
using System.Reactive.Linq;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
    class ActivityPropertyEditor : TreeViewItem
    {
        public ActivityPropertyEditor()
        {
            IsLeafImageVisible = true;
            IsMeshVisible = true;
        }

        public Action UpdateHeader { get; set; }
        public ActivityBinding ActivityBinding { get; set; }
    }
}
