/*
 * Adds, edits and deletes views of a designed object, each identified by view type, name and sub
 * name. Empty names and sub names from the record are stored as null, so an empty field and a
 * missing field mean the same thing. Deleting removes the record's bound view from the object's
 * Views.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
    class ConvObjectView : ConvBase
    {
        public override async Task<DataItem> ToDataItemAsync(DataItem diKey)
        {
            var obj = Service.DesignedApplication.GetObject(await diKey.GetStringAsync("ObjectName").ConfigureAwait(false), false);
            // ViewType must be the exact, case-sensitive name of a MobileObjectViewType member.
            // This lookup uses Name and SubName as read, without turning empty strings into null.
            var v = obj.GetView((MobileObjectViewType)Enum.Parse(typeof(MobileObjectViewType),
				await diKey.GetStringAsync("ViewType").ConfigureAwait(false), false),
                await diKey.GetStringAsync("Name").ConfigureAwait(false), await diKey.GetStringAsync("SubName").ConfigureAwait(false));
            return await Factory.ConvertToDataItemAsync(v, obj).ConfigureAwait(false);
        }

        public override async Task InternalEndEditAsync(DataItem di)
        {
            var name = await di.GetStringAsync("Name").ConfigureAwait(false);
            var subName = await di.GetStringAsync("SubName").ConfigureAwait(false);

            if ((name != null) && (name.Length == 0))
                name = null;

            if ((subName != null) && (subName.Length == 0))
                subName = null;

            if (!di.IsPersistent)
            {
                var obj = Service.DesignedApplication.GetObject(await di.GetStringAsync("ObjectName").ConfigureAwait(false), false);

                var t = (MobileObjectViewType)Enum.Parse(typeof(MobileObjectViewType), await di.GetStringAsync("ViewType").ConfigureAwait(false), false);

                MobileObjectView v;
                
                // With a sub name, the view is added with an empty Filter, the sub name and the
                // name if there is one. Without a sub name, only the type and name are passed.
                if (subName != null)
                {
                    if (name != null)
                        v = obj.AddView(t, new Filter(), subName, name);
                    else
                        v = obj.AddView(t, new Filter(), subName, null);
                }
                else
                    v = obj.AddView(t, name);

                // Each new view goes through SetDefaultView with its owner object and true right
                // after it is added.
                v.SetDefaultView(obj, true);
                di.DataContext = v;
            }
            else
            {
                var v = di.DataContext as MobileObjectView;
                // An edit rewrites the type, name and sub name in place on the bound view.
                v.ViewType = (MobileObjectViewType)Enum.Parse(typeof(MobileObjectViewType), await di.GetStringAsync("ViewType").ConfigureAwait(false), false);

                v.Name = name;
                v.SubName = subName;
            }
        }

        public override async Task InternalDeleteAsync(DataItem di)
        {
            var obj = Service.DesignedApplication.GetObject(await di.GetStringAsync("ObjectName").ConfigureAwait(false), false);
            var v = di.DataContext as MobileObjectView;
            obj.Views.Remove(v);
        }
    }
}
