using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Pages;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.ControllerServer;
using Evdanex.AppStudio.Model;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace Evdanex.AppStudio.Tests
{
    /// <summary>
    /// Records made on the device with no server to reach (the stand-in's definition installed
    /// locally), edited on their pages.
    /// </summary>
    [Collection("ApplicationServices")]
    public sealed class OfflineRecordsTests
    {
        static OfflineRecordsTests() => TemporaryStorageConfiguration.EnsureRegistered();

        [Fact]
        public async Task AnEditBegunOffTheUiThreadRebuildsTheRecordPagesRibbonOnTheUiThread()
        {
            var store = await ControllerStore.LoadAsync(Program.DefaultDefinitionFolder);
            var (qs, service) = await ClientViewsTests.InstallAsync(store.Application);
            var di = await ClientViewsTests.StoreAsync(service, "Customer", ("Name", "Offline Co"), ("City", "Riga"));
            MobileButton Button(Func<MobileButton, bool> match) => ClientViewsTests.Descendants(HeadlessPlatform.FindShownPage()).OfType<MobileButton>().FirstOrDefault(b => b.IsVisible && match(b));
            // The ribbon is shown once its More button is (it needs no permission).
            bool IsMore(MobileButton b) => b.ActionItem?.MenuName == MobileMenuItem.DefaultNameForMore;

            await ClientViewsTests.Phone.NavigateAsync<DataItemPage, MobileButton>(qs.SetValue("Id", di.Id.ToString()), _ => Button(IsMore));
            // The edit begins off the UI thread (as the ribbon's Edit workflow runs); the page's
            // ribbon shows Save, changed on the UI thread only.
            var offUiThread = new List<string>();
            void OnAdded(object s, ElementEventArgs e) { if (!HeadlessPlatform.IsUiThread) lock (offUiThread) offUiThread.Add(e.Element.GetType().Name); }
            Xamarin.Forms.Application.Current.DescendantAdded += OnAdded;
            try
            {
                await Task.Run(() => di.BeginEditAsync());
                await ClientViewsTests.Phone.WaitForAsync(() => Button(b => b.Text == "Save"));
                await HeadlessPlatform.WaitIdleAsync(TimeSpan.FromMilliseconds(500));
            }
            finally
            {
                Xamarin.Forms.Application.Current.DescendantAdded -= OnAdded;
                await di.CancelEditAsync();
            }
            Assert.Empty(offUiThread);
        }
    }
}
