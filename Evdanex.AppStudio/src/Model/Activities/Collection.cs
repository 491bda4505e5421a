/*
 * Runs a data activity that works either on a named list in the host's data store or on an
 * in-memory collection or DataItem property. A Name starting with ListPrefix is cut to a path, and
 * that path, the action and the Value binding go to DataActionAsync. Any other Name sets the
 * target. The target is a new List or Dictionary from Create, or else the value the context
 * resolves for Name. Count, Intersect and keyed reads return early. Keyed writes, Add, AddRange
 * and ReplaceFrom/ReplaceTo then change the target in that order, and the target itself is
 * returned.
 */
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategoryAttribute(ActivityCategory.Data)]
	public class Collection : Activity
	{
        public static readonly string[] NamedListActions = new string[] { ActionClearSelection, ActionSelectAll, ActionReload, ActionSelect, ActionDeselect, ActionGetFilter, ActionCreateDataItem };
        public static readonly string[] GlobalActions = new string[] { ActionCount, ActionGetValue, ActionContains };
        /// <summary>
        /// Static fields initialize in textual order, so both source arrays must stay declared
        /// above this line or Union would get null and throw.
        /// </summary>
        public static readonly string[] Actions = NamedListActions.Union(GlobalActions).ToArray();

        /// <summary>
        /// For example, a Name of "//Data/Orders" sends the path "Orders" to the host's data store.
        /// </summary>
        public const string ListPrefix = "//Data/";
        public const string ActionClearSelection = "ClearSelection";
        public const string ActionSelectAll = "SelectAll";
        public const string ActionReload = "Reload";
        public const string ActionSelect = "Select";
        public const string ActionDeselect = "Deselect";
        public const string ActionCount = "Count";
        public const string ActionGetValue = "GetValue";
        public const string ActionContains = "Contains";
        public const string ActionGetFilter = "GetFilter";
        public const string ActionCreateDataItem = "CreateDataItem";

		protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
		{
			// These are the inputs that OnExecuteAsync tests with ContainsActivityBinding or runs
			// with ExecuteAsync; DefaultValue is also read there but is not listed here.
			return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[]
			{
				new ActivityBinding("Name", 0, int.MaxValue),
				new ActivityBinding("Path", 0, int.MaxValue),
                new ActivityBinding("Create", 0, int.MaxValue),
                new ActivityBinding("Add", 0, int.MaxValue),
				new ActivityBinding("AddRange", 0, int.MaxValue),
                new ActivityBinding("ReplaceFrom", 0, int.MaxValue),
                new ActivityBinding("ReplaceTo", 0, int.MaxValue),
				new ActivityBinding("Key", 0, int.MaxValue),
				new ActivityBinding("Action", 0, int.MaxValue),
				new ActivityBinding("Intersect", 0, int.MaxValue),
				new ActivityBinding("Value", 0, int.MaxValue),
			});
		}

        /// <summary>
        /// OnExecuteAsync does not use this property; it evaluates the Action binding through
        /// ExecuteAsync instead.
        /// </summary>
        public string Action
		{
			get
			{
				return GetSimpleProperty("Action")?.SerializedValue;
			}
			set
			{
				SetSimpleProperty("Action", value, MobileObjectType.Text);
			}
		}

        protected override async Task<object> OnExecuteAsync(ActivityContext context)
		{
			// The action may be null, and the keyed lookups below treat null the same as GetValue.
			var action = (await ExecuteAsync("Action", context).ConfigureAwait(false))?.ToString();

            if (this.Name != null && this.Name.StartsWith(ListPrefix))
            {
                string path = this.Name.Substring(ListPrefix.Length);
                object key = await this.ExecuteAsync("Value", context).ConfigureAwait(false);
                // A string Value is taken as a name and resolved through the context, while any
                // other value is passed on unchanged as the key.
                if (key is string)
                    key = await context.GetValueAsync((string)key).ConfigureAwait(false);

                return await context.MobileHost.Data.DataActionAsync(path, action, null, key).ConfigureAwait(false);
            }
            else
			{
                object target = null;
				if (this.ContainsActivityBinding("Create"))
				{
					string type = (await ExecuteAsync("Create", context).ConfigureAwait(false))?.ToString();
					// Any other Create value leaves target null, so the Name lookup below is used
					// instead.
					if (type == "List")
						target = new List<object>();
					else if (type == "Dictionary")
						target = new Dictionary<object, object>();
				}

                if (target == null)
                    target = await context.GetValueAsync(this.Name).ConfigureAwait(false);

                // Only a DataItem target gets a property, chosen by the Path binding, and Add,
                // AddRange and Replace then act on that property's references instead of on a
                // list.
                DataItem dataItem = target as DataItem;
                DataItemProperty dataItemProperty = null;
				if (dataItem != null)
				{
					string dataName = (await ExecuteAsync("Path", context).ConfigureAwait(false))?.ToString();
                    dataItemProperty = dataItem.GetProperty(dataName, true);
				}

				IList list = target as IList;
				IDictionary dictionary = target as IDictionary;

				// A target that is neither a list nor a dictionary, including null, counts as 0.
				if (action == ActionCount)
                {
                    if (list != null)
                        return list.Count;
					else if (dictionary != null)
						return dictionary.Count;
					else
						return 0;
				}
				else if (this.ContainsActivityBinding("Intersect"))
				{
                    var listIntersect = await GetObjectSourceAsync(context, "Intersect").ConfigureAwait(false) as IList;
					if (list != null)
					{
						// For example, a list of [1, 2, 2, 3] intersected with [2, 3, 4] gives a
						// new list of [2, 3], because Intersect also drops duplicates. A source
						// that is not an IList yields a plain copy of the list instead.
						if (listIntersect != null)
							return list.Cast<object>().Intersect(listIntersect.Cast<object>()).ToList();
						else
							return new List<object>(list.Cast<object>());
					}
					else
						return null;
				}

                bool hasKey = this.ContainsActivityBinding("Key");
                // Key is evaluated even when it is not bound, but it is used only when hasKey is
                // true.
                object key = await ExecuteAsync("Key", context).ConfigureAwait(false);
				if (dictionary != null && hasKey)
				{
					if (this.ContainsActivityBinding("Value"))
						dictionary[key] = await ExecuteAsync("Value", context).ConfigureAwait(false);
					else if (action == ActionGetValue || action == null)
					{
						object value = null;
						if (dictionary.Contains(key))
                            value = dictionary[key];
						// A key that is missing and a key stored with a null value both fall back
						// to DefaultValue. The default is then written back, so the next lookup
						// finds it.
						if (value == null && ContainsActivityBinding("DefaultValue"))
						{
							value = await ExecuteAsync("DefaultValue", context).ConfigureAwait(false);
							dictionary[key] = value;
						}

						return value;
					}
					else if (action == ActionContains)
						return dictionary.Contains(key);
					else
                        throw MobileException.CreateError("Unknown action: " + action);
				}
				else if (list != null && hasKey)
				{
					if (action == ActionGetValue || action == null)
					{
						// The key goes through its string form, so an int 2 becomes "2" and then
						// index 2. A null key gives 0 and reads the first item, and an index
						// outside the list throws. Any other action on a list with a key falls
						// through to the steps below.
						int intKey = Convert.ToInt32(key?.ToString());
                        return list[intKey];
					}
				}

				// Add untuk dictionary ignorira, ker je to na primer lahko za HashSet
				if (this.ContainsActivityBinding("Add"))
				{
					object item = await ExecuteAsync("Add", context).ConfigureAwait(false);
					if (dataItemProperty != null)
					{
                        // Only Add resolves a string item as a name through the context; AddRange
                        // uses its items exactly as given.
                        if (item is string)
                            item = await context.GetValueAsync((string)item).ConfigureAwait(false);

                        var itemDataItem = item as DataItem;
                        if (itemDataItem == null)
                            throw MobileException.CreateError("Add is not DataItem");

                        await dataItemProperty.AddReferenceToDataItemAsync(itemDataItem).ConfigureAwait(false);
					}
					else
						list?.Add(item);
				}

				// A result that is not IEnumerable skips this step without an error.
				if (this.ContainsActivityBinding("AddRange") && ((await ExecuteAsync("AddRange", context).ConfigureAwait(false)) is IEnumerable listRange))
				{
					foreach (var item in listRange)
					{
						if (dataItemProperty != null)
						{
							var itemDataItem = item as DataItem;
							if (itemDataItem == null)
								throw MobileException.CreateError("AddRange is not DataItem");

							await dataItemProperty.AddReferenceToDataItemAsync(itemDataItem).ConfigureAwait(false);
						}
						else
							list?.Add(item);
					}
				}

				if (this.ContainsActivityBinding("ReplaceFrom") && this.ContainsActivityBinding("ReplaceTo"))
				{
                    object from = await ExecuteAsync("ReplaceFrom", context).ConfigureAwait(false);
                    object to = await ExecuteAsync("ReplaceTo", context).ConfigureAwait(false);
                    // Replace acts only on DataItem properties, so for a plain list or dictionary
                    // this binding pair has no effect.
                    if (dataItemProperty != null)
                    {
						var fromDataItem = from as DataItem;
                        if (fromDataItem == null)
                            throw MobileException.CreateError("ReplaceFrom is not DataItem");

                        var toDataItem = to as DataItem;
                        if (toDataItem == null)
                            throw MobileException.CreateError("ReplaceTo is not DataItem");

                        var references = new List<DataItemReference>();
						foreach (var reference in await dataItemProperty.GetSafeReferencesAsync().ConfigureAwait(false))
						{
							if (await reference.GetDataItemAsync(context.MobileHost).ConfigureAwait(false) == fromDataItem)
								references.Add(reference);
						}

						// The target is added once, however many references matched. When nothing
						// matched, nothing is removed and nothing is added.
						if (references.Count > 0)
						{
							foreach (var reference in references)
								await dataItemProperty.RemoveReferenceAsync(reference).ConfigureAwait(false);

							await dataItemProperty.AddReferenceToDataItemAsync(toDataItem).ConfigureAwait(false);
						}
					}
				}

                // The target may be null here, for example when Name resolves to nothing and no
                // Create type matched.
                return target;
            }

		}

    }
}
