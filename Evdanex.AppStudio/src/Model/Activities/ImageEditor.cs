/*
 * Opens the image editor on a SmartFile read from the Source binding and returns what the editor
 * gives back. The other bindings are evaluated into one settings object before the single editor
 * call.
 */
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model.Activities
{
    /// <summary>
    /// Opens the image editor on a SmartFile and returns the editor's result.
    /// </summary>
    [ActivityCategory(ActivityCategory.API)]
    public class ImageEditor : Activity
    {
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            // Union merges these four bindings with the base ones, dropping any that compare equal
            // to a base binding.
            return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[]
            {
                new ActivityBinding("Source", 0, int.MaxValue, true, false, false, false),
                new ActivityBinding("IsInteractive", 0, int.MaxValue, true, false, false, false),
                new ActivityBinding("Width", 0, int.MaxValue, false, false, false, false),
                new ActivityBinding("Height", 0, int.MaxValue, false, false, false, false)
            });
        }

        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            // Anything other than a SmartFile, including null, fails here before the editor opens.
            if (!(await GetObjectSourceAsync(context, "Source").ConfigureAwait(false) is IO.SmartFile image))
                throw new Exception("Source is missing (SmartFile expected)");

            var ux = context.MobileHost.ApplicationService.UserExperience;
            // A null IsInteractive falls back to false, while null Width or Height stay null. Each
            // cast unboxes, so a result of another type throws here; for example, a Width
            // evaluated as a long 300 fails the int? cast.
            var settings = new ImageEditorSettings
            {
                Image = image,
                IsInteractive = (bool?)(await ExecuteAsync("IsInteractive", context).ConfigureAwait(false)) ?? false,
                Width = (int?)(await ExecuteAsync("Width", context).ConfigureAwait(false)),
                Height = (int?)(await ExecuteAsync("Height", context).ConfigureAwait(false)),
            };

            // The editor's result is returned unchanged as the activity's result.
            return await ux.InvokeImageEditorAsync(settings).ConfigureAwait(false);
        }
    }
}
