/*
 * Keeps a single event source and its listener, both through weak references. SetEventSource
 * disposes any previous listener before asking the subclass for a new one and rejects a null
 * result.
 */
using System;

namespace Evdanex.AppStudio.Runtime.Weak
{
    public abstract class WeakEventSource<TSource> where TSource : class
    {
        private WeakReference _weakEventSource;
        private WeakReference _weakListener;

        protected abstract IWeakDisposable CreateWeakEventListener(TSource eventObject);

        public object EventSource
        {
            get
            {
                // Null before the first SetEventSource or after the source has been collected.
                return (_weakEventSource != null) ? _weakEventSource.Target : null;
            }
        }

        public void SetEventSource(TSource eventSource)
        {
            // Detach first, so an earlier listener is disposed before being replaced.
            Detach();

            _weakEventSource = new WeakReference(eventSource);
            var weakListener = CreateWeakEventListener(eventSource);
            if (weakListener == null)
            {
                // At this point the new source is already stored while the listener reference is
                // still null.
                throw new InvalidOperationException("The method CreateWeakEventListener must return a value.");
            }
            _weakListener = new WeakReference(weakListener);
        }

        private void Detach()
        {
            // Nothing is disposed if the listener was collected or is not IDisposable.
            var disposable = _weakListener?.Target as IDisposable;
            disposable?.Dispose();

            _weakEventSource = null;
            _weakListener = null;
        }
    }
}
