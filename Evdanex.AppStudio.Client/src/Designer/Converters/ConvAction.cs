/*
 * Rebuilds a script-action data item from the key fields of a designer DataItem, then lets a
 * persistent action finish editing. No values are written back to the designed application; the
 * factory does the conversion from the name, object, property and four flags read from the key.
 */
using Evdanex.AppStudio.Runtime;
using System;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
    internal class ConvAction : ConvBase
    {
        #region "ToDataItemAsync"

        public async override Task<DataItem> ToDataItemAsync(DataItem diKey)
        {
            ConvFactory factory = this.Factory;
            // The seven key fields are read one by one and handed to the factory in this order; a
            // missing field arrives as whatever the DataItem getter returns for it.
            string name = await diKey.GetStringAsync("Name").ConfigureAwait(false);
            string objectName = await diKey.GetStringAsync("ObjectName").ConfigureAwait(false);
            string propertyName = await diKey.GetStringAsync("PropertyName").ConfigureAwait(false);
            bool isInteractive = await diKey.GetBooleanAsync("IsInteractive").ConfigureAwait(false);
            bool isFilterProperty = await diKey.GetBooleanAsync("IsFilterProperty").ConfigureAwait(false);
            bool isMenu = await diKey.GetBooleanAsync("IsMenu").ConfigureAwait(false);
            bool isPath = await diKey.GetBooleanAsync("IsPath").ConfigureAwait(false);
            return await factory.ConvertScriptToDataItemAsync(name, objectName, propertyName, isInteractive, isFilterProperty, isMenu, isPath).ConfigureAwait(false);
        }

        #endregion

        #region "Update/Delete DataItem"

        public async override Task InternalEndEditAsync(DataItem di)
        {
            if (!di.IsPersistent)
            {
                throw new NotImplementedException();
            }
            // Committing only clears the modified flag, so the item stops showing pending changes.
            await di.SetValueAsync(nameof(DataItem.IsModified), false).ConfigureAwait(false);
        }

        public override Task InternalDeleteAsync(DataItem di)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
