/*
 * Finds, renames and removes list views held by a template item that implements
 * IListViewsCollection. That item is reached through GetTemplateItem, using the record's
 * ObjectName as its path. The same name is passed to the factory as the item path when a record is
 * built. Creation is not supported; only existing list views can be saved.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
    class ConvObjectListView : ConvBase
    {
        public override async Task<DataItem> ToDataItemAsync(DataItem diKey)
        {
            var objName = await diKey.GetStringAsync("ObjectName").ConfigureAwait(false);
            var itemPath = objName;
            // The result is cast with as, so a template item that does not hold list views becomes
            // null here.
            var obj = (Service.DesignedApplication.GetTemplateItem(itemPath, int.MaxValue)) as IListViewsCollection;

            return await Factory.ConvertToDataItemAsync(obj.GetListView(await diKey.GetStringAsync("Name").ConfigureAwait(false)), itemPath).ConfigureAwait(false);
        }

        /// <summary>
        /// Renames the list view (the name must stay unique in its collection) and stores its
        /// display name under its translation id.
        /// </summary>
        public override async Task InternalEndEditAsync(DataItem di)
        {
            if (!di.IsPersistent)
                throw new NotSupportedException();
            var lv = di.DataContext as MobileObjectListView;
            var obj = (Service.DesignedApplication.GetTemplateItem(await di.GetStringAsync("ObjectName").ConfigureAwait(false), int.MaxValue)) as IListViewsCollection;
            var name = await di.GetStringAsync("Name").ConfigureAwait(false);
            var same = obj.GetListView(name);
            // The list view's own entry under the name is allowed, so saving with an unchanged
            // name succeeds.
            if ((same != null) && (same != lv))
                throw MobileException.CreateUserError("List view with that name already exists.", true);
            lv.Name = name;
            lv.tidDisplayName = await di.GetStringAsync("tidDisplayName").ConfigureAwait(false);
            Service.DesignedApplication.ClearCache();
        }

        public override async Task InternalDeleteAsync(DataItem di)
        {
            var obj = (Service.DesignedApplication.GetTemplateItem(await di.GetStringAsync("ObjectName").ConfigureAwait(false), int.MaxValue)) as IListViewsCollection;
            // The lookup uses the stored name, so the record's Name must match the list view's
            // current name.
            var lv = obj.GetListView(await di.GetStringAsync("Name").ConfigureAwait(false));
            obj.ListViews.Remove(lv);
        }
    }
}
