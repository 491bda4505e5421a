/*
 * A control-flow activity whose required Activities binding holds the child activities. Executing
 * it evaluates that binding and returns its result. For JSON output, a sequence with nothing but
 * that binding is written as the bare binding rather than as a wrapped activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.ControlFlow)]
    public class Sequence : Activity
    {
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings()
                .Union(new[]{
                    new ActivityBinding(PropertyNameActivities, required:true)
                });
        }

        protected override async System.Threading.Tasks.Task<object> OnExecuteAsync(ActivityContext context)
        {
            return await ExecuteAsync(PropertyNameActivities, context).ConfigureAwait(false);
        }


        public void AddItem(Activity a) => AddItem(PropertyNameActivities, a);
     
            
        public override void ToJson(JsonTextWriter writer)
        {
            // When only the Activities binding exists, just that binding is written. With no
            // bindings at all, IsSimple is still true, but base serialization is used.
            if(IsSimple && ActivityBindings.Count > 0)
            {
                ActivityBindings[0].ToJson(writer);
                return;
            }
            base.ToJson(writer);
        }

        public bool IsSimple
        {
            get
            {
                // True when there are no bindings at all or when the only binding is Activities,
                // so any extra binding forces full serialization.
                return ActivityBindings.Count == 0 || (ActivityBindings.Count == 1 && ActivityBindings[0].Name == PropertyNameActivities);
            }
        }
        public bool IsEmpty
        {
            get
            {
                // Like IsSimple, but the lone Activities binding must also hold no child
                // activities.
                return ActivityBindings.Count == 0 || (ActivityBindings.Count == 1 && ActivityBindings[0].Name == PropertyNameActivities && ActivityBindings[0].Activities.Count==0);
            }
        }
    }


}
