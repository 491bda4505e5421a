/*
 * Delegate type for a predicate that takes one untyped object argument and returns a bool.
 */
namespace Evdanex.AppStudio.Runtime {
    public delegate bool CanExecuteDelegate(object parameter);
}
