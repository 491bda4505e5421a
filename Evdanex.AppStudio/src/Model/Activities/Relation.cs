/*
 * Links and unlinks child data items to a parent data item through a named navigation path.
 * Execution resolves the "Parent" binding to a DataItem, looks up the path by the activity's Name,
 * then handles the "Link" binding before the "Unlink" binding. Either binding may hold one item or
 * a sequence of items.
 */
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model.Activities
{
	[ActivityCategory(ActivityCategory.Data)]
	public class Relation : Activity
	{
		/// <summary>
		/// Union merges the four bindings with the base defaults and drops duplicates.
		/// </summary>
		protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
		{
			return base.OnGetDefaultActivityBindings().Union(new[]
			{
				new ActivityBinding("Name", 0, int.MaxValue, true, false, false, false),
				new ActivityBinding("Parent", 0, int.MaxValue, true, false, false, false),
				new ActivityBinding("Link", 0, int.MaxValue, false, false, false, false),
				new ActivityBinding("Unlink", 0, int.MaxValue, false, false, false, false)
			});
		}

		protected override async Task<object> OnExecuteAsync(ActivityContext context)
		{
			object parentSource = await GetObjectSourceAsync(context, "Parent").ConfigureAwait(false);
			var parent = parentSource as DataItem;
			// This is also null when the source is not a DataItem.
			if (parent == null)
			{
				throw MobileException.CreateError("'DataItem' 'Parent' is null");
			}
			NavigationPath np = parent.MobileObject.GetNavigationPath(Name);
			if (np == null)
			{
				throw MobileException.CreateError("Relation '" + Name + "' not found");
			}
			// Link runs before Unlink, so an item in both bindings ends up unlinked.
			await ExecuteActionAsync(context, "Link", di => parent.LinkAsync(di, np)).ConfigureAwait(false);
			await ExecuteActionAsync(context, "Unlink", di => parent.UnlinkAsync(di, np)).ConfigureAwait(false);
			return null;
		}

		private async Task ExecuteActionAsync(ActivityContext context, string aName, Func<DataItem, Task> action)
		{
			object itemSource = await GetObjectSourceAsync(context, aName).ConfigureAwait(false);

			// An empty binding is skipped rather than treated as an error.
			if (itemSource == null)
			{
				return;
			}
			if (itemSource is IEnumerable)
			{
				// Items are acted on in order, so an invalid element throws after earlier items
				// were already processed.
				foreach (object item in itemSource as IEnumerable)
				{
					var child = item as DataItem;
					if (child == null)
					{
						throw MobileException.CreateError("'DataItem' is null");
					}
					await action(child).ConfigureAwait(false);
				}
			}
			else
			{
				var child = itemSource as DataItem;
				if (child == null)
				{
					throw MobileException.CreateError("'DataItem' is null");
				}
				await action(child).ConfigureAwait(false);
			}
		}

		public Relation()
		{
		}
	}
}
