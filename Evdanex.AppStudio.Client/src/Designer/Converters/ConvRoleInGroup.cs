/*
 * Manages the role assignments of a single user, keyed by user name and role name.
 * "System.UserTemplate" reaches the application's user template through ConvUser.GetUserAsync.
 * Saving a new item adds an assignment after checking that the user doesn't already hold that
 * role. Deleting removes the assignment from the user.
 */
using System;
using System.Collections.Generic;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System.Threading.Tasks;
using System.Linq;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
	internal class ConvRoleInGroup : ConvBase
	{
		public async override Task<DataItem> ToDataItemAsync(DataItem diKey)
		{
			MobileApplication app= Service.DesignedApplication;
			string userName= await diKey.GetStringAsync("UserName").ConfigureAwait(false);
			MobileUser user= userName=="System.UserTemplate" ? await ConvUser.GetUserAsync(app, userName).ConfigureAwait(false) : await app.GetUserAsync(userName, null, false).ConfigureAwait(false);
			MobileUserRoleInGroup ob= await GetRoleAsync(user, diKey).ConfigureAwait(false);
			return await Factory.ConvertToDataItemAsync(ob, user).ConfigureAwait(false);
		}

		private async Task<MobileUserRoleInGroup> GetRoleAsync(MobileUser user, DataItem diKey)
		{
			string rName= await diKey.GetStringAsync("RoleName").ConfigureAwait(false);
			// Returns the first assignment with that role name, or null if the user holds none.
			return user.Roles.FirstOrDefault(i=>i.RoleName==rName);
		}

		public async override Task InternalEndEditAsync(DataItem di)
		{
			// Only new items are handled; saving an existing item leaves the assignment unchanged.
			if(!di.IsPersistent)
			{
				MobileApplication app= Service.DesignedApplication;
				MobileUser user= await ConvUser.GetUserAsync(app, await di.GetStringAsync("UserName").ConfigureAwait(false)).ConfigureAwait(false);
				// The clash check reuses GetRoleAsync with the item itself, since it carries the
				// same "RoleName" field as a key.
				if(await GetRoleAsync(user, di).ConfigureAwait(false)!=null)throw MobileException.CreateUserError("Role with that name already exists.", true, null);
				MobileUserRoleInGroup ob= new MobileUserRoleInGroup(){RoleName=await di.GetStringAsync("RoleName").ConfigureAwait(false)};
				user.Roles.Add(ob);
				di.DataContext= ob;
			}
		}

		public async override Task InternalDeleteAsync(DataItem di)
		{
			MobileUserRoleInGroup ob= di.DataContext as MobileUserRoleInGroup;
			MobileApplication app= Service.DesignedApplication;
			MobileUser user= await ConvUser.GetUserAsync(app, await di.GetStringAsync("UserName").ConfigureAwait(false)).ConfigureAwait(false);
			user.Roles.Remove(ob);
		}
	}
}
