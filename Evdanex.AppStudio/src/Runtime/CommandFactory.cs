using System.Threading.Tasks;
using System.Windows;

namespace Evdanex.AppStudio.Runtime {

    /// <summary>
    /// Factory for the creation of commands
    /// </summary>
    public class CommandFactory {
        /// <summary>
        /// Delegate for the execution of commands on <see cref="DataItem"/>
        /// </summary>
        /// <param name="CommandId">Command id</param>
        /// <param name="CommandParameter">Command parameter</param>
        public delegate Task DataItemActionDelegate (DataItem di, string CommandId, string CommandParameter);
        /// <summary>
        /// Event to implement command handling. This shouldn't usually be done excepts for testing. This event will be fired
        /// when commands are created for <see cref="DataItem"/>
        /// </summary>
        public static event DataItemActionDelegate DataItemAction;
        /// <summary>
        /// Delegate for the execution of commands on <see cref="DataItemReference"/>
        /// </summary>
        /// <param name="CommandId">Command id</param>
        /// <param name="CommandParameter">Command parameter</param>
        public delegate Task DataItemReferenceActionDelegate (DataItemReference dir, string CommandId, string CommandParameter);
        /// <summary>
        /// Event to implement command handling. This shouldn't usually be done excepts for testing. This event will be fired
        /// when commands are created for <see cref="DataItemReference"/>
        /// </summary>
        public static event DataItemReferenceActionDelegate DataItemReferenceAction;

        /// <summary>
        /// The handler is read when the command runs, not when it is created, so subscribing later
        /// still takes effect.
        /// </summary>
        internal static IDynamicCommand CreateCommandForDataItem(DataItem di, string commandId) {
            return DelegateCommand.Create(async p => {
                var call = DataItemAction;
                if (call != null) {
                    // Parameters that are not strings are passed as null.
                    await call(di, commandId, p as string);
                }
            });
        }
        internal static IDynamicCommand CreateCommandForDataItemReference(DataItemReference dir, string commandId) {
            return DelegateCommand.Create(async p => {
                // With no handler subscribed, running the command does nothing.
                var call = DataItemReferenceAction;
                if (call != null) {
                    await call(dir, commandId, p as string);
                }
            });
        }
    }
}
