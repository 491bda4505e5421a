/*
 * Subscribes to an event on a source object through a nested listener, so the source's handler
 * list references the listener's delegate rather than this object's methods. Construction wires
 * the listener first, then adds one handler to the private Execute event that runs the caller's
 * action. Events reach that handler through the static OnEventAction, which receives the WeakEvent
 * instance as a parameter. Dispose runs once and queues disposal of the listener, if it is still
 * alive, on a background aggregator.
 */
using System;
using System.Reactive;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Runtime.Weak
{
    public sealed class WeakEvent<TSource, TEventHandler, TEventArgs> : IDisposable
    {
        /// <summary>
        /// Holds the listener only weakly, so Dispose can reach it only while it has not been
        /// collected.
        /// </summary>
        private WeakReference<IDisposable> _wr;
        private bool _isDisposed;

        private delegate void EventHandler(object sender, TEventArgs e);
        /// <summary>
        /// Each constructor adds exactly one handler here, so each raise runs one caller action.
        /// </summary>
        private event EventHandler Execute;

        public WeakEvent(
            TSource eventObject,
            Func<Action<object, TEventArgs>, TEventHandler> createDelegate,
            Action<TSource, TEventHandler> addHandler,
            Action<TSource, TEventHandler> delHandler,
            Action action,
            Func<object, TEventArgs, bool> filter = null)
        {
            // The listener is attached before the Execute handler exists; an event raised in that
            // gap finds Execute null and is dropped by the null check in OnEventAction.
            CreateWeakListener(eventObject, createDelegate, addHandler, delHandler);

            Execute += (s, e) =>
            {
                // A null filter passes every event; a filter returning false for a given sender
                // and args skips the action.
                if (filter == null || filter(s, e))
                {
                    action();
                }
            };
        }

        public WeakEvent(
            TSource eventObject,
            Func<Action<object, TEventArgs>, TEventHandler> createDelegate,
            Action<TSource, TEventHandler> addHandler,
            Action<TSource, TEventHandler> delHandler,
            Action<EventPattern<TEventArgs>> action)
        {
            CreateWeakListener(eventObject, createDelegate, addHandler, delHandler);

            Execute += (s, e) =>
            {
                // Sender and args are wrapped together so the action receives both.
                action(new EventPattern<TEventArgs>(s, e));
            };
        }

        private void CreateWeakListener(
            TSource eventObject,
            Func<Action<object, TEventArgs>, TEventHandler> createDelegate,
            Action<TSource, TEventHandler> addHandler,
            Action<TSource, TEventHandler> delHandler)
        {
            // Both callbacks are static, so these delegates hold no reference to this WeakEvent.
            var weakListener = new WeakEventListener(this, eventObject, createDelegate, delHandler)
            {
                OnDetachAction = OnDetachAction,
                OnEventAction = OnEventAction
            };

            // The same Delegate instance is later passed to delHandler in Detach, so removal
            // targets exactly the delegate added here.
            addHandler(eventObject, weakListener.Delegate);

            _wr = weakListener.WeakReference;
        }

        private static void OnDetachAction(
            WeakEventListener<WeakEvent<TSource, TEventHandler, TEventArgs>, TSource, TEventArgs> listener,
            TSource source)
        {
            ((WeakEventListener)listener).Detach(source);
        }

        private static void OnEventAction(
            WeakEvent<TSource, TEventHandler, TEventArgs> instance,
            object source,
            TEventArgs e)
        {
            instance.Execute?.Invoke(source, e);
        }

        public void Dispose()
        {
            // Repeated calls return here and queue nothing.
            if (_isDisposed)
            {
                return;
            }
            _isDisposed = true;

            // NOTICE: Disposing without UI thread can result in CrossThreadException
            // NOTICE: When the app is closing, we can't await nor execute on UI thread
            if (_wr != null && _wr.TryGetTarget(out var listener))
            {
                SimpleActionAggregator.Background.Execute(() =>
                {
                    listener?.Dispose();
                });
            }
        }

        private class WeakEventListener : WeakEventListener<WeakEvent<TSource, TEventHandler, TEventArgs>, TSource, TEventArgs>
        {
            private readonly Action<TSource, TEventHandler> _delHandler;

            public TEventHandler Delegate { get; }

            public WeakEventListener(
                WeakEvent<TSource, TEventHandler, TEventArgs> instance,
                TSource source,
                Func<Action<object, TEventArgs>, TEventHandler> createDelegate,
                Action<TSource, TEventHandler> delHandler) : base(instance, source)
            {
                _delHandler = delHandler;
                // Built once from the base OnEvent, so attach and detach share one delegate.
                Delegate = createDelegate(OnEvent);
            }

            public void Detach(TSource source)
            {
                _delHandler(source, Delegate);
            }
        }
    }
}
