/*
 * Print controller that raises property-change notifications and exposes two print commands.
 * Callers can set DataItem and IsListPage, while IsActive is read-only.
 */
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Model;
using System.ComponentModel;
using System.Windows.Input;

namespace Evdanex.AppStudio.Extensions
{
    public interface IPrintManager : INotifyPropertyChanged
    {
        DataItem DataItem { get; set; }
        bool IsListPage { get; set; }
        bool IsActive { get; }
        ICommand PrintCommand { get; }
        ICommand PrintCurrentDataItemCommand { get; }
    }
}
