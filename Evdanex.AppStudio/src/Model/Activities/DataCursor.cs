/*
 * Answers cursor questions over a collection: whether it has a first, last, next or previous
 * element, and fetches that element. The source is copied into a list, and next and previous are
 * located relative to the position of Item in that list.
 */
using System.Threading.Tasks;
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model.Activities
{
    /// <summary>
    /// Provides a method to get data collection cursor information.
    /// </summary>
    [ActivityCategory(ActivityCategory.Data)]
    public class DataCursor : Activity
    {
        #region Properties

        public const string PropertyNameSource = "Source";
        public const string PropertyNameItem = "Item";
        public const string PropertyNameAction = "Action";

        #endregion

        #region Overrides

        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new[]
            {
                new ActivityBinding(PropertyNameSource, 0, int.MaxValue, isSimpleValue: true),
                new ActivityBinding(PropertyNameItem, 0, int.MaxValue, isSimpleValue: true),
                new ActivityBinding(PropertyNameAction, 0, int.MaxValue, isSimpleValue: true),
            });
        }

        /// <summary>
        /// Stored as a simple Text property, so it reads back the raw serialized string.
        /// </summary>
        public string Action
        {
            get
            {
                return GetSimpleProperty(PropertyNameAction)?.SerializedValue;
            }
            set
            {
                SetSimpleProperty(PropertyNameAction, value, MobileObjectType.Text);
            }
        }

        /// <summary>
        /// Only the names in these two arrays are accepted as actions.
        /// </summary>
        public static string[] ActionsHas = new string[] { "HasFirst", "HasLast", "HasNext", "HasPrevious" };
        public static string[] ActionsGet = new string[] { "GetFirst", "GetLast", "GetNext", "GetPrevious" };

        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            var source = await GetObjectSourceAsync(context, PropertyNameSource, false).ConfigureAwait(false);
            var item = await GetObjectSourceAsync(context, PropertyNameItem, false).ConfigureAwait(false);
            var action = (await ExecuteAsync(PropertyNameAction, context).ConfigureAwait(false))?.ToString();

            // A null or unknown action is rejected before the source is even inspected.
            if (action == null || (!(ActionsHas.Contains(action)) && !(ActionsGet.Contains(action))))
            {
                throw MobileException.CreateError("Unknown Action: " + action, null);
            }

            // Any source that is not enumerable, null included, ends in the "Wrong source" error.
            if (source is IEnumerable e)
            {
                List<object> array = e.Cast<object>().ToList();

                switch(action)
                {
                    // Both checks mean the same thing, that the list is not empty.
                    case "HasFirst":
                    case "HasLast":
                        return (array.Count > 0);

                    case "GetFirst":
                        // On an empty list, both Get actions return null.
                        return array.FirstOrDefault();

                    case "GetLast":
                        return array.LastOrDefault();

                    default:
                        // IndexOf finds the first equal element, or -1 when Item is absent. For
                        // [a, b, c] with Item b, the index is 1, so HasNext is true (2 < 3) and
                        // GetPrevious returns a. With Item absent, HasPrevious is false, while
                        // HasNext and GetNext treat the position as just before the first element
                        // and return true and a.
                        int index = array.IndexOf(item);

                        switch (action)
                        {
                            case "HasPrevious":
                                return index > 0;

                            case "HasNext":
                                return index + 1 < array.Count;

                            case "GetPrevious":
                                return index > 0 ? array[index - 1] : null;

                            case "GetNext":
                                return (index + 1 < array.Count) ? array[index + 1] : null;
                        }

                        break;
                }
            }
            else
            {
                throw new Exception("Wrong source");
            }

            return null;
        }

        #endregion
    }
}
