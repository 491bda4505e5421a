/*
 * Lets several independent contexts hide one view. Each context keeps its own flag, and the view
 * is shown only when all flags are true.
 */
using Xamarin.Forms;
using System.Linq;
using System.Collections.Generic;

namespace Evdanex.AppStudio.Client.Views.Common
{
    internal class VisibilityManager
    {
        public static BindableProperty VisibilityManagerProperty { get; } = BindableProperty.CreateAttached("VisibilityManager", typeof(VisibilityManager), typeof(View), null);

        readonly View _view;
        readonly Dictionary<string, bool> _dict = new Dictionary<string, bool>();

        VisibilityManager(View view)
        {
            _view = view;
        }

        /// <summary>
        /// A null context shares the empty-string entry. For example, context a false and b true
        /// hide the view, and then setting a to true shows it again. The view is only written on a
        /// real change.
        /// </summary>
        void SetIsVisible(bool value, string context)
        {
            _dict[context ?? ""] = value;
            var isvis = _dict.Values.All(v => v);
            if (_view.IsVisible == isvis)
                return;
            _view.IsVisible = isvis;
        }

        public static void Register(View v)
        {
            var vm = new VisibilityManager(v);
            v.SetValue(VisibilityManagerProperty, vm);
        }


        /// <summary>
        /// Without a prior Register call, the value is applied directly and the last caller wins.
        /// </summary>
        public static void SetIsVisible(View v, bool value, string context)
        {
            if (v.GetValue(VisibilityManagerProperty) is VisibilityManager manager)
                manager.SetIsVisible(value, context);
            else
            {
                if (v.IsVisible == value)
                    return;
                v.IsVisible = value;
            }
        }
    }
}
