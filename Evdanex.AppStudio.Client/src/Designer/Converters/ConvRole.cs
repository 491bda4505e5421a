/*
 * Keeps the designed application's user roles in step with edited data items. New items become
 * roles after a name clash check, and existing items have their name, description and flags copied
 * back. In both cases the role's permission list is reconciled with the item's "Permissions"
 * references. Deleting a role removes it from the application and from the role lists of every
 * user and of the user template.
 */
using System;
using System.Collections.Generic;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System.Threading.Tasks;
using System.Linq;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
	internal class ConvRole : ConvBase
	{
		public async override Task<DataItem> ToDataItemAsync(DataItem diKey)
		{
			return await Factory.ConvertToDataItemAsync(Service.DesignedApplication.GetRole(await diKey.GetStringAsync("Name").ConfigureAwait(false))).ConfigureAwait(false);
		}

		public async override Task InternalEndEditAsync(DataItem di)
		{
			MobileUserRole ob;
			if(!di.IsPersistent)
			{
                ob= new MobileUserRole()
                {
                    Name= await di.GetStringAsync("Name").ConfigureAwait(false),
                    tidDescription= await di.GetStringAsync("tidDescription").ConfigureAwait(false),
                    IsEverythingPermitted= await di.GetBooleanAsync("IsEverythingPermitted").ConfigureAwait(false),
                    IsMultiTenantEnabled= await di.GetBooleanAsync("IsMultiTenantEnabled").ConfigureAwait(false),
                };
                // Checked before permissions are set and the role is added, so a clash leaves the
                // application unchanged.
                if (Service.DesignedApplication.GetRole(ob.Name)!=null){throw MobileException.CreateUserError("Role with that name already exists.", true, null);}
				await SetPermissionsAsync(di, ob).ConfigureAwait(false);
				Service.DesignedApplication.Roles.Add(ob);
			    di.DataContext= ob;
			}
			else
			{
				ob= di.DataContext as MobileUserRole;
				MobileUserRole clashKey;
				// A clash is only an error when the name belongs to another role; keeping the same
				// name on the same role passes.
				if((clashKey= Service.DesignedApplication.GetRole(await di.GetStringAsync("Name").ConfigureAwait(false)))!=null && clashKey!=ob)throw MobileException.CreateUserError("Role with that name already exists.", true, null);
				ob.Name=		   await di.GetStringAsync("Name").ConfigureAwait(false);
				ob.tidDescription= await di.GetStringAsync("tidDescription").ConfigureAwait(false);
                ob.IsEverythingPermitted = await di.GetBooleanAsync("IsEverythingPermitted").ConfigureAwait(false);
                ob.IsMultiTenantEnabled = await di.GetBooleanAsync("IsMultiTenantEnabled").ConfigureAwait(false);
                await SetPermissionsAsync(di, ob).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Reconciles in three steps. The current non-"System." permissions start as removal
		/// candidates. The referenced permissions are then walked, keeping those already present
		/// and adding missing ones from the object. Whatever candidates were not matched are
		/// removed last, so permissions whose object name starts with "System." are never removed
		/// here.
		/// </summary>
		private async Task SetPermissionsAsync(DataItem di, MobileUserRole mr)
		{
			List<MobilePermission> oldList= mr.Permissions.Where(p=>!p.ObjectName.StartsWith("System.")).ToList();
            foreach (DataItemReference dir in await di.GetProperty("Permissions", false).GetSafeReferencesAsync().ConfigureAwait(false))
            {
				DataItem diPerm= await dir.GetDataItemAsync(di.MobileHost, false).ConfigureAwait(false);
				string objName= await diPerm.GetStringAsync("ObjectName").ConfigureAwait(false);
				MobilePermission perm= await ConvPermission.BuildDataAsync(diPerm).ConfigureAwait(false);
				// Matches on permission name and object name, and on special name only for Special
				// permissions.
				MobilePermission old= mr.Permissions.FirstOrDefault(i=>i.Name==perm.Name && (i.Name!=MobilePermissionName.Special || i.SpecialName==perm.SpecialName) && i.ObjectName==objName);
				if(old!=null)
				{
					oldList.Remove(old);
				}
				else
				{
					// A reference whose permission isn't found on the object is skipped.
					MobilePermission mp= Service.DesignedApplication.GetObject(objName, false).GetPermissionObject(perm.Name, perm.SpecialName);
					if(mp!=null)
					{
						mr.Permissions.Add(mp);
					}
				}
			}
			foreach(MobilePermission old in oldList)
			{
				mr.Permissions.Remove(old);
			}
		}

		public override Task InternalDeleteAsync(DataItem di)
		{
			MobileUserRole mr= di.DataContext as MobileUserRole;
			if(mr!=null)
			{
				Service.DesignedApplication.Roles.Remove(mr);
				foreach(MobileUser mu in Service.DesignedApplication.Users)DeleteRole(mu, mr);
				if(Service.DesignedApplication.UserTemplate!=null)DeleteRole(Service.DesignedApplication.UserTemplate, mr);
			}
			return Task.CompletedTask;
		}

		private static void DeleteRole(MobileUser user, MobileUserRole ob)
		{
			// Iterates backwards so RemoveAt doesn't shift entries not yet checked; with two
			// matching entries, both are removed.
			for(int n=user.Roles.Count-1; n>=0; n--)
			{
				if(user.Roles[n].Role==ob)user.Roles.RemoveAt(n);
			}
		}

	} // class
} // namespace
