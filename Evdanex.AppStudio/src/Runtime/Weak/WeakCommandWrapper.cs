/*
 * Wraps an ICommand: CanExecute and Execute go straight to it, while CanExecuteChanged reaches
 * this wrapper's subscribers only through a CanExecuteChangedWeakEventSource.
 */
using System.Windows.Input;

namespace Evdanex.AppStudio.Runtime.Weak
{
    public class WeakCommandWrapper : ICommand
    {
        private readonly ICommand _originalCommand;
        private readonly CanExecuteChangedWeakEventSource _weakEventSource;

        public WeakCommandWrapper(ICommand originalCommand)
        {
            _originalCommand = originalCommand;

            _weakEventSource = new CanExecuteChangedWeakEventSource();
            // Attached before SetEventSource, so forwarding is in place before the source is
            // connected to the command; the sender raised here is the wrapped command.
            _weakEventSource.CanExecuteChanged += (sender, e) =>
            {
                CanExecuteChanged?.Invoke(sender, e);
            };

            _weakEventSource.SetEventSource(originalCommand);
        }

        public event System.EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return _originalCommand.CanExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _originalCommand.Execute(parameter);
        }
    }
}
