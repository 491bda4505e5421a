/*
 * Creates, renames and deletes the designed application's objects, looked up by name through
 * GetObject. Creation and renaming both refuse a name already held by another object, then copy
 * Type and IsVirtual from the record through SetDataAsync. Both end by clearing the application's
 * cache. Deletion is limited to virtual objects that are not system objects.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
    class ConvObject : ConvBase
    {
        public override async Task<DataItem> ToDataItemAsync(DataItem diKey)
        {
            return await Factory.ConvertToDataItemAsync(Service.DesignedApplication.GetObject(await diKey.GetStringAsync("Name").ConfigureAwait(false), false)).ConfigureAwait(false);
        }

        public override async Task InternalEndEditAsync(DataItem di)
        {
            if (!di.IsPersistent)
            {
                // Created objects keep IsSingleton as true. The IsVirtual value set here is
                // replaced by the record's value in SetDataAsync.
                var obj = new MobileObject
                {
                    Name = await di.GetStringAsync("Name").ConfigureAwait(false),
                    IsVirtual = true,
                    IsSingleton = true
                };

                if (Service.DesignedApplication.GetObject(obj.Name, false) != null)
                    throw MobileException.CreateUserError("Object with that name already exists.", true);

                Service.DesignedApplication.Objects.Add(obj);
                di.DataContext = obj;
                await SetDataAsync(di, obj).ConfigureAwait(false);
            }
            else
            {
                var dcObj = di.DataContext as MobileObject;
                var newName = await di.GetStringAsync("Name").ConfigureAwait(false);

                var oldObj = Service.DesignedApplication.GetObject(newName, false);
                if ((oldObj != null) && (oldObj != dcObj))
                    throw MobileException.CreateUserError("Object with that name already exists.", true);

                // The old name is kept so that RepairPermissions receives it along with the
                // object, which by then already carries the new name.
                string oldName = dcObj.Name;
                dcObj.Name = newName;
                Service.DesignedApplication.RepairPermissions(dcObj, oldName);

                await SetDataAsync(di, dcObj).ConfigureAwait(false);
            }

            Service.DesignedApplication.ClearCache();
        }

        private static async Task SetDataAsync(DataItem di, MobileObject obj)
        {
            obj.Type = await di.GetStringAsync("Type").ConfigureAwait(false);
            obj.IsVirtual = await di.GetBooleanAsync("IsVirtual").ConfigureAwait(false);
        }

        public override async Task InternalDeleteAsync(DataItem di)
        {
            var obj = Service.DesignedApplication.GetObject(await di.GetStringAsync("Name").ConfigureAwait(false), false);
            // A name that finds nothing, a system object, or a non-virtual object leaves the list
            // untouched and raises no error.
            if ((obj != null) && (!obj.IsSystem) && obj.IsVirtual)
            {
                Service.DesignedApplication.Objects.Remove(obj);
                Service.DesignedApplication.ClearCache();
            }
        }
    }
}
