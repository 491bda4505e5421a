/*
 * Activity indicator subclass that adds nothing to its base.
 */
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views.Internal
{
    public class RingActivityIndicator : ActivityIndicator
    {
        public RingActivityIndicator()
        {
        }
    }
}
