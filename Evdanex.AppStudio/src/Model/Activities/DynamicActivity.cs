/*
 * Maps activity type names to factories so that a name can become an Activity instance.
 * Register<T> adds or replaces the factory for a name. CreateDynamicActivity calls the registered
 * factory, or for an unknown name returns a DynamicActivity that only records the name in Type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;

namespace Evdanex.AppStudio.Model.Activities
{
    public class DynamicActivity : Activity
    {
        /// <summary>
        /// Shared by all callers. Lookups use the default case-sensitive string comparison, so
        /// "Foo" and "foo" are separate entries.
        /// </summary>
        static readonly Dictionary<string, Func<Activity>> DynamicActivities = new Dictionary<string, Func<Activity>>();

        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[] {
                new ActivityBinding("Name"),
                new ActivityBinding("Action"),
                new ActivityBinding("Source"),
            });
        }

        public static void Register<T>(string name) where T: Activity, new()
        {
            DynamicActivities[name] = () => new T();
        }
        
        public static Activity CreateDynamicActivity(string name)
        {
            DynamicActivities.TryGetValue(name, out var factory);
            return factory != null ? factory.Invoke() : new DynamicActivity { Type = name };
        }
        
        public string Type { get; set; }

        /// <summary>
        /// Always throws. A DynamicActivity only stands for a type name that had no registered
        /// factory, and the message reports that name.
        /// </summary>
        protected override Task<object> OnExecuteAsync(ActivityContext context)
        {
            throw new InvalidOperationException("Cannot execute DynamicActivity = " + this.Type);
        }
    }
}
