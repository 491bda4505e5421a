/*
 * Calls an action once, the first time a view and all its ancestors are visible. Construction and
 * size or measure changes trigger a check through a 250 ms aggregator, and a failed check arms a
 * one-second watchdog that re-runs the check at most ten times.
 */
using System;
using Evdanex.AppStudio.Threading;
using Xamarin.Forms;

using static Evdanex.AppStudio.Client.Extensions.ViewExtensions;

namespace Evdanex.AppStudio.Client.Helpers
{
    public class VisibilityObserver : IDisposable
    {
        private readonly View _fe;
        private readonly DelayedTaskAggregator _dtaCheck;
        private readonly DelayedTaskAggregator _dtaWatchDog;

        public VisibilityObserver(View fe, Action onIsVisible)
        {
            _fe = fe;

            _dtaCheck = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(250d), () =>
            {
                // _wasShow latches after the first success, so onIsVisible runs only once.
                if (_wasShow) return;

                var isVisible = GetIsVisible();
                if(!isVisible)
                {
                    _dtaWatchDog.Execute();
                    return;
                }
                _wasShow = true;
                onIsVisible();
            });

            var watchDogTimer = 10;
            _dtaWatchDog = new DelayedTaskAggregator(TimeSpan.FromSeconds(1d), () =>
            {
                // watchDogTimer is captured by the lambda and counts down from 10, which caps the
                // watchdog retries.
                if (_wasShow || watchDogTimer <= 0) return;
                watchDogTimer--;
                _dtaCheck.Execute();
            }, immediateExecute:false);

            _fe.MeasureInvalidated += (sender, e) => ExecuteAction();
            _fe.SizeChanged += (sender, e) => ExecuteAction();

            ExecuteAction();
        }

        public void Dispose()
        {
            _dtaCheck.Dispose();
        }

        private bool GetIsVisible()
        {
            // Any ancestor View with IsVisible false hides this one, and reaching a null parent
            // means visible.
            var vParent = _fe;
            while (vParent != null)
            {
                if (!vParent.IsVisible)
                    return false;
                vParent = vParent.TryFindParent<View>();
            }
            return true;
        }

        public void ExecuteAction()
        {
            if (_wasShow) return;

            _dtaCheck.Execute();
        }

        private bool _wasShow;
    }
}
