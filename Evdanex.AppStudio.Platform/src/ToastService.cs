/*
 * Shows a toast as a long-duration native Android toast, using its text at index 0. The work is
 * queued through SmartDispatcher.BeginInvoke rather than run directly on the caller's thread.
 */
using Android.Content;
using Android.Widget;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime.Model;
using Xamarin.Forms;
using Evdanex.AppStudio.Threading;
using Toast = Evdanex.AppStudio.Runtime.Model.Toast;

namespace Evdanex.AppStudio.Platform.Extensions
{
    internal class ToastService : IToastService
    {
        public void Show(Toast toast)
        {
            SmartDispatcher.BeginInvoke(() =>
            {
                var context = Forms.Context;
                Android.Widget.Toast.MakeText(context, toast.GetText(0), ToastLength.Long).Show();
            }, false);
        }
    }
}
