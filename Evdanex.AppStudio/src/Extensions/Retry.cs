using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Evdanex.AppStudio.Extensions {
  /// <summary>
  /// A Retry instance is stateful and single-use: AttemptNumber, the exception flag and Break
  /// persist across loops; Reset clears the first two but never Break.
  /// </summary>
  public class Retry {
    #region Properties

    readonly int _liczbaProb;

    static readonly NLog.Logger LogGlobal = NLog.LogManager.GetLogger("Retry");

    public int AttemptNumber { get; private set; } = 0;

    /// <summary>
    ///  Logger
    /// </summary>
    public Logger Log { get; set; } = null;

    bool _bylWyjatek;
    bool _doBreak;

    /// <summary>
    ///  Zad. true jeżeli ma być logowanie ostrzeżeń na kolejne próby
    /// </summary>
    public bool LogRetryWarning { get; set; } = true;

    /// <summary>
    /// Wyrażenie lambda, bieżący wyjątek, Wynik czy powtórzyć wywołanie
    /// </summary>
    public Func<Exception, bool> RepeatedExceptionFunc { get; set; } = null;

    #endregion

    #region Constructors

    public Retry() {
      Reset();
      // -1 means the default constructor allows no retries, since AttemptNumber is at least 1 when
      // CanRetry runs.
      _liczbaProb = - 1;
    }

    public void Reset() {
      AttemptNumber = 0;
      _bylWyjatek = false;
    }

    /// <summary>
    /// Tworzy obiekt z maksymalną liczbą prób
    /// </summary>
    /// <param name="liczbaProb"></param>
    public Retry(int liczbaProb)
      : this() {
      _liczbaProb = liczbaProb;
    }

    #endregion

    #region Methods

    /// <summary>
    ///   Sprawdzanie czy można zrobić kolejną próbę
    /// </summary>
    /// <returns>prawda jeżeli jest możliwie po wystąpieniu wyjątku</returns>
    public bool Process() {
      if(_doBreak)
        return false;

      AttemptNumber ++;

      // The first attempt always runs; later ones only if CanRetry recorded an exception since the
      // previous call.
      if(AttemptNumber == 1)
        return true;

      if(! _bylWyjatek)
        return false;
      // Clearing the flag means each retry must be earned by a fresh CanRetry call; a successful
      // attempt ends the loop.
      _bylWyjatek = false;
      return true;
    }

    public void Break() {
      _doBreak = true;
    }

    /// <summary>
    ///   Zwraca czy można powtórzyć próbę wykonania akcji
    /// </summary>
    public bool CanRetry(Exception ex) {
      // Cancellation is never retried and is logged as Info rather than Error.
      bool isTaskCanceled = (ex as TaskCanceledException) != null;

      _bylWyjatek = true;

      // With liczbaProb = 3, failures on attempts 1 and 2 retry and the failure on attempt 3 is
      // rethrown, so at most 3 attempts run.
      bool repeat = AttemptNumber < _liczbaProb;

      if (isTaskCanceled)
        repeat = false;

      // The predicate can only veto a retry, never extend past the attempt limit.
      if(repeat && RepeatedExceptionFunc != null)
        repeat = RepeatedExceptionFunc(ex);

      var log = Log ?? LogGlobal;

      if(repeat) {
        if(LogRetryWarning) {
          var message = $"Exception (try={AttemptNumber}): {ex}";

          log.Warn(message);
        }

        // Repair runs before the next attempt, and only when a retry will happen.
        Repair(ex);

        return true;
      }

      if (isTaskCanceled)
        log.Info(ex, "Retry canceled");
      else
        log.Error(ex, "Retry error");

      return false;
    }

    /// <summary>
    /// Blocks the calling thread for ms milliseconds.
    /// </summary>
    static void Sleep(int ms) {
      using(ManualResetEvent signal = new ManualResetEvent(false))
        signal.WaitOne(ms);
    }

    /// <summary>
    /// Wywołuje się po wyrzuceniu wyjątku przed kolejną próbą, 
    /// w tym miejscu można zaimplementować kod naprawiający wyrzucony wyjątek.
    /// </summary>
    /// <param name="ex">Wyjątek</param>
    protected virtual void Repair(Exception ex) {
    }

    #endregion

    #region Wywołania pętli

    /// <summary>
    /// The action for which we will repeat if any exceptions is occurred.
    /// </summary>
    public TResult LoopAction<TResult>(Func<TResult> action) {
      TResult result;

      while(Process()) {
        try {
          result = action();

          return result;
        } catch(Exception ex) {
          if(! CanRetry(ex))
            throw;
        }
      }

      // Reached only after Break stops the loop, so callers get default(TResult) instead of an
      // exception.
      return default(TResult);
    }

    public Task<TResult> LoopActionAsync<TResult>(Func<Task<TResult>> task) {
      return this.LoopActionAsync(task, CancellationToken.None, TimeSpan.FromTicks(0));
    }

    public Task<TResult> LoopActionAsync<TResult>(Func<Task<TResult>> task
     , CancellationToken ct) {
      return this.LoopActionAsync(task, ct, TimeSpan.FromTicks(0));
    }

    /// <summary>
    /// The action for which we will repeat with delay if any exceptions is occurred.
    /// </summary>
    public async Task<TResult> LoopActionAsync<TResult>(Func<Task<TResult>> task
      , CancellationToken ct, TimeSpan delay) {
      TResult result;

      while(Process()) {
        // No delay before the first attempt; a cancelled token makes Task.Delay throw outside the
        // try, so that cancellation is not passed to CanRetry.
        if(AttemptNumber > 1)
          await Task.Delay(delay, ct).ConfigureAwait(false);

        try {
          result = await task().ConfigureAwait(false);

          return result;
        } catch(Exception ex) {
          if(! CanRetry(ex))
            throw;
        }
      }

      result = default(TResult);

      return result;
    }

    public Task LoopActionAsync(Func<Task> task) {
      return LoopActionAsync(task, CancellationToken.None, TimeSpan.FromTicks(0));
    }

    public Task LoopActionAsync(Func<Task> task
      , CancellationToken ct) {
      return LoopActionAsync(task, ct, TimeSpan.FromTicks(0));
    }

    /// <summary>
    /// The action for which we will repeat with delay if any exceptions is occurred.
    /// </summary>
    public async Task LoopActionAsync(Func<Task> task
      , CancellationToken ct, TimeSpan delay) {
      while(Process()) {
        if(AttemptNumber > 1)
          await Task.Delay(delay, ct).ConfigureAwait(false);

        try {
          await task().ConfigureAwait(false);

          return;
        } catch(Exception ex) {
          if(! CanRetry(ex))
            throw;
        }
      }
    }

    #endregion
  }
}
