/*
 * Input view that reports focus and actions, with property-change notification.
 */
using System.ComponentModel;

namespace Evdanex.AppStudio.Client.Views
{
    public interface IInputViewActions : INotifyPropertyChanged
    {
        bool IsFocused { get; }
        InputViewActions InputViewActions { get; }
    }
}
