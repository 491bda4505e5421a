/*
 * Display ranges a schedule view can use: Day, Week and Month, plus an Auto option.
 */
using Evdanex.AppStudio.Client.Converters;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace Evdanex.AppStudio.Client.Views
{
    public enum ScheduleViewType
    {
        Auto,
        Day,
        Week,
        Month
    }
}
