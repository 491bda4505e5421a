/*
 * Turns state held by a VisualStateManager back into a tab view's selected index, with -1 meaning
 * nothing usable. The shared variant keys its state by name under "TabControl-". It writes each
 * non-negative selection as a tab name when a MobileObjectView is given, or as index text
 * otherwise. It then reads that value back.
 */
using static Evdanex.AppStudio.Client.Views.DynamicView;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Linq;
using System.Reactive.Linq;

namespace Evdanex.AppStudio.Client.Extensions
{
    internal static class VisualStateManagerExtensions
    {
        internal static int RegisterToControlState(this VisualStateManager vsm, string name, TabbedView c)
        {
            var saved = vsm.GetRestoredState(name);
            if (saved is int) return (int)saved;
            return -1;
        }
        internal static int RegisterToSharedControlState(this VisualStateManager vsm, string name, TabbedView c, MobileObjectView mov = null)
        {
            if (name == null) return -1;
            string key = "TabControl-" + name;
            Sticker.Stick(c.WhenSelectedIndexChanged
                .Subscribe(_ => {
                var newIndex = c.SelectedIndex;
                // Negative indices leave the stored state as it was.
                if (newIndex < 0) return;
                var state = mov != null ? mov.ViewTabs[newIndex].Name : newIndex.ToString();
                    vsm.SetSharedState(key, state);
                }), c, false);

            var selectedIndex = -1;
            var sharedStateIndex = vsm.GetSharedState(key); //The last index is noted if it exist.
            if (sharedStateIndex != null)
            {
                if (mov != null)
                {
                    // Names map to the tab's current position, e.g. a stored "Details" at
                    // ViewTabs[1] gives 1, while an unknown name stays -1.
                    var i = mov.ViewTabs.FirstOrDefault(t => t.Name == sharedStateIndex);
                    if (i != null)
                        selectedIndex = mov.ViewTabs.IndexOf(i);
                }
                else
                    selectedIndex = int.Parse(sharedStateIndex);
                if (selectedIndex < 0)
                    selectedIndex = -1;
            }
            return selectedIndex;
        }
    }
}
