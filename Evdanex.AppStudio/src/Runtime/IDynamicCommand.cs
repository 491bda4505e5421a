using System.Windows.Input;

namespace Evdanex.AppStudio.Runtime {

    /// <summary>
    /// Defines a command with additional method that triggers CanExecuteChanged event.
    /// </summary>
    public interface IDynamicCommand : ICommand {
        /// <summary>
        /// Forces CanExecuteChanged event to be called.
        /// </summary>
        void OnCanExecuteChanged();
    }

}
