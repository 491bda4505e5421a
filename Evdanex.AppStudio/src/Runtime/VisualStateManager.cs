using System;
using System.Collections.Generic;
using System.Threading.Tasks;

#pragma warning disable 1591

namespace Evdanex.AppStudio.Runtime
{
	/// <summary>
	/// Holds view state of the session: values restored once per name and string values shared by
	/// all pages.
	/// </summary>
	public class VisualStateManager
	{
        private readonly Dictionary<string, Func<Task<object>>> registeredToSaveState = new Dictionary<string, Func<Task<object>>>();
		private readonly Dictionary<string, object> restoredState = new Dictionary<string, object>();
		private readonly Dictionary<string, string> sharedState = new Dictionary<string, string>();

		public object GetRestoredState(string name)
		{
			if (name == null)
				return null;

			// Restored state is handed out only once; a second call for the same name returns
			// null.
			if (this.restoredState.TryGetValue(name, out var state))
                this.restoredState.Remove(name);

			return state;
		}

		private async Task<Dictionary<string, object>> GetStateAsync(bool clear)
        {
            Dictionary<string, Func<Task<object>>> rsToSave = null;
            // The delegates are copied under the lock and invoked outside it, so a delegate can
            // register or unregister without deadlocking.
            lock (this.registeredToSaveState)
                {
                    var regKeys = this.registeredToSaveState.Keys;
                    rsToSave = new Dictionary<string, Func<Task<object>>>();
                    foreach (var key in regKeys)
                        rsToSave[key] = this.registeredToSaveState[key];

                    if (clear)
                        {
                            this.registeredToSaveState.Clear();
                            printingState?.Clear();
                        }
                }

			if (rsToSave.Count > 0)
			{
				var state = new Dictionary<string, object>(rsToSave.Count);

				foreach (var key in rsToSave.Keys)
				{
					var stateValueObj = await rsToSave[key].Invoke().ConfigureAwait(false);
					// Null results are left out, and with nothing registered the result is null,
					// not an empty dictionary.
					if (stateValueObj != null)
						state[key] = stateValueObj;
				}

				return state;
			}

			return null;
		}

        private Dictionary<string,object> printingState = null;

		/// <summary>
		/// Gets the shared state associated with a key.
		/// </summary>
		/// <param name="name">The key.</param>
		/// <returns>The value associated with the key.</returns>
		public string GetSharedState(string name)
		{
			if (name==null)
				return null;

			lock(this.sharedState)
			{
				this.sharedState.TryGetValue(name, out var value);
				return value;
			}
		}

		/// <summary>
		/// Associates a value with a key which is shared between all pages of the application session.
		/// </summary>
		/// <param name="name">The key to associate with the <paramref name="value"/>.</param>
		/// <param name="value">The value to be associated with the given <paramref name="name"/></param>
		public void SetSharedState(string name, string value)
		{
			if (name==null)
				return;

			lock(this.sharedState)
			{
				// Overwrites any earlier value; a null value is stored and reads back as null,
				// like a missing key.
				this.sharedState[name] = value;
			}
		}
	}
}
