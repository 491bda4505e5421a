/*
 * Builds an e-mail message from the From, To, CC, BCC, Subject and Body bindings and hands it to
 * the host task's SendMessageAsync. When HostServer yields a name, the matching email server
 * configuration must exist, or execution fails before any message field is evaluated. When
 * HostServer is unset, a null configuration is passed along. Each field is converted with
 * ToString, so unbound or null bindings leave the field null. The activity returns null once
 * sending has completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime.Model;

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.API)]
    public class SendMessage : Activity
    {
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings()
                .Union(new[]{
                    new ActivityBinding(HostServer),
                    new ActivityBinding("From", required:true),
                    new ActivityBinding("To", required:true),
                    new ActivityBinding("CC"),
                    new ActivityBinding("BCC"),
                    new ActivityBinding("Subject", required:true),
                    new ActivityBinding("Body", multiline:true),

                });
        }

        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            var hostServer = (await ExecuteAsync(HostServer, context).ConfigureAwait(false))?.ToString();
            EmailServerConfiguration emailServerConfiguration = null;
            // A null HostServer leaves the configuration null, which defers the choice of server
            // to SendMessageAsync.
            if (hostServer != null)
            {
                emailServerConfiguration = context.MobileHost.Application.GetEmailServerConfiguration(hostServer);
                if (emailServerConfiguration == null)
                    throw MobileException.CreateError("Server '" + hostServer + "' not found");
            }
            var task = context.MobileHost.Task;
            // The fields are evaluated in initializer order: Subject, Body, From, To, CC and then
            // BCC.
            var message = new Message
            {
                Subject = (await ExecuteAsync("Subject", context).ConfigureAwait(false))?.ToString(),
                Body = (await ExecuteAsync("Body", context).ConfigureAwait(false))?.ToString(),
                From = (await ExecuteAsync("From", context).ConfigureAwait(false))?.ToString(),
                To = (await ExecuteAsync("To", context).ConfigureAwait(false))?.ToString(),
                CC = (await ExecuteAsync("CC", context).ConfigureAwait(false))?.ToString(),
                BCC = (await ExecuteAsync("BCC", context).ConfigureAwait(false))?.ToString(),
            };
            // The send is awaited, so any failure surfaces from this activity before it returns
            // null.
            await task.SendMessageAsync(message, emailServerConfiguration).ConfigureAwait(false);
            return null;
        }
    }
}
