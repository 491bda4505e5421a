using System;
using System.Windows.Input;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;
using System.Threading.Tasks;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Runtime
{
    /// <summary>
    /// <para>Class that implements the ICommand interface for general Mvvm support.</para>
    /// </summary>
    public class DelegateCommand : IDynamicCommand, ICommand
        {
        /// <summary>
        /// Occurs when changes occur that affect whether or not the command should execute.
        /// </summary>
        public event EventHandler CanExecuteChanged;
        private Action<object> ExecuteDel;     // action delegate to execute a command
        private Func<object, bool> CanExecuteDel;  // function delegate that checks if a command can be executed

        // implementation of the CanExecute method of ICommand interface
        public bool CanExecute(object parameter)
        {
            // A null predicate means the command can always execute.
            return this.CanExecuteDel == null || this.CanExecuteDel(parameter);
        }

        // implementation of the Execute method of the ICommands interface
        public void Execute(object parameter)
        {
            // With a null action, Execute does nothing.
            if (this.ExecuteDel != null)
            {
                this.ExecuteDel(parameter);
            }
        }

        // method to explicitly raise the CanExecuteChanged method
        public void OnCanExecuteChanged()
        {
            if (this.CanExecuteChanged != null)
            {
                this.CanExecuteChanged(this, EventArgs.Empty);
            }
        }

        // constructors (private)
        private DelegateCommand(Action<object> executeDel)
        {
            this.ExecuteDel = executeDel;
        }

        private DelegateCommand(Action<object> executeDel, Func<object, bool> canExecuteDel)
        {
            // store values
            this.ExecuteDel = executeDel;
            this.CanExecuteDel = canExecuteDel;
        }

        private DelegateCommand(Func<object, bool> executeDel, Func<object, bool> canExecuteDel)
        {
            // store values
            this.ExecuteDel = (p) =>
            {
                // CanExecuteChanged is raised only when the delegate returns true. A false result
                // leaves listeners unaware of any change.
                if (executeDel(p))
                        OnCanExecuteChanged();
            };

            this.CanExecuteDel = canExecuteDel;
        }

        /// <summary>
        /// <para>Creates an asynchronous command from an async Task delegate to an icommand capable of executing asynchronously.</para>
        /// </summary>
        /// <param name="actionAsync">Asynchronous execution function.</param>
        /// <param name="backgroundThread">Execute in background thread.</param>
        /// <param name="mh">MobileHost</param>
        /// <param name="canExecuteDel">Conditions function for executing the delegate.</param>
        private static DelegateCommand Create(Func<object, Task> actionAsync, bool backgroundThread, MobileHost mh = null, Func<object, bool> canExecuteDel = null)
        {
            // This async lambda becomes an async void Action, so Execute returns at the first
            // await. Both branches catch every exception, so none escapes the void method.
            return new DelegateCommand(async (p) =>
            {
                // The background branch hands the work to RunDetachedTask and does not wait for
                // it. Failures are still reported inside the detached task.
                if (backgroundThread)
                    SmartDispatcher.RunDetachedTask(async ()=> {
                        try
                        {
                            // Because of ConfigureAwait(false), the rest of the method and the
                            // catch block may run off the calling thread, so ShowException can be
                            // called from any thread.
                            await actionAsync(p).ConfigureAwait(false);
                        }
                        catch (Exception ex) { (mh ?? ApplicationService.Browser.MobileHost).Task.ShowException(ex); };
                    });
                else
                    try {
                        await actionAsync(p).ConfigureAwait(false); }
                    catch (Exception ex) { (mh ?? ApplicationService.Browser.MobileHost).Task.ShowException(ex); };
            }, canExecuteDel);
        }

        /// <summary>
        /// <para>Creates a weak referenced asynchronous command from an async Task delegate.</para>
        /// </summary>
        /// <param name="actionAsync">Asynchronous execution function.</param>
        /// <param name="backgroundThread">Execute in background thread.</param>
        /// <param name="mh">MobileHost</param>
        /// <param name="canExecuteDel">Conditions function for executing the delegate.</param>
        /// <param name="allowsMultipleExecutions">False ignores an Execute that comes while a run is still going.</param>
        public static ICommand CreateWeak(Func<object, Task> actionAsync, bool backgroundThread = false, MobileHost mh = null, Func<object, bool> canExecuteDel = null, bool allowsMultipleExecutions = true)
        {
            if (!allowsMultipleExecutions)
                actionAsync = SingleExecution(actionAsync);
            return Create(actionAsync, backgroundThread, mh, canExecuteDel).ToWeakCommand();
        }

        /// <summary>
        /// Wraps the action so that a call made while an earlier call has not finished does nothing.
        /// </summary>
        private static Func<object, Task> SingleExecution(Func<object, Task> actionAsync)
        {
            var running = 0;
            return async p =>
            {
                if (System.Threading.Interlocked.Exchange(ref running, 1) == 1)
                    return;
                try { await actionAsync(p).ConfigureAwait(false); }
                finally { System.Threading.Volatile.Write(ref running, 0); }
            };
        }

        /// <summary>
        /// <para>Creates a DelegateCommand from an Action delegate.</para>
        /// </summary>
        /// <param name="action">Execution function.</param>
        /// <param name="backgroundThread">Execute in background thread.</param>
        /// <param name="mh">MobileHost</param>
        /// <param name="canExecuteDel">Conditions function for executing the delegate.</param>
        public static DelegateCommand Create(Action<object> action, bool backgroundThread = false, MobileHost mh = null, Func<object, bool> canExecuteDel = null)
        {
            return new DelegateCommand((p) =>
            {
                // Both paths go through execAct, so the catch applies whether or not a background
                // thread is used.
                if (backgroundThread) SmartDispatcher.RunDetachedTask(() => { execAct(); }); else execAct();
                void execAct()
                {
                    // When mh is null, the host is looked up when the failure happens, not when
                    // the command is created.
                    try { action(p); } catch (Exception ex) { (mh ?? ApplicationService.Browser.MobileHost).Task.ShowException(ex); };
                }
            }, canExecuteDel);
        }

        /// <summary>
        /// <para>Creates a weak referenced command from an action delegate.</para>
        /// </summary>
        /// <param name="action">Execution function.</param>
        /// <param name="backgroundThread">Execute in background thread.</param>
        /// <param name="mh">MobileHost</param>
        /// <param name="canExecuteDel">Conditions function for executing the delegate.</param>
        /// <param name="baseCommand">Inheritable command</param>
        /// <param name="allowsMultipleExecutions">False ignores an Execute that comes while a run is still going.</param>
        public static ICommand CreateWeak(Action<object> action, bool backgroundThread = false, MobileHost mh = null, Func<object, bool> canExecuteDel = null, ICommand baseCommand = null, bool allowsMultipleExecutions = true)
        {
            if (!allowsMultipleExecutions)
            {
                var inner = action;
                var running = 0;
                action = p =>
                {
                    if (System.Threading.Interlocked.Exchange(ref running, 1) == 1)
                        return;
                    try { inner(p); }
                    finally { System.Threading.Volatile.Write(ref running, 0); }
                };
            }

            // An explicit canExecuteDel takes precedence over baseCommand.CanExecute. The base
            // command's change events are still forwarded either way.
            if (baseCommand != null && canExecuteDel == null)
                canExecuteDel = baseCommand.CanExecute;

            var newCommand = Create(action, backgroundThread, mh, canExecuteDel);

            if (baseCommand != null)
                baseCommand.CanExecuteChanged += (s, e) =>
                {
                    // The base command's sender is passed on, not this command. The handler
                    // captures newCommand, so it stays reachable for as long as baseCommand holds
                    // this subscription.
                    newCommand.CanExecuteChanged(s, e);
                };

            return newCommand.ToWeakCommand();
        }
    }

    public static class CommandExtensions
    {
        /// <summary>
        /// Wraps the command so that its CanExecuteChanged subscribers are held weakly and the
        /// command does not keep them alive.
        /// </summary>
        public static ICommand ToWeakCommand(this ICommand command) => new Weak.WeakCommandWrapper(command);
    }
}
