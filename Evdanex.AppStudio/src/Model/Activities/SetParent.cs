using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model.Activities
{
	/// <summary>
	/// Defines "Set Parent" activity  
	/// </summary>
	[ActivityCategory(ActivityCategory.Data)]
	public class SetParent : Activity
	{
		public string Parent => GetSimpleProperty(nameof(Parent))?.SerializedValue;
		public string Path => GetSimpleProperty(nameof(Path))?.SerializedValue;

		#region Activity members

		/// <summary>
		/// Called by the runtime to get activity binding definitions.
		/// </summary>
		protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
		{
			// The three bindings are merged into the base set with Union, so any that the base
			// already declares are listed only once.
			return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[]
				{
					new ActivityBinding (nameof(Name)),
					new ActivityBinding (nameof(Parent)),
					new ActivityBinding (nameof(Path)),
				});
		}

		/// <summary>
		/// Called by the runtime to execute the activity.
		/// </summary>
		protected override async Task<object> OnExecuteAsync(ActivityContext context)
		{
			String path;

			// Get arguments
			Object value = await context.GetValueAsync(Name).ConfigureAwait(false);
			// An "as" cast is used, so a value of another type is reported the same way as a
			// missing one.
			DataItem di = value as DataItem;
			if (di == null)
			{
				throw MobileException.CreateError("'DataItem' 'Name' is null");
			}

			value = await GetObjectSourceAsync(context, nameof(Parent), false).ConfigureAwait(false);
			DataItem parent = value as DataItem;
			if ( parent == null ) {
				throw MobileException.CreateError("'DataItem' 'Parent' is null");
			}

			// A null result stays null through "?." and fails the next check, while any non-null
			// result is turned into text, so an empty path is accepted.
			path = (await ExecuteAsync(nameof(Path), context).ConfigureAwait(false))?.ToString();
			if (path == null)
			{
				throw MobileException.CreateError("'Path' is null");
			}

			// The record is linked only after all three inputs have passed their checks, so a
			// missing input never leaves it half-updated. The link is saved as an edit of its own,
			// unless the record is being edited already (e.g. inside a Creator), whose end saves it.
			await di.EditAsync(d => d.SetParentAsync(parent, parent.MobileObject?.GetNavigationPath(path))).ConfigureAwait(false);

			return di;
		}
		#endregion
	}
}
