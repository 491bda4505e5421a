/*
 * Defines several workflow activities that each add named inputs to the base binding set and
 * evaluate those inputs against an ActivityContext in OnExecuteAsync. Auth either builds an
 * application URL carrying query parameters and an expiry, or fetches an access token and writes
 * it into two fields of a destination item. Awaiter waits for an item to synchronize, with an
 * optional timeout. Case and Catch run their child activities only when an object-name or
 * exception-type check matches. Choose asks the user to pick one of several options. Cloner opens
 * an edit clone of an item, runs its children against the clone, and then commits or cancels it.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.DependencyInjection;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.API)]
    public class Auth : Activity
    {
        /// <summary>
        /// Union uses default equality, and ActivityBinding does not override Equals, so these new
        /// instances are always appended even when a base binding has the same Name.
        /// </summary>
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[]
            {
                new ActivityBinding{ Name="ClientId"},
                new ActivityBinding{ Name="ClientSecret"},
                new ActivityBinding{ Name="Destination"},
                new ActivityBinding{ Name="DestinationToken"},
                new ActivityBinding{ Name="DestinationTokenSecret"},
                new ActivityBinding{ Name="Action"},
                new ActivityBinding{ Name="Controller"},
                new ActivityBinding{ Name="ApplicationId"},
                new ActivityBinding{ Name="ApplicationTokenSecret"},
                new ActivityBinding{ Name="ValidTo"},
                new ActivityBinding{ Name="UserName"},
                new ActivityBinding{ Name="Path"},
            });
        }

        /// <summary>
        /// Two modes are chosen by the Action binding. "CreateAppUrl" returns the result of
        /// OAuth1.CreateUrl. Any other action, including null, falls through to the token path,
        /// which needs a Destination DataItem and otherwise returns null.
        /// </summary>
        protected async override Task<object> OnExecuteAsync(ActivityContext context)
        {
            // Provider is read for both modes but is used only by the token path.
            string provider = (await ExecuteAsync("Provider", context).ConfigureAwait(false))?.ToString();
            if ((await ExecuteAsync("Action", context).ConfigureAwait(false))?.ToString() == "CreateAppUrl")
            {
                var appIdS = (await ExecuteAsync("ApplicationId", context).ConfigureAwait(false))?.ToString();
                // Guid.Parse throws FormatException on a non-GUID string. When the ApplicationId
                // binding yields null, the current application's Id is taken from
                // context.MobileHost.
                Guid appId = (appIdS != null) ? Guid.Parse(appIdS) : context.MobileHost.Application.Id;
                // Because this uses "as string", a non-string Controller result counts as absent,
                // unlike the ToString() used for the other bindings.
                var controllerS = await ExecuteAsync("Controller", context).ConfigureAwait(false) as string;
                // The base address is chosen in order: an explicit Controller, then the host's
                // controller address, then ApiClient.DefaultBaseUrl.
                var mh = !String.IsNullOrEmpty(controllerS) ? new Uri(controllerS) :
                    context.MobileHost?.ApplicationService?.ControllerAddress ?? ApiClient.DefaultBaseUrl;
                // Relative resolution depends on the trailing slash: a base path "/api/" gives
                // "/api/app/<guid>", while "/api" gives "/app/<guid>". The "D" format writes the
                // hyphenated GUID.
                var appUrl = new Uri(mh, $"app/{appId:D}");

                var applicationTokenSecret = (await ExecuteAsync("ApplicationTokenSecret", context).ConfigureAwait(false))?.ToString();
                // A null binding result falls back to the current application's own TokenSecret.
                applicationTokenSecret = applicationTokenSecret ?? context.MobileHost.Application.TokenSecret;
                var expiresIn = (await ExecuteAsync("ExpiresIn", context).ConfigureAwait(false));
                var userName = (await ExecuteAsync("UserName", context).ConfigureAwait(false))?.ToString();
                // A null Parameters result is parsed as an empty query string, so dp starts empty.
                var qs = Net.QueryString.Create((await ExecuteAsync("Parameters", context).ConfigureAwait(false))?.ToString() ?? "");
                // The parsed pairs are copied into a plain dictionary so oauth_expires_in can be
                // added. A Parameters key with that name is overwritten whenever ExpiresIn is set.
                var dp = new Dictionary<string, string>();
                foreach (string key in qs.Keys)
                {
                    dp[key] = qs[key];
                }
                // A TimeSpan is sent as whole seconds, rounded by the "0" format. For example,
                // 90.6 seconds becomes "91".
                if (expiresIn is TimeSpan ts)
                {
                    dp["oauth_expires_in"] = ts.TotalSeconds.ToString("0");
                }
                else
                {
                    // Any other value must be Int32 text such as "3600". Text like "1.5" or "1h"
                    // throws. A null ExpiresIn leaves the parameter out entirely.
                    string expiresInS = expiresIn?.ToString();
                    if (expiresInS != null)
                    {
                        if (Int32.TryParse(expiresInS, out var i))
                        {
                            dp["oauth_expires_in"] = i.ToString();
                        }
                        else
                        {
                            throw new InvalidOperationException($"ExpiresIn='{expiresInS}' not valid");
                        }
                    }
                }
                return Evdanex.AppStudio.Auth.OAuth1.CreateUrl("GET", appUrl, dp, userName, applicationTokenSecret);
            }

            // The token path runs only when Destination resolves to a DataItem.
            var destination = await GetObjectSourceAsync(context, "Destination").ConfigureAwait(false) as DataItem;
            if (destination != null)
            {
                var sClientId = (await ExecuteAsync("ClientId", context).ConfigureAwait(false))?.ToString();
                var sClientSecret = (await ExecuteAsync("ClientSecret", context).ConfigureAwait(false))?.ToString();
                var destinationToken = (await ExecuteAsync("DestinationToken", context).ConfigureAwait(false))?.ToString();
                var destinationTokenSecret = (await ExecuteAsync("DestinationTokenSecret", context).ConfigureAwait(false))?.ToString();
                // Requests an access token from the IAuthService resolved from ServiceProvider,
                // using the provider and the client credentials.
                var authService = ServiceProvider.Instance.GetServices<IAuthService>(true).GetAccessTokenAsync(new AuthData
                {
                    Provider = provider,
                    ClientId = sClientId,
                    ClientSecret = sClientSecret,
                });
                var token = await authService;
                // A null token skips the write, and null is returned.
                if (token != null)
                {
                    // Both fields are written inside one EditAsync. destinationToken and
                    // destinationTokenSecret are field names on the item, not the values being
                    // written.
                    await destination.EditAsync(async di =>
                    {
                        await di[destinationToken].SetValueAsync(token.Token).ConfigureAwait(false);
                        await di[destinationTokenSecret].SetValueAsync(token.TokenSecret).ConfigureAwait(false);
                    });
                }
                // The token is returned to the caller as well as being stored on the item.
                return token;
            }
            return null;
        }
    }
}

namespace Evdanex.AppStudio.Model.Activities
{
    [Obsolete("Use Type=Synchronization")]
    public class Awaiter : Activity
    {
        /// <summary>
        /// Timeout is parsed with TimeSpan.Parse, so "00:00:30" means 30 seconds. Malformed text
        /// throws before any waiting begins.
        /// </summary>
        protected async override Task<object> OnExecuteAsync(ActivityContext context)
        {
            string timeout = (await ExecuteAsync("Timeout", context).ConfigureAwait(false))?.ToString();
            string timeoutMsg = (await ExecuteAsync("TimeoutMessage", context).ConfigureAwait(false))?.ToString() ?? "Timeout";
            CancellationTokenSource cts = null;
            CancellationToken ct;
            if (timeout != null)
            {
                // The timer starts here, so the time spent resolving WhenSynchronized also counts
                // against the timeout.
                cts = new CancellationTokenSource(TimeSpan.Parse(timeout));
                ct = cts.Token;
            }
            else
            {
                ct = CancellationToken.None;
            }
            // A using block accepts a null cts. Disposal happens only when a timeout was set.
            using (cts)
            {
                try
                {
                    // If the source is not a DataItem, nothing is awaited and the activity returns
                    // null.
                    if (await GetObjectSourceAsync(context, "WhenSynchronized").ConfigureAwait(false) is DataItem di)
                    {
                        await di.WhenSynchronized(ct).ConfigureAwait(false);
                    }
                }
                catch
                {
                    // Any failure that occurs after the timeout has fired is reported as a user
                    // error with TimeoutMessage (default "Timeout"). All other failures are
                    // rethrown unchanged.
                    if (ct.IsCancellationRequested)
                    {
                        throw MobileException.CreateUserError(timeoutMsg, true);
                    }
                    throw;
                }
            }
            return null;
        }
    }
}

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.ControlFlow)]
    public class Case : Activity
    {
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[]
            {
                new ActivityBinding { Name = "Name", MinCount=0, MaxCount = int.MaxValue, IsRequired= true},
                new ActivityBinding { Name = "Source", MinCount=0, MaxCount = int.MaxValue, IsRequired= true},
                new ActivityBinding { Name = "ObjectName", MinCount=0, MaxCount = int.MaxValue, IsRequired= true},
                new ActivityBinding { Name = PropertyNameActivities, MinCount=0, MaxCount = int.MaxValue, IsPrompted= true},
            });
        }

        /// <summary>
        /// Returns the children's result on a match and null otherwise, so a caller cannot tell
        /// no-match apart from a child that returned null.
        /// </summary>
        protected async override Task<object> OnExecuteAsync(ActivityContext context)
        {
            var obj = await GetObjectSourceAsync(context, "Source").ConfigureAwait(false);
            if (obj is CalendarItem calItem)
            {
                // A CalendarItem is unwrapped, so calendar entries are matched by the ObjectName
                // of their underlying DataItem.
                obj = calItem.DataItem;
            }
            if (obj is DataItem di)
            {
                string sbName = await ExecuteAsync("ObjectName", context).ConfigureAwait(false) as string;
                // This is an exact, case-sensitive comparison. A null ObjectName binding matches
                // only an item whose ObjectName is null.
                if (di.ObjectName == sbName)
                {
                    // The matched item is stored under Name before the children run, so they can
                    // read it as a variable.
                    SetValue(Name, di);
                    return await ExecuteAsync(PropertyNameActivities, context).ConfigureAwait(false);
                }
            }
            return null;
        }
    }
}

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.ControlFlow)]
    public class Catch : Activity
    {
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[]
            {
                new ActivityBinding { Name = "Name"},
                new ActivityBinding { Name = "ExceptionType"},
                new ActivityBinding { Name = PropertyNameActivities},
            });
        }

        /// <summary>
        /// Without an ExceptionType binding, every exception matches. The return value is the match
        /// flag, not the children's result.
        /// </summary>
        protected async override Task<object> OnExecuteAsync(ActivityContext context)
        {
            bool isMatch;
            if (!ContainsActivityBinding("ExceptionType"))
            {
                isMatch = true;
            }
            else
            {
                // The exception is read from the variable named by Name. When Name is null, ex is
                // null and no type can match.
                var ex = Name == null ? null : await context.GetValueAsync(Name).ConfigureAwait(false);
                string exceptionType = await ExecuteAsync("ExceptionType", context).ConfigureAwait(false) as string;
                if (exceptionType == null)
                {
                    throw MobileException.CreateError("ExceptionType is wrong");
                }
                // Matching is by exact FullName, for example "System.InvalidOperationException".
                // Derived exception types do not match their base type's name.
                isMatch = ex?.GetType().FullName == exceptionType;
            }

            if (isMatch)
            {
                await ExecuteAsync(PropertyNameActivities, context).ConfigureAwait(false);
            }
            return isMatch;
        }
    }
}

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.UserInterface)]
    public class Choose : Activity
    {
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[]
            {
                new ActivityBinding { Name = "Message", MinCount=0, MaxCount = int.MaxValue, IsRequired = true },
                new ActivityBinding { Name = "Options", MinCount=0, MaxCount = int.MaxValue, IsRequired = true }
            });
        }

        /// <summary>
        /// Message is converted with ToString, Options comes from GetStringArrayAsync, and the
        /// host's choice is returned as is.
        /// </summary>
        protected async override Task<object> OnExecuteAsync(ActivityContext context)
        {
            var msg = (await ExecuteAsync("Message", context).ConfigureAwait(false))?.ToString();
            var o = await GetStringArrayAsync(context, "Options").ConfigureAwait(false);
            return await context.MobileHost.Task.ChooseAsync(msg, o).ConfigureAwait(false);
        }
    }
}

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.Data)]
    public class Cloner : Activity
    {
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[]
            {
                new ActivityBinding { Name = "Name" },
                new ActivityBinding { Name = "Source", IsRequired = true },
                new ActivityBinding { Name = "Excluded" },
                new ActivityBinding { Name= "File" },
                new ActivityBinding { Name = "ObjectName" },
                new ActivityBinding { Name= PropertyNameActivities, IsPrompted = true },
                new ActivityBinding { Name="IsHidden"},
            });
        }

        /// <summary>
        /// Children run between CloneBeginEditAsync and EndEditAsync, so they edit the clone before
        /// it is committed. A source that is not a DataItem returns null without running the
        /// children.
        /// </summary>
        protected async override Task<object> OnExecuteAsync(ActivityContext context)
        {
            var obj = await GetObjectSourceAsync(context, "Source").ConfigureAwait(false);
            if (obj is DataItem di)
            {
                var o = await ExecuteAsync("IsHidden", context).ConfigureAwait(false);
                // Convert.ToBoolean accepts a bool or the text "true"/"false" in any case, and
                // throws FormatException on other text. A null result means false.
                bool isHidden = Convert.ToBoolean(o ?? false);
                var excluded = await GetStringArrayAsync(context, "Excluded").ConfigureAwait(false);
                var tabFileBindings = await GetStringArrayAsync(context, "File").ConfigureAwait(false);
                string sbName = await ExecuteAsync("ObjectName", context).ConfigureAwait(false) as string;

                var clone = await di.CloneBeginEditAsync(excluded, isHidden, tabFileBindings, sbName).ConfigureAwait(false);
                clone.AcceptDuplicates = true;
                // Name is optional, so the clone is exposed to the children only when a variable
                // name is given.
                if (!String.IsNullOrEmpty(Name))
                {
                    SetValue(Name, clone);
                }
                try
                {
                    await ExecuteAsync(PropertyNameActivities, context).ConfigureAwait(false);
                    await clone.EndEditAsync().ConfigureAwait(false);
                }
                catch
                {
                    // The catch also covers EndEditAsync, so a failed commit cancels the edit as
                    // well before the exception is rethrown.
                    await clone.CancelEditAsync().ConfigureAwait(false);
                    throw;
                }
                return clone;
            }
            return null;
        }
    }
}
