/*
 * Shows HTML text in a web view, either as rendered read-only HTML or inside a TinyMCE editor page
 * loaded from the resource directory, and keeps it in step with the two-way bindable HtmlText.
 * Changes to HtmlText or IsReadOnly go through OnPropertyChanged, which waits for any pending
 * navigation and then schedules SetContentAsync through a 150 ms delayed aggregator.
 * SetContentAsync remembers the last value pushed in each mode, so a repeated value is not loaded
 * again. In edit mode, losing focus calls UpdateSourceAsync, which asks the page whether its text
 * changed and copies it back into HtmlText through Save. A second, 500 ms aggregator polls the
 * page height with JavaScript, and OnMeasure reports that height, capped at MaxControlHeight.
 */
using System;
using System.IO;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Xamarin.Forms;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Views.Internal;
using Evdanex.AppStudio.Threading;
using Evdanex.AppStudio.Model.Activities;

namespace Evdanex.AppStudio.Client.Views
{
    /// <summary>
    /// Определяет элемент управления HTML текстом. 
    /// Отличие от класса Evdanex.AppStudio.Client.HtmlBox в том, что этот класс не связан с ObjectActions,
    /// а связывается через Binding.
    /// </summary>
    public class HtmlBox : ContentView
    {
        static NLog.Logger Log = NLog.LogManager.GetLogger("HtmlBox");

        /// <summary>
        /// The change callback stores the new text and reloads the browser only when it differs
        /// from _triggerHtmlText. HtmlText_View2Model sets _triggerHtmlText before it writes
        /// HtmlText, so text read back from the editor does not reload the same content into the
        /// editor.
        /// </summary>
        public static BindableProperty HtmlTextProperty =
              BindableProperty.Create("HtmlText", typeof(string), typeof(HtmlBox), HtmlTextDefaut, BindingMode.TwoWay, null,
            (bindable, value, newValue) =>
            {
                var htmlBox = (HtmlBox)bindable;

                // A null value is stored as an empty string, so the getter never returns null
                // after a change.
                string s = newValue as string ?? "";

                htmlBox._htmlText = s;

                // The field is already updated at this point; only the reload is skipped.
                if (htmlBox._triggerHtmlText == s)
                    return;

                htmlBox._triggerHtmlText = s;

                htmlBox.OnPropertyChanged();
            });

        const string HtmlTextDefaut = "";

        /// <summary>
        /// Backing copy returned by the getter; only the change callback writes it.
        /// </summary>
        string _htmlText = HtmlTextDefaut;

        /// <summary>
        /// Last value that scheduled a load or came from the editor itself; the callback compares
        /// against it to suppress redundant reloads.
        /// </summary>
        string _triggerHtmlText = HtmlTextDefaut;

        public string HtmlText
        {
            get
            {
                return _htmlText;
            }
            set
            {
                // Equal values skip SetValue, so neither the callback nor the binding fires.
                if (_htmlText == value)
                    return;

                SetValue(HtmlTextProperty, value);
            }
        }

        /// <summary>
        /// IsReadOnly switches between rendered display and the editor page, so every change
        /// schedules a content load.
        /// </summary>
        public static BindableProperty IsReadOnlyProperty =
            BindableProperty.Create("IsReadOnly", typeof(bool), typeof(HtmlBox), IsReadOnlyDefault, BindingMode.TwoWay, null,
                (bindable, value, newValue) =>
                {
                    var htmlBox = (HtmlBox)bindable;

                    // A null value falls back to the default, which is read-only.
                    htmlBox._isReadOnly = (bool) (newValue ?? IsReadOnlyDefault);

                    htmlBox.OnPropertyChanged();
                });

        const bool IsReadOnlyDefault = true;

        bool _isReadOnly = IsReadOnlyDefault;

        public bool IsReadOnly
        {
            get
            {
                return _isReadOnly;
            }
            set
            {
                if (_isReadOnly == value)
                    return;

                SetValue(IsReadOnlyProperty, value);
            }
        }

        /// <summary>
        /// Unlike the other two properties, IsChanged only stores the flag and schedules nothing;
        /// UpdateSourceAsync sets it from the page, and HtmlText_View2Model copies nothing while it
        /// is false.
        /// </summary>
        public static BindableProperty IsChangedProperty =
           BindableProperty.Create("IsChanged", typeof(bool), typeof(HtmlBox), IsChangedDefault, BindingMode.TwoWay, null,
               (bindable, value, newValue) =>
               {
                   var htmlBox = (HtmlBox)bindable;

                   htmlBox._isChanged = (bool)(newValue ?? IsChangedDefault);
               });

