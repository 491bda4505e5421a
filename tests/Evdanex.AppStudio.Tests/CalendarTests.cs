/*
 * Runs the scheduled Delivery object through the phone client's calendar, using the delivery
 * records of the default definition folder as the controller program loads them. The first test
 * copies each delivery into the installed application and keeps a map from delivery number to
 * start day. It then switches views through the side menu and checks that the numbers shown match
 * the days each view covers. The other tests check that monthly recurrences skip a deleted
 * occurrence and clamp to short months, and that a delivery crossing midnight is drawn in today's
 * column.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Pages;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.ControllerServer;
using Evdanex.AppStudio.Model;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static Evdanex.AppStudio.Tests.ClientViewsTests;

namespace Evdanex.AppStudio.Tests
{
    /// <summary>
    /// The calendar list of the controller stand-in's scheduled object (Delivery), on the headless phone.
    /// </summary>
    [Collection("ApplicationServices")]
    public sealed class CalendarTests
    {
        /// <summary>
        /// Runs before any test of the class, so every application installed here keeps its data in
        /// temporary storage.
        /// </summary>
        static CalendarTests() => TemporaryStorageConfiguration.EnsureRegistered();

        [Fact]
        public async Task TheStandInsDeliveriesShowAsACalendarTheSideMenuSwitchesAndAnAppointmentOpensItsRecord()
        {
            // The stand-in's definition and records as it loads them, installed with its deliveries.
            var store = await ControllerStore.LoadAsync(Program.DefaultDefinitionFolder);
            // The returned query string opens pages of the installed application; the service is
            // where the deliveries are stored below.
            var (qs, service) = await InstallAsync(store.Application);
            // A record counts as a delivery when the object its ObjectId names has a mobile object
            // called Delivery.
            var deliveries = store.Records.Values.Where(r => store.Metadata.GetObject(r.ObjectId).MobileObject.Name == "Delivery").ToArray();
            Assert.NotEmpty(deliveries);
            // Keyed by delivery number, so two deliveries with one number keep only the later
            // start day.
            var days = new System.Collections.Generic.Dictionary<string, DateTime>();
            foreach (var r in deliveries)
            {
                var d = await r.ToDataItemAsync(store.Metadata, r.Id);
                // Every delivery must have a Start: a null one makes Value throw.
                var start = (await d.GetNullableDateTimeAsync("Start")).Value;
                days[await d.GetStringAsync("Number")] = start.Date;
                // Stores the number, start and end, with End possibly null, so the calendar's
                // items match this map.
                await StoreAsync(service, "Delivery", ("Number", await d.GetStringAsync("Number")), ("Start", start), ("End", await d.GetNullableDateTimeAsync("End")));
            }
            // Its records fall on days from today on: today's shows in the phone's first view, the day.
            Assert.Contains(DateTime.Today, days.Values);

            // Only action boxes inside a ScheduleBox count, so appointments are told apart from
            // other tappable boxes on the page.
            ActionBox[] Appointments() => Descendants(HeadlessPlatform.FindShownPage()).OfType<ScheduleBox>().SelectMany(b => Descendants(b).OfType<ActionBox>()).ToArray();
            // Keeps only texts that are delivery numbers, dropping times and other labels, then
            // sorts them so they compare with On regardless of layout order.
            string[] Shown() => Appointments().SelectMany(Texts).Where(days.ContainsKey).OrderBy(t => t).ToArray();
            // Sorted the same way as Shown, so SequenceEqual compares sets of numbers.
            string[] On(Func<DateTime, bool> seen) => days.Where(kv => seen(kv.Value)).Select(kv => kv.Key).OrderBy(t => t).ToArray();
            async Task Menu(string text)
            {
                // Waits until the side menu item with that exact text exists on the shown page,
                // then runs its command on the platform thread.
                var item = await Phone.WaitForAsync(() => Descendants(HeadlessPlatform.FindShownPage()).OfType<Client.Views.CheckBox>().FirstOrDefault(b => b.Text == text));
                await HeadlessPlatform.InvokeAsync(() => item.Command.Execute(null));
            }
            // Gives the expected array once the shown numbers equal it exactly and null before
            // then; an extra or missing delivery keeps it null.
            async Task WaitShown(string[] expected) => await Phone.WaitForAsync(() => Shown().SequenceEqual(expected) ? expected : null);

            await Phone.NavigateAsync<ListPage, ScheduleBox>(qs.SetValue("Name", "Delivery"), p => Descendants(p).OfType<ScheduleBox>().FirstOrDefault());
            // Week.Start is taken as inclusive and week.End as exclusive, as the filters below
            // test it.
            var week = ScheduleBox.GetInterval(ScheduleViewType.Week, DateTime.Today);
            await WaitShown(On(d => d == DateTime.Today));
            await Menu("Week");
            await WaitShown(On(d => d >= week.Start && d < week.End));
            await Menu("Day");
            await WaitShown(On(d => d == DateTime.Today));
            // The list toggle shows the rows, and a view chosen there shows the calendar again, each time;
            // each view holds today (from the month, the week of today, not that of the 1st).
            var month = On(d => d.Month == DateTime.Today.Month && d.Year == DateTime.Today.Year);
            // Two rounds, so leaving the list for a calendar view works again after it has been
            // done once.
            for (var i = 0; i < 2; i++)
            {
                await Menu("List");
                // In list mode no appointment box is left, yet every delivery number is shown as
                // text somewhere on the page.
                await Phone.WaitForAsync(() => Appointments().Length == 0 && days.Keys.All(Texts(HeadlessPlatform.FindShownPage()).Contains) ? days : null);
                await Menu("Month");
                await WaitShown(month);
                await Menu("Week");
                await WaitShown(On(d => d >= week.Start && d < week.End));
            }

            // Tapping an appointment opens its record's page.
            var today = days.First(kv => kv.Value == DateTime.Today).Key;
            // Picks the appointment box that shows today's delivery number; the Contains check on
            // today above ensures one exists.
            var appointment = Appointments().First(a => Texts(a).Contains(today));
            await HeadlessPlatform.InvokeAsync(() => appointment.Command.Execute(null));
            // The record page must show the number and the Start label before the wait ends.
            await Phone.WaitForAsync(() => HeadlessPlatform.FindShownPage() is DataItemPage p && Texts(p).Contains(today) && Texts(p).Contains("Start") ? p : null);
        }

        [Fact]
        public void AMonthlyAppointmentOnThe31stKeepsADeletedOccurrenceAwayAndFallsOnTheLastDayOfShortMonths()
        {
            // Monthly from 31 January 2027, the 31 March occurrence deleted by the user.
            var starts = ScheduleBinding.ComputeRecurrenceSet(new DateTime(2027, 1, 31, 10, 0, 0), new DateTime(2027, 1, 1), new DateTime(2027, 6, 1),
                "FREQ=MONTHLY", null, ScheduleBinding.FormatExceptionDate(new DateTime(2027, 3, 31, 10, 0, 0)), true);
            // The February occurrence moves to the 28th and the April one to the 30th, May keeps
            // the 31st, and the deleted March occurrence is missing.
            Assert.Equal(new[] { new DateTime(2027, 1, 31, 10, 0, 0), new DateTime(2027, 2, 28, 10, 0, 0), new DateTime(2027, 4, 30, 10, 0, 0), new DateTime(2027, 5, 31, 10, 0, 0) }, starts);
        }

        [Fact]
        public async Task ADeliveryRunningPastMidnightShowsItsPartOfTheNextDayOnThatDay()
        {
            var store = await ControllerStore.LoadAsync(Program.DefaultDefinitionFolder);
            var (qs, service) = await InstallAsync(store.Application);
            // Starts at 14:00 the day before and ends at 11:00 today, so the delivery spans
            // midnight.
            await StoreAsync(service, "Delivery", ("Number", "Overnight"), ("Start", DateTime.Today.AddHours(-10)), ("End", DateTime.Today.AddHours(11)));

            // The phone's first view is today's: the part from midnight to 11:00 stands in today's column.
            await Phone.NavigateAsync<ListPage, ScheduleBox>(qs.SetValue("Name", "Delivery"), p => Descendants(p).OfType<ScheduleBox>().FirstOrDefault());
            // Only a visible box with a non-negative left margin counts, which is how the part
            // drawn in today's column is told apart.
            await Phone.WaitForAsync(() => Descendants(HeadlessPlatform.FindShownPage()).OfType<ScheduleBox>().SelectMany(b => Descendants(b).OfType<ActionBox>())
                .FirstOrDefault(a => a.IsVisible && a.Margin.Left >= 0 && Texts(a).Contains("Overnight")));
        }
    }
}
