using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
    public partial class DynamicView
    {
        public partial class Section
        {
            int _suppressNotifyVisibility;
            List<View> _pendingVisibilitySource;

            /// <summary>
            /// Counts a built item view among the views that decide whether a section that hides
            /// when empty is shown, and follows the item's later visibility changes.
            /// </summary>
            void AddSectionVisibilitySource(List<View> source, ViewItem vi, View v)
            {
                source.Add(v);
                v.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(IsVisible))
                        UpdateSectionVisibility(source);
                };
            }

            /// <summary>
            /// A section that hides when empty is shown while any of its item views is visible.
            /// While notifications are suppressed the update waits for the end of the suppression.
            /// The designer always shows the section.
            /// </summary>
            void UpdateSectionVisibility(List<View> source)
            {
                if (Volatile.Read(ref _suppressNotifyVisibility) > 0)
                {
                    _pendingVisibilitySource = source;
                    return;
                }

                if (ViewSection?.IsHiddenWhenEmpty != true || _viewSettings.IsDesignerInDesignView)
                    return;

                VisibilityManager.SetIsVisible(this, source.Any(v => v.IsVisible), "HiddenWhenEmpty");
            }

            /// <summary>
            /// Holds back section visibility updates while items are being built; the last one
            /// asked for runs when the outermost suppression ends.
            /// </summary>
            IDisposable SuppressNotifyVisibility()
            {
                Interlocked.Increment(ref _suppressNotifyVisibility);
                return Disposable.Create(() =>
                {
                    if (Interlocked.Decrement(ref _suppressNotifyVisibility) == 0
                        && Interlocked.Exchange(ref _pendingVisibilitySource, null) is { } source)
                    {
                        UpdateSectionVisibility(source);
                    }
                });
            }
        }
    }
}
