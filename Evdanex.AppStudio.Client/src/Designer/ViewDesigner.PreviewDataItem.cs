/*
 * Builds a sample data item for the view designer's preview. It creates the item from the given
 * object, or from the application's Any system object when none is passed, optionally as a filter
 * item. It then fills each empty property with a placeholder: the first picklist option when there
 * is one, otherwise a reference to the first referenced object, otherwise a sample value chosen by
 * type. Finally every property is marked as having a valid calculated bindable value.
 */
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Evdanex.AppStudio.Client.Extensions;

namespace Evdanex.AppStudio.Client.Designer
{
    public partial class ViewDesigner : CommonDesigner
    {

        /// <summary>
        /// Creates a new data item.
        /// </summary>
        /// <returns>The new data item.</returns>
        /// <param name="obj">The mobile object, or <c>null</c>.</param>
        /// <param name="isFilter"><c>True</c> to create a filter item; otherwise <c>false</c>.</param>
        internal async Task<DataItem> CreatePreviewDataItemAsync(MobileObject obj, bool isFilter = false)
        {
            // isFilter only matters when obj is given; with a null obj a plain data item of the
            // Any object is always created.
            var newItem = obj == null
                ? await DesignedApplication.GetObject(MobileSystemObjectName.Any, false).CreateDataItemAsync(false, DesignedHost)
                : (isFilter ? await obj.CreateFilterItemAsync(false, DesignedHost) : await obj.CreateDataItemAsync(false, DesignedHost));

            newItem.SuspendCalculations();

            foreach (var p in newItem.Properties)
            {
                // If filling a property throws, the empty catch leaves that property as it is and
                // the loop moves on.
                try
                {
                    // Only null or empty properties are filled, so values already set at creation
                    // are kept.
                    if (await p.GetIsNullOrEmptyAsync())
                    {
                        var picklistValue = p.Metadata.PicklistInfo?.Options.FirstOrDefault();
                        if (picklistValue != null) { await p.SetSerializedValueAsync(picklistValue.SerializedValue); }
                        else if (p.Metadata.IsReference)
                        {
                            // An empty ReferencedObjects list makes First throw, which the catch
                            // turns into an unset property.
                            var refObject = p.Metadata.ReferenceInfo.ReferencedObjects.First();
                            await p.AddReferenceAsync(new DataItemReference()
                            {
                                Name = p.Metadata.Name,
                                Key = new Model.DataItemKey() { ObjectName = refObject.ObjectName, PropertyNames = refObject.PropertyNames }
                            }, false, true, null);
                        }
                        else
                        {
                            object newValue = null;
                            switch (p.Metadata.Type)
                            {
                                // Both integer types get the int 123, boxed as int even for
                                // LongInteger.
                                case MobileObjectType.Integer: case MobileObjectType.LongInteger: newValue = 123; break;
                                // Double and Decimal both take the double 123.456, not a
                                // decimal.
                                case MobileObjectType.Double: case MobileObjectType.Decimal: newValue = 123.456; break;
                                case MobileObjectType.Boolean: newValue = true; break;
                                // Text properties show their own property name.
                                case MobileObjectType.Text: newValue = p.Metadata.Name; break;
                                // Date gets today at midnight, Time the current time of day, and
                                // DateTime the full current moment.
                                case MobileObjectType.Date: newValue = DateTime.Now.Date; break;
                                case MobileObjectType.Time: newValue = DateTime.Now.TimeOfDay; break;
                                case MobileObjectType.DateTime: newValue = DateTime.Now; break;
                                case MobileObjectType.Guid: newValue = Guid.NewGuid(); break;
                            }
                            // Types not listed in the switch leave newValue null, so the property
                            // stays empty.
                            if (newValue != null) { await p.SetValueAsync(newValue); }
                        }
                    }
                }
                catch { }
            }
            // This runs for every property, including those whose filling failed.
            foreach (var p in newItem.Properties) { p.SetIsValidCalculatedBindableValue(true); }
            return newItem;
        }
    }

}
