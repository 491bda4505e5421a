/*
 * Renames and deletes navigation paths that belong to a source object. Each path is located by the
 * source object's name plus the path's own name. New paths cannot be created through this record;
 * only existing ones can be saved.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
    class ConvNavigationPath : ConvBase
    {
        public override async Task<DataItem> ToDataItemAsync(DataItem diKey)
        {
            var obj = Service.DesignedApplication.GetObject(await diKey.GetStringAsync("SourceObjectName").ConfigureAwait(false), false);
            return await Factory.ConvertToDataItemAsync(obj.GetNavigationPath(await diKey.GetStringAsync("Name").ConfigureAwait(false))).ConfigureAwait(false);
        }

        public override async Task InternalEndEditAsync(DataItem di)
        {
            if (!di.IsPersistent)
                throw new NotSupportedException();

            var np = di.DataContext as NavigationPath;

            var obj = Service.DesignedApplication.GetObject(await di.GetStringAsync("SourceObjectName").ConfigureAwait(false), false);
            var name = await di.GetStringAsync("Name").ConfigureAwait(false);

            // Another path on the same object that already uses the new name blocks the rename.
            // The path's own entry passes, so a save without a rename succeeds.
            var sameNp = obj.GetNavigationPath(name);
            if ((sameNp != null) && (sameNp != np))
                throw MobileException.CreateUserError("Relation with that name already exists.", true);

            np.Name = name;

            Service.DesignedApplication.ClearCache();
        }

        public override async Task InternalDeleteAsync(DataItem di)
        {
            var obj = Service.DesignedApplication.GetObject(await di.GetStringAsync("SourceObjectName").ConfigureAwait(false), false);
            // The path is found by the name stored in the record, so the record's Name must still
            // match the model's name at delete time.
            var np = obj.GetNavigationPath(await di.GetStringAsync("Name").ConfigureAwait(false));

            obj.NavigationPaths.Remove(np);
        }
    }
}
