/*
 * Tests the record and list pages on the headless phone: workflow dialogs that cancel on Back,
 * report translated validation errors and commit; a workflow message shown after its dialog; a
 * cancelled request that shows nothing; the count of the local changes list; DataLoader's record
 * count; and the format of logged errors. The helpers imported from ClientViewsTests install the
 * application (InstallAsync), store records (StoreAsync), and walk the visual tree (Descendants,
 * Texts). UI actions run through HeadlessPlatform.InvokeAsync. Waits hand Phone.WaitForAsync a
 * selector that returns null until the expected page or element appears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Client.Pages;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Data;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static Evdanex.AppStudio.Tests.ClientViewsTests;

namespace Evdanex.AppStudio.Tests
{
    /// <summary>
    /// The messages, counts and dialogs of the record and list pages on the headless phone, for an
    /// application installed locally (the helpers of ClientViewsTests start the phone and install it).
    /// </summary>
    [Collection("ApplicationServices")] // one phone and one storage configuration: these tests take turns
    public sealed class MessagesTests
    {
        /// <summary>An application with orders (an amount; new, summary and list row views, a list) and the local changes.</summary>
        private static MobileApplication CreateApplication(string name)
        {
            var order = new MobileObject { Name = "Order" };
            order.Properties.Add(new MobileObjectProperty { Name = "Number", Type = MobileObjectType.Text, IsPrimaryKey = true });
            order.Properties.Add(new MobileObjectProperty { Name = "Amount", Type = MobileObjectType.Decimal });
            // The New view shows Amount, so a dialog on a new order offers exactly one entry; the
            // View and List views show Number.
            foreach (var type in new[] { MobileObjectViewType.New, MobileObjectViewType.View, MobileObjectViewType.List })
            {
                var view = new MobileObjectView { ViewType = type };
                view.CreateAndAddDefaultViewTab("=Main").ViewSections[0].ViewItems.Add(new ViewItemData(type == MobileObjectViewType.New ? "Amount" : "Number", 0, 0));
                order.Views.Add(view);
            }
            order.ListViews.Add(new MobileObjectListView { Name = "All", Query = new MobileQuery { ObjectName = "Order" } });
            return new MobileApplication
            {
                Id = Guid.NewGuid(), Name = name, Objects = { order,
                    new MobileObject { Name = MobileObject.GetName(MobileSystemObjectName.LocalChange), SystemName = MobileSystemObjectName.LocalChange, IsVirtual = true },
                    new MobileObject { Name = MobileObject.GetName(MobileSystemObjectName.Call), SystemName = MobileSystemObjectName.Call, IsVirtual = true } },
            };
        }

        /// <summary>
        /// A button matches when its own Text equals the text or when any text inside it does.
        /// </summary>
        private static IEnumerable<MobileButton> Buttons(Element e, string text) =>
            Descendants(e).OfType<MobileButton>().Where(b => b.Text == text || Texts(b).Contains(text));

        /// <summary>
        /// Runs on the UI thread and executes the first visible matching button; First throws when
        /// no such button is shown.
        /// </summary>
        private static Task TapAsync(Element e, string text) =>
            HeadlessPlatform.InvokeAsync(() => Buttons(e, text).First(b => b.IsVisible).Command.Execute(null));

        /// <summary>
        /// A dialog counts as shown once a DataItemPage has a dialog id in its state and holds a
        /// Save button.
        /// </summary>
        private static Task<DataItemPage> DialogShownAsync() =>
            Phone.WaitForAsync(() => HeadlessPlatform.FindShownPage() is DataItemPage p && p.PageState is DataItemPage.DataItemPageState s && s.DialogContext?.DialogId != null && Buttons(p, "Save").Any() ? p : null);

        [Fact]
        public async Task AWorkflowDialogEditsItsRecordCommitsWithTranslatedErrorsAndCancelsOnBack()
        {
            var (_, service) = await InstallAsync(CreateApplication("Dialog"));
            var mh = service.MobileHost;
            var order = service.Application.GetObject("Order");

            // Back on the dialog runs its cancel branch.
            var cancelled = mh.Task.ShowDialogAsync(await order.CreateDataItemAsync(mh), null);
            var page = await DialogShownAsync();
            await HeadlessPlatform.InvokeAsync(() => page.SendBackButtonPressed());
            // A dialog ended by Back completes with false.
            Assert.False(await cancelled.WaitAsync(TimeSpan.FromSeconds(60)));
            await Phone.WaitForAsync(() => HeadlessPlatform.FindShownPage() != page ? page : null);

            // The dialog opens its record for editing, with the commit button; a wrong value is
            // reported in the translated text, and a right one commits.
            var di = await order.CreateDataItemAsync(mh);
            await di.SetValueAsync("Number", "A-1");
            var committed = mh.Task.ShowDialogAsync(di, null);
            page = await DialogShownAsync();
            // The New view places only Amount, so the page holds a single Entry.
            var amount = await Phone.WaitForAsync(() => Descendants(page).OfType<Xamarin.Forms.Entry>().SingleOrDefault());
            await HeadlessPlatform.InvokeAsync(() => amount.Text = "abc");
            await TapAsync(page, "Save");
            // The error text names the field after " * ", so this finds the validation message
            // wherever it shows in the root frame.
            var message = await Phone.WaitForAsync(() => Texts(PageState.Current.RootFrame).FirstOrDefault(t => t.Contains(" * Amount")));
            Assert.StartsWith(mh.Translator["!Validation.Error.Decimal"], message);
            Assert.DoesNotContain("Exception", message);
            // The message is dismissed before the value is corrected.
            await TapAsync(PageState.Current.RootFrame, "OK");
            await HeadlessPlatform.InvokeAsync(() => amount.Text = "12");
            await TapAsync(page, "Save");
            Assert.True(await committed.WaitAsync(TimeSpan.FromSeconds(60)));
            // The entered text "12" is stored as the decimal 12.
            Assert.Equal(12m, await di.GetValueAsync("Amount"));
        }

        [Fact]
        public async Task AWorkflowsMessageAfterItsDialogShowsOnThePageUnderIt()
        {
            var (_, service) = await InstallAsync(CreateApplication("After"));
            // The workflow shows an Order dialog whose Commit branch shows "Committed", then
            // evaluates an expression whose result is the text 'went on'.
            var done = service.MobileHost.ExecuteWorkflowAsync(@"[{""Type"":""ShowDialog"",""ObjectName"":""Order"",""Commit"":{""Type"":""ShowMessage"",""Message"":""Committed""}},{""Type"":""Expression"",""Content"":""'went on'""}]");
            var page = await DialogShownAsync();
            await TapAsync(page, "Save");
            // Commit's message shows on the page the dialog leaves; answered, the workflow goes on.
            var under = await Phone.WaitForAsync(() => PageState.Current != page.PageState && Texts(PageState.Current.RootFrame).Contains("Committed") ? PageState.Current : null);
            await TapAsync(under.RootFrame, "OK");
            Assert.Equal("went on", await done.WaitAsync(TimeSpan.FromSeconds(60)));
        }

        [Fact]
        public async Task ACancelledRequestShowsNoMessage()
        {
            var (_, service) = await InstallAsync(CreateApplication("Cancelled"));
            // A shown message waits for its answer; a cancelled request is not shown at all.
            var shown = service.MobileHost.Task.ShowExceptionAsync(new TaskCanceledException());
            await shown.WaitAsync(TimeSpan.FromSeconds(60));
            Assert.DoesNotContain(await HeadlessPlatform.InvokeAsync(() => Texts(PageState.Current.RootFrame)), t => t.Contains("canceled"));
        }

        [Fact]
        public async Task LocalChangesListCountsItsRows()
        {
            var (qs, service) = await InstallAsync(CreateApplication("Changes"));
            var changed = await StoreAsync(service, "Order", ("Number", "A-1"));
            await qs.SetDataItemAsync(changed);
            // Navigates to the stored order's page and waits until it shows its number.
            var page = await Phone.NavigateAsync<DataItemPage, DataItemPage>(qs, p => Texts(p).Contains("A-1") ? p : null);
            // The side menu offers them while some are not synchronized.
            var show = await Phone.WaitForAsync(() => Buttons(page, "Show local changes").FirstOrDefault());
            await HeadlessPlatform.InvokeAsync(() => show.Command.Execute(null));
            // The list page counts the single changed record, so "1" appears and no text reads
            // "-1".
            var list = await Phone.WaitForAsync(() => HeadlessPlatform.FindShownPage() is ListPage p && Texts(p).Contains("1") ? p : null);
            Assert.DoesNotContain("-1", await HeadlessPlatform.InvokeAsync(() => Texts(list)));
        }

        [Fact]
        public async Task AListCountsTheRecordsAddedToIt()
        {
            var (_, service) = await InstallAsync(CreateApplication("Count"));
            var dl = new DataLoader(service.MobileHost, 15, false, false);
            // Two keys are filled, with a factory that returns null for each.
            dl.Fill(new[] { "A-1", "B-2" }, o => null);
            dl.AddToList(new[] { await StoreAsync(service, "Order", ("Number", "C-3")) });
            // Two filled entries plus one added record give 3.
            Assert.Equal(3, dl.RecordCount);
        }

        [Fact]
        public void LoggedErrorsShowTheirTypeAndMessage()
        {
            TemporaryStorageConfiguration.EnsureRegistered();
            // Registering the temporary storage first gives the logger a folder for its files.
            SmartLogger.Initialize();
            try
            {
                NLog.LogManager.GetLogger("Messages").Error(new InvalidOperationException("outer failure", new TimeoutException("inner failure")), "failed");
                NLog.LogManager.Flush();
            }
            finally
            {
                NLog.LogManager.Configuration = null; // closes the files
            }
            // The file is read only after the configuration was reset, once the logger has closed
            // it.
            var messages = File.ReadAllText(Path.Combine(SmartLogger.StorageLogsDirectory, "messages.log"));
            Assert.Contains("System.InvalidOperationException outer failure", messages);
            // The inner exception is written too, with its own type and message.
            Assert.Contains("System.TimeoutException inner failure", messages);
        }
    }
}
