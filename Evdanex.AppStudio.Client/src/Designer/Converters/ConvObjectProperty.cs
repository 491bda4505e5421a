/*
 * Adds, edits and deletes properties of a designed object found by the record's ObjectName. A new
 * property needs a name the object does not already use. New and existing properties alike then
 * take their type and flags from the record in SetDataAsync, which also applies a rule for
 * '@'-prefixed properties of function objects. Deleting a property also drops every filter
 * property with the same name.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
    class ConvObjectProperty : ConvBase
    {
        public override async Task<DataItem> ToDataItemAsync(DataItem diKey)
        {
            var obj = Service.DesignedApplication.GetObject(await diKey.GetStringAsync("ObjectName").ConfigureAwait(false), false);
            return await Factory.ConvertToDataItemAsync(obj.GetProperty(await diKey.GetStringAsync("Name").ConfigureAwait(false), false), obj.Name, await diKey.GetBooleanAsync("IsFilter").ConfigureAwait(false)).ConfigureAwait(false);
        }

        public override async Task InternalEndEditAsync(DataItem di)
        {
            if (!di.IsPersistent)
            {
                var obj = Service.DesignedApplication.GetObject(await di.GetStringAsync("ObjectName").ConfigureAwait(false), false);
                var name = await di.GetStringAsync("Name").ConfigureAwait(false);

                if (obj.GetProperty(name, false) != null)
                    throw MobileException.CreateUserError("Property with that name already exists.", true);

                var p = new MobileObjectProperty
                {
                    Name = name
                };

                // SetDataAsync runs before the property joins Properties, so a rejected '@' name
                // on a function object leaves the object unchanged.
                await SetDataAsync(di, p, true).ConfigureAwait(false);
                obj.Properties.Add(p);
                di.DataContext = p;
                // Keyed as the listed properties are (not a filter property), so its list finds it.
                await di.SetValueAsync("IsFilter", false).ConfigureAwait(false);
            }
            else
            {
                var p = await GetDataContextAsync(di).ConfigureAwait(false) as MobileObjectProperty;
                await SetDataAsync(di, p, false).ConfigureAwait(false);
            }
        }

        private async Task SetDataAsync(DataItem di, MobileObjectProperty prop, bool isCreate)
        {
            var obj = Service.DesignedApplication.GetObject(await di.GetStringAsync("ObjectName").ConfigureAwait(false), false);

            // Type must be the exact, case-sensitive name of a MobileObjectType member. Any other
            // text makes Enum.Parse throw before any field is written.
            var t = (MobileObjectType)Enum.Parse(typeof(MobileObjectType), await di.GetStringAsync("Type").ConfigureAwait(false), false);

            prop.IsVirtual = await di.GetBooleanAsync("IsVirtual").ConfigureAwait(false);
            prop.IsPersistent = await di.GetBooleanAsync("IsPersistent").ConfigureAwait(false);
            prop.Type = t;
            prop.IsPrimaryKey = await di.GetBooleanAsync("IsPrimaryKey").ConfigureAwait(false);
            prop.ExternalType = await di.GetStringAsync("ExternalType").ConfigureAwait(false);

            // On an object of type Function, an existing property named like '@p' takes Type and
            // ExternalType from the record. It is still forced to be persistent, non-virtual and
            // not a key, overriding the record. Creating such a name is refused outright.
            if ((obj.Type == "Function") && (prop.Name != null) && prop.Name.StartsWith("@"))
            {
                if (isCreate)
                    throw MobileException.CreateUserError("Property with prefix '@' cannot be added to function.", true);

                prop.IsVirtual = false;
                prop.IsPersistent = true;
                prop.IsPrimaryKey = false;
            }
        }

        public override async Task InternalDeleteAsync(DataItem di)
        {
            var obj = Service.DesignedApplication.GetObject(await di.GetStringAsync("ObjectName").ConfigureAwait(false), false);
            var prop = await GetDataContextAsync(di).ConfigureAwait(false) as MobileObjectProperty;
            obj.Properties.Remove(prop);
            // Filter properties are matched by name, so every one that shares the removed
            // property's name is dropped.
            obj.FilterProperties.RemoveAll(p => p.Name == prop.Name);
        }
    }
}
