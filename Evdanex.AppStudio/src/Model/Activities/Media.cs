/*
 * Runs one media command per execution, picked at run time from the evaluated Action binding,
 * against a media player that is looked up by the activity's Name. The Load, ConfigureFilters and
 * Play actions read the Source and Filters bindings and push them into that player. The state and
 * control actions read or change the player directly. GetFilter instead builds a filter object
 * from Source, which can then be supplied to later executions through the Filters binding. The
 * player is never stored on the activity and is fetched afresh by each action.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model.Activities
{
    /// <summary>
    /// Represents an activity that controls media playback and its filters.
    /// </summary>
    [ActivityCategory(ActivityCategory.API)]
    public class Media : Activity
    {
        /// <summary>
        /// Load the media from the Source property.
        /// </summary>
        public const String ActionLoad = "Load";

        /// <summary>
        /// Configure the media filters with the Filters property.
        /// </summary>
        public const String ActionConfigureFilters = "ConfigureFilters";

        /// <summary>
        /// Play the loaded media.
        /// </summary>
        public const String ActionPlay = "Play";

        /// <summary>
        /// Pause the playback.
        /// </summary>
        public const String ActionPause = "Pause";

        /// <summary>
        /// Stop the playback.
        /// </summary>
        public const String ActionStop = "Stop";

        /// <summary>
        /// Get a filter instance based on the Source property.
        /// </summary>
        public const String ActionGetFilter = "GetFilter";

        /// <summary>
        /// Enable the filters.
        /// </summary>
        public const String ActionEnableFilters = "EnableFilters";

        /// <summary>
        /// Disable the filters.
        /// </summary>
        public const String ActionDisableFilters = "DisableFilters";

        /// <summary>
        /// Retrieves if the filters are enabled.
        /// </summary>
        public const String ActionGetFiltersEnabled = "GetFiltersEnabled";

        /// <summary>
        /// Retrieves the play state of the audio.
        /// </summary>
        public const String ActionGetPlayState = "GetPlayState";

        /// <summary>
        /// Get the output device.
        /// </summary>
        public const String ActionGetOutputDevice = "GetOutputDevice";

        /// <summary>
        /// Get the media player.
        /// </summary>
        public const String ActionGet = "Get";

        /// <summary>
        /// Gets the activity default bindings.
        /// </summary>
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
            => base.OnGetDefaultActivityBindings().Union(new[]{
                new ActivityBinding(nameof(Action), 0, int.MaxValue, true, false, false, false),
                new ActivityBinding(nameof(Name), 0, int.MaxValue, false, false, false, false),
                new ActivityBinding("Source", 0, int.MaxValue, false, false, false, false),
                new ActivityBinding("Filters", 0, int.MaxValue, false, false, false, false),
                new ActivityBinding("IsRemote", 0, int.MaxValue, false, false, false, false),
            });

        /// <summary>
        /// Action to be performed on the media.
        /// </summary>
        public String Action
        {
            // Returns null when no Action property has been set, not an empty string.
            get => GetSimpleProperty(nameof(Action))?.SerializedValue;
            // The value is stored as text, so the dispatch below compares it as a plain string.
            set => this.SetSimpleProperty(nameof(Action), value, MobileObjectType.Text);
        }

        /// <summary>
        /// Actions available for this activity.
        /// </summary>
        public static String[] Actions { get; } = new[] {
            ActionGetFilter,
            ActionLoad,
            ActionConfigureFilters,
            ActionPlay,
            ActionPause,
            ActionStop,
            ActionEnableFilters,
            ActionDisableFilters,
            ActionGetFiltersEnabled,
            ActionGetPlayState,
            ActionGetOutputDevice,

            ActionGet
        };

        /// <summary>
        /// Execute the activity asynchronously.
        /// </summary>
        /// <param name="context">Activity execution context.</param>
        protected override async Task<Object> OnExecuteAsync(ActivityContext context)
        {
            // The Action binding is evaluated, not just read from the property, so its value can
            // come from an expression. A result that is not a String becomes null, matches no
            // case, and ends in the null return at the bottom.
            switch (await this.ExecuteAsync(nameof(Action), context).ConfigureAwait(false) as String)
            {
                case Media.ActionGetFilter:
                    {
                        // Only a Name of "AncientAudio" produces a filter. Any other Name,
                        // including null, returns null at once.
                        switch (this.Name)
                        {
                            case "AncientAudio":
                                {
                                    // Source must evaluate to a DataItem. Any other value leaves
                                    // the switch without returning and falls to the final null
                                    // return.
                                    switch (await this.ExecuteAsync("Source", context).ConfigureAwait(false))
                                    {
                                        case DataItem item:
                                            {
                                                // The remote path is taken only when IsRemote
                                                // evaluates to a Boolean true. A missing value, a
                                                // non-Boolean value or false all lead to the local
                                                // CreateAsync branch.
                                                if ((await this.ExecuteAsync("IsRemote", context).ConfigureAwait(false) is Boolean isRemote) && isRemote)
                                                {
                                                    // Only the integer ConfigurationId is taken from the
                                                    // item here. It is passed to CreateRemoteAsync
                                                    // together with the context's MobileHost.
                                                    var id = await item.GetIntegerAsync("ConfigurationId").ConfigureAwait(false);
                                                    // The created filter is returned as the activity's
                                                    // result, so a later ConfigureFilters or Play
                                                    // execution can receive it through Filters.
                                                    return await Evdanex.AppStudio.Runtime.Media.AncientAudioFilter
                                                        .CreateRemoteAsync(context.MobileHost, id)
                                                        .ConfigureAwait(false);
                                                }
                                                else
                                                    return await Evdanex.AppStudio.Runtime.Media.AncientAudioFilter
                                                        .CreateAsync(item, 44100)
                                                        .ConfigureAwait(false);
                                            }
                                    }
                                }
                                break;

                            default:
                                return null;
                        }
                                // Reached only when Source was not a DataItem. It leaves the outer
                                // switch, so the method returns null.
                                break;

                    }
                case Media.ActionLoad:
                    {
                        var player = GetMediaPlayer();
                        // A Byte[] is loaded synchronously and a SmartFile asynchronously. A
                        // Source of any other type, or null, loads nothing and leaves the player
                        // as it was.
                        switch (await this.ExecuteAsync("Source", context).ConfigureAwait(false))
                        {
                            case Byte[] buffer:
                                player.LoadAudio(buffer);
                                break;

                            case SmartFile file:
                                await player.LoadAsync(file).ConfigureAwait(false);
                                break;
                        }
                        player = null;
                    }
                    break;

                case Media.ActionConfigureFilters:
                    {
                        var player = GetMediaPlayer();

                        // Elements of the array that do not implement IMediaFilter are silently
                        // dropped. For example, three items where one is a string configure two
                        // filters.
                        switch (await this.GetArrayAsync(context, "Filters").ConfigureAwait(false))
                        {
                            case Object[] filters:
                                player.ConfigureFilters(filters.OfType<Evdanex.AppStudio.Runtime.Media.IMediaFilter>().ToArray());
                                break;

                            // A null Filters result clears the player's filters by passing an
                            // empty array. A non-null result that is not an Object[] changes
                            // nothing.
                            case null:
                                player.ConfigureFilters(new Evdanex.AppStudio.Runtime.Media.IMediaFilter[0]);
                                break;
                        }

                        player = null;
                    }
                    break;

                case ActionPlay:
                    {
                        var player = GetMediaPlayer();

                        // The Source load here matches the Load action, so Play can load and start
                        // in one execution.
                        switch (await this.ExecuteAsync("Source", context).ConfigureAwait(false))
                        {
                            case Byte[] buffer:
                                player.LoadAudio(buffer);
                                break;

                            case SmartFile file:
                                await player.LoadAsync(file).ConfigureAwait(false);
                                break;
                        }

                        // Unlike ConfigureFilters, a null Filters result has no case here, so the
                        // player keeps the filters it already had. With both Source and Filters
                        // null, Play just restarts whatever was loaded earlier.
                        switch (await this.GetArrayAsync(context, "Filters").ConfigureAwait(false))
                        {
                            case Object[] filters:
                                player.ConfigureFilters(filters.OfType<Evdanex.AppStudio.Runtime.Media.IMediaFilter>().ToArray());
                                break;
                        }

                        // Play is called only after loading and filter setup, so it starts with
                        // the new media and filters.
                        player.Play();

                        player = null;
                    }
                    break;

                case Media.ActionPause:
                    {
                        GetMediaPlayer().Pause();
                    }
                    break;

                case Media.ActionStop:
                    {
                        GetMediaPlayer().Stop();
                    }
                    break;

                case Media.ActionEnableFilters:
                    {
                        // Only the enabled flag changes. The configured filter list is kept, so
                        // enabling again later restores the same filters.
                        GetMediaPlayer().FiltersEnabled = true;
                    }
                    break;

                case Media.ActionDisableFilters:
                    {
                        GetMediaPlayer().FiltersEnabled = false;
                    }
                    break;

                case Media.ActionGetFiltersEnabled:
                    {
                        return GetMediaPlayer().FiltersEnabled;
                    }

                case Media.ActionGetPlayState:
                    {
                        // The play state is returned as its string form rather than as the value
                        // itself.
                        return GetMediaPlayer().PlayState.ToString();
                    }

                case Media.ActionGetOutputDevice:
                    {
                        // The output device is awaited and returned as the activity's result.
                        return await GetMediaPlayer().GetOutputDeviceAsync().ConfigureAwait(false);
                    }

                case Media.ActionGet:
                    {
                        // Returns the player object itself, so later steps can use its members
                        // directly.
                        return GetMediaPlayer();
                    }

            }
            // Reached by actions that only cause side effects, by an unknown or non-string Action,
            // and by GetFilter when Source is not a DataItem.
            return null;
        }

        /// <summary>
        /// Resolves the MediaManager from the global service provider on every call and asks it for
        /// the player keyed by Name. A null Name is turned into an empty key.
        /// </summary>
        private Evdanex.AppStudio.Extensions.MediaPlayer GetMediaPlayer()
            => Evdanex.AppStudio.Extensions.DependencyInjection.ServiceProvider.Instance.GetServices<Evdanex.AppStudio.Extensions.MediaManager>(true).GetPlayer(this.Name ?? "");
    }
}
