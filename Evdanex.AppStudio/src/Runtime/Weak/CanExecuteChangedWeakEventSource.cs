/*
 * Forwards a command's CanExecuteChanged to this object's own subscribers through a
 * WeakEventListener. The listener gets static callbacks that take this source as a parameter,
 * rather than delegates bound to it.
 */
using System;
using System.Windows.Input;

namespace Evdanex.AppStudio.Runtime.Weak
{
    public class CanExecuteChangedWeakEventSource : WeakEventSource<ICommand>
    {
        protected override IWeakDisposable CreateWeakEventListener(ICommand eventObject)
        {
            var obj = new WeakEventListener<CanExecuteChangedWeakEventSource, ICommand, EventArgs>(this, eventObject)
            {
                OnDetachAction = OnDetachAction,
                OnEventAction = OnEventAction
            };

            // The command's event holds a delegate to the listener's OnEvent, not to a method of
            // this class.
            eventObject.CanExecuteChanged += obj.OnEvent;

            return obj;
        }

        private static void OnEventAction(CanExecuteChangedWeakEventSource instance, object source, EventArgs e)
        {
            // The sender passed on is the original command, not this source.
            instance.CanExecuteChanged?.Invoke(source, e);
        }

        private static void OnDetachAction(WeakEventListener<CanExecuteChangedWeakEventSource, ICommand, EventArgs> listener, ICommand source)
        {
            // Unsubscribes the same listener's OnEvent that was added above.
            source.CanExecuteChanged -= listener.OnEvent;
        }

        public event EventHandler CanExecuteChanged;
    }
}