        const bool IsChangedDefault = false;

        bool _isChanged = IsChangedDefault;

        public bool IsChanged
        {
            get
            {
                return _isChanged;
            }
            set
            {
                if (_isChanged == value)
                    return;

                SetValue(IsChangedProperty, value);
            }
        }

        /// <summary>
        /// The web view that becomes this control's Content; all JavaScript calls go through it.
        /// </summary>
        readonly LasWebView _browser;

        /// <summary>
        /// Polls the rendered content height and reschedules itself; see the constructor.
        /// </summary>
        readonly DelayedTaskAggregator _dtaCheckSize;

        /// <summary>
        /// Last display HTML loaded in read-only mode; null forces the next read-only load.
        /// </summary>
        string _lastValueForSetupWebBrowser = null;

        /// <summary>
        /// Last text pushed into the editor; null forces the next push.
        /// </summary>
        string _lastValueForSetupWebBrowserEditor = null;

        /// <summary>
        /// Set by ResetNavigate and cleared by the Navigated handler; WhenNavigatedAsync polls it.
        /// While it is false, waits return at once.
        /// </summary>
        bool _isNavigating;

        /// <summary>
        /// True once the TinyMCE page has loaded and initTinyMCE succeeded; the read-only branch
        /// clears it, so switching back to edit mode loads the editor page again.
        /// </summary>
        bool _isEditorLoaded;

        readonly MobileHost _mh;

        /// <summary>
        /// Загружает густой текст в HtmlBox
        /// </summary>
        async Task SetContentAsync()
        {
            if (IsReadOnly) //показываем в режим только для чтения
            {
                string value = HtmlTextAsDisplayHtml;

                // The same display HTML returns before the height check at the end, because
                // nothing was reloaded.
                if (_lastValueForSetupWebBrowser == value)
                    return;

                _lastValueForSetupWebBrowser = value;
                // The browser now shows a plain page, so the editor cache and flag are cleared;
                // the next switch to edit mode reloads TinyMCE and pushes the text again.
                _lastValueForSetupWebBrowserEditor = null;
                _isEditorLoaded = false;

                var source = new HtmlWebViewSource { Html = value };

                //iOS если не установлен baseUrl, то вычисляет его ресурсах и требуется перезагрузка пользователя для применения изменений.
                if (Device.RuntimePlatform == Device.UWP || Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.macOS)
                {
                    source.BaseUrl = EmptyBaseUrl;//"null://" - не грузить никакие файлы.
                }

                _browser.Source = source;
            }
            else
            {
                // The editor page loads once per switch into edit mode; later calls only push text
                // into it.
                if (!_isEditorLoaded)
                {
                    // Navigation is marked as pending before Source is set, so WhenNavigatedAsync
                    // waits for the Navigated event of this page.
                    ResetNavigate();

                    string url = Path.Combine(MobileHost.Configuration.ResourceDirectory, TinyMceHtmlPage);

                    _browser.Source = new UrlWebViewSource { Url = url };

                    await WhenNavigatedAsync();

                    // Editor language: pl and de pass through, zh becomes zh_CN, and any other
                    // language, for example fr, becomes en.
                    string language = _mh.Translator.Language;

                    if (language != "pl" && language != "de")
                    {
                        if (language == "zh")
                        {
                            language = "zh_CN";
                        }
                        else
                        {
                            language = "en";
                        }
                    }

                    try
                    {
                        await _browser.ExecuteJavaScriptAsync($"initTinyMCE('{language}')");
                    }
                    catch (Exception ex)
                    {
                        // A failed initialisation leaves _isEditorLoaded false, so the next call
                        // loads the editor page again.
                        Log.Warn(ex, "initTinyMCE");
                        return;
                    }

                    await Task.Delay(250);//мы хотим изменить некоторые свойства при старте, но браузер снова перезагружает страницу. 
                                          //Приходится ждать, чтобы перезагрузка не прервала текущий javaScript

                    _isEditorLoaded = true;
                }

                // Edit mode pushes the raw HtmlText, not the display conversion used in read-only
                // mode.
                string value = HtmlText;

                if (_lastValueForSetupWebBrowserEditor == value)
                    return;

                // The display cache is cleared so a later switch to read-only reloads the rendered
                // page.
                _lastValueForSetupWebBrowser = null;
                _lastValueForSetupWebBrowserEditor = value;

                // An empty value is pushed as well, so clearing HtmlText also clears the
                // editor's previous content.
                if (value != null)
                    await _browser.ExecuteJavaScriptAsync($"setContent({MobileAction.StringToExpression(value)}, 'true')");
            }

            // Reached only after new content was loaded in either mode; it schedules a height
            // measurement because the size may have changed.
            _dtaCheckSize.Execute();
        }

