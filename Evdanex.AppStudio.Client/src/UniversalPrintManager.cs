/*
 * Prints either the current data item or the current list page. It either hands off to a lazily
 * created native print manager or writes an HTML file and launches it. The two commands route into
 * ShowDialogAsync or print the current item directly. ShowDialogAsync may show a flyout where the
 * user picks what to print and, for lists, a maximum count. BuildHtmlFileAsync runs on a
 * background dispatcher and writes print.html into the application storage path. PrintListAsync
 * renders the current list query's items for the list option.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using static Evdanex.AppStudio.Client.Views.RootFrame;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.Text;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Threading;
using Xamarin.Forms;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;
using Picker = Evdanex.AppStudio.Client.Views.Picker;

namespace Evdanex.AppStudio.Client
{
    /// <summary>
    /// View model that implements IPrintManager. Before delegating, it sets the same DataItem,
    /// IsListPage and PrintCommand members on the native manager.
    /// </summary>
    public class UniversalPrintManager: ViewModelBase, IPrintManager
    {
        /// <summary>
        /// Equal values return early. A change raises notification only for IsActive, which is
        /// derived from this field.
        /// </summary>
        public Runtime.DataItem DataItem
        {
            get { return _dataItem; }
            set
            {
                if (_dataItem == value)
                    return;
                _dataItem = value;
                OnPropertyChanged(nameof(IsActive));
            }
        }
        Runtime.DataItem _dataItem;

        /// <summary>
        /// Equal values return early. A change raises notification only for IsActive, which is
        /// derived from this field.
        /// </summary>
        public bool IsListPage
        {
            get { return _isListPage; }
            set
            {
                if (_isListPage == value)
                    return;
                _isListPage = value;
                OnPropertyChanged(nameof(IsActive));
            }
        }
        bool _isListPage;

        /// <summary>
        /// True when there is an item to print or the page is a list. For example, a list page with
        /// no item still gives true.
        /// </summary>
        public bool IsActive
        {
            get { return _dataItem != null || _isListPage; }
        }

        public ICommand PrintCommand
        {
            get; private set;
        }
        public ICommand PrintCurrentDataItemCommand
        {
            get; private set;
        }

        public UniversalPrintManager()
        {
            PrintCommand = DelegateCommand.CreateWeak(
                async _ =>
                {
                    await ShowDialogAsync().ConfigureAwait(false);
                });

            // Skips the dialog and prints all tabs of DataItem. The list count of 0 matters only
            // for the list type, so it is unused here. The native hand-off forces IsListPage to
            // false because a single item is printed.
            PrintCurrentDataItemCommand = DelegateCommand.CreateWeak(
                async _ =>
                {
                    var di = DataItem;
                    if (di == null)
                        return;
                    // The item's own host is preferred, with the current page's service host as a
                    // fallback. Without any host the command does nothing.
                    var mh = di.MobileHost ?? PageState.Current?.Service?.MobileHost;
                    if (mh == null)
                        return;

                    if (mh.Application.UseNativePrintManager)
                    {
                        var rm = NativePrintManager;
                        if (rm != null)
                        {
                            rm.DataItem = di;
                            rm.IsListPage = false;
                            rm.PrintCommand.Execute(null);
                            return;
                        }
                    }

                    await BuildHtmlFileAsync(mh, di, ContentTypeAllTabs, 0).ConfigureAwait(false);
                });
        }

        private async Task ShowDialogAsync()
        {
            var di = DataItem;
            // di may be null on a list page, so every later use of it is guarded.
            var mh = di?.MobileHost ?? PageState.Current?.Service?.MobileHost;

            if (mh != null)
            {
                if (mh.Application.UseNativePrintManager)
                {
                    var rm = NativePrintManager;
                    if (rm != null)
                    {
                        rm.DataItem = di;
                        rm.IsListPage = IsListPage;
                        rm.PrintCommand.Execute(null);
                        return;
                    }
                }

                // isOnlyView is set only when the form view is not among the object's views and
                // the list view has more than one tab styled "Tab". Only in that case is the
                // current-tab option offered.
                bool isOnlyView = false;
                if (di != null)
                {
                    var view = await di.GetViewAsync(MobileObjectViewType.Form).ConfigureAwait(false);
                    if (view != null && !di.MobileObject.Views.Contains(view))
                    {
                        view = await di.GetViewAsync(MobileObjectViewType.List).ConfigureAwait(false);
                        isOnlyView =  view != null && view.ViewTabs.Count > 1 && view.StyleName == "Tab";
                    }
                }

                // With no tab choice and no list page there is nothing to choose, so all tabs
                // print straight away. If di is also null, nothing happens.
                if (!isOnlyView && !_isListPage)
                {
                    if (di != null)
                        await BuildHtmlFileAsync(mh, di, ContentTypeAllTabs, 100).ConfigureAwait(false);
                    return;
                }

                var mainStack = new StackLayout { Margin = 10 };
                CommonDesigner.AppendHeader(mainStack, mh.Translator["!PrintTaskOption.Content"], "Header");

                var pickerList = new List<PickerItem<string>>();
                // Adds a picker entry whose value is a content type id and whose text is
                // translated through the host.
                void appendType(string id, string tid)
                {
                    pickerList.Add(new PickerItem<string> { Value = id, DisplayText = mh.Translator[tid] });
                }

                // The current-tab option, when present, is listed before all tabs; the list option
                // always comes last.
                if (di != null)
                {
                    if (isOnlyView)
                        appendType(ContentTypeCurrentTab, "!PrintTaskOption.Content.CurrentTab");
                    appendType(ContentTypeAllTabs, "!PrintTaskOption.Content.AllTabs");
                }

                if (_isListPage)
                    appendType(ContentTypeList, "!PrintTaskOption.Content.List");

                var pContent = Picker.Create(pickerList);
                // Defaults to all tabs when an item exists, otherwise to the list, which must then
                // be in the picker because the page is a list page.
                pContent.SetSelectedValue<string>(di != null ? UniversalPrintManager.ContentTypeAllTabs : UniversalPrintManager.ContentTypeList);
                mainStack.Children.Add(pContent);
                pContent.Margin = new Thickness(0, 0, 0, 10);

                // The count section stays hidden unless the list content type is selected.
                var spCount = new StackLayout { IsVisible = false };
                mainStack.Children.Add(spCount);

                CommonDesigner.AppendHeader(spCount, mh.Translator["!BulkImport.MaxCount"], "Header");

                // Only 100 or 200 can be chosen, with 100 selected by default.
                var countList = new List<string> { "100", "200" }.Select(v => new PickerItem<string> { Value = v, DisplayText = v }).ToList();

                var pCount = Picker.Create(countList);
                pCount.SetSelectedValue<string>("100");
                spCount.Children.Add(pCount);
                pCount.Margin = new Thickness(0, 0, 0, 10);

                // Toggles the count section. It runs once immediately to set the initial
                // visibility and again on every selection change.
                void update()
                {
                    var v = pContent.GetSelectedValue<string>();
                    spCount.IsVisible = v == ContentTypeList;
                }

                pContent.SelectedIndexChanged += (s, e) => update();
                update();

                var f = RootFrame.Current.CreateFlyout();
                var bOK = new MobileButton
                {
                    SystemImage = SystemImage.Print,
                    Text = mh.Translator["!Menu.PrintFromViewer"],
                    Command = DelegateCommand.CreateWeak(
                        async a =>
                        {
                            // The flyout is closed before the build starts, so it does not stay
                            // open while progress is shown.
                            f.Close();
                            // The count is always parsed from its picker, even for tab types where
                            // BuildHtmlFileAsync ignores it.
                            await BuildHtmlFileAsync(mh, di, pContent.GetSelectedValue<string>(), int.Parse(pCount.GetSelectedValue<string>())).ConfigureAwait(false);
                        }, mh: mh)
                };
                mainStack.Children.Add(bOK);
                f.Show(new SmartGrid { BackgroundColor = MobileView.SystemBackgroundColor.GetColor(), Content = mainStack }, true, false);
            }
        }

        /// <summary>
        /// Used only for the current-tab type to select which tab's dynamic view to print.
        /// </summary>
        public int TabIndex { get; internal set; }

        public static Func<IPrintManager> NativePrintManagerCreator { get; set; }
        /// <summary>
        /// Created on first access and cached in a static field shared by all instances. If the
        /// creator returns null, it is called again on the next access. If no creator is set, the
        /// result is null and callers fall back to HTML.
        /// </summary>
        public static IPrintManager NativePrintManager
        {
            get
            {
                if (_nativePrintManager == null && NativePrintManagerCreator != null)
                {
                    _nativePrintManager = NativePrintManagerCreator();
                }
                return _nativePrintManager;
            }
        }
        static IPrintManager _nativePrintManager;

        /// <summary>
        /// These ids are picker values in the dialog and are compared in BuildHtmlFileAsync to
        /// choose what to render.
        /// </summary>
        const string ContentTypeCurrentTab = "CurrentTab";
        const string ContentTypeAllTabs = "AllTabs";
        const string ContentTypeList = "List";

        /// <summary>
        /// Builds print.html on a background dispatcher and launches it. For the list type,
        /// listCount limits the items fetched; otherwise di's form view is rendered.
        /// </summary>
        Task BuildHtmlFileAsync(MobileHost mh, DataItem di, string type, int listCount)
        {
            return SmartDispatcher.RunBackgroundAsync(
                async () =>
                {
                    // Begin is paired with End in the finally block, so progress ends even when
                    // rendering or writing throws.
                    mh.Progress.Begin();
                    try
                    {
                        // A fixed file name is used, so each print overwrites the previous file.
                        var path = Path.Combine(mh.ApplicationService.StoragePath, "print.html");
                        var settings = new HtmlWriter.Settings(mh) { IsFullHtml = true, IsPrint = true };

                        HtmlWriter hw;

                        if (type == ContentTypeList)
                        {
                            hw = new HtmlWriter(settings);
                            await PrintListAsync(mh, listCount, hw).ConfigureAwait(false);
                            hw.WritePrintScript();
                            File.WriteAllText(path, hw.ToString());
                        }
                        else
                        {
                            // For the current tab, builds a "System.Dynamic:" view name carrying a
                            // Tab value equal to TabIndex, for example Tab 2. Other types pass
                            // null, which requests the default form view.
                            var vn = type == ContentTypeCurrentTab ? ("System.Dynamic:" + QueryString.Create(null).SetValue("Tab", TabIndex)) : null;
                            string fileContent = null;

                            var vh = await di.GetViewAsync(MobileObjectViewType.Form, vn).ConfigureAwait(false);
                            // Shortcut for a form that is just one HTML property. It applies only
                            // with exactly one untitled tab, one untitled section and one
                            // headerless data item. In that case the stored HTML is printed as it
                            // is, with a print script added, instead of being wrapped by
                            // HtmlWriter.
                            if (vh != null && vh.ViewTabs.Count == 1)
                            {
                                var vhTab = vh.ViewTabs[0];
                                if (vhTab.tidDisplayName == null && vhTab.ViewSections.Count == 1)
                                {
                                    var vhTabSection = vhTab.ViewSections[0];
                                    if (vhTabSection.tidDisplayName == null && vhTabSection.ViewItems.Count == 1)
                                    {
                                        if (vhTabSection.ViewItems[0] is ViewItemData vidh && vidh.tidHeader == null)
                                        {
                                            var dip = di[vidh.PropertyName, false];
                                            if (dip.Metadata.TypeInfoAsText?.IsHtml == true &&
                                                await dip.GetValueAsync(null).ConfigureAwait(false) is string s)
                                            {
                                                var insertAt = -1;
                                                // Searches from the right for the last closing body
                                                // tag, ignoring case and allowing whitespace inside
                                                // the tag. If none is found, it searches for the
                                                // last closing html tag.
                                                var m = Regex.Match(s, "</\\s*body\\s*>", RegexOptions.RightToLeft | RegexOptions.IgnoreCase);
                                                if (m.Success)
                                                {
                                                    insertAt = m.Index;
                                                }
                                                else
                                                {
                                                    m = Regex.Match(s, "</\\s*html\\s*>", RegexOptions.RightToLeft | RegexOptions.IgnoreCase);
                                                    if (m.Success)
                                                    {
                                                        insertAt = m.Index;
                                                    }
                                                }

                                                // For "<html>…</body></html>" the script goes just
                                                // before "</body>". If neither tag is found
                                                // (insertAt stays -1) or the tag starts at index 0,
                                                // nothing is inserted and the HtmlWriter path below
                                                // is used.
                                                if (insertAt > 0)
                                                {
                                                    fileContent = s.Insert(insertAt, ("<script type=\"text/javascript\">window.onload = function() { window.print(); }</script>"));
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Reached whenever the single-HTML shortcut did not apply or found no
                            // closing tag.
                            if (fileContent == null)
                            {
                                hw = new HtmlWriter(settings);
                                await hw.WriteViewAsync(di, MobileObjectViewType.Form, vn).ConfigureAwait(false);
                                hw.WritePrintScript();
                                fileContent = hw.ToString();
                            }

                            File.WriteAllText(path, fileContent);
                        }

                        // Opens the written file through the platform's user experience service.
                        mh.ApplicationService.UserExperience.LaunchFile(path, "print.html", true);
                    }
                    finally
                    {
                        mh.Progress.End();
                    }
                });
        }

        /// <summary>
        /// Public and static, so other code can write list items into its own HtmlWriter. It writes
        /// nothing unless a current query exists.
        /// </summary>
        public static async Task PrintListAsync(MobileHost mh, int listCount, HtmlWriter hw)
        {
            // Takes the list view model registered under the empty key and reuses its current
            // loader's query and filter.
            var dl = mh.View.GetObjectListViewModel("")?.CurrentDataLoader;
            var mq = dl?.CurrentQuery;
            if (mq != null)
            {
                // The request is limited to listCount items, such as 100 or 200 from the dialog,
                // and asks for direct online data.
                var dc = await mh.Data.GetDataAsync(new GetDataRequest { Query = mq, Count = listCount, Filter = dl.CurrentFilter, IsDirectOnline = true });

                var count = 0;
                var isFirst = true;
                // A horizontal separator goes between items but not before the first, so three
                // items produce two separators.
                foreach (var did in await dc.ToListAsync())
                {
                    if (isFirst)
                    {
                        isFirst = false;
                    }
                    else
                    {
                        hw.WriteHorizontalSeparator();
                    }

                    await hw.WriteViewAsync(did, MobileObjectViewType.List, null);
                    ++count;

                    // The progress status shows the running number of items written so far.
                    mh.Progress.Report(new MobileTaskProgress { Status = $"{count}" });
                }
            }
        }
    }
}
