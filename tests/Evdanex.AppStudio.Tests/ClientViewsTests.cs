using System.IO;
using System.IO.Compression;
using System.Linq;
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Model;
using Xunit;
using GridLength = Xamarin.Forms.GridLength;
using ScrollOrientation = Xamarin.Forms.ScrollOrientation;

namespace Evdanex.AppStudio.Tests
{
    public class ClientViewsTests
    {
        private static MobileStyle Aligned(MobileStyleLayout.HorizontalAlignmentEnum h, MobileStyleLayout.VerticalAlignmentEnum v) =>
            new MobileStyle { Layout = new MobileStyleLayout { HorizontalAlignment = h, VerticalAlignment = v } };

        [Fact]
        public void StretchedStyleFillsItsCellAndScrollsAlongTheFilledAxes()
        {
            var ls = new LayoutSettings();

            var both = ls.GetDefaultScrollOrientation(Aligned(MobileStyleLayout.HorizontalAlignmentEnum.Stretch, MobileStyleLayout.VerticalAlignmentEnum.Stretch));
            Assert.True(both.ColumnWidth.IsStar);
            Assert.True(both.RowHeight.IsStar);
            Assert.Equal(ScrollOrientation.Both, both.DefaultScrollOrientation);

            var horizontal = ls.GetDefaultScrollOrientation(Aligned(MobileStyleLayout.HorizontalAlignmentEnum.Stretch, MobileStyleLayout.VerticalAlignmentEnum.Top));
            Assert.True(horizontal.ColumnWidth.IsStar);
            Assert.Equal(GridLength.Auto, horizontal.RowHeight);
            Assert.Equal(ScrollOrientation.Horizontal, horizontal.DefaultScrollOrientation);

            // any other alignment takes the content's own size and gives no scrolling
            var none = ls.GetDefaultScrollOrientation(Aligned(MobileStyleLayout.HorizontalAlignmentEnum.Left, MobileStyleLayout.VerticalAlignmentEnum.Center));
            Assert.Equal(GridLength.Auto, none.ColumnWidth);
            Assert.Equal(GridLength.Auto, none.RowHeight);
            Assert.Null(none.DefaultScrollOrientation);
        }

        [Fact]
        public void OnlyStarColumnsThatItemsReachStopHorizontalScrolling()
        {
            var grid = new GridLayout();
            grid.ColumnDefinitions[0] = MobileGridLength.CreateAuto(); // column 1 keeps the default star width
            var item = new ViewItemData { PropertyName = "Name" };
            var hint = new GridLayoutHint { Column = 0 };
            item.ViewHints.Add(hint);
            var section = new ViewSection();
            section.Layouts.Add(grid);
            section.ViewItems.Add(item);
            var tab = new ViewTab();
            tab.ViewSections.Add(section);
            var ss = new LayoutSettings.ScrollSettings { DefaultScrollOrientation = ScrollOrientation.Both };

            Assert.Equal(ScrollOrientation.Both, ss.GetScrollOrientation(tab));

            hint.ColumnSpan = 2; // now reaches the star column
            Assert.Equal(ScrollOrientation.Vertical, ss.GetScrollOrientation(tab));
        }
        [Fact]
        public void LoggerKeepsDataAndPrintLinesInTheirOwnFilesAndZipsTheLogs()
        {
            TemporaryStorageConfiguration.EnsureRegistered();
            SmartLogger.Initialize();
            try
            {
                NLog.LogManager.GetLogger("Data").Info("data line");
                NLog.LogManager.GetLogger("Print").Info("print line");
                NLog.LogManager.GetLogger("Sync").Info("info line");
                NLog.LogManager.GetLogger("Sync").Debug("debug line");
                NLog.LogManager.Flush();
            }
            finally
            {
                NLog.LogManager.Configuration = null; // closes the files
            }

            string Read(string name) => File.ReadAllText(Path.Combine(SmartLogger.StorageLogsDirectory, name));
            Assert.Contains("data line", Read("data.log"));
            Assert.Contains("print line", Read("print.log"));
            var messages = Read("messages.log");
            Assert.Contains("INFO|Sync|info line", messages);
            Assert.DoesNotContain("data line", messages);   // the Data and Print rules are final
            Assert.DoesNotContain("print line", messages);
            Assert.DoesNotContain("debug line", messages);  // below Info

            using var zip = ZipFile.OpenRead(SmartLogger.GetLogs());
            Assert.Equal(new[] { "data.log", "messages.log", "print.log" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
        }
    }
}
