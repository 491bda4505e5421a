/*
 * Web view holding two hooks. One is a delegate, stored in a bindable property, that
 * ExecuteJavaScriptAsync calls to evaluate script text. The other is a single registered string
 * callback that InvokeAction forwards data to.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views.Internal
{
    /// <summary>
    /// Extended WebView: callback support.
    /// </summary>
    public class LasWebView : WebView
    {
        /// <summary>
        /// OneWayToSource, so a binding on this property pushes the delegate set on the view out to
        /// the binding source.
        /// </summary>
        public static BindableProperty EvaluateJavascriptDelegateProperty = BindableProperty.Create(
            "EvaluateJavascriptAsyncDelegate",
            typeof(Func<string, Task<string>>),
            typeof(LasWebView),
            null,
            BindingMode.OneWayToSource);

        public Func<string, Task<string>> EvaluateJavascriptAsyncDelegate
        {
            get { return (Func<string, Task<string>>)GetValue(EvaluateJavascriptDelegateProperty); }
            set { SetValue(EvaluateJavascriptDelegateProperty, value); }
        }

        /// <summary>
        /// Returns null without evaluating anything when no delegate has been set.
        /// </summary>
        public async Task<string> ExecuteJavaScriptAsync(string content)
        {
            var evaluate = EvaluateJavascriptAsyncDelegate;
            if (evaluate != null)
                return await evaluate(content);
            return null;
        }

        /// <summary>
        /// Holds only one callback: registering again replaces it, and Cleanup clears it.
        /// </summary>
        private Action<string> _action;
        public void RegisterAction(Action<string> callback) => _action = callback;

        public void Cleanup() => _action = null;

        /// <summary>
        /// Called from HybridWebView.
        /// </summary>
        public void InvokeAction(string data)
        {
            // Null data is dropped, so the callback never receives null.
            if (_action == null || data == null)
                return;

            _action(data);
        }
    }
}
