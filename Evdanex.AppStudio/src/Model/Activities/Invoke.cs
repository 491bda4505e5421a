/*
 * Dispatches a named operation, chosen by Name and optionally by Source and Mode. With no Source,
 * Name is looked up as an application action and run as its own workflow with the current
 * variables; failing that, two built-in system names read their arguments from Parameters, and any
 * other name is an error. With a Source, the evaluated Mode decides the path. In Menu mode, an
 * enumerable Source of DataItems becomes one combined menu. Otherwise Source must be a single
 * DataItem, and the mode selects a menu, action, interactive action, command or server-function
 * call on it.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.ControlFlow)]
    public class Invoke : Activity
    {
        /// <summary>
        /// These strings are the accepted Mode values; ModeMenu is also used when Mode is unset or
        /// evaluates to null.
        /// </summary>
        public const string ModeMenu = "Menu";
        public const string ModeAction = "Action";
        public const string ModeInteractiveAction = "InteractiveAction";
        public const string ModeCommand = "Command";
        public const string ModeServerFunction = "ServerFunction";

        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[]
            {
                new ActivityBinding("Name", 0, int.MaxValue, true, false, false, false),
                new ActivityBinding("Source", 0, int.MaxValue, false, false, false, false),
                new ActivityBinding("Mode", 0, int.MaxValue, false, false, false, false),

                // For Command
                new ActivityBinding("Parameter", 0, int.MaxValue, false, false, false, false),

                // For ServerFunction
                new ActivityBinding("Parameters", 0, int.MaxValue, false, false, false, false)
            });
        }

        public string Mode
        {
            get { return GetSimpleProperty(nameof(Mode))?.SerializedValue ?? ModeMenu; }
            set { SetSimpleProperty(nameof(Mode), value, MobileObjectType.Text); }
        }

        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            var source = await GetObjectSourceAsync(context, "Source").ConfigureAwait(false);
            // Parameters is evaluated up front because both the built-in system actions and the
            // ServerFunction mode read from the same array.
            var parameters = await GetArrayAsync(context, "Parameters").ConfigureAwait(false);

            // Without a Source, Name refers to an application-level action or a built-in system
            // name rather than to a member of a data item.
            if (source == null)
            {
                // Action
                var actionContent = context.MobileHost.Application.GetActionContent(Name);
                if (actionContent != null)
                {
                    // The stored action content becomes a new activity tree. It runs in a separate
                    // WorkflowApplication that starts from the variables returned by
                    // context.GetAllVariables(), and its result becomes this activity's result.
                    var action = Activity.Create(actionContent);
                    var workflow = new WorkflowApplication(context.MobileHost, action);
                    return await workflow.RunAsync(context.GetAllVariables()).ConfigureAwait(false);
                }
                else
                {
                    switch (Name)
                    {
                        // parameters[0] is the number, and an optional parameters[1] is the
                        // description; for example, a single parameter "0123" also becomes the
                        // description "0123".
                        case "System.PhoneCall":
                            string number = parameters[0].ToString();
                            string description = (parameters.Length > 1) ? parameters[1].ToString() : number;
                            context.MobileHost.Task.PhoneCall(number, description);
                            return null;

                        // Expects at least three parameters, in the order subject, body,
                        // recipient.
                        case "System.EmailCompose":
                            string subject = parameters[0].ToString();
                            string body = parameters[1].ToString();
                            string to = parameters[2].ToString();
                            await context.MobileHost.Task.SendMessageAsync(new Message
                            {
                                Subject = subject,
                                Body = body,
                                To = to
                            }).ConfigureAwait(false);
                            return null;

                        default:
                            // Reached only when the application has no action content for Name and
                            // Name is not one of the built-in system names.
                            throw MobileException.CreateError($"Action '{Name}' not found.");
                    }
                }
            }

            // The Mode binding is evaluated here rather than read through the Mode property; a
            // null result still means Menu.
            var mode = (await ExecuteAsync(nameof(Mode), context).ConfigureAwait(false))?.ToString() ?? ModeMenu;
            var scope = context.GetAllVariables();
            // Menu mode with an enumerable Source shows a single menu covering every item. Every
            // element must be a DataItem, and an empty sequence returns null without showing
            // anything.
            if (mode == ModeMenu && source is IEnumerable iterator)
            {
                var items = new List<DataItem>();
                foreach (var item in iterator)
                {
                    if (!(item is DataItem dataItem))
                    {
                        throw MobileException.CreateError("All items in 'Source' must be DataItem");
                    }
                    items.Add(dataItem);
                }
                if (items.Count == 0)
                    return null;

                // The menu entry is taken from the first item via GetMenuItem(Name, true), and all
                // collected items are then attached to it.
                var actionItem = new MultipleActionItem(items.First().GetMenuItem(Name, true));
                actionItem.Items.AddRange(items);
                await actionItem.RunAsync(context.MobileHost, scope).ConfigureAwait(false);
                return null;
            }

            // Source cannot be null here, so this error covers a Source that is not a DataItem and
            // was not handled as an enumerable in Menu mode.
            if (!(source is DataItem dataSource))
            {
                throw MobileException.CreateError("DataItem 'Source' is null");
            }

            switch (mode)
            {
                case ModeMenu:
                    return await dataSource.InvokeMenuAsync(Name, scope).ConfigureAwait(false);

                case ModeAction:
                    return await dataSource.InvokeActionAsync(Name).ConfigureAwait(false);

                case ModeInteractiveAction:
                    return await dataSource.InvokeInteractiveActionAsync(Name).ConfigureAwait(false);

                case ModeCommand:
                    // The command is found by Name, and it receives the evaluated Parameter
                    // binding; its outcome is not returned, so this mode always yields null.
                    var command = dataSource.Command[Name];
                    command.Execute(await ExecuteAsync("Parameter", context).ConfigureAwait(false));
                    return null;

                case ModeServerFunction:
                    // Each parameter is converted with ToString, and null entries stay null; a
                    // null Parameters array sends an empty array.
                    var parameterList = new List<string>();
                    if (parameters != null)
                        foreach (var parameter in parameters)
                        {
                            parameterList.Add(parameter?.ToString());
                        }
                    return await dataSource.BeginInvokeAsync(Name, parameterList.ToArray()).ConfigureAwait(false);

                default:
                    // Any Mode value outside the five constants ends here, naming the mode, the
                    // Name and the data item in the error.
                    throw MobileException.CreateError($"Unknown {mode} '{Name}' in {dataSource.ObjectName}");
            }
        }
    }
}
