/*
 * Edits the permission entries of designed objects, keyed by owning object name, permission name
 * and, for Special permissions, a special name. Saving a new item builds a MobilePermission from
 * the item's fields and rejects duplicates. It then enables the permission on the object and binds
 * the object's own permission instance as the item's data context. Saving an existing item only
 * updates IsEnabledAction, and deleting disables the permission on the object.
 */
using System;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
	internal class ConvPermission : ConvBase
	{
		public async override Task<DataItem> ToDataItemAsync(DataItem diKey)
		{
			MobileApplication app= Service.DesignedApplication;
			MobileObject obj= app.GetObject(await diKey.GetStringAsync("ObjectName").ConfigureAwait(false), false);
			// The "Name" field is parsed as a MobilePermissionName; Enum.Parse throws if the text
			// matches no member.
			return await Factory.ConvertToDataItemAsync(obj.GetPermissionObject((MobilePermissionName)Enum.Parse(typeof(MobilePermissionName),await diKey.GetStringAsync("Name").ConfigureAwait(false)),await diKey.GetStringAsync("SpecialName").ConfigureAwait(false))).ConfigureAwait(false);
		}

		public async override Task InternalEndEditAsync(DataItem di)
		{
			if(!di.IsPersistent)
			{
				MobileApplication app= Service.DesignedApplication;
				MobileObject obj= app.GetObject(await di.GetStringAsync("ObjectName").ConfigureAwait(false), false);
				MobilePermission perm= await BuildDataAsync(di).ConfigureAwait(false);
				if(obj.GetPermissionObject(perm.Name, perm.SpecialName)!=null)throw MobileException.CreateUserError("Permission with that name already exists.", true, null);
				if(perm.Name==MobilePermissionName.Special)
				{
					// Special permissions are set by special name and others by enum name; in both
					// cases the returned entry receives the action text.
					obj.SetSpecialPermission(perm.SpecialName, true).IsEnabledAction= perm.IsEnabledAction;
				}
				else
				{
					obj.SetPermission(perm.Name, true).IsEnabledAction= perm.IsEnabledAction;
				}
				// Looked up again so the data context is the instance stored on the object and not
				// the temporary one built above.
				di.DataContext= obj.GetPermissionObject(perm.Name, perm.SpecialName);
			}
			else
			{
				MobilePermission ob= di.DataContext as MobilePermission;
				ob.IsEnabledAction= await di.GetStringAsync("IsEnabledAction").ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Builds a detached permission from the item's fields; used here for the duplicate check
		/// and by ConvRole to match role permissions.
		/// </summary>
		internal static async Task<MobilePermission> BuildDataAsync(DataItem di)
		{
			MobilePermission ob= new MobilePermission();
			ob.Name= (MobilePermissionName)Enum.Parse(typeof(MobilePermissionName),await di.GetStringAsync("Name").ConfigureAwait(false));
			ob.SpecialName= await di.GetStringAsync("SpecialName").ConfigureAwait(false);
			ob.IsEnabledAction= await di.GetStringAsync("IsEnabledAction").ConfigureAwait(false);
			return ob;
		}

		public async override Task InternalDeleteAsync(DataItem di)
		{
			MobileApplication app= Service.DesignedApplication;
			MobileObject obj= app.GetObject(await di.GetStringAsync("ObjectName").ConfigureAwait(false), false);
			MobilePermission ob= di.DataContext as MobilePermission;
			if(ob.Name == MobilePermissionName.Special)
			{
				obj.SetSpecialPermission(ob.SpecialName, false);
			}
			else
			{
				obj.SetPermission(ob.Name, false);
			}
		}

	}
}
