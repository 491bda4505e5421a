using System;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;

namespace Evdanex.AppStudio.Extensions
{
  public static class Sticker
  {
    #region Methods
    /// <summary>
    /// Assosicates a disposable resource to a consumer object. 
    /// When the consumer object is garbage-collected, the disposable resource will be disposed too.
    /// </summary>
    /// <param name="d">Disposable resource to associate.</param>
    /// <param name="targetToStick">Target object that will hold a reference to the Disposable resource.</param>
    public static void Stick(this IDisposable d, object targetToStick, bool reset = false)
    {
      if (d == null)
        throw new ArgumentNullException("d");
      if (targetToStick == null)
        throw new ArgumentNullException("targetToStick");

      if (reset)
        Reset(targetToStick);

			// GetOrCreateValue keeps one disposer per target for as long as the target lives, so
			// repeated calls accumulate resources.
			StickCache.GetOrCreateValue(targetToStick).Add(d);
    }

    public static void Reset(object targetToStick)
    {
      if (targetToStick == null)
        throw new ArgumentNullException("targetToStick");

      AutomaticDisposer ret;

      if (!StickCache.TryGetValue(targetToStick, out ret))
        return;

      // CompositeDisposable.Clear disposes the held resources but keeps the container usable for
      // later Stick calls.
      ret.Clear();
    }

    #endregion

    /// <summary>
    /// The weak table does not keep targets alive; once a target is collected its AutomaticDisposer
    /// becomes unreachable and its finalizer disposes the resources.
    /// </summary>
    static readonly ConditionalWeakTable<object, AutomaticDisposer> StickCache = new ConditionalWeakTable<object, AutomaticDisposer>();

    sealed class AutomaticDisposer : IDisposable
    {
      readonly CompositeDisposable _cd = new CompositeDisposable();

      #region Methods

      public void Clear()
      {
        // Locking serialises Add, Clear and Dispose, which may come from different threads,
        // including the finalizer thread.
        lock (_cd)
          _cd.Clear();
      }

      public void Add(IDisposable d)
      {
        lock (_cd)
          _cd.Add(d);
      }

      void Dispose(bool disposing)
      {
        lock (_cd)
          _cd.Dispose();
      }

      /// <summary>
      /// Fires after the target is collected, which is what ties resource lifetime to the target.
      /// </summary>
      ~AutomaticDisposer()
      {
        Dispose(false);
      }

      #endregion

      #region IDisposable Implementation
      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }
      #endregion
    }
  }
}
