/*
 * Raises INotifyPropertyChanged notifications for derived view models, either at once or through
 * PropertyChangedDispatcher when that is enabled and the caller does not ask for immediate
 * delivery.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Evdanex.AppStudio.Runtime
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// The property name WPF bindings listen for to refresh every indexer binding at once.
        /// </summary>
        public const string IndexerName = "Item[]";
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool HasPropertyChanged
        {
            get { return PropertyChanged != null; }
        }

        protected void OnPropertyChanged([CallerMemberName] string prop = null, bool immediate = false)
        {
            // With immediate set, the queue is skipped even while the dispatcher is enabled.
            if (immediate || !PropertyChangedDispatcher.IsEnabled)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
            }
            else
            {
                // Passes the handler delegate as it stands at this moment, together with the
                // sender and property name.
                PropertyChangedDispatcher.AddToQueue(this, PropertyChanged, prop);
            }
        }

        protected void OnPropertyChanged_Indexer()
        {
            OnPropertyChanged(ViewModelBase.IndexerName);
        }
    }
}
