/*
 * Search bar whose constructor sets a transparent background; it also carries a settable
 * SearchHistoryContext string.
 */
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views.Internal
{
    public class LasSearchBar : SearchBar
    {
        public LasSearchBar()
        {
            // https://github.com/xamarin/Xamarin.Forms/issues/3750
            // https://github.com/xamarin/Xamarin.Forms/issues/7293
            BackgroundColor = Color.Transparent;
        }

        public string SearchHistoryContext { get; set; }
    }
}
