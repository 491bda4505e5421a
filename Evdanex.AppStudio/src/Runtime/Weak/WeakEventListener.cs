using System;

namespace Evdanex.AppStudio.Runtime.Weak
{
    /// <summary>
    /// Handler object that an event source holds in place of the subscriber: it refers to the
    /// subscriber (instance) and to the source only weakly. Each event is passed to
    /// <see cref="OnEventAction"/> while the instance lives; the first event after the instance
    /// was collected, or <see cref="Dispose"/>, detaches it from the source through
    /// <see cref="OnDetachAction"/>. Both actions should be static, so they keep nothing alive.
    /// </summary>
    public class WeakEventListener<TInstance, TSource, TEventArgs> : IWeakDisposable
        where TInstance : class
    {
        private readonly WeakReference<TInstance> _weakInstance;
        private WeakReference _weakSource;

        public WeakEventListener(TInstance instance, TSource source)
        {
            if (instance == null)
                throw new ArgumentNullException(nameof(instance));
            _weakInstance = new WeakReference<TInstance>(instance);
            _weakSource = new WeakReference(source);
            WeakReference = new WeakReference<IDisposable>(this);
        }

        public Action<TInstance, object, TEventArgs> OnEventAction { get; set; }

        public Action<WeakEventListener<TInstance, TSource, TEventArgs>, TSource> OnDetachAction { get; set; }

        public WeakReference<IDisposable> WeakReference { get; }

        /// <summary>
        /// The handler the source is subscribed with.
        /// </summary>
        public void OnEvent(object source, TEventArgs e)
        {
            if (_weakInstance.TryGetTarget(out var instance))
                OnEventAction?.Invoke(instance, source, e);
            else
                Detach();
        }

        private void Detach()
        {
            var weakSource = _weakSource;
            _weakSource = null;
            if (weakSource?.Target is TSource source)
                OnDetachAction?.Invoke(this, source);
            OnDetachAction = null;
        }

        public void Dispose()
        {
            Detach();
            OnEventAction = null;
        }
    }
}