        /// <summary>
        /// Преобразует строку, которую вернул вызов javascript-функции в правильную строку.
        /// </summary>
        public static string JavaScriptToString(string value)
        {
            // Results of ExecuteJavaScriptAsync can arrive as quoted JavaScript literals; the
            // literal text null maps to a C# null.
            if (value == null || value == "null")
                return null;

            // Only quoted values are unescaped; anything else, such as a number, is returned
            // unchanged.
            if (value.StartsWith("\"") || value.StartsWith("'"))
            {
                char ch = value[0];

                // Drops the first and last character, taking the last one as the closing quote.
                value = value.Substring(1, value.Length - 2);

                value = value.Replace("\\n", "\n");
                value = value.Replace("\\r", "\r");
                value = value.Replace($"\\{ch}", $"{ch}");

                value = Regex.Replace(value, @"\\u(?<Value>[a-zA-Z0-9]{4})", m => (char)int.Parse(m.Groups["Value"].Value, System.Globalization.NumberStyles.HexNumber) + "");
                value = value.Replace("\\\\", "\\");
            }

            return value;
        }

        void ResetNavigate()
        {
            // Forces the editor page to reinitialise after the navigation that follows.
            _isEditorLoaded = false;
            _isNavigating = true;
        }

        async Task WhenNavigatedAsync()
        {
            // Checks the flag every 100 ms; with no navigation pending it completes at once.
            while (_isNavigating)
            {
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Сохранить данные из браузера в модель данных.
        /// </summary>
        public void Save()
        {
            // Starts the copy from view to model without waiting for it; callers that need it
            // finished await _view2ModelTask, as UpdateSourceAsync does.
            Log.Trace("Save");

            HtmlText_View2Model();
        }

        Task<string> WebView_GetEditableContentAsync()
        {
            // Calls the page's getContent function; the result is the editor's inner HTML.
            return _browser.ExecuteJavaScriptAsync("getContent()");
        }

        async void HtmlText_View2Model()
        {
            var done = new TaskCompletionSource<bool>();
            // The task is published before any early return, and the finally block completes it,
            // so anyone awaiting it always resumes.
            _view2ModelTask = done.Task;

            try
            {
                // Only a loaded editor in edit mode has content to copy back.
                if (!_isEditorLoaded || IsReadOnly)
                    return;

                if (!IsChanged)
                    return;

                string innerRawValue = await WebView_GetEditableContentAsync();

                string value = "<html>" + innerRawValue + "</html>";

                // The model may hold the text either wrapped or unwrapped, so both forms count as
                // unchanged.
                if (HtmlText == innerRawValue || HtmlText == value)
                    return;

                // The caches and trigger are set before HtmlText is assigned, so the change
                // callback sees an equal trigger value and the editor is not reloaded with its own
                // text.
                _lastValueForSetupWebBrowser = null;
                _lastValueForSetupWebBrowserEditor = value;

                _triggerHtmlText = value;

                HtmlText = value;
            }
            catch
            {
            }
            finally
            {
                done.TrySetResult(true);
            }
        }

        /// <summary>
        /// Starts completed, so UpdateSourceAsync can await it before Save has ever run.
        /// </summary>
        Task _view2ModelTask = Task.CompletedTask;

        async void OnPropertyChanged()
        {
            try
            {
                // Waits out a pending navigation so a new load does not interrupt the editor page
                // while it is loading.
                await WhenNavigatedAsync().ConfigureAwait(false);

                // A hidden control skips the load; a later property change while it is visible
                // loads the content.
                if (IsVisible)
                    _dtaSetContent.Execute(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Batches content loads requested by property changes within 150 ms.
        /// </summary>
        readonly DelayedTaskAggregator _dtaSetContent;

        /// <summary>
        /// Forwards messages from the page's JavaScript to WhenNotified subscribers.
        /// </summary>
        readonly Subject<string> _whenNotified = new Subject<string>();

        public HtmlBox(MobileHost mh, bool javaScriptNotifyEnabled = false)
        {
            _mh = mh;

            _browser = new LasWebView();

            // Without this flag no action is registered, so WhenNotified never emits.
            if (javaScriptNotifyEnabled)
            {
                _browser.RegisterAction(s =>
                {
                    _whenNotified.OnNext(s);
                });
            }

            // Load errors are logged and also shown to the user through the host's task service.
            _dtaSetContent = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(150), async () =>
            {
                try
                {
                    await SetContentAsync();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Content error");
                    ApplicationService.Browser.MobileHost.Task.ShowException(ex);
                }
            });

            // These counters are captured by the height-check closure, so they persist between its
            // runs for this instance.
            int sizeDelta = 0;
            int przyrostCount = 0;

            int emptyCount = 0;

            _dtaCheckSize = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(500), async () =>
                {
                    // Edit mode measures the editor container, display mode the scroll height of
                    // the whole document.
                    string expr = _isEditorLoaded ? "tinymce.activeEditor.editorContainer.clientHeight+''" :
                                                    "document.documentElement.scrollHeight+''";//вычисляем высоту занятую текстом

                    string resStr;

                    try
                    {
                        resStr = await _browser.ExecuteJavaScriptAsync(expr);
                    }
                    catch
                    {
                        // A failed call is treated like an unparseable result.
                        resStr = string.Empty;
                    }

                    if (int.TryParse(resStr, out int res))
                    {
                        // Heights are capped at 3072 units.
                        if (res > MaxControlHeight)
                            res = MaxControlHeight;

                        int delta = res - _lastContentHeight;

                        // Limits growth in display mode: sizeDelta sums the increases and
                        // przyrostCount counts them. With 30 units of growth on each poll, four
                        // growths give 120 and 4, and the fifth growth resets both counters and
                        // stops polling without applying the new height.
                        if (delta > 0 && !_isEditorLoaded)
                        {
                            if (sizeDelta > 100 && przyrostCount > 3)
                            {
                                sizeDelta = 0;
                                przyrostCount = 0;
                                return;
                            }

                            sizeDelta += delta;

                            int tmp = przyrostCount;
                            przyrostCount = tmp + 1;
                        }
                        else
                        {
                            // Shrinking, an unchanged height or edit mode resets the growth
                            // counters.
                            sizeDelta = 0;
                            przyrostCount = 0;
                        }

                        if (_lastContentHeight != res)
                        {
                            _lastContentHeight = res;
                            // Only a changed height remeasures the control; OnMeasure picks up
                            // _lastContentHeight.
                            InvalidateMeasure();//пересчитываем высоту элемента
                        }

                        // Reschedules itself, so polling repeats every 500 ms until the growth
                        // rule stops it or another event restarts it.
                        _dtaCheckSize.Execute();
                    }
                    else
                    {
                        // Unparseable results are retried while emptyCount is 2 or less; the count
                        // is only ever incremented.
                        if (emptyCount > 2)
                            return;

                        int tmp = emptyCount;
                        emptyCount = tmp + 1;

                        _dtaCheckSize.Execute();
                    }
                });

            ViewBuilder.RegisterUpdateSource(this);

            _browser.Focused += _browser_Focused;

            _browser.Unfocused += _browser_Unfocused;

            _browser.Navigated += _browser_Navigated;

            // Links starting with http, which includes https, open in the system browser and are
            // cancelled here; other schemes load normally. Cancel is set even if OpenUri throws.
            _browser.Navigating += (s, e) =>
            {
                if (!e.Url.ToLower().StartsWith("http"))
                    return;

                try
                {
                    Device.OpenUri(new Uri(e.Url));
                }
                catch
                { }

                e.Cancel = true;
            };

            Content = _browser;

            // Schedules the first content load for the default values.
            OnPropertyChanged();
        }

        void _browser_Focused(object sender, FocusEventArgs e)
        {
            _dtaCheckSize.Execute();
        }

        void _browser_Navigated(object sender, WebNavigatedEventArgs e)
        {
            // Releases any WhenNavigatedAsync wait, then measures the new page.
            _isNavigating = false;
            _dtaCheckSize.Execute();
        }

        async void _browser_Unfocused(object sender, FocusEventArgs e)
        {
            try
            {
                if (e.IsFocused)
                    return;

                // Losing focus is where edited text is committed back to HtmlText.
                await UpdateSourceAsync();
            }
            catch
            {
            }
        }

        public async Task UpdateSourceAsync()
        {
            try
            {
                if (IsReadOnly)
                    return;

                // IsChanged must be set before Save, because HtmlText_View2Model copies nothing
                // while it is false.
                IsChanged = (await _browser.ExecuteJavaScriptAsync("getIsChanged()")) == "true";

                Save();

                // Awaiting the task Save published means HtmlText holds the editor's content when
                // this returns.
                await _view2ModelTask;
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "JS update source error");
            }
        }

        public IObservable<string> WhenNotified
        {
            get { return _whenNotified; }
        }

        /// <summary>
        /// Height requested before the first measurement arrives.
        /// </summary>
        int _lastContentHeight = 16;

        const int MaxControlHeight = 3072;

        /// <summary>
        /// Пустой url для webView
        /// </summary>
        public const string EmptyBaseUrl = "null://";

        /// <summary>
        /// Keeps the base width and replaces the requested height with the last measured content
        /// height.
        /// </summary>
        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            var measure = base.OnMeasure(widthConstraint, heightConstraint);

            if (_lastContentHeight >= 0)
            {
                measure.Request = new Size(measure.Request.Width, _lastContentHeight);
            }

            return measure;
        }

        #region html in web browser

        const string TinyMceHtmlPage = "tinymce/HtmlBoxPage.html";

        /// <summary>
        /// HTML text gets target='_blank' on each link and a UTF-8 meta tag. Blank text becomes a
        /// paragraph holding a non-breaking space. Any other plain text goes through
        /// Text.ConvertTextToHtml. Example: &lt;p&gt;x&lt;/p&gt; has no html or head tag, so it
        /// becomes &lt;html&gt;&lt;HEAD&gt;&lt;meta …&gt;&lt;p&gt;x&lt;/p&gt;&lt;/html&gt;.
        /// </summary>
        string HtmlTextAsDisplayHtml
        {
            get
            {
                string text = HtmlText;

                string value;

                if (CheckIsHtml(text))
                {
                    value = text
                        .Replace("<a ", "<a target='_blank' ")
                        .Replace("<A ", "<a target='_blank' ");

                    // Only exact upper-case or lower-case tags match; a mixed-case tag such as
                    // <Html> falls through to the wrapping branch.
                    if (value.IndexOf("<HEAD>") != -1)
                    {
                        value = value.Replace("<HEAD>", "<HEAD><meta http-equiv='Content-Type' content='text/html;charset=UTF-8'>");
                    }
                    else if (value.IndexOf("<head>") != -1)
                    {
                        value = value.Replace("<head>", "<HEAD><meta http-equiv='Content-Type' content='text/html;charset=UTF-8'>");
                    }

                    if (value.IndexOf("<HTML>") != -1)
                    {
                        value = value.Replace("<HTML>", "<HTML><HEAD><meta http-equiv='Content-Type' content='text/html;charset=UTF-8'></HEAD>");
                    }
                    else if (value.IndexOf("<html>") != -1)
                    {
                        value = value.Replace("<html>", "<html><HEAD><meta http-equiv='Content-Type' content='text/html;charset=UTF-8'></HEAD>");
                    }
                    else
                    {
                        value = "<html>" + "<HEAD><meta http-equiv='Content-Type' content='text/html;charset=UTF-8'>" + value + "</html>";
                    }
                }
                else
                {
                    if (text == null || text.Trim().Length == 0)
                    {
                        value = "<p>&nbsp;</p>";
                    }
                    else
                    {
                        return Text.ConvertTextToHtml(text, true);
                    }
                }

                return value;
            }
        }

        /// <summary>
        /// Null gives false. Trailing Type: markers decide first, and otherwise the trimmed text is
        /// HTML when it starts with a less-than sign. The &lt;BR&gt;Type: MULTIPART checks must
        /// come before the plain MULTIPART ones, which also match them: text ending in
        /// &lt;BR&gt;Type: MULTIPART/MIXED is HTML, while the same text without &lt;BR&gt; is not.
        /// </summary>
        public static bool CheckIsHtml(string body)
        {
            bool isHtml = false;

            if (body != null)
            {
                var text = body.Trim();

                if (text.EndsWith("Type: TEXT/HTML") || text.EndsWith("<BR>Type: MULTIPART/ALTERNATIVE") || text.EndsWith("<BR>Type: MULTIPART/MIXED"))
                {
                    isHtml = true;
                }
                else if (text.EndsWith("Type: TEXT/PLAIN") || text.EndsWith("Type: MULTIPART/ALTERNATIVE") || text.EndsWith("Type: MULTIPART/MIXED"))
                {
                    isHtml = false;
                }
                else
                {
                    isHtml = text.StartsWith("<");
                }

            }

            return isHtml;
        }

        #endregion
    }
}
