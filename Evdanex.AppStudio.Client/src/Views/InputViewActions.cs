/*
 * Holds text callbacks and a read-only-with-cursor flag for an input view; this class only stores
 * them and never calls them.
 */
using System;
using Evdanex.AppStudio.Client.Views.Internal;
using Evdanex.AppStudio.Model;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
    public class InputViewActions
    {
        public Action<String> InsertTextToSelection { get; set; }
        public Action<String> OnWordTyped { get; set; }
        public Action<String> OnSetContext { get; set; }
        public Action<String> SetWord { get; set; }
        public Boolean IsReadOnlyWithCursor { get; set; }
    }
}
