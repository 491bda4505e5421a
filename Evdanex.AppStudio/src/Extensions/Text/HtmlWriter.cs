/*
 * Turns application data items and their configured views into HTML, using an XmlWriter that
 * appends to an in-memory StringBuilder. A caller builds Settings, creates the writer, calls
 * WriteViewAsync once or more, and then reads the result with ToString or ToXElement.
 * WriteViewAsync walks tabs and sections, WriteViewSectionAsync lays items out in a table grid,
 * and each WriteViewItemAsync overload renders one kind of item, nesting further views where
 * needed. Style helpers turn compiled mobile styles into inline CSS. DataCache collects the data
 * items that buttons and editors refer to by index, and _viewsStack tracks which view is being
 * written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using HtmlAgilityPack;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using static Evdanex.AppStudio.Runtime.ReportFactory;
using Newtonsoft.Json;
using ZXing;

namespace Evdanex.AppStudio.Extensions.Text
{
    public class HtmlWriter
    {
        /// <summary>
        /// Options chosen once per writer. IsPrint, IsBlazor and MergeCells change the markup
        /// produced almost everywhere below.
        /// </summary>
        public class Settings
        {
            /// <summary>
            /// A host is required because the action border colour is resolved against it in
            /// AppendHtmlStyleFrame.
            /// </summary>
            public Settings(MobileHost mh)
            {
                this.MobileHost = mh ?? throw new ArgumentNullException(nameof(mh));
            }
            public MobileHost MobileHost { get; }
            public bool IsPrint { get; set; }
            public bool IsFullHtml { get; set; }
            public bool MergeCells { get; set; }
            public string RootElement { get; set; }
            public bool IsBlazor { get; set; }
            public bool UseScreenScaling { get; set; }
            public string TailoringData { get; set; }
        }

        /// <summary>
        /// Custom element names written for editable fields and for tappable buttons or navigation
        /// items, instead of standard HTML controls.
        /// </summary>
        public const string EditorNode = "RazorEditor";
        public const string ButtonNode = "RazorButton";

        public const char NonBreakingSpace = '\u00A0';

        /// <summary>
        /// Read-only after construction, so every write in one document uses the same options.
        /// </summary>
        private readonly Settings _settings;
        public const string DocumentHeightScript = "document.documentElement.scrollHeight+''";
        public const string ScriptPrint = "<script type=\"text/javascript\">window.onload = function() { window.print(); }</script>";

        /// <summary>
        /// Opens the outer wrapper elements at once. They stay open until ToString closes the
        /// writer, which also ends any element still open.
        /// </summary>
        public HtmlWriter(Settings settings)
        {
            this._settings = settings ?? throw new ArgumentNullException(nameof(settings));

            this._sb = new StringBuilder();
            // CheckCharacters is off, so characters that are invalid in XML are passed through
            // rather than rejected. No XML declaration is written, so the output starts directly
            // with markup.
            this._xw = XmlWriter.Create(this._sb, new XmlWriterSettings() { OmitXmlDeclaration = true, CheckCharacters = false });

            if (this._settings.IsFullHtml)
            {
                this._xw.WriteStartElement("html");

                this._xw.WriteStartElement("head");
                this._xw.WriteStartElement("meta");
                this._xw.WriteAttributeString("charset", "UTF-8");
                this._xw.WriteEndElement();
                this._xw.WriteEndElement();

                this._xw.WriteStartElement("body");

                // Print output uses a transparent, margin-free body and a full-size div with no
                // scrollbars.
                if (this._settings.IsPrint)
                {
                    this._xw.WriteAttributeString("scroll", "no");
                    StringBuilder htmlBody = new StringBuilder("margin: 0; padding: 0; background-color: transparent; background-image: none;");
                    if (this._settings.UseScreenScaling)
                    {
                        // Scales the page back down to view pixels. For example,
                        // RawPixelsPerViewPixel 2 gives scale 0.5, written as
                        // "transform:scale(0.5)".
                        double scale = 1d / MobileHost.Configuration.RawPixelsPerViewPixel;
                        htmlBody.Append("transform:scale(" + scale.ToString("0.###", CultureInfo.InvariantCulture) + "); transform-origin: top left;");
                    }
                    this._xw.WriteAttributeString("style", htmlBody.ToString());

                    this._xw.WriteStartElement("div");
                    this._xw.WriteAttributeString("width", "100%");
                    this._xw.WriteAttributeString("height", "100%");
                    this._xw.WriteAttributeString("style", "overflow: auto; overflow-y: hidden; overflow-x: hidden;");
                }
            }
            else if (this._settings.RootElement != null)
            {
                this._xw.WriteStartElement(this._settings.RootElement);
            }
        }
        /// <summary>
        /// Ends the document and returns the markup. Because the writer is closed here, no further
        /// Write calls can follow. Call this only after all content has been written.
        /// </summary>
        public override string ToString()
        {
            if (this._xw.WriteState != System.Xml.WriteState.Closed)
            {
                this._xw.Close();
            }

            // Runs the replacement again until the length stops changing. Replace handles only
            // non-overlapping pairs, so one pass isn't enough. For example, three empty rows
            // become two after the first pass and one after the second. The third pass changes
            // nothing, and the loop stops.
            int len = this._sb.Length;
            for (; ; )
            {
                // Remove too many empty lines
                this._sb.Replace("<tr><td /></tr><tr><td /></tr>", "<tr><td /></tr>");

                // Needed because it is based on the same StringBuilder
                if (len == this._sb.Length)
                {
                    break;
                }
                len = this._sb.Length;
            }

            return this._sb.ToString();
        }
        /// <summary>
        /// Parses the finished markup into an XElement, or returns null when nothing was produced.
        /// This also closes the writer through ToString.
        /// </summary>
        public XElement ToXElement()
        {
            string s = this.ToString();
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }
            else
            {
                return XElement.Parse(s);
            }
        }

        /// <summary>
        /// Data items referred to by index from the action JSON and from the editor cacheIndex
        /// attribute, so whoever reads the HTML can map them back to live items.
        /// </summary>
        public List<DataItem> DataCache { get; } = new List<DataItem>();
        /// <summary>
        /// Returns a stable index per item, matched with List.IndexOf. For example, adding A gives
        /// 0, adding B gives 1, and A again gives 0 without a second entry.
        /// </summary>
        private int GetItemIndex(DataItem di)
        {
            int index = this.DataCache.IndexOf(di);
            if (index < 0)
            {
                index = this.DataCache.Count;
                this.DataCache.Add(di);
            }
            return index;
        }
        /// <summary>
        /// Payload written as JSON into the action attribute of button elements. CacheIndex is an
        /// index into DataCache and stays -1 until it is set.
        /// </summary>
        public class ActionInfo
        {
            public static ActionInfo Create(string json)
            {
                return JsonConvert.DeserializeObject<ActionInfo>(json);
            }
            public string ToJson()
            {
                return JsonConvert.SerializeObject(this);
            }

            public int CacheIndex { get; set; } = -1;
            public string Action { get; set; }
            public string Menu { get; set; }
            public string ObjectName { get; set; }
        }

        /// <summary>
        /// One visible item of a section. Position keeps its original order, so items in the same
        /// grid cell still sort in declared order.
        /// </summary>
        private class SectionItem
        {
            public ViewItem ViewItem { get; set; }
            public DataItem DataItem { get; set; }
            public GridLayoutHint GridLayout { get; set; }
            public int Position { get; set; }
        }
        /// <summary>
        /// Carries header text, style and placement from InternalHeaderStartAsync to
        /// InternalHeaderEnd, which needs it to close the structure correctly.
        /// </summary>
        private class HeaderInfo
        {
            public HeaderLocation Location { get; set; }
            public string Text { get; set; }
            public MobileStyle Style { get; set; }
        }

        private readonly StringBuilder _sb;
        private readonly XmlWriter _xw;

        /// <summary>
        /// Views currently being written, innermost on top. Data items read the top entry to learn
        /// the current view type when deciding whether they are editable.
        /// </summary>
        private readonly Stack<MobileObjectView> _viewsStack = new Stack<MobileObjectView>();

        /// <summary>
        /// Writes one section: its header, then its visible items, either in a grid table or, with
        /// MergeCells, inline. Element nesting must balance: rows and cells opened here are closed
        /// by the row and column advance code and by the final four WriteEndElement calls.
        /// </summary>
        public async Task WriteViewSectionAsync(DataItem di, ViewSection vs)
        {
            var mh = di.MobileHost;

            var cs = await vs.Style.CompileAsync(null, di, mh).ConfigureAwait(false);
            // Only an explicit false hides the section. A null visibility still renders.
            if (cs.IsVisible == false)
            {
                return;
            }

            string header = mh.Translator[vs.tidDisplayName];
            if (!string.IsNullOrEmpty(header))
            {
                WriteText(header, cs);
                WriteNewLine();
            }

            List<SectionItem> sectionItems = new List<SectionItem>();
            int poz = 0;
            foreach (ViewItem vi in vs.ViewItems)
            {
                cs = await vi.Style.CompileAsync(null, di, mh).ConfigureAwait(false);
                // Visibility is decided once here. Hidden items never enter the layout, so they
                // take no grid cell and get no Position.
                if (cs.IsVisible != false)
                {
                    sectionItems.Add(new SectionItem { ViewItem = vi, DataItem = di, Position = poz++ });
                }
            }

            bool usesGridLayout = false;

            GridLayout gridLayout = vs.GetLayout<GridLayout>();
            if (gridLayout != null)
            {
                foreach (var si in sectionItems)
                {
                    // Items without a grid hint default to a fresh GridLayoutHint, so they sort by
                    // that hint's row and column.
                    si.GridLayout = si.ViewItem.GetViewHint<GridLayoutHint>() ?? new GridLayoutHint();
                }

                // Orders by row, then column, then original position. The writing loop below only
                // moves forward through rows and columns, so this order is required. Position also
                // makes the result deterministic, because List.Sort isn't stable.
                sectionItems.Sort((i1, i2) =>
                {
                    int r;
                    if ((r = i1.GridLayout.Row.CompareTo(i2.GridLayout.Row)) != 0)
                    {
                        return r;
                    }
                    if ((r = i1.GridLayout.Column.CompareTo(i2.GridLayout.Column)) != 0)
                    {
                        return r;
                    }
                    return i1.Position.CompareTo(i2.Position);
                });

                // Column count is the furthest right edge of any item. For example, an item at
                // column 1 with span 2 gives 3 columns.
                int maxCol = sectionItems.Count == 0 ? 0 : sectionItems.Max(s => s.GridLayout.Column + s.GridLayout.ColumnSpan);
                double currentSizes = 0;
                // Auto columns are only tracked in Blazor mode. There they cause a visible red
                // warning, and elsewhere they are ignored.
                List<int> legacyAuto = this._settings.IsBlazor ? new List<int>() : null;
                for (int col = 0; col < maxCol; col++)
                {
                    MobileGridLength ml = gridLayout.GetColumnDefinition(col);
                    if (ml.IsSizeGiven)
                    {
                        usesGridLayout = true;
                    }
                    // Star values are summed so that each star column can later get its share as a
                    // percentage.
                    if (ml.IsStar)
                    {
                        currentSizes += ml.Value;
                        if (currentSizes > 0)
                        {
                            usesGridLayout = true;
                        }
                    }
                    if (ml.IsAuto)
                    {
                        legacyAuto?.Add(col);
                    }
                }

                if (legacyAuto != null && legacyAuto.Count > 0)
                {
                    this._xw.WriteStartElement("span");
                    this._xw.WriteAttributeString("style", "color: red;");
                    this._xw.WriteString("Auto columns [" + string.Join(",", legacyAuto) + "] not supported. Use 'Star' or 'Width'.");
                    this._xw.WriteEndElement();
                }

                // Without MergeCells, a div and a fixed-layout table wrap the section. The first
                // tr and td are opened here, and the item loop moves on from them.
                if (this._settings.MergeCells == false)
                {
                    this._xw.WriteStartElement("div");
                    this._xw.WriteStartElement("table");
                    this._xw.WriteAttributeString("style", "width: 100%; border-spacing: 0px; table-layout: fixed;");
                    // An extra first row of empty cells carries the column widths, because with
                    // table-layout fixed the first row sets the column sizes. Star columns get
                    // their share of the total. For example, stars 1 and 3 give 25% and 75%.
                    if (usesGridLayout)
                    {
                        this._xw.WriteStartElement("tr");
                        for (int col = 0; col < maxCol; col++)
                        {
                            MobileGridLength ml = gridLayout.GetColumnDefinition(col);
                            this._xw.WriteStartElement("td");
                            if (ml.IsSizeGiven)
                            {
                                this._xw.WriteAttributeString("style", "width: " + GetCssSize(ml.Value) + ";");
                            }
                            else if (ml.IsStar && currentSizes > 0)
                            {
                                this._xw.WriteAttributeString("style", "width: " + (ml.Value * 100 / currentSizes).ToString("0.##", CultureInfo.InvariantCulture) + "%;");
                            }
                            this._xw.WriteEndElement();
                        }
                        this._xw.WriteEndElement();
                    }

                    this._xw.WriteStartElement("tr");
                    this._xw.WriteStartElement("td");
                }
            }

            // Cursor into the grid. Moving it forward closes and opens cells, so it must only
            // increase.
            int currentRow = 0;
            int currentCol = 0;
            // True until an item has been written into the current td. Attributes such as colspan
            // can only be added before the cell has content.
            bool isFirstSubCell = true;

            // Cells covered by earlier row or column spans. They are skipped when advancing
            // columns, so no extra td is emitted where a span already reaches.
            produsSpatiu outerReservedTd = new produsSpatiu();
            outerReservedTd.reservedTd = new List<Tuple<int, int>>();

            // First pass: starts evaluation of calculated properties so their values are ready
            // before writing. It then waits at most three seconds for them. Any failure or timeout
            // is ignored, and rendering goes on with whatever values exist.
            List<string> listCalc = new List<string>();
            foreach (SectionItem si in sectionItems)
            {
                var vi = si.ViewItem;

                if (vi is ViewItemData vid)
                {
                    var dip = di.GetProperty(vid.PropertyName);
                    if (dip != null && dip.Metadata.IsCalculated)
                    {
                        await dip.GetValueAsync().ConfigureAwait(false);
                        listCalc.Add(vid.PropertyName);
                    }
                }
            }

            if (listCalc.Count > 0)
            {
                using (var cancelCalc = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3)))
                {
                    try
                    {
                        await di.WaitForCalculationsAsync(cancelCalc.Token, listCalc).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
            }

            bool wasViewItem = false;
            foreach (SectionItem si in sectionItems)
            {
                if (gridLayout != null)
                {
                    // Moving to a later row closes the current td and tr and opens new ones. With
                    // MergeCells, a line break is written instead, and only if the previous row
                    // produced output.
                    while (currentRow < si.GridLayout.Row)
                    {
                        if (this._settings.MergeCells)
                        {
                            if (wasViewItem)
                            {
                                this.WriteNewLine();
                            }
                        }
                        else
                        {
                            this._xw.WriteEndElement();
                            this._xw.WriteEndElement();

                            this._xw.WriteStartElement("tr");
                            this._xw.WriteStartElement("td");
                            isFirstSubCell = true;
                        }
                        currentRow++;
                        currentCol = 0;
                        wasViewItem = false;
                    }

                    // Each skipped column closes the current td and opens the next one, unless a
                    // span has reserved that cell. In merged mode a single space separates columns
                    // that had output.
                    while (currentCol < si.GridLayout.Column)
                    {
                        if (!isReservedTd(currentRow, currentCol, ref outerReservedTd))
                        {
                            if (this._settings.MergeCells)
                            {
                                if (wasViewItem)
                                {
                                    this._xw.WriteString(" ");
                                }
                            }
                            else
                            {
                                this._xw.WriteEndElement();
                                this._xw.WriteStartElement("td");
                                isFirstSubCell = true;
                            }
                        }
                        currentCol++;
                    }

                    // Only the first item placed in a cell sets its span attributes and
                    // reservations. Later items with the same row and column are written into the
                    // same td.
                    if (isFirstSubCell)
                    {
                        isFirstSubCell = false;
                        // Reserves every covered cell except the origin. For example, RowSpan 2
                        // and ColumnSpan 2 at (0,0) reserve (0,1), (1,0) and (1,1).
                        for (int x = 0; x < si.GridLayout.RowSpan; x++)
                        {
                            for (int y = 0; y < si.GridLayout.ColumnSpan; y++)
                            {
                                if (x != 0 || y != 0)
                                {
                                    reverseTd(currentRow + x, currentCol + y, ref outerReservedTd);
                                }
                            }
                        }

                        if (si.GridLayout.ColumnSpan > 1)
                        {
                            if (!this._settings.MergeCells)
                            {
                                this._xw.WriteAttributeString("colspan", si.GridLayout.ColumnSpan.ToString());
                            }
                            // Moves the column cursor to the last column the span covers, so the
                            // next item's column is measured from past the span.
                            currentCol += si.GridLayout.ColumnSpan - 1;
                        }
                        if (si.GridLayout.RowSpan > 1)
                        {
                            if (!this._settings.MergeCells)
                            {
                                this._xw.WriteAttributeString("rowspan", si.GridLayout.RowSpan.ToString());
                            }
                        }
                    }
                }

                var vi = si.ViewItem;

                if (vi is ViewItemData vid)
                {
                    // Data items flagged IsHiddenWhenEmpty are skipped when their value is null or
                    // empty. wasViewItem is set only when something was actually written.
                    var dip = await DocumentBuilder.GetViewPropertyAsync(vid, di).ConfigureAwait(false);
                    if (dip != null && (!vid.IsHiddenWhenEmpty || !(await dip.GetIsNullOrEmptyAsync().ConfigureAwait(false))))
                    {
                        await this.WriteViewItemAsync(vid, di).ConfigureAwait(false);
                        wasViewItem = true;
                    }
                    continue;
                }

                if (vi is ViewItemNavigationPath vinp)
                {
                    await this.WriteViewItemAsync(vinp, di).ConfigureAwait(false);
                    wasViewItem = true;
                    continue;
                }

                // Navigation items and buttons are rendered only in Blazor mode. Elsewhere they
                // take their grid cell but write nothing.
                if (vi is ViewItemNavigation vin)
                {
                    if (this._settings.IsBlazor)
                    {
                        await this.WriteViewItemAsync(vin, di).ConfigureAwait(false);
                        wasViewItem = true;
                    }
                    continue;
                }

                if (vi is ViewItemFile vif)
                {
                    await this.WriteViewItemAsync(vif, di).ConfigureAwait(false);
                    wasViewItem = true;
                    continue;
                }

                if (vi is ViewItemText vit)
                {
                    await WriteViewItemAsync(vit, di).ConfigureAwait(false);
                    wasViewItem = true;
                    continue;
                }

                if (vi is ViewItemImage vii)
                {
                    await WriteViewItemAsync(vii, di).ConfigureAwait(false);
                    wasViewItem = true;
                    continue;
                }

                if (vi is ViewItemButton vib)
                {
                    if (this._settings.IsBlazor)
                    {
                        await this.WriteViewItemAsync(vib, di).ConfigureAwait(false);
                        wasViewItem = true;
                    }
                    continue;
                }

                // Partial views are expanded inline through WriteViewAsync on the same data item,
                // except in designer mode.
                if (vi is ViewItemPartialView vipv)
                {
                    if (!vipv.IsDesigner)
                    {
                        await this.WriteViewAsync(di, vipv.ViewType, vipv.ViewName).ConfigureAwait(false);
                    }
                    continue;
                }
            }

            // Closes the last td and tr, then the table and div opened at the start of the
            // section.
            if (gridLayout != null && this._settings.MergeCells == false)
            {
                this._xw.WriteEndElement();
                this._xw.WriteEndElement();
                this._xw.WriteEndElement();
                this._xw.WriteEndElement();
            }
        }

        /// <summary>
        /// Renders one named view of a data item: tab headers and sections, wrapped in a styled div
        /// in Blazor mode. The view is pushed on _viewsStack for the duration, so nested data items
        /// see its view type.
        /// </summary>
        public async Task WriteViewAsync(DataItem di, MobileObjectViewType viewType, string vn)
        {
            if (di == null)
            {
                throw new ArgumentNullException(nameof(di));
            }

            // A missing view is reported as an exception naming the view type, name and object,
            // not as empty output.
            var mov = await di.GetViewAsync(viewType, vn, this._settings.TailoringData).ConfigureAwait(false)
                ?? throw new NullReferenceException($"View Type={viewType}, Name={vn} not found for object {di.ObjectName}");

            this._viewsStack.Push(mov);

            var mh = di.MobileHost;

            bool startedDiv = false;
            if (this._settings.IsBlazor)
            {
                var cv = await mov.Style.CompileAsync(null, di, mh).ConfigureAwait(false);
                startedDiv = true;
                this._xw.WriteStartElement("div");
                this._xw.WriteAttributeString("style", this.GetHtmlStyle(cv, true));
            }

            foreach (ViewTab vt in mov.ViewTabs)
            {
                // Outside Blazor, a tab is skipped unless it holds something printable: data,
                // file, text or button items, or a navigation path in one of the two simple list
                // styles. Grid-style paths alone don't make a tab printable here.
                if (!this._settings.IsBlazor)
                {
                    bool needWrite = false;
                    foreach (ViewSection vs in vt.ViewSections)
                    {
                        foreach (ViewItem vi in vs.ViewItems)
                        {
                            if (vi is ViewItemData ||
                                vi is ViewItemFile ||
                                vi is ViewItemText ||
                                vi is ViewItemButton)
                            {
                                needWrite = true;
                                continue;
                            }

                            if (vi is ViewItemNavigationPath vinp)
                            {
                                if (vinp.ActualStyleName == "SimpleList" || vinp.ActualStyleName == "SimpleNavigableList")
                                {
                                    needWrite = true;
                                }
                            }
                        }
                    }

                    if (needWrite == false)
                    {
                        continue;
                    }
                }

                MobileStyle ds = (await vt.Style.CompileAsync(null, di, mh).ConfigureAwait(false));
                // Hidden tabs are dropped entirely, header included.
                if (ds.IsVisible != false)
                {
                    string header = mh.Translator[vt.tidDisplayName];
                    if (!string.IsNullOrEmpty(header))
                    {
                        WriteText(header, ds);
                        WriteNewLine();
                    }

                    foreach (ViewSection vs in vt.ViewSections)
                    {
                        await this.WriteViewSectionAsync(di, vs).ConfigureAwait(false);
                    }
                }
            }

            if (this._settings.IsBlazor && startedDiv)
            {
                this._xw.WriteEndElement();
            }

            this._viewsStack.Pop();
        }

        /// <summary>
        /// Writes an img for a static application image. If the image isn't found, an img without
        /// src is still written so the styled box remains.
        /// </summary>
        private async Task WriteViewItemAsync(ViewItemImage vi, DataItem di)
        {
            var mh = di.MobileHost;
            var s = await vi.Style.CompileAsync(null, di, mh).ConfigureAwait(false);
            string htmlStyle = GetHtmlStyle(s, true);
            MobileImage mi = (di.MobileHost.Application.GetImage(vi.ImageName) ?? null);
            WriteImage(mi, htmlStyle);
        }
        /// <summary>
        /// Embeds the image directly as a data URL. Vector images with paths are exported and
        /// embedded as base64 SVG. Other images use their raw bytes with their own MIME type. With
        /// no image, the img has only the style.
        /// </summary>
        private void WriteImage(MobileImage mi, string imgStyle = null)
        {
            this._xw.WriteStartElement("img");
            if (imgStyle != null)
            {
                this._xw.WriteAttributeString("style", imgStyle);
            }

            if (mi != null)
            {
                if (mi.Paths != null)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        mi.Export(ms);
                        this._xw.WriteAttributeString("src", "data:image/svg+xml;base64," + Convert.ToBase64String(ms.ToArray()));
                    }
                }
                else if (mi.Data != null)
                {
                    this._xw.WriteAttributeString("src", "data:" + mi.DataType + ";base64," + Convert.ToBase64String(mi.Data));
                }
            }

            this._xw.WriteEndElement();
        }

        /// <summary>
        /// Writes a button as a ButtonNode element whose action attribute holds JSON with the data
        /// item's cache index, the tap action and the menu. Inside goes an optional 24-unit icon
        /// followed by the caption.
        /// </summary>
        public async Task WriteViewItemAsync(ViewItemButton vi, DataItem di)
        {
            var mh = di.MobileHost;
            MobileStyle s = await vi.Style.CompileAsync(null, di, mh).ConfigureAwait(false);
            string caption = mh.Translator[vi.tidDisplayName];

            this._xw.WriteStartElement(ButtonNode);
            this._xw.WriteAttributeString("style", this.GetHtmlStyle(s, true));
            this._xw.WriteAttributeString("action", new ActionInfo { CacheIndex = GetItemIndex(di), Action = vi.TapAction, Menu = vi.MenuName }.ToJson());

            this._xw.WriteStartElement("div");

            MobileImage mi = (di.MobileHost.Application.GetImage(vi.ImageName) ?? null);
            if (mi != null)
            {
                this.WriteImage(mi, "width: " + this.GetCssSize(24) + "; height: " + this.GetCssSize(24) + "; margin-right: " + this.GetCssSize(10) + ";");
            }
            WriteText(caption);

            this._xw.WriteEndElement();
            this._xw.WriteEndElement();
        }

        /// <summary>
        /// Writes a static translated text. With forceWrite set, an empty text whose layout height
        /// is below 2 becomes a horizontal rule, and layout styles are applied.
        /// </summary>
        public async Task WriteViewItemAsync(ViewItemText vi, DataItem di)
        {
            var mh = di.MobileHost;
            var s = await vi.Style.CompileAsync(null, di, mh).ConfigureAwait(false);

            string text = mh.Translator[vi.tidHeader];
            WriteText(text, s, false, null, true, true);
        }

        /// <summary>
        /// Writes nothing unless the bound file exists with a path. It then renders only the
        /// configured partial view, not the file itself.
        /// </summary>
        private async Task WriteViewItemAsync(ViewItemFile vi, DataItem di)
        {
            if ((await di.GetFileAsync(vi.BindingName).ConfigureAwait(false))?.Path == null)
            {
                return;
            }

            if (vi.PartialView != null)
            {
                await this.WriteViewAsync(di, vi.PartialView.ViewType, vi.PartialView.ViewName).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// In Blazor mode, writes a navigation item as a transparent, borderless ButtonNode whose
        /// action names the target object.
        /// </summary>
        private async Task WriteViewItemAsync(ViewItemNavigation vi, DataItem di)
        {
            if (!this._settings.IsBlazor)
            {
                return;
            }

            var mh = di.MobileHost;
            MobileStyle s = await vi.Style.CompileAsync(null, di, mh).ConfigureAwait(false);
            string caption = mh.Translator[vi.tidDisplayName];

            this._xw.WriteStartElement(ButtonNode);
            this._xw.WriteAttributeString("style", "margin: 0; padding: 0; background-color: transparent; border: 0;" + GetHtmlStyle(s, true));
            this._xw.WriteAttributeString("action", new ActionInfo { CacheIndex = GetItemIndex(di), ObjectName = vi.ObjectName }.ToJson());
            // Tile styles render a tile view of a temporary Navigator data item instead of icon
            // and caption. Calculations on that item are suspended before FillTileAsync fills it.
            if (MobileObjectView.IsTileStyle(vi.StyleName))
            {
                string tileName = MobileObjectView.GetViewNameFromTileStyle(vi.StyleName);
                var diTmp = await mh.Application.GetObject(MobileSystemObjectName.Navigator).CreateDataItemAsync(false, mh).ConfigureAwait(false);
                diTmp.SuspendCalculations();
                await vi.FillTileAsync(diTmp).ConfigureAwait(false);
                await this.WriteViewAsync(diTmp, MobileObjectViewType.Tile, tileName).ConfigureAwait(false);
            }
            else
            {
                this._xw.WriteStartElement("div");

                MobileImage mi = (di.MobileHost.Application.GetImage(vi.ImageName) ?? null);
                if (mi != null)
                {
                    this.WriteImage(mi, "width: " + this.GetCssSize(24) + "; height: " + this.GetCssSize(24) + "; margin-right: " + this.GetCssSize(10) + ";");
                }
                WriteText(caption);

                this._xw.WriteEndElement();
            }

            this._xw.WriteEndElement();
        }

        /// <summary>
        /// Writes the children reached through a navigation path, either as a table (grid styles)
        /// or as a list of nested List views. Any other style writes nothing.
        /// </summary>
        private async Task WriteViewItemAsync(ViewItemNavigationPath vi, DataItem di)
        {
            bool isGrid = MobileObjectView.IsGridStyle(vi.ActualStyleName);
            if (vi.ActualStyleName != "SimpleList" &&
                vi.ActualStyleName != "SimpleNavigableList" && !isGrid)
            {
                return;
            }

            var mh = di.MobileHost;
            var np = di.MobileObject.GetNavigationPath(vi.PathName);
            if (np?.Relation == null)
            {
                return;
            }

            var parameters = await MobileParametersSettings.ParseParametersAsync(di, vi).ConfigureAwait(false);

            var children = await mh.Data.GetChildrenAsync(di, np, parameters).ConfigureAwait(false);
            // Returns before any header is written, so an empty list marked IsHiddenWhenEmpty
            // leaves no trace.
            if (vi.IsHiddenWhenEmpty && children.Count == 0)
            {
                return;
            }

            // The view item's own header key wins. The navigation path's display name is the
            // fallback, and either key is translated.
            string header = vi.tidHeader;
            if (string.IsNullOrEmpty(header))
            {
                header = np.tidDisplayName;
            }

            // Opens a header table, row and cell. Every path that continues past this point must
            // end with InternalHeaderEnd to balance them.
            var headerInfo = await InternalHeaderStartAsync(vi, di, header != null ? mh.Translator[header] : null).ConfigureAwait(false);

            if (isGrid)
            {
                string viewName = MobileObjectView.GetViewNameFromGridStyle(vi.ActualStyleName);
                MobileObject mo = (di.MobileHost.Application.GetObject(np.GetFinalObjectInfo()?.Name));
                if (mo == null)
                {
                    return;
                }

                // Columns come from the target object's grid view. Each column's ViewItemData
                // describes both its header and its cells.
                Table table = new Table(di.MobileHost.Translator) { ViewItemNavigationPath = vi };
                table.ImportColumns(mo, viewName);

                this._xw.WriteStartElement("div");

                this._xw.WriteStartElement("table");
                string tableStyle = "border-collapse:collapse; width: 100%;";
                this.WriteStyle(tableStyle);

                string cellStyle = "border: 1px solid black;";
                // Print adds horizontal padding in millimetres so the text doesn't touch the black
                // cell borders.
                if (this._settings.IsPrint)
                {
                    cellStyle += " padding-left: 1mm; padding-right: 1mm;";
                }

                this._xw.WriteStartElement("tr");

                foreach (var col in table.Columns)
                {
                    this._xw.WriteStartElement("td");
                    this.WriteStyle(cellStyle);

                    var mop = mo.GetProperty(col.ViewItemData.PropertyName);
                    string colHeader = mh.Translator[col.ViewItemData.GetPropertyTidHeader(mop)];

                    var s = await col.ViewItemData.HeaderStyle.CompileAsync(null, null, di.MobileHost).ConfigureAwait(false);
                    WriteText(colHeader, s, false, null, false, false);

                    this._xw.WriteEndElement();
                }
                this._xw.WriteEndElement();
                foreach (var child in children)
                {
                    this._xw.WriteStartElement("tr");
                    foreach (var col in table.Columns)
                    {
                        // A cell whose compiled style is explicitly invisible is still written as
                        // an empty td, so the columns stay aligned.
                        bool isVisible = true;
                        var dip = await DocumentBuilder.GetViewPropertyAsync(col.ViewItemData, child).ConfigureAwait(false);
                        if (dip != null)
                        {
                            var ms = await col.ViewItemData.Style.CompileAsync(dip, child, di.MobileHost).ConfigureAwait(false);
                            if (ms.IsVisible == false)
                            {
                                isVisible = false;
                            }
                        }
                        this._xw.WriteStartElement("td");
                        this.WriteStyle(cellStyle);
                        if (isVisible)
                        {
                            // Cell values are written without their own header and without an
                            // action border, because the header row and the table grid already
                            // provide both.
                            await this.WriteViewItemAsync(col.ViewItemData, child, false, false).ConfigureAwait(false);
                        }
                        this._xw.WriteEndElement();
                    }
                    this._xw.WriteEndElement();
                }

                this._xw.WriteEndElement();
                this._xw.WriteEndElement();
            }
            else if (vi.ActualStyleName == "SimpleList" || vi.ActualStyleName == "SimpleNavigableList")
            {
                this._xw.WriteStartElement("div");

                // Lists default to horizontal layout, with each child in an inline span. Vertical
                // lists use a div per child and may draw separators.
                var listOrientation = MobileObjectViewOrientation.Horizontal;
                double dividerHeight = 0;

                var dilvh = vi.GetViewHint<DataItemListViewHint>();
                if (dilvh?.Layout != null)
                {
                    listOrientation = dilvh.Layout.ActualOrientation;
                    dividerHeight = dilvh.Layout.DividerHeight;
                }

                // Only navigable lists get an action-border frame around each child, and only when
                // the item has no tap action of its own.
                bool isVisible = vi.ActualStyleName == "SimpleNavigableList";

                bool isFirst = true;
                foreach (var child in children)
                {
                    // A separator goes between vertical items, never before the first, and only
                    // when the layout asks for a positive divider height.
                    if (listOrientation == MobileObjectViewOrientation.Vertical && dividerHeight > 0 && isFirst == false)
                    {
                        WriteHorizontalSeparator();
                    }
                    isFirst = false;

                    this._xw.WriteStartElement(listOrientation == MobileObjectViewOrientation.Horizontal ? "span" : "div");

                    if (vi.TapAction == null && isVisible)
                    {
                        this._xw.WriteAttributeString("style", this.GetActionBorderStyle());
                    }

                    await this.WriteViewAsync(child, MobileObjectViewType.List, vi.ViewName).ConfigureAwait(false);

                    this._xw.WriteEndElement();
                }
                this._xw.WriteEndElement();
            }

            this.InternalHeaderEnd(headerInfo);
        }

        public void WriteHorizontalSeparator()
        {
            this._xw.WriteStartElement("hr");
            this._xw.WriteAttributeString("style", "margin: 0");
            this._xw.WriteEndElement();
        }

        /// <summary>
        /// Adds a style attribute only when there is real content, so empty styles don't produce
        /// style="".
        /// </summary>
        private void WriteStyle(string style)
        {
            if (string.IsNullOrWhiteSpace(style))
            {
                return;
            }

            this._xw.WriteAttributeString("style", style);
        }

        /// <summary>
        /// Writes one bound property. In order, it handles image names, barcodes, binary images,
        /// HTML text, references, picklists and finally the plain or editable value. Each of the
        /// first three returns early. The later ones can set writeBaseValue false so the plain
        /// value is skipped. A header table wraps the value when one applies.
        /// </summary>
        public async Task WriteViewItemAsync(ViewItemData vi, DataItem di, bool writeHeader = true, bool allowActionBorder = true)
        {
            var dip = await DocumentBuilder.GetViewPropertyAsync(vi, di).ConfigureAwait(false);
            if (dip == null)
            {
                return;
            }

            var mh = di.MobileHost;

            MobileStyle cdStyle = await vi.Style.CompileAsync(dip, di, mh).ConfigureAwait(false),
                dataStyle = null;

            string basedOn = vi.Style.BasedOn;

            // The property holds an application image name rather than display text. The named
            // image is drawn, with no header.
            if (basedOn == "ImageName")
            {
                string imageName = await dip.GetStringAsync().ConfigureAwait(false);
                if (imageName != null)
                {
                    MobileImage mi = (di.MobileHost.Application.GetImage(imageName) ?? null);
                    this.WriteImage(mi, this.GetHtmlStyle(cdStyle, true));
                }
                return;
            }

            // Barcode styles draw the value as an inline SVG inside a styled span. The finally
            // block always closes the span, even when the format or the value fails.
            if (basedOn != null && basedOn.StartsWith("Barcode:"))
            {
                this._xw.WriteStartElement("span");
                this._xw.WriteAttributeString("style", this.GetHtmlStyle(cdStyle, true));
                try
                {
                    BarcodeWriterSvg writer = new BarcodeWriterSvg();
                    switch (basedOn)
                    {
                        case "Barcode:EAN-8":
                            writer.Format = BarcodeFormat.EAN_8;
                            break;
                        case "Barcode:EAN-13":
                            writer.Format = BarcodeFormat.EAN_13;
                            break;
                        case "Barcode:Code 128":
                            writer.Format = BarcodeFormat.CODE_128;
                            break;
                        case "Barcode:QR code":
                            writer.Format = BarcodeFormat.QR_CODE;
                            break;
                        case "Barcode:Aztec Code":
                            writer.Format = BarcodeFormat.AZTEC;
                            break;
                        case "Barcode:PDF417":
                            writer.Format = BarcodeFormat.PDF_417;
                            break;
                        default:
                            // An unknown barcode name is caught below and shown as an "Error:"
                            // text inside the span.
                            throw new IndexOutOfRangeException("Invalid style: " + basedOn);
                    }

                    string str = await dip.GetStringAsync().ConfigureAwait(false);
                    // EAN values of the wrong length are dropped, so nothing is drawn. EAN-8 needs
                    // exactly 8 characters and EAN-13 exactly 13.
                    if (str != null &&
                        ((writer.Format == BarcodeFormat.EAN_8 && str.Length != 8) ||
                        (writer.Format == BarcodeFormat.EAN_13 && str.Length != 13)))
                    {
                        str = null;
                    }
                    if (str != null)
                    {
                        writer.Options.PureBarcode = true;
                        writer.Options.Margin = 0;

                        // Layout sizes are used twice: as whole pixels for the barcode generator,
                        // and as CSS sizes on the SVG root. For example, height 40 in non-Blazor
                        // mode gives Options.Height 40 and an svg height of "10mm".
                        double? nh = cdStyle?.Layout?.Height;
                        bool noHeight = nh != null && nh.Value.IsFiniteNumber();
                        if (noHeight)
                        {
                            writer.Options.Height = (int)nh.Value;
                        }
                        double? nw = cdStyle?.Layout?.Width;
                        bool noWidth = nw != null && nw.Value.IsFiniteNumber();
                        if (noWidth)
                        {
                            writer.Options.Width = (int)nw.Value;
                        }

                        XDocument barCode = XDocument.Parse(writer.Write(str).Content);
                        XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
                        ns.AddNamespace("svg", "http://www.w3.org/2000/svg");

                        // Selects the root svg element in the SVG namespace. The prefix needs the
                        // namespace manager because the generated markup is namespaced.
                        XElement svg = barCode.XPathSelectElement("svg:svg", ns);
                        if (svg != null)
                        {
                            if (noHeight)
                            {
                                svg.SetAttributeValue("height", this.GetCssSize(nh.Value));
                            }
                            if (noWidth)
                            {
                                svg.SetAttributeValue("width", this.GetCssSize(nw.Value));
                            }
                            svg.WriteTo(this._xw);
                        }
                    }
                }
                catch (Exception exc)
                {
                    this.WriteText("Error: " + exc.Message, null);
                }
                finally
                {
                    this._xw.WriteEndElement();
                }
                return;
            }

            // Binary properties are treated as image data and drawn through MobileImage. When no
            // image can be made from the value, nothing is written.
            if (dip.Metadata.Type == MobileObjectType.Binary)
            {
                MobileImage mi = await MobileImage.CreateAsync(dip).ConfigureAwait(false);
                if (mi != null)
                {
                    this.WriteImage(mi, this.GetHtmlStyle(cdStyle, true));
                }

                return;
            }

            dataStyle = await vi.DataStyle.CompileAsync(dip, di, mh).ConfigureAwait(false);

            var mot = dip.Metadata.TypeInfoAsText;
            bool isUri = mot != null && mot.IsUri;

            var viHeader = vi.GetViewHint<HeaderViewHint>();
            bool isFreeStanding = viHeader?.Location == HeaderLocation.FreeStanding;

            string header = mh.Translator[vi.GetPropertyTidHeader(dip.Metadata)];
            HeaderInfo headerInfo = null;
            // Booleans put their label after the value, like a checkbox caption. Other types put
            // it on top unless a header hint says otherwise.
            var location = dip.Metadata.Type == MobileObjectType.Boolean ? HeaderLocation.After : HeaderLocation.Top;
            if (writeHeader)
            {
                // The header is left out when it is blank. It is also left out for a free-standing
                // URI, because the header text then becomes the link text further down.
                if (string.IsNullOrWhiteSpace(header) || (isUri && isFreeStanding))
                {
                    writeHeader = false;
                }
                else
                {
                    headerInfo = await this.InternalHeaderStartAsync(vi, di, header, dip, location).ConfigureAwait(false);
                }
            }

            // HTML-typed values are inserted as markup. Text that doesn't start with "<" is
            // treated as plain text and converted to HTML first, and the header is closed before
            // returning.
            if (dip.Metadata.TypeInfoAsText?.IsHtml == true)
            {
                string html = ((await dip.GetValueAsync().ConfigureAwait(false))?.ToString() ?? "").Trim();
                if (html.Length > 0 && !html.StartsWith("<"))
                {
                    html = Evdanex.AppStudio.Model.Activities.Text.ConvertTextToHtml(html, false);
                }

                this.WriteViewItemHtml(html, cdStyle);
                if (headerInfo != null)
                {
                    this.InternalHeaderEnd(headerInfo);
                }
                return;
            }

            // Outside Blazor everything is read-only. In Blazor, a property writable by metadata
            // can still be made read-only by its style for the current view type, which is taken
            // from the top of _viewsStack and defaults to View.
            bool isReadOnly = true;
            if (this._settings.IsBlazor)
            {
                isReadOnly = dip.Metadata.IsReadOnly;
                if (isReadOnly == false)
                {
                    var vt = MobileObjectViewType.View;
                    if (this._viewsStack.Count > 0)
                    {
                        vt = this._viewsStack.Peek().ViewType;
                    }
                    isReadOnly = cdStyle.GetIsReadOnlyOnView(di, dip.Metadata, vi, vt);
                }
            }

            bool writeBaseValue = true;

            // A read-only reference is shown as the referenced items themselves, each rendered
            // with its Reference view. The exception is a single reference that points back to
            // this same data item: then the plain display value is written.
            if (isReadOnly && dip.Metadata.IsReference)
            {
                if (allowActionBorder)
                {
                    // Items whose references aren't navigable lose the action border frame, so
                    // they don't look tappable.
                    if (vi.IsReferenceNavigable == false)
                    {
                        allowActionBorder = false;
                    }
                }
                var refs = await dip.GetSafeReferencesAsync().ConfigureAwait(false);
                if (refs.Count != 1 || (await refs[0].GetDataItemAsync(mh).ConfigureAwait(false)) != di)
                {
                    writeBaseValue = false;
                    if (this._settings.MergeCells == false)
                    {
                        this._xw.WriteStartElement("div");
                    }
                    foreach (DataItemReference dir in refs)
                    {
                        DataItem diRef = await dir.GetDataItemAsync(mh).ConfigureAwait(false);
                        if (diRef != null)
                        {
                            this._xw.WriteStartElement("span");
                            if (allowActionBorder)
                            {
                                this._xw.WriteAttributeString("style", this.GetActionBorderStyle(dataStyle));
                            }
                            await this.WriteViewAsync(diRef, MobileObjectViewType.Reference, vi.GetReferenceViewName(dir)).ConfigureAwait(false);
                            this._xw.WriteEndElement();
                        }
                    }
                    if (this._settings.MergeCells == false)
                    {
                        this._xw.WriteEndElement();
                    }
                }
            }

            // Read-only picklists with an image appearance draw each selected option as an image,
            // with its text before it (TextImage) or after it (ImageText). The Text appearance
            // falls through to the plain value.
            if (isReadOnly && dip.Metadata.PicklistInfo != null)
            {
                PicklistViewHint viPicklist = vi.GetViewHint<PicklistViewHint>();
                {
                    var pa = viPicklist?.Appearance ?? PicklistAppearance.Text;
                    if (pa != PicklistAppearance.Text)
                    {
                        writeBaseValue = false;
                        if (this._settings.MergeCells == false)
                        {
                            this._xw.WriteStartElement("div");
                        }

                        foreach (PicklistOption option in dip.Metadata.GetPicklistOptions(await dip.GetValueAsync().ConfigureAwait(false)))
                        {
                            if (pa == PicklistAppearance.TextImage)
                            {
                                this.WriteText(mh.Translator[option.tidDisplayName], cdStyle);
                            }

                            MobileImage mi = (mh.Application.GetImage(option.ImageName) ?? null);
                            if (mi != null)
                            {
                                string style = "";
                                if (viPicklist.ImageWidth.IsFiniteNumber())
                                {
                                    style += "width: " + this.GetCssSize(viPicklist.ImageWidth) + ";";
                                }
                                if (viPicklist.ImageHeight.IsFiniteNumber())
                                {
                                    style += "height: " + this.GetCssSize(viPicklist.ImageHeight) + ";";
                                }
                                // When neither image size is finite, the image falls back to 16 by
                                // 16 units.
                                if (string.IsNullOrEmpty(style))
                                {
                                    style = "width: " + this.GetCssSize(16) + "; height: " + this.GetCssSize(16) + ";";
                                }
                                this.WriteImage(mi, style);
                            }

                            if (pa == PicklistAppearance.ImageText)
                            {
                                this.WriteText(mh.Translator[option.tidDisplayName], cdStyle);
                            }
                        }

                        if (this._settings.MergeCells == false)
                        {
                            this._xw.WriteEndElement();
                        }
                    }
                }
            }

            if (writeBaseValue)
            {
                string stringValue = await dip.GetDisplayValueAsync(vi).ConfigureAwait(false);
                // A free-standing URI is written as a link whose visible content is the header
                // text in header style. It is written only for headered items with a compiled
                // header style.
                if (isFreeStanding && isUri)
                {
                    if (isUri)
                    {
                        MobileStyle stHeader = null;
                        if (vi is HeaderedViewItem hvi)
                        {
                            stHeader = await hvi.HeaderStyle.CompileAsync(null, di, mh).ConfigureAwait(false);
                        }

                        if (stHeader != null)
                        {
                            this.WriteText(stringValue, cdStyle, true, () => { this.WriteText(header, stHeader); }, false, false);
                        }
                    }
                }
                else
                {
                    // Editable values become an EditorNode element. It carries the data item's
                    // cache index, the property name and the serialized value, so the host can
                    // bind an editor to them.
                    if (!isReadOnly)
                    {
                        this._xw.WriteStartElement(EditorNode);
                        this._xw.WriteAttributeString("cacheIndex", this.GetItemIndex(dip.DataItem).ToString());
                        this._xw.WriteAttributeString("property", dip.Metadata.Name);
                        string v = await dip.GetSerializedValueAsync().ConfigureAwait(false);
                        if (v != null)
                        {
                            this._xw.WriteAttributeString("value", v);
                        }
                        // For editable references, the candidate items from the first referenced
                        // object's query become option children. A leading empty option is added
                        // when nothing is selected yet.
                        if (dip.Metadata.IsReference)
                        {
                            var ri = dip.Metadata.ReferenceInfo;
                            var rop = ri.ReferencedObjects.FirstOrDefault();
                            if (rop != null)
                            {
                                var q = await rop.GetQueryAsync(di).ConfigureAwait(false);
                                var options = await mh.Data.GetAllDataAsync(q).ConfigureAwait(false);
                                if (v == null)
                                {
                                    this._xw.WriteStartElement("option");
                                    this._xw.WriteEndElement();
                                }
                                string[] propNames = rop.GetPropertyNames(mh.Application);
                                foreach (var option in options)
                                {
                                    this._xw.WriteStartElement("option");

                                    List<string> keys = new List<string>();
                                    foreach (string pn in propNames)
                                    {
                                        string key = await option[pn].GetSerializedValueAsync().ConfigureAwait(false);
                                        keys.Add(key);
                                    }

                                    string value;
                                    // A single key without object names is used as is. Composite
                                    // keys, or object names being serialized, go through
                                    // DataItemKey so the value can be parsed back into a
                                    // reference.
                                    if (keys.Count != 1 || ri.SerializeObjectNames)
                                    {
                                        DataItemKey dik = new DataItemKey
                                        {
                                            ObjectName = option.ObjectName,
                                            Values = keys.ToArray()
                                        };
                                        value = dik.GetSerializedValue(ri.SerializeObjectNames);
                                    }
                                    else
                                    {
                                        value = keys[0];
                                    }

                                    // Option text comes from the item's display text in its data
                                    // template view, which defaults to the List view when none is
                                    // configured.
                                    var dataTemplate = vi.GetDataTemplate(option.ObjectName);
                                    if (dataTemplate == null)
                                    {
                                        dataTemplate = new ViewItemData.DataTemplateSettings { ViewType = MobileObjectViewType.List };
                                    }

                                    string content = (await (await option.GetViewAsync(dataTemplate.ViewType, dataTemplate.ViewName).ConfigureAwait(false)).GetDisplayTextAsync(option).ConfigureAwait(false) ?? "");

                                    this._xw.WriteAttributeString("value", value);
                                    this._xw.WriteString(content);

                                    this._xw.WriteEndElement();
                                }
                            }
                        }
                        this._xw.WriteEndElement();
                    }
                    else
                    {
                        // A read-only boolean becomes a disabled checkbox. Only true is checked,
                        // so null and false look the same.
                        if (dip.Metadata.Type == MobileObjectType.Boolean)
                        {
                            bool? mob = await dip.GetNullableBooleanAsync().ConfigureAwait(false);
                            this._xw.WriteStartElement("input");
                            this._xw.WriteAttributeString("type", "checkbox");
                            this._xw.WriteAttributeString("disabled", "disabled");
                            if (mob == true)
                            {
                                this._xw.WriteAttributeString("checked", "");
                            }
                            this._xw.WriteEndElement();
                        }
                        else
                        {
                            this.WriteText(stringValue, cdStyle, isUri);
                        }
                    }
                }
            }

            if (headerInfo != null)
            {
                this.InternalHeaderEnd(headerInfo);
            }
        }
        /// <summary>
        /// Inserts HTML content in a form that suits the target. Blazor gets an iframe with a fixed
        /// 500px height that loads the HTML as a base64 data URL. Print gets a copy adjusted to fit
        /// the page width. Other modes insert the markup unchanged.
        /// </summary>
        private void WriteViewItemHtml(string html, MobileStyle compiledStyle)
        {
            if (this._settings.IsBlazor)
            {
                this._xw.WriteStartElement("iframe");
                this._xw.WriteAttributeString("style", "width: 100%; height: 500px;");
                this._xw.WriteAttributeString("src", "data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html)));
                this._xw.WriteEndElement();
                return;
            }

            if (this._settings.IsPrint)
            {
                var doc = new HtmlAgilityPack.HtmlDocument();
                // Walks the element tree recursively. Returning early for style, svg and rect also
                // skips all their descendants, so embedded stylesheets and vector drawings keep
                // their sizes.
                void ProcessHtml(HtmlNodeNavigator nav)
                {
                    if (nav.NodeType == XPathNodeType.Element)
                    {
                        HtmlNode hn = nav.CurrentNode;
                        string tag = hn.Name.ToLowerInvariant();
                        if (tag == "style")
                        {
                            return;
                        }
                        else if (tag == "svg" || tag == "rect")
                        {
                            return;
                        }

                        foreach (HtmlNodeNavigator childNav in nav.SelectChildren(XPathNodeType.Text).OfType<HtmlNodeNavigator>())
                        {
                            HtmlNode child = childNav.CurrentNode;
                            string ct = child.InnerText;
                            int l = ct.Length;
                            // Text runs longer than 100 characters are cut into 10-character
                            // pieces joined by wbr elements, so long unbroken strings can wrap.
                            // For example, 105 characters become 11 text pieces with 10 wbr
                            // elements between them.
                            if (l > 100)
                            {
                                HtmlNode span = doc.CreateElement("span");
                                span.SetAttributeValue("style", "word-break: break-all");
                                int p = 0;
                                while (p < l)
                                {
                                    if (p > 0)
                                    {
                                        span.AppendChild(doc.CreateElement("wbr"));
                                    }
                                    int ml = Math.Min(10, l - p);
                                    string m = ct.Substring(p, ml);
                                    p += ml;
                                    span.AppendChild(doc.CreateTextNode(m));
                                }
                                hn.ReplaceChild(span, child);
                            }
                        }

                        // Fixed widths and heights are removed so content can't overflow the
                        // printed page. An explicit CSS width, and every img, becomes max-width
                        // 100% instead.
                        hn.Attributes.Remove("width");
                        hn.Attributes.Remove("height");
                        HtmlStyle hs = new HtmlStyle(hn.GetAttributeValue("style", string.Empty));
                        if ((hs["width"] != null) || tag == "img")
                        {
                            hs["width"] = null;
                            hs["max-width"] = "100%";
                        }

                        hs["height"] = null;
                        // Preformatted text is allowed to wrap at spaces, while words stay
                        // unbroken.
                        if (tag == "pre")
                        {
                            hs["white-space"] = "pre-wrap";
                            hs["word-break"] = "keep-all";
                        }

                        // The style attribute is rewritten only when something changed, so
                        // untouched elements keep their original style text.
                        if (hs.IsModified)
                        {
                            string ns = hs.GetValue();
                            hn.SetAttributeValue("style", ns);
                        }
                    }

                    foreach (HtmlNodeNavigator nn in nav.SelectChildren(XPathNodeType.Element).OfType<HtmlNodeNavigator>())
                    {
                        ProcessHtml(nn);
                    }
                }
                doc.LoadHtml(html);
                ProcessHtml((HtmlNodeNavigator)doc.CreateNavigator());
                XmlDocumentWriter.StringWriterWithEncoding sw = new XmlDocumentWriter.StringWriterWithEncoding(System.Text.Encoding.UTF8);
                doc.Save(sw);
                html = sw.ToString();
            }

            this._xw.WriteStartElement("span");
            // The HTML is written raw, without escaping, so its tags become part of the output
            // document inside the span.
            this._xw.WriteRaw(html);
            this._xw.WriteEndElement();
        }

        /// <summary>
        /// Frame for tappable content: an inline block with a small margin, rounded corners and a
        /// coloured border built by AppendHtmlStyleFrame in action mode.
        /// </summary>
        private string GetActionBorderStyle(MobileStyle ms = null)
        {
            StringBuilder sb = new StringBuilder("display: inline-block; vertical-align: top; margin: 1pt; padding-left: 1pt; padding-right: 1pt;");
            this.AppendHtmlStyleFrame(sb, ms, true);
            return sb.ToString();
        }

        /// <summary>
        /// Closes what InternalHeaderStartAsync opened: the content td, then the tr and the table.
        /// For the After location, a trailing td with the header text goes between them.
        /// </summary>
        private void InternalHeaderEnd(HeaderInfo hi)
        {
            this._xw.WriteEndElement();
            if (hi.Location == HeaderLocation.After)
            {
                this._xw.WriteStartElement("td");
                this._xw.WriteAttributeString("style", "vertical-align: top;");
                WriteText(hi.Text, hi.Style);
                this._xw.WriteEndElement();
            }
            this._xw.WriteEndElement();
            this._xw.WriteEndElement();
        }
        /// <summary>
        /// Opens a single-row or two-row table for a value and its label, and returns with the
        /// content td open. Top puts the header row above the content row. Beside and FreeStanding
        /// put the header cell before the content cell in one row. After leaves the header for
        /// InternalHeaderEnd, and any other location writes no header. An empty header still
        /// produces its td, just with no text.
        /// </summary>
        private async Task<HeaderInfo> InternalHeaderStartAsync(ViewItem vi, DataItem di, string header = null, DataItemProperty dip = null, HeaderLocation defLocation = HeaderLocation.Top)
        {
            var mh = di.MobileHost;
            var s = await vi.Style.CompileAsync(dip, di, mh).ConfigureAwait(false);

            this._xw.WriteStartElement("table");
            StringBuilder tableStyle = new StringBuilder("border-spacing: 0px;");
            this.AppendHtmlStyleLayout(tableStyle, s);
            this._xw.WriteAttributeString("style", tableStyle.ToString());

            var hi = new HeaderInfo();

            if (vi is HeaderedViewItem hvi)
            {
                // An explicit header argument overrides the item's own header key, which is only
                // translated when no argument was given.
                if (string.IsNullOrEmpty(header))
                {
                    header = mh.Translator[hvi.tidHeader];
                }
                if (!string.IsNullOrEmpty(header))
                {
                    MobileStyle stHeader = await hvi.HeaderStyle.CompileAsync(null, di, mh).ConfigureAwait(false);
                    hi.Text = header;
                    hi.Style = stHeader;
                }
            }

            var viHeader = vi.GetViewHint<HeaderViewHint>();
            hi.Location = viHeader?.Location ?? defLocation;

            this._xw.WriteStartElement("tr");

            if (hi.Location == HeaderLocation.Top || hi.Location == HeaderLocation.Beside || hi.Location == HeaderLocation.FreeStanding)
            {
                this._xw.WriteStartElement("td");
                this._xw.WriteAttributeString("style", "vertical-align: top;");
                this.WriteText(hi.Text, hi.Style);
                this._xw.WriteEndElement();

                if (hi.Location == HeaderLocation.Top)
                {
                    this._xw.WriteEndElement();
                    this._xw.WriteStartElement("tr");
                    // In Blazor, the content row and cell are stretched to full height so the
                    // content can fill the table.
                    if (this._settings.IsBlazor)
                    {
                        this._xw.WriteAttributeString("style", "height: 100%;");
                    }
                }
            }

            this._xw.WriteStartElement("td");
            string style = "vertical-align: top;";
            if (this._settings.IsBlazor && hi.Location == HeaderLocation.Top)
            {
                style = "height: 100%; " + style;
            }
            this._xw.WriteAttributeString("style", style);

            return hi;
        }
        private void WriteNewLine()
        {
            this._xw.WriteElementString("br", "");
        }
        /// <summary>
        /// Writes text as a styled span, split into lines joined by br, and optionally wrapped in a
        /// link that opens in a new tab. When writeContent is given, it supplies the span's content
        /// instead of the text, but the text must still be non-empty because it is the link target.
        /// </summary>
        public void WriteText(string text, MobileStyle compiledStyle = null, bool isUri = false, Action writeContent = null, bool forceWrite = false, bool withLayout = false)
        {
            if (string.IsNullOrEmpty(text))
            {
                if (forceWrite)
                {
                    // Empty text writes nothing, except that a forced write with a layout height
                    // below 2 draws a horizontal rule, so a thin empty text item acts as a
                    // separator.
                    if (compiledStyle?.Layout != null && compiledStyle.Layout.Height < 2)
                    {
                        this.WriteHorizontalSeparator();
                    }
                }
                return;
            }

            if (isUri)
            {
                this._xw.WriteStartElement("a");
                this._xw.WriteAttributeString("href", text);
                this._xw.WriteAttributeString("target", "_blank");
            }

            this._xw.WriteStartElement("span");
            this._xw.WriteAttributeString("style", this.GetHtmlStyle(compiledStyle, withLayout, true));

            if (writeContent != null)
            {
                writeContent();
            }
            else
            {
                bool onNewLine = false;
                foreach (string line in text.SplitLines())
                {
                    if (onNewLine)
                    {
                        this.WriteNewLine();
                    }
                    this._xw.WriteString(line);
                    onNewLine = true;
                }
            }
            this._xw.WriteEndElement();

            if (isUri)
            {
                this._xw.WriteEndElement();
            }
        }
        /// <summary>
        /// Builds inline CSS from a compiled style. A null style gives "". Spans default to inline
        /// display, and layout properties are added only when withLayout is set.
        /// </summary>
        private string GetHtmlStyle(MobileStyle cs, bool withLayout = false, bool isSpan = false)
        {
            if (cs == null)
            {
                return "";
            }

            StringBuilder style = new StringBuilder();
            if (cs.Background is MobileSolidColorBrush mb)
            {
                style.Append("background-color: " + this.GetHtmlColor(mb) + ";");
            }

            if (cs.Foreground is MobileSolidColorBrush mf)
            {
                style.Append("color: " + this.GetHtmlColor(mf) + ";");
            }

            double opacity = cs.Opacity ?? 1;
            if (opacity < 1)
            {
                style.Append("opacity: " + opacity.ToString("0.#", CultureInfo.InvariantCulture) + ";");
            }

            string display = isSpan ? "inline" : null;

            string whiteSpace = "white-space: pre-wrap;";

            var st = cs.Text;
            // Font sizes are scaled by 0.65 to points. The default 17.6 becomes 11.44pt, and size
            // 20 becomes 13pt. A missing or zero font size falls back to 17.6.
            double fontSize = 17.6;
            if (st != null)
            {
                fontSize = st.FontSize > 0 ? st.FontSize : 17.6;
                // A missing font weight is written as 400.
                int fontWeight = cs.Text.FontWeight ?? 400;
                if (fontWeight > 0)
                {
                    style.Append(string.Format("font-weight: {0};", fontWeight));
                }

                if (st.TextWrapping == MobileStyleText.TextWrappingEnum.NoWrap)
                {
                    whiteSpace = "white-space: pre;";
                }

                // Aligned text switches to block display, because text-align has no effect inside
                // an inline element.
                switch (cs.Text.TextAlignment)
                {
                    case MobileStyleText.TextAlignmentEnum.Center:
                        display = "block";
                        style.Append("text-align: center;");
                        break;
                    case MobileStyleText.TextAlignmentEnum.Right:
                        display = "block";
                        style.Append("text-align: right;");
                        break;
                    case MobileStyleText.TextAlignmentEnum.Justify:
                        display = "block";
                        style.Append("text-align: justify;");
                        break;
                }
            }

            style.Append(whiteSpace);
            fontSize *= 0.65;
            style.Append("font-size: " + fontSize.ToString("0.###", CultureInfo.InvariantCulture) + "pt;");

            if (withLayout)
            {
                this.AppendHtmlStyleLayout(style, cs, display);
            }

            return style.ToString();
        }
        /// <summary>
        /// Appends margins and padding (only positive values), then the finite size limits, the
        /// frame and finally the display value. Display is written last because the margins can
        /// change it.
        /// </summary>
        private void AppendHtmlStyleLayout(StringBuilder sb, MobileStyle ms, string display = null)
        {
            MobileStyleLayout cl = ms?.Layout;
            if (cl != null)
            {
                if (cl.TopMargin > 0)
                {
                    sb.Append("margin-top: " + this.GetCssSize(cl.TopMargin) + ";");
                }
                if (cl.RightMargin > 0)
                {
                    sb.Append("margin-right: " + this.GetCssSize(cl.RightMargin) + ";");
                }
                if (cl.BottomMargin > 0)
                {
                    sb.Append("margin-bottom: " + this.GetCssSize(cl.BottomMargin) + ";");
                }
                if (cl.LeftMargin > 0)
                {
                    sb.Append("margin-left: " + this.GetCssSize(cl.LeftMargin) + ";");
                }

                // Vertical margins are ignored on inline boxes in CSS, so an inline span with a
                // top or bottom margin becomes inline-block.
                if (display == "inline")
                {
                    if (cl.TopMargin > 0 || cl.BottomMargin > 0)
                    {
                        display = "inline-block";
                    }
                }

                if (cl.TopPadding > 0)
                {
                    sb.Append("padding-top: " + this.GetCssSize(cl.TopPadding) + ";");
                }
                if (cl.RightPadding > 0)
                {
                    sb.Append("padding-right: " + this.GetCssSize(cl.RightPadding) + ";");
                }
                if (cl.BottomPadding > 0)
                {
                    sb.Append("padding-bottom: " + this.GetCssSize(cl.BottomPadding) + ";");
                }
                if (cl.LeftPadding > 0)
                {
                    sb.Append("padding-left: " + this.GetCssSize(cl.LeftPadding) + ";");
                }

                if (cl.MaxWidth.IsFiniteNumber())
                {
                    sb.Append("max-width: " + this.GetCssSize(cl.MaxWidth) + ";");
                }
                if (cl.Width.IsFiniteNumber())
                {
                    sb.Append("width: " + this.GetCssSize(cl.Width) + ";");
                }
                if (cl.MinWidth.IsFiniteNumber())
                {
                    sb.Append("min-width: " + this.GetCssSize(cl.MinWidth) + ";");
                }

                if (cl.MaxHeight.IsFiniteNumber())
                {
                    sb.Append("max-height: " + this.GetCssSize(cl.MaxHeight) + ";");
                }
                if (cl.Height.IsFiniteNumber())
                {
                    sb.Append("height: " + this.GetCssSize(cl.Height) + ";");
                }
                if (cl.MinHeight.IsFiniteNumber())
                {
                    sb.Append("min-height: " + this.GetCssSize(cl.MinHeight) + ";");
                }

                // Right alignment is done with float right. overflow auto keeps the floated box
                // containing its content.
                if (cl.HorizontalAlignment == MobileStyleLayout.HorizontalAlignmentEnum.Right)
                {
                    sb.Append("overflow: auto;");
                    sb.Append("float: right;");
                }
            }

            this.AppendHtmlStyleFrame(sb, ms);

            if (display != null)
            {
                sb.Append("display: " + display + ";");
            }
        }
        /// <summary>
        /// Adds rounded corners and, for action frames, a border. A positive finite radius is used
        /// as a size. A zero radius with the auto flag gives 50%, which is round. An action with no
        /// finite radius gets 5pt.
        /// </summary>
        private void AppendHtmlStyleFrame(StringBuilder sb, MobileStyle ms, bool isAction = false)
        {
            MobileStyleLayout cl = ms?.Layout;
            if (cl != null && cl.CornerRadius.IsFiniteNumber())
            {
                if (cl.CornerRadius > 0)
                {
                    sb.Append("border-radius: " + this.GetCssSize(cl.CornerRadius) + ";");
                }
                else if (cl.IsCornerRadiusAuto)
                {
                    sb.Append("border-radius: 50%;");
                }
            }
            else if (isAction)
            {
                sb.Append("border-radius: 5pt;");
            }

            if (isAction)
            {
                double bw = ms != null ? ms.BorderWidth.ToFiniteNumber(1) : 1;
                // The colour string keeps the part after its first three characters. The default
                // "#FF51ACCA" becomes "#51ACCA", so a default frame in non-Blazor mode reads
                // "border: 0.25mm solid #51ACCA".
                string bc = ms?.BorderColor?.ToMobileSolidColorBrush(this._settings.MobileHost).ToString() ?? "#FF51ACCA";
                sb.Append("border: " + this.GetCssSize(bw) + " solid #" + bc.Substring(3));
            }
        }
        /// <summary>
        /// Converts a layout size to CSS. Blazor uses pixels unchanged, and other modes use a
        /// quarter millimetre per unit. For example, 24 gives "24px" in Blazor and "6mm" otherwise.
        /// </summary>
        private string GetCssSize(double s)
        {
            if (!this._settings.IsBlazor)
            {
                return (s * 0.25).ToString("0.##", CultureInfo.InvariantCulture) + "mm";
            }

            return s.ToString("0.##", CultureInfo.InvariantCulture) + "px";
        }
        /// <summary>
        /// Alpha is scaled from 0–255 to 0–1 with two decimals. For example, alpha 128 gives 0.5.
        /// </summary>
        private string GetHtmlColor(MobileSolidColorBrush b)
        {
            return string.Format("rgba({0},{1},{2},{3})", b.Red, b.Green, b.Blue, (b.Alpha / 255.0).ToString("0.##", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Replaces each double-quoted img src with a data URL returned by the callback. The
        /// callback returns the part after "data:", and returning null leaves that image unchanged.
        /// For example, src="a.png" with result "image/png;base64,AAA" becomes
        /// src="data:image/png;base64,AAA".
        /// </summary>
        public static string InlineHtmlImages(string html, Func<string, string> src2data)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            var matches = Regex.Matches(html, @"<img[^>]+src=""(?<src>[^""]+)""", RegexOptions.IgnoreCase);
            if (matches.Count > 0)
            {
                StringBuilder sb = new StringBuilder(html);
                // Matches are replaced from last to first, so changing the length of a later src
                // doesn't shift the stored indices of earlier ones.
                foreach (var m in matches.OfType<Match>().Reverse())
                {
                    Group g = m.Groups["src"];
                    string s1 = g.Value;
                    string s2 = src2data(s1);
                    if (s2 != null)
                    {
                        int p = g.Index;
                        sb.Remove(p, g.Length);
                        sb.Insert(p, "data:" + s2);
                    }
                }

                html = sb.ToString();
            }

            return html;
        }

        /// <summary>
        /// Adds a script element that opens the browser print dialog once the page has loaded. It
        /// is written through the XmlWriter, so its text is escaped like any other content.
        /// </summary>
        public void WritePrintScript()
        {
            this._xw.WriteStartElement("script");
            this._xw.WriteAttributeString("type", "text/javascript");
            this._xw.WriteString("window.onload = function() { window.print(); }");
            this._xw.WriteEndElement();
        }

        /// <summary>
        /// Holds the list of reserved (row, column) cells for one section's grid. It is passed by
        /// ref so that all helpers work on the same list.
        /// </summary>
        struct produsSpatiu
        {
            public List<Tuple<int, int>> reservedTd;
        }

        private static void reverseTd(int row, int col, ref produsSpatiu a)
        {
            a.reservedTd.Add((row, col).ToTuple());
        }

        /// <summary>
        /// Linear scan over the reserved cells. The lists hold only the cells covered by spans
        /// within one section.
        /// </summary>
        private static bool isReservedTd(int row, int col, ref produsSpatiu a)
        {
            return (a.reservedTd.Any(t => t.Item1 == row && t.Item2 == col));
        }

    }
}
