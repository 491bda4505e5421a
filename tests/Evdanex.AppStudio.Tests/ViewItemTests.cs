/*
 * Tests the application model without a server or UI. They cover colour brushes by theme mode and
 * by text, the order of items within a section, and the style and caption rules of navigation path
 * and data items. They also cover reference views on lists, building an edit view from a view,
 * validation of items against their object, and HTML output of a section. Most tests build small
 * object graphs by hand and assert on them directly; the last two render a section through
 * HtmlWriter with the nested Host, which supplies its own Translator.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions.Text;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Xunit;

namespace Evdanex.AppStudio.Tests
{
    public class ViewItemTests
    {
        [Fact]
        public void ThemeBrushGivesItsLightOrDarkColourByTheColourMode()
        {
            // CurrentColorMode is static and shared by the process, so it is saved here and
            // restored in finally.
            var saved = MobileHost.CurrentColorMode;
            try
            {
                MobileHost.CurrentColorMode = ThemeColorMode.Light;
                Assert.Equal("#FFFFFFFF", MobileView.SystemBackgroundColor.ToMobileSolidColorBrush(null).ToString());
                MobileHost.CurrentColorMode = ThemeColorMode.Dark;
                Assert.Equal("#FF1E1E1E", MobileView.SystemBackgroundColor.ToMobileSolidColorBrush(null).ToString());

                // a side can itself be a theme brush; a side left empty is transparent
                var brush = new MobileThemeSelectorBrush { LightThemeBrush = MobileView.SystemForegroundColor };
                // In Dark mode the unset dark side resolves to colour 0.
                Assert.Equal(0u, brush.ToMobileSolidColorBrush(null).Color);
                MobileHost.CurrentColorMode = ThemeColorMode.Light;
                // Back in Light mode, the light side is SystemForegroundColor, which resolves
                // through the same mode to opaque black, 0xFF000000.
                Assert.Equal(0xFF000000u, brush.ToMobileSolidColorBrush(null).Color);
            }
            finally
            {
                MobileHost.CurrentColorMode = saved;
            }
        }

        [Theory]
        [InlineData("#1e1e1e", 0xFF1E1E1Eu)]
        [InlineData("#80FF0000", 0x80FF0000u)]
        [InlineData("#FFF", 0xFFFFFFFFu)]
        [InlineData("Red", 0xFFFF0000u)]
        public void SolidBrushReadsHexAndNamedColours(string text, uint argb)
        {
            // #1e1e1e gains opaque alpha FF, #80FF0000 keeps its alpha 80, #FFF expands each digit
            // to FF, and Red is read by name.
            var brush = new MobileSolidColorBrush(text);
            Assert.Equal(argb, brush.Color);
            // Writing the brush back to text and reading it again must give the same colour.
            Assert.Equal(brush.Color, new MobileSolidColorBrush(brush.ToString()).Color);
        }

        [Theory]
        [InlineData("#12345")]
        [InlineData("#GGHHII")]
        [InlineData("NoSuchColour")]
        public void SolidBrushRejectsWhatIsNoColour(string text)
        {
            // Five hex digits, non-hex digits and an unknown name each throw FormatException.
            Assert.Throws<FormatException>(() => new MobileSolidColorBrush(text));
        }

        [Fact]
        public void SectionItemsAreFoundAndMovedLeftAndRightWithinTheSection()
        {
            var a = new ViewItemData("A");
            var b = new ViewItemText { tidHeader = "=b" };
            var c = new ViewItemNavigationPath { PathName = "C" };
            var vs = new ViewSection();
            vs.ViewItems.AddRange(new ViewItem[] { a, b, c });

            Assert.Equal(new ViewItem[] { a, b, c }, vs.GetAllViewItems().ToArray());
            Assert.False(vs.CanMoveViewItemLeft(a));
            Assert.True(vs.CanMoveViewItemRight(a));
            Assert.False(vs.CanMoveViewItemRight(c));

            // Moving a right swaps it with b, turning a,b,c into b,a,c; moving c left then swaps
            // it with a, giving b,c,a.
            vs.MoveViewItemRight(a);
            Assert.Equal(new ViewItem[] { b, a, c }, vs.ViewItems);
            vs.MoveViewItemLeft(c);
            Assert.Equal(new ViewItem[] { b, c, a }, vs.ViewItems);

            // the first item cannot go further left, nor the last further right
            vs.MoveViewItemLeft(b);
            vs.MoveViewItemRight(a);
            Assert.Equal(new ViewItem[] { b, c, a }, vs.ViewItems);
        }

        [Fact]
        public void NavigationPathIsAButtonUntilGivenAListStyleThenAnEmbeddedList()
        {
            // A path item without a style shows as a button and has no list hint.
            var vinp = new ViewItemNavigationPath { PathName = "Orders" };
            Assert.Equal("Button", vinp.ActualStyleName);
            Assert.Null(vinp.GetViewHint<DataItemListViewHint>());

            // A tile style is stored as the style name but adds no list hint.
            vinp.SetDefaultEmbeddedList(null, "Tile:App.Wide");
            Assert.Equal("Tile:App.Wide", vinp.StyleName);
            Assert.Null(vinp.GetViewHint<DataItemListViewHint>());

            // A list style adds the hint; setting another list style afterwards keeps a single
            // hint instead of adding one more.
            vinp.SetDefaultEmbeddedList(null, "SimpleList");
            Assert.Equal("SimpleList", vinp.ActualStyleName);
            Assert.NotNull(vinp.GetViewHint<DataItemListViewHint>());
            vinp.SetDefaultEmbeddedList(null, "List");
            Assert.Single(vinp.ViewHints.OfType<DataItemListViewHint>());

            // a list hint without a style (as the preview of related records makes) is a list
            var preview = new ViewItemNavigationPath { PathName = "Orders" };
            preview.ViewHints.Add(new DataItemListViewHint());
            Assert.Equal("List", preview.ActualStyleName);
        }

        [Fact]
        public void CaptionsFallBackFromTheItemToThePathToItsName()
        {
            // The path item's caption comes from the path's text id while the item has none, then
            // from the path's name prefixed with =, and from the item's own text id once that is
            // set.
            var np = new NavigationPath { Name = "Orders", tidDisplayName = "Object.Orders" };
            var vinp = new ViewItemNavigationPath { PathName = "Orders" };
            Assert.Equal("Object.Orders", vinp.GetActualTidDisplayName(np));
            np.tidDisplayName = null;
            Assert.Equal("=Orders", vinp.GetActualTidDisplayName(np));
            vinp.tidDisplayName = "My.Orders";
            Assert.Equal("My.Orders", vinp.GetActualTidDisplayName(np));

            // A data item's header is the property's name without =, then the property's display
            // text id; the static overload with !* also yields that text id, and the item's own
            // tidHeader wins over both.
            var mop = new MobileObjectProperty { Name = "Amount" };
            var vid = new ViewItemData("Amount");
            Assert.Equal("Amount", vid.GetPropertyTidHeader(mop));
            mop.tidDisplayName = "Property.Amount";
            Assert.Equal("Property.Amount", vid.GetPropertyTidHeader(mop));
            Assert.Equal("Property.Amount", ViewItemData.GetPropertyTidHeader("!*", mop));
            vid.tidHeader = "Header.Total";
            Assert.Equal("Header.Total", vid.GetPropertyTidHeader(mop));
        }

        [Fact]
        public void ReferenceViewIsUsedOnListsOnlyForTheObjectsChosen()
        {
            var vid = new ViewItemData("Customer");
            // Naming a reference view for Customer alone gives no list template; Customer must
            // also be chosen for use on lists.
            vid.SetReferenceViewName("Short", "Customer");
            Assert.Equal("Short", vid.GetReferenceViewName("Customer"));
            Assert.Null(vid.GetDataTemplate("Customer"));

            vid.SetUseReferenceViewOnList("Customer", true);
            var dt = vid.GetDataTemplate("Customer");
            Assert.Equal(MobileObjectViewType.Reference, dt.ViewType);
            Assert.Equal("Short", dt.ViewName);
            // Supplier was never chosen, so it gets no template.
            Assert.Null(vid.GetDataTemplate("Supplier"));

            // Clearing the name removes it; clearing the choice then leaves Customer without a
            // template.
            vid.SetReferenceViewName(null, "Customer");
            Assert.Null(vid.GetReferenceViewName("Customer"));
            vid.SetUseReferenceViewOnList("Customer", false);
            Assert.Null(vid.GetDataTemplate("Customer"));
        }

        [Fact]
        public void EditViewKeepsTheEditableItemsAndDropsTheSectionsAndTabsLeftEmpty()
        {
            var obj = new MobileObject { Name = "Order" };
            obj.Properties.Add(new MobileObjectProperty { Name = "Number" });
            // Number is shown in view and edit and is placed at column 0, row 0; the column is
            // checked on the copy.
            var number = new ViewItemData("Number", 0, 0) { VisibilityScope = ViewItemVisibilityScope.ViewOrEdit };
            var note = new ViewItemText { tidHeader = "=Note", VisibilityScope = ViewItemVisibilityScope.View };
            var lines = new ViewItemNavigationPath { PathName = "Lines", StyleName = "SimpleList", VisibilityScope = ViewItemVisibilityScope.View };
            // Total is edit-only, with a format and a reference view that the copy must keep.
            var total = new ViewItemData("Total") { VisibilityScope = ViewItemVisibilityScope.Edit, Format = "N2" };
            total.SetReferenceViewName("Short", "Customer");

            var head = new ViewSection { Name = "Head" };
            head.ViewItems.AddRange(new ViewItem[] { number, note });
            var list = new ViewSection { Name = "Lines" };
            list.ViewItems.Add(lines);
            var more = new ViewSection { Name = "More" };
            more.ViewItems.Add(total);
            var tab1 = new ViewTab { Name = "Main" };
            tab1.ViewSections.AddRange(new[] { head, list });
            var tab2 = new ViewTab { Name = "Other" };
            tab2.ViewSections.Add(more);
            var remarks = new ViewSection { Name = "Remarks" };
            // The Remarks tab holds only a view-only image, so its section and tab end up empty
            // and are dropped.
            remarks.ViewItems.Add(new ViewItemImage { ImageName = "Logo", VisibilityScope = ViewItemVisibilityScope.View });
            var tab3 = new ViewTab { Name = "Remarks" };
            tab3.ViewSections.Add(remarks);
            var view = new MobileObjectView { ViewType = MobileObjectViewType.View };
            view.ViewTabs.AddRange(new[] { tab1, tab2, tab3 });

            // Main keeps only Head with Number, since Note and the Lines section are view-only;
            // Other keeps Total; Remarks disappears.
            var edit = view.CreateEditView(obj);

            // the view itself is left as it was; the edit view is a copy without the view-only items
            Assert.Equal(2, view.ViewTabs[0].ViewSections.Count);
            Assert.Equal(new[] { "Main", "Other" }, edit.ViewTabs.Select(t => t.Name).ToArray());
            Assert.Equal(new[] { "Head" }, edit.ViewTabs[0].ViewSections.Select(s => s.Name).ToArray());
            var kept = Assert.IsType<ViewItemData>(Assert.Single(edit.ViewTabs[0].ViewSections[0].ViewItems));
            // The kept item is a new instance with the same property and grid column.
            Assert.NotSame(number, kept);
            Assert.Equal("Number", kept.PropertyName);
            Assert.Equal(0, kept.GetViewHint<GridLayoutHint>().Column);
            var copied = Assert.IsType<ViewItemData>(Assert.Single(edit.ViewTabs[1].ViewSections[0].ViewItems));
            Assert.Equal("N2", copied.Format);
            Assert.Equal("Short", copied.GetReferenceViewName("Customer"));
        }

        [Fact]
        public void ValidationReportsTheItemsWhosePropertyOrPathTheObjectLacks()
        {
            var obj = new MobileObject { Name = "Order" };
            obj.Properties.Add(new MobileObjectProperty { Name = "Number" });
            obj.NavigationPaths.Add(new NavigationPath { Name = "Lines" });
            // Validation collects its findings in mav.Items; the object has only the property
            // Number and the path Lines.
            var mav = new MobileApplicationValidation(null) { Application = new MobileApplication(), MobileObject = obj };

            new ViewItemData("Number").Validate(mav, false);
            new ViewItemNavigationPath { PathName = "Lines" }.Validate(mav, false);
            // Items that name an existing property or path add nothing.
            Assert.Empty(mav.Items);

            var total = new ViewItemData("Total");
            total.Validate(mav, false);
            var notes = new ViewItemNavigationPath { PathName = "Notes" };
            notes.Validate(mav, false);
            // Total and Notes are reported in the order they were validated, each with code
            // Missing and the Order object as root.
            Assert.Equal(new object[] { total, notes }, mav.Items.Select(i => i.Object).ToArray());
            Assert.All(mav.Items, i => Assert.Equal(MobileApplicationValidationCode.Missing, i.Code));
            Assert.All(mav.Items, i => Assert.Same(obj, i.ObjectRoot));
        }

        /// <summary>
        /// A host without an application service, with a translator of its own (literal "=" texts
        /// are translated to themselves).
        /// </summary>
        private sealed class Host : MobileHost
        {
            private Translator _translator;
            /// <summary>
            /// Created on first use and then kept, so every lookup on this host uses the same
            /// translator.
            /// </summary>
            public override Translator Translator => _translator ??= new Translator(this);
        }

        [Fact]
        public async Task SectionIsWrittenWithoutTheItemsHiddenWhileEmpty()
        {
            var mo = new MobileObject
            {
                Name = "Task",
                Properties =
                {
                    new MobileObjectProperty { Name = "Id", Type = MobileObjectType.Integer, IsPrimaryKey = true },
                    new MobileObjectProperty { Name = "Title", Type = MobileObjectType.Text },
                    new MobileObjectProperty { Name = "Place", Type = MobileObjectType.Text },
                    new MobileObjectProperty { Name = "Note", Type = MobileObjectType.Text },
                },
            };
            var mh = new Host();
            var di = new DataItem { MobileHost = mh, MobileObject = mo };
            // Only Title gets a value; Place and Note stay empty.
            await di.SetValueAsync("Title", "Buy milk");
            var vs = new ViewSection();
            vs.ViewItems.Add(new ViewItemData("Title") { tidHeader = "=Title:" });
            vs.ViewItems.Add(new ViewItemData("Place") { tidHeader = "=Place:" });
            // Only Note is hidden when empty; Place, left empty as well, is still written with its
            // header.
            vs.ViewItems.Add(new ViewItemData("Note") { tidHeader = "=Note:", IsHiddenWhenEmpty = true });
            vs.ViewItems.Add(new ViewItemText { tidHeader = "=Done." });

            // Writes into a new writer with a div root on each call, so the second call sees the
            // updated item.
            async Task<string> WriteAsync()
            {
                var writer = new HtmlWriter(new HtmlWriter.Settings(mh) { RootElement = "div" });
                await writer.WriteViewSectionAsync(di, vs);
                return writer.ToString();
            }

            var html = await WriteAsync();
            Assert.Contains("Title:", html);
            Assert.Contains("Buy milk", html);
            Assert.Contains("Place:", html);
            Assert.Contains("Done.", html);
            Assert.DoesNotContain("Note:", html);

            // Once Note has a value, it is written with its header.
            await di.SetValueAsync("Note", "call Bob");
            html = await WriteAsync();
            Assert.Contains("Note:", html);
            Assert.Contains("call Bob", html);
        }

        [Fact]
        public async Task ItemWithAFreeStandingHeaderIsWrittenWithItsValue()
        {
            var mo = new MobileObject { Name = "Task", Properties = { new MobileObjectProperty { Name = "Title", Type = MobileObjectType.Text } } };
            var mh = new Host();
            var di = new DataItem { MobileHost = mh, MobileObject = mo };
            await di.SetValueAsync("Title", "Buy milk");
            var vs = new ViewSection();
            // The header hint makes the header free-standing; the value must still be written
            // along with it.
            vs.ViewItems.Add(new ViewItemData("Title") { tidHeader = "=Title:", ViewHints = { new HeaderViewHint { Location = HeaderLocation.FreeStanding } } });

            var writer = new HtmlWriter(new HtmlWriter.Settings(mh) { RootElement = "div" });
            await writer.WriteViewSectionAsync(di, vs);
            var html = writer.ToString();
            Assert.Contains("Title:", html);
            Assert.Contains("Buy milk", html);
        }
    }
}
