/*
 * Reads one value out of a serialized data item key. Source must evaluate to a string, Index picks
 * which value to return, and Name, when set, must equal the key's object name. A non-string source
 * or a name mismatch yields null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.Data)]
    public class ParseKey : Activity
    {
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[] {
                new ActivityBinding("Name"),
                new ActivityBinding("Source"),
                new ActivityBinding("Index"),                
            });
        }

        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            object sourceValue = await ExecuteAsync("Source", context).ConfigureAwait(false);
            string source = sourceValue as string;
            if (source != null)
            {
                // Index goes through its text form, so both a number and a numeric string work. A
                // missing Index means 0, and non-numeric text makes int.Parse throw.
                int index = int.Parse((await ExecuteAsync("Index", context).ConfigureAwait(false))?.ToString() ?? "0");
                if (Name != null)
                {
                    DataItemKey key = DataItemKey.Deserialize(source);
                    // A key for a different object gives null instead of a value.
                    if (key.ObjectName == Name)
                    {
                        return key.Values[index];
                    }
                }
                else
                {
                    // Without a Name, the string is deserialized under the fixed object name
                    // "Empty", and only its values are used.
                    return DataItemKey.Deserialize("Empty", source).Values[index];
                }
            }
            return null;
        }
    }
}
