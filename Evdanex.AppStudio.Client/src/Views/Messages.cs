using NLog;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
    /// <summary>
    /// Messages a view shows to the user when it has no host at hand.
    /// </summary>
    internal static class Messages
    {
        private static readonly Logger Log = LogManager.GetLogger("Messages");

        /// <summary>
        /// Logs the error and shows it in an alert over the current page; without a page (before
        /// start-up ends) it is only logged.
        /// </summary>
        public static void ShowError(string message)
        {
            Log.Error(message);
            var page = Application.Current?.MainPage;
            if (page == null)
            {
                return;
            }
            _ = page.DisplayAlert(string.Empty, message, "OK");
        }
    }
}
