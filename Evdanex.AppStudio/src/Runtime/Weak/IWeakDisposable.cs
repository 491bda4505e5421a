/*
 * An IDisposable that also exposes a WeakReference to an IDisposable.
 */
using System;

namespace Evdanex.AppStudio.Runtime.Weak
{
    public interface IWeakDisposable : IDisposable
    {
        WeakReference<IDisposable> WeakReference { get; }
    }
}
