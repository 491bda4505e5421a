/*
 * Maps the designed application's users to data items and writes edits back. The reserved name
 * "System.UserTemplate" stands for the application's user template instead of an entry in Users.
 * Lookups under that name return the template marked IsTemplate, and saving under that name stores
 * the user as the template. Renaming a user away from that name moves it back into Users. Every
 * save rejects a name held by another user.
 */
using System;
using System.Collections.Generic;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
	internal class ConvUser : ConvBase
	{
		/// <summary>
		/// Shared with ConvRoleInGroup so both resolve the template name the same way; returns null
		/// when no template is set.
		/// </summary>
		public async static Task<MobileUser> GetUserAsync(MobileApplication app, string name)
		{
			if(name=="System.UserTemplate")
			{
				MobileUser mu= app.UserTemplate;
				if(mu!=null)mu.IsTemplate=true;
				return mu;
			}
			return await app.GetUserAsync(name, null, true).ConfigureAwait(false);
		}

		public async override Task<DataItem> ToDataItemAsync(DataItem diKey)
		{
			string name= await diKey.GetStringAsync("Name").ConfigureAwait(false);
			MobileUser user= await GetUserAsync(Service.DesignedApplication, name).ConfigureAwait(false);
			return await Factory.ConvertToDataItemAsync(user, name=="System.UserTemplate").ConfigureAwait(false);
		}

		public async override Task InternalEndEditAsync(DataItem di)
		{
			MobileUser mu;
			if(!di.IsPersistent)
			{
                mu= new MobileUser()
                {
                    Name= await di.GetStringAsync("Name").ConfigureAwait(false),
                    FullName= await di.GetStringAsync("FullName").ConfigureAwait(false),
                    Email= await di.GetStringAsync("Email").ConfigureAwait(false),
                    ExternalName= await di.GetStringAsync("ExternalName").ConfigureAwait(false),
                };
                // Ordinary names are checked against the users and the template name against
                // UserTemplate, so only one template can be created.
                if (mu.Name != "System.UserTemplate" && await Service.DesignedApplication.GetUserAsync(mu.Name, null, true).ConfigureAwait(false) != null) { throw MobileException.CreateUserError("User with that name already exists.", true, null); }
				if(mu.Name == "System.UserTemplate" && Service.DesignedApplication.UserTemplate!=null)
				{
					throw MobileException.CreateUserError("User with that name already exists.", true, null);
				}
				if(mu.Name != "System.UserTemplate")
				{
					Service.DesignedApplication.Users.Add(mu);
				}
				else
				{
					Service.DesignedApplication.UserTemplate= mu;
				}
				di.DataContext= mu;
			}
			else
			{
				mu= di.DataContext as MobileUser;
				string name= await di.GetStringAsync("Name").ConfigureAwait(false);
				MobileUser existing= await GetUserAsync(Service.DesignedApplication, name).ConfigureAwait(false);
				if(existing!=null && existing!=mu)throw MobileException.CreateUserError("User with that name already exists.", true, null);
				mu.Name=       name;
				mu.FullName=	await di.GetStringAsync("FullName").ConfigureAwait(false);
				mu.Email=       await di.GetStringAsync("Email").ConfigureAwait(false);
				mu.ExternalName=await di.GetStringAsync("ExternalName").ConfigureAwait(false);
				// Past the clash check this only happens when no other template exists; the user
				// moves out of Users into the template slot.
				if(name=="System.UserTemplate")
				{
					Service.DesignedApplication.UserTemplate= mu;
					Service.DesignedApplication.Users.Remove(mu);
				}
				else
				{
					// Renaming away from the template name clears the slot and puts the user into
					// Users, adding it only once.
					if(Service.DesignedApplication.UserTemplate==mu)
					{
						Service.DesignedApplication.UserTemplate= null;
					}
					if(!Service.DesignedApplication.Users.Contains(mu))
					{
						Service.DesignedApplication.Users.Add(mu);
					}
				}
			}
		}

		public override Task InternalDeleteAsync(DataItem di)
		{
			MobileUser mu= di.DataContext as MobileUser;
			// Deleting the template user also empties the template slot.
			if(Service.DesignedApplication.UserTemplate==mu)Service.DesignedApplication.UserTemplate=null;
			Service.DesignedApplication.Users.Remove(mu);
			return Task.CompletedTask;
		}

	} // class
} // namespace
