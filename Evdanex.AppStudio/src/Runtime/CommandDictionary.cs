/*
 * Lazily creates commands by id for a DataItem or DataItemReference context and caches them, so
 * repeated lookups return the same command.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace Evdanex.AppStudio.Runtime {
    public class CommandDictionary<T> {

        public T DataContext { get; set; }
        Dictionary<string, ICommand> Items = new Dictionary<string, ICommand> ();

        internal CommandDictionary(T dataContext) {
            DataContext = dataContext;
        }

        /// <summary>
        /// The context is captured when a command is created. Changing DataContext later leaves
        /// commands already cached unchanged.
        /// </summary>
        public ICommand this [string id] {
            get {
                if (Items.TryGetValue (id, out ICommand cmd)) {
                    return cmd;
                }
                if (typeof(T) == typeof(DataItem)) {
                    cmd = CommandFactory.CreateCommandForDataItem(DataContext as DataItem, id);
                    Items[id] = cmd;
                } else if (typeof(T) == typeof(DataItemReference)) {
                    cmd = CommandFactory.CreateCommandForDataItemReference(DataContext as DataItemReference, id);
                    Items[id] = cmd;
                }
                return cmd;
            }
            set {
                Items[id] = value;
            }
        }
        public bool Contains(string id) {
            return Items.ContainsKey(id);
        }
    }
}
