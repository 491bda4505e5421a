/*
 * Holds the variables of a running activity tree: a dictionary of globals plus a stack of entered
 * activities whose own variables shadow those globals. Reads and writes go to the innermost
 * stacked activity that declares a name, and only then fall back to the globals. Enter and Leave
 * must be called in pairs around each activity. GetAllVariables flattens both layers; ClonePlain
 * copies the result into a new context, and ToActivitiesAsync turns it into activities that
 * recreate the variables.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model.Activities
{
    public class ActivityContext
    {
        public ActivityContext()
        {
        }

        /// <summary>
        /// A null dictionary is allowed. The stack is empty at this point, so every entry is stored
        /// as a global.
        /// </summary>
        public ActivityContext(Dictionary<string, object> parameters)
        {
            if (parameters == null)
            {
                return;
            }
            foreach (var name in parameters.Keys)
            {
                SetValue(name, parameters[name]);
            }
        }
        public MobileHost MobileHost { get; set; }

        public DataItemProperty.ChangeContext ChangeContext { get; set; }

        readonly Dictionary<string, object> _variables = new Dictionary<string, object>();

        readonly List<Activity> _stack = new List<Activity>();

        public const string GlobalVariable_mh = "mh";
        public const string GlobalVariable_MemberSettings = "Settings";
        public const string GlobalVariable_mhSettings = "mh.Settings";
        public const string GlobalVariable_mhCurrentDataItem = "mh.CurrentDataItem";

        public object GetValue(string name)
        {
            // LastOrDefault picks the most recently entered declaring activity, so inner scopes
            // shadow outer ones.
            Activity activity = _stack.LastOrDefault(s => s.ContainsVariable(name));
            if (activity != null)
            {
                return activity.GetValue(name);
            }
            _variables.TryGetValue(name, out var obj);
            // "mh" returns MobileHost only when no non-null global of that name is stored; a
            // stored value takes precedence.
            if (obj == null)
            {
                if (name == GlobalVariable_mh)
                {
                    return MobileHost;
                }
            }
            return obj;
        }

        public async Task<object> GetValueAsync(string name)
        {
            // These two names are resolved from MobileHost before any variable lookup, so a
            // variable with the same name is never returned here. GetValue does not handle either
            // name.
            if (name == GlobalVariable_mhSettings)
            {
                return await MobileHost.GetSettingsAsync().ConfigureAwait(false);
            }
            else if (name == GlobalVariable_mhCurrentDataItem)
            {
                return MobileHost.CurrentDataItem;
            }
            return GetValue(name);
        }

        public bool ContainsVariable(string name)
        {
            // "mh" is reported as present even when MobileHost is null.
            if (name == GlobalVariable_mh)
            {
                return true;
            }
            return _stack.LastOrDefault(s => s.ContainsVariable(name)) != null || _variables.ContainsKey(name);
        }

        public void SetValue(string name, object value)
        {
            // A write goes to the activity that declares the name. An undeclared name becomes a
            // global, not a variable of the current activity.
            Activity activity = _stack.LastOrDefault(s => s.ContainsVariable(name));
            if (activity != null)
            {
                activity.SetValue(name, value);
                return;
            }
            SetGlobalValue(name, value);
        }

        public void SetGlobalValue(string name, object value)
        {
            _variables[name] = value;
        }

        public void Enter(Activity activity)
        {
            _stack.Add(activity);
        }

        public void Leave()
        {
            // Calling Leave on an empty stack throws ArgumentOutOfRangeException.
            _stack.RemoveAt(_stack.Count - 1);
        }

        public Dictionary<string, object> GetAllVariables()
        {
            var variables = new Dictionary<string, object>(_variables);
            // Walking the stack from bottom to top lets inner values overwrite outer ones and
            // globals, which matches the shadowing used by GetValue.
            foreach (Activity activity in _stack)
            {
                foreach (string name in activity.GetVariableNames())
                {
                    variables[name] = activity.GetValue(name);
                }
            }
            return variables;
        }

        public Dictionary<string, object> GetGlobalVariables()
        {
            return new Dictionary<string, object>(_variables);
        }

        /// <summary>
        /// The stack is not copied: every variable becomes a global of the new context. Entries
        /// hold the same object references as the original.
        /// </summary>
        public ActivityContext ClonePlain()
        {
            return new ActivityContext(GetAllVariables())
            {
                MobileHost = MobileHost,
                ChangeContext = ChangeContext
            };
        }

        public async Task<List<Activity>> ToActivitiesAsync()
        {
            var mh = MobileHost;
            // In the designer, the parent service's host is used, so DataItems are registered
            // through that host's ApplicationService.
            if (mh.IsDesigner)
            {
                mh = mh.ApplicationService.ParentService.MobileHost;
            }
            List<Activity> activitiesToWrite = new List<Activity>();
            Dictionary<string, object> variables = GetAllVariables();
            var constants = new Setter();
            Boolean anyConstant = false;
            foreach (string vName in variables.Keys)
            {
                // Every variable that Constant can represent becomes "$name" inside a single
                // Setter, which is emitted first.
                var ce = Constant.CreateFromValue(variables[vName]);
                if (ce != null)
                {
                    constants.AddItem("$" + vName, ce);
                    anyConstant = true;
                }
            }
            if (anyConstant)
            {
                activitiesToWrite.Add(constants);
            }
            async Task<Activity> func(object v)
            {
                if (v is DataItem di)
                {
                    // An Id of 0 triggers registration through RegisterExtraItemAsync before the
                    // Id is read to build the path. For example, Id 42 gives "//DataItem/42".
                    if (di.Id == 0)
                    {
                        await mh.ApplicationService.RegisterExtraItemAsync(di).ConfigureAwait(false);
                    }
                    var selector = new Selector();
                    selector.AddItem("Path", string.Format("//DataItem/{0}", di.Id));
                    return selector;
                }
                if (v is ActivityBinding b)
                {
                    return new Definition() { ActivityBindings = new List<ActivityBinding>() { b } };
                }
                return null;
            }
            foreach (string vName in variables.Keys)
            {
                object v = variables[vName];
                Activity va = await func(v).ConfigureAwait(false);
                if (va != null)
                {
                    va.Result = vName;
                    activitiesToWrite.Add(va);
                }
                else if (v is IList vl)
                {
                    var collection = new Collection() { Result = vName };
                    collection.AddItem("Create", "List");
                    activitiesToWrite.Add(collection);
                    foreach (var vi in vl)
                    {
                        va = Constant.CreateFromValue(vi) ?? await func(vi).ConfigureAwait(false);
                        if (va == null)
                        {
                            throw new InvalidOperationException("Wrong item in list");
                        }
                        var collectionV = new Collection() { Name = vName };
                        collectionV.AddItem("Add", va);
                        activitiesToWrite.Add(collectionV);
                    }
                }
            }
            return activitiesToWrite;
        }
    }
}
