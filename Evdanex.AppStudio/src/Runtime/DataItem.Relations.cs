using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Runtime
{
	/// <summary>
	/// Related records: children along a navigation path, the parent link of a one-to-many
	/// relation and the association records of a many-to-many one.
	/// </summary>
	public partial class DataItem
	{
		NavigationPath GetNavigationPathOrThrow(string name)
		{
			var np = MobileObject?.GetNavigationPath(name);
			if (np == null)
				throw MobileException.CreateError($"Navigation path '{name}' not found in object '{ObjectName}'");
			return np;
		}

		/// <summary>
		/// The records reached along the named navigation path (at most maxCount, all when -1).
		/// </summary>
		public async Task<List<DataItem>> GetChildrenAsync(string navigationPathName, int maxCount = -1, Dictionary<string, string> parameters = null)
		{
			var np = GetNavigationPathOrThrow(navigationPathName);
			var children = await MobileHost.Data.GetChildrenAsync(this, np, parameters, count: maxCount).ConfigureAwait(false);
			return children?.ToList() ?? new List<DataItem>();
		}

		/// <summary>
		/// The first record along the named navigation path; null when there is none.
		/// </summary>
		public async Task<DataItem> GetChildAsync(string navigationPathName, Dictionary<string, string> parameters = null)
		{
			return (await GetChildrenAsync(navigationPathName, 1, parameters).ConfigureAwait(false)).FirstOrDefault();
		}

		/// <summary>
		/// Links the record to its parent in a one-to-many relation: the join properties of the
		/// record take the values of the parent's. Parameters name the parent for dynamic
		/// relations.
		/// </summary>
		public async Task SetParentAsync(DataItem parent, NavigationPath np, Dictionary<string, string> parameters = null)
		{
			var join = np?.Relation?.Join;
			if (parent == null || join == null)
				return;
			if (!np.Relation.IsOneToMany)
				throw MobileException.CreateError($"Navigation path '{np.Name}' is not a one-to-many relation");
			var link = np.GetRightObjectLinkPropertyName(MobileHost.Application, parent.ObjectName);
			if (link != null)
			{
				var dip = GetProperty(link.PropertyName);
				if (!link.IsMultiSelect)
					dip.ClearReferences(true);
				await dip.AddReferenceToDataItemAsync(parent).ConfigureAwait(false);
				return;
			}
			foreach (var pj in join.PropertyJoins)
			{
				var value = await parent.GetValueAsync(pj.LeftPropertyName).ConfigureAwait(false);
				await SetValueAsync(pj.RightPropertyName, value).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Links the record to its parent along the parent's navigation path of that name.
		/// </summary>
		public Task SetParentAsync(DataItem parent, string navigationPathName, Dictionary<string, string> parameters = null)
		{
			var np = parent.GetNavigationPathOrThrow(navigationPathName);
			return SetParentAsync(parent, np, parameters);
		}

		/// <summary>
		/// True when the child holds the join values of this record (its parent along the
		/// one-to-many navigation path).
		/// </summary>
		public async Task<bool> IsMatchRelation1xNAsync(DataItem child, NavigationPath np)
		{
			var join = np?.Relation?.Join;
			if (child == null || join == null)
				return false;
			foreach (var pj in join.PropertyJoins)
			{
				var l = GetProperty(pj.LeftPropertyName, false);
				var r = child.GetProperty(pj.RightPropertyName, false);
				if (l == null || r == null)
					return false;
				if (!await r.ValueEqualsAsync(l, true, true).ConfigureAwait(false))
					return false;
			}
			return true;
		}

		/// <summary>
		/// True when an association record links this record (the parent) with the child along a
		/// many-to-many navigation path. The given association record is checked when passed;
		/// otherwise the path's records are read.
		/// </summary>
		public async Task<bool> IsMatchRelationMxNAsync(DataItem child, NavigationPath np, DataItem association)
		{
			var rel = np?.Relation;
			if (child == null || rel?.Join == null || rel.FurtherRelation?.Join == null)
				return false;
			if (association != null)
				return await child.IsAssociationOfAsync(association, this, rel).ConfigureAwait(false);
			var children = await MobileHost.Data.GetChildrenAsync(this, np, null).ConfigureAwait(false);
			foreach (var c in children)
			{
				if (ReferenceEquals(c, child) || c.Id != 0 && c.Id == child.Id)
					return true;
			}
			return false;
		}

		async Task<bool> IsAssociationOfAsync(DataItem association, DataItem parent, Relation rel)
		{
			foreach (var pj in rel.Join.PropertyJoins)
			{
				var l = parent.GetProperty(pj.LeftPropertyName, false);
				var r = association.GetProperty(pj.RightPropertyName, false);
				if (l == null || r == null || !await r.ValueEqualsAsync(l, true, true).ConfigureAwait(false))
					return false;
			}
			foreach (var pj in rel.FurtherRelation.Join.PropertyJoins)
			{
				var l = association.GetProperty(pj.LeftPropertyName, false);
				var r = GetProperty(pj.RightPropertyName, false);
				if (l == null || r == null || !await r.ValueEqualsAsync(l, true, true).ConfigureAwait(false))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Creates and stores the association record linking this record (the parent) with the
		/// child along a many-to-many navigation path.
		/// </summary>
		public async Task<DataItem> CreateRelationAsync(DataItem child, NavigationPath np)
		{
			var rel = np?.Relation;
			if (rel?.Join == null || rel.FurtherRelation?.Join == null)
				throw MobileException.CreateError($"Navigation path '{np?.Name}' is not a many-to-many relation");
			var mo = MobileHost.Application.GetObject(rel.Join.RightObjectName);
			var association = await mo.CreateDataItemAsync(MobileHost).ConfigureAwait(false);
			await association.EditAsync(async a =>
			{
				foreach (var pj in rel.Join.PropertyJoins)
					await a.SetValueAsync(pj.RightPropertyName, await GetValueAsync(pj.LeftPropertyName).ConfigureAwait(false)).ConfigureAwait(false);
				foreach (var pj in rel.FurtherRelation.Join.PropertyJoins)
					await a.SetValueAsync(pj.LeftPropertyName, await child.GetValueAsync(pj.RightPropertyName).ConfigureAwait(false)).ConfigureAwait(false);
			}).ConfigureAwait(false);
			return association;
		}

		/// <summary>
		/// Links the child to this record along the navigation path: one-to-many sets the child's
		/// parent and saves it, many-to-many creates the association record.
		/// </summary>
		public async Task LinkAsync(DataItem child, NavigationPath np)
		{
			if (np?.Relation == null)
				return;
			if (np.Relation.IsManyToMany)
			{
				await CreateRelationAsync(child, np).ConfigureAwait(false);
				return;
			}
			await child.EditAsync(c => c.SetParentAsync(this, np)).ConfigureAwait(false);
		}

		/// <summary>
		/// Removes the link between this record and the child: one-to-many clears the child's join
		/// values, many-to-many deletes the association records.
		/// </summary>
		public async Task UnlinkAsync(DataItem child, NavigationPath np)
		{
			var rel = np?.Relation;
			if (rel?.Join == null)
				return;
			if (rel.IsManyToMany)
			{
				var moAssociation = rel.Join.RightObjectName;
				var firstLeg = new NavigationPath { Name = np.Name, Relation = new Relation { Name = rel.Name, Join = rel.Join } };
				foreach (var association in await MobileHost.Data.GetChildrenAsync(this, firstLeg, null).ConfigureAwait(false))
				{
					if (association.ObjectName == moAssociation && await child.IsAssociationOfAsync(association, this, rel).ConfigureAwait(false))
						await association.DeleteAsync().ConfigureAwait(false);
				}
				return;
			}
			await child.EditAsync(async c =>
			{
				var link = np.GetRightObjectLinkPropertyName(MobileHost.Application, ObjectName);
				if (link != null)
				{
					await c.GetProperty(link.PropertyName).RemoveReferenceAsync(this).ConfigureAwait(false);
					return;
				}
				foreach (var pj in rel.Join.PropertyJoins)
					await c.SetValueAsync(pj.RightPropertyName, null).ConfigureAwait(false);
			}).ConfigureAwait(false);
		}

		/// <summary>
		/// Reads the records of the record's embedded lists (navigation paths shown inside its
		/// views) so they are at hand when the view shows them.
		/// </summary>
		public async Task EnsureEmbeddedListIsLoadedAsync(bool onlyIfFilled)
		{
			if (onlyIfFilled && !IsFilled && IsPersistent)
				return;
			var mo = MobileObject;
			if (mo == null || MobileHost == null)
				return;
			foreach (var np in mo.NavigationPaths.Where(n => n.Relation?.IsOneToMany == true && n.IsAggregation))
			{
				try
				{
					await MobileHost.Data.GetChildrenAsync(this, np, null).ConfigureAwait(false);
				}
				catch (Exception e)
				{
					Log.Warn(e, $"EnsureEmbeddedListIsLoaded {ObjectName}.{np.Name}");
				}
			}
		}
	}
}
