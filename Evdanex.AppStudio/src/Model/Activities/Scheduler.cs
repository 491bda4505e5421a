/*
 * Works on lists of calendar items, and the Action binding picks the operation. CreateSlots cuts
 * each source item into fixed-length slots, each backed by a newly created data item.
 * RemoveOverlapped drops every source item that overlaps any item of a mask list. Both branches
 * read their lists through GetItemsAsync, which keeps only CalendarItem elements. A null or
 * unrecognised action yields null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.Data)]
    public class Scheduler:Activity
    {
        public const string ActionNameCreateSlots="CreateSlots";
        public const string ActionNameRemoveOverlapped="RemoveOverlapped";
        /// <summary>
        /// Lists the two action values that the switch in OnExecuteAsync recognises.
        /// </summary>
        public static readonly string[] ActionNames = new[] { ActionNameCreateSlots, ActionNameRemoveOverlapped};

        /// <summary>
        /// Action and Source must be bound for both actions. SlotDuration, ObjectName and
        /// BindingName are read only by CreateSlots, and Mask only by RemoveOverlapped.
        /// </summary>
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings()
                .Union(new[]{
                    new ActivityBinding("Action", required:true),
                    new ActivityBinding("Source", required:true),
                    new ActivityBinding("SlotDuration"),
                    new ActivityBinding("ObjectName"),
                    new ActivityBinding("BindingName"),
                    new ActivityBinding("Mask"),

                });
        }

        public string Action
        {
            get { return GetSimpleProperty("Action")?.SerializedValue; }
            set { this.SetSimpleProperty("Action", value, MobileObjectType.Text); }
        }

        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            // The action is evaluated at run time and compared as a string, so any value whose
            // ToString is not one of the two names falls through to the null return.
            var action = (await ExecuteAsync("Action",context).ConfigureAwait(false))?.ToString();
            switch (action)
            {
                case ActionNameCreateSlots:
                {
                    var source = await GetItemsAsync(context, "Source").ConfigureAwait(false);
                    var slotDurationObject= await ExecuteAsync("SlotDuration", context).ConfigureAwait(false);
                    var objectName = await ExecuteAsync("ObjectName", context).ConfigureAwait(false) as string;
                    var bindingName = await ExecuteAsync("BindingName", context).ConfigureAwait(false) as string;
                    TimeSpan slotDuration;
                    // SlotDuration may be a TimeSpan or a number of minutes, so 30 becomes 30
                    // minutes. A null value converts to 0, which makes the loop below create no
                    // slots.
                    if (slotDurationObject is TimeSpan)
                        slotDuration = (TimeSpan)slotDurationObject;
                    else
                        slotDuration = TimeSpan.FromMinutes(Convert.ToInt32(slotDurationObject));
                    var result = new List<CalendarItem>();
                    // The object named by ObjectName must exist, and its schedule binding named
                    // BindingName gives the created items their times.
                    var s = context.MobileHost.Application.GetObject(objectName, false);
                    if (s == null)
                        throw new InvalidOperationException($"Object '{objectName}' not found.");
                    var sb = s.GetScheduleBinding(bindingName);
                    foreach (var item in source)
                    {
                        var start = item.Start;
                        // Only whole slots are made. For an item from 9:00 to 10:10 with 30
                        // minutes, slots start at 9:00 and 9:30, and 10:00 stops because 10:30 is
                        // past the end. The zero check keeps a zero or negative duration from
                        // looping forever.
                        while(slotDuration > TimeSpan.Zero && start+slotDuration<=item.End)
                        {
                            // Each slot creates a new data item, sets its start and length through
                            // the binding, and then wraps it as a calendar item, in that order.
                            var newDI=await s.CreateDataItemAsync(context.MobileHost).ConfigureAwait(false);
                            await sb.SetTimeAsync(newDI, start, slotDuration).ConfigureAwait(false);
                            result.Add( await CalendarItem.CreateAsync(sb, newDI).ConfigureAwait(false));
                            start += slotDuration;
                        }
                    }
                    return result;
                }
                case ActionNameRemoveOverlapped:
                {
                    var result = await GetItemsAsync(context, "Source").ConfigureAwait(false);
                    var mask = await GetItemsAsync(context, "Mask").ConfigureAwait(false);
                    // Keeps the source items that overlap no mask item, so an empty mask keeps
                    // them all.
                    return result.Where(item => !mask.Any(m => m.GetIsOverlapping(item))).ToList();
                }
            }
            return null;
        }

        private async Task<List<CalendarItem>> GetItemsAsync(ActivityContext context, string name)
        {
            // A value that is null or not enumerable throws. Elements that are not CalendarItem
            // are dropped without error.
            var o=await GetObjectSourceAsync(context, name).ConfigureAwait(false) as System.Collections.IEnumerable;
            if (o == null) throw new NullReferenceException($"Field '{name}' is null");
            return o.OfType<CalendarItem>().ToList();
        }
    }
}
