/*
 * Lets an editor subclass read its activity as the concrete activity type T instead of the base
 * Activity.
 */
using System.ComponentModel;
using System.Diagnostics;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;
using Activity = Evdanex.AppStudio.Model.Activities.Activity;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
    public class ActivityEditor<T> : ActivityEditor where T : Activity
    {
        /// <summary>
        /// The cast runs on every read, and an activity of another type throws
        /// InvalidCastException.
        /// </summary>
        protected T Activity => (T)base.Activity;
    }
}
