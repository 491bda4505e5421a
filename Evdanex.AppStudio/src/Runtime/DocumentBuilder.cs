/*
 * Fills document templates with data from a DataItem and returns the finished file as bytes.
 * GenerateReportAsync picks a path by content type. PDF forms get their AcroForm fields filled by
 * name. XLSX workbooks have command cells replaced and template rows repeated. ODT and DOCX
 * documents go through a DocumentBuilder instance, which swaps named bookmarks for generated
 * section content, replaces placeholder text in paragraphs and expands table template rows.
 * Zip-based formats are edited inside ProcessZipDocumentAsync, and edits to DocumentXml only reach
 * the archive through SaveChanges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Evdanex.AppStudio.Extensions.Text;
using Evdanex.AppStudio.Model;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.IO;

namespace Evdanex.AppStudio.Runtime
{
  /// <summary>
  /// Instances map paragraph, table, row, cell and bookmark to the element names of one format and
  /// wrap one XML part of a package; the static members run whole report generations.
  /// </summary>
  public class DocumentBuilder
  {
    /// <summary>
    /// MIME types used as contentType; the plain constructor, the archive constructor and
    /// GenerateReportAsync each accept a different subset of them.
    /// </summary>
    public const string ContentTypeOfficeOpenXmlDocument = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
    public const string ContentTypeOfficeOpenXmlWorkbook = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
    public const string ContentTypeOpenDocumentText = "application/vnd.oasis.opendocument.text";
    public const string ContentTypeHtml = "text/html";
    public const string ContentTypePdf = "application/pdf";

    /// <summary>
    /// Chooses the format branch in the constructors and in the Create* methods; it is set once.
    /// </summary>
    private string _contentType;
    /// <summary>
    /// Set for every content type, though only the ODT branches and CreateTableXml use them.
    /// </summary>
    private XNamespace _xNamespaceText;
    private XNamespace _xNamespaceTable;
    /// <summary>
    /// Element and attribute names for the chosen format; the bookmark names stay null for HTML,
    /// and all of them stay null for a workbook.
    /// </summary>
    private XName _xnBookmarkStart;
    private XName _xnBookmarkEnd;
    private XName _xnBookmarkName;
    private XName _xnBookmarkId;
    private XName _xnParagraph;
    private XName _xnTable;
    private XName _xnTableRow;
    private XName _xnTableCell;
    /// <summary>
    /// Set only by the archive constructor; the entry is the main XML part that DocumentXml was
    /// loaded from and that SaveChanges writes back to.
    /// </summary>
    private ZipArchive _docZipArchive;
    private ZipArchiveEntry _docZipArchiveEntry;

    public DocumentBuilder(string contentType)
    {
      this._contentType=contentType;
      this._xNamespaceText=XNamespace.Get("urn:oasis:names:tc:opendocument:xmlns:text:1.0");
      this._xNamespaceTable=XNamespace.Get("urn:oasis:names:tc:opendocument:xmlns:table:1.0");
      // Each branch fills the XName fields for one format; any other content type throws, so PDF
      // is rejected here even though GenerateReportAsync handles it.
      switch(this._contentType)
       {
      case ContentTypeOpenDocumentText:
      {
      #region Open Document

      var xNamespaceOfficeText=this._xNamespaceText;
      var xNamespaceOfficeTable=this._xNamespaceTable;
      this._xnBookmarkStart=xNamespaceOfficeText+"bookmark-start";
      this._xnBookmarkEnd=xNamespaceOfficeText+"bookmark-end";
      this._xnBookmarkName=xNamespaceOfficeText+"name";
      // OpenDocument bookmark-start and bookmark-end carry only text:name, so id and name are the
      // same attribute and GetXmlBookmarks pairs ODT bookmarks by name.
      this._xnBookmarkId=xNamespaceOfficeText+"name";
      this._xnParagraph=xNamespaceOfficeText+"p";
      this._xnTable=xNamespaceOfficeTable+"table";
      this._xnTableRow=xNamespaceOfficeTable+"table-row";
      this._xnTableCell=xNamespaceOfficeTable+"table-cell";

      #endregion

      break;
      }
      case ContentTypeOfficeOpenXmlDocument:
      {
      #region Office OpenXml

      var xNamespaceOpenXmlWord=XNamespace.Get("http://schemas.openxmlformats.org/wordprocessingml/2006/main");
      this._xnBookmarkStart=xNamespaceOpenXmlWord+"bookmarkStart";
      this._xnBookmarkEnd=xNamespaceOpenXmlWord+"bookmarkEnd";
      this._xnBookmarkName=xNamespaceOpenXmlWord+"name";
      this._xnBookmarkId=xNamespaceOpenXmlWord+"id";
      this._xnParagraph=xNamespaceOpenXmlWord+"p";
      this._xnTable=xNamespaceOpenXmlWord+"tbl";
      this._xnTableRow=xNamespaceOpenXmlWord+"tr";
      this._xnTableCell=xNamespaceOpenXmlWord+"tc";

      #endregion Office OpenXml

      break;
      }
      case ContentTypeOfficeOpenXmlWorkbook:
      {
      // No XML names are set for a workbook; workbook generation uses the static XLSX methods, not
      // an instance.
      break;
      }
      case ContentTypeHtml:
      {
      #region Html 4.01 Strict

      // HTML names carry no namespace, and no bookmark names are set for this format.
      this._xnParagraph=(XName)"p";
      this._xnTable=(XName)"table";
      this._xnTableRow=(XName)"tr";
      this._xnTableCell=(XName)"td";

      #endregion

      break;
      } default:
      throw MobileException.CreateUserError("Unknown content type. "+"Use *.docx ("+ContentTypeOfficeOpenXmlDocument+"), *.odt ("+ContentTypeOpenDocumentText+") or *.xlsx (" +ContentTypeOfficeOpenXmlWorkbook+").");
    }
  }

  /// <summary>
  /// Loads the main XML part of an open ODT or DOCX package into DocumentXml; the archive stays
  /// owned by the caller and must stay open until SaveChanges has run.
  /// </summary>
  public DocumentBuilder(string contentType, ZipArchive doc) : this(contentType)
  {
    this._docZipArchive=doc;
    // Narrows the accepted types to ODT and DOCX, the two with a known main part; HTML and
    // workbook pass the base constructor but throw here.
    switch(this._contentType)
    {
    case ContentTypeOpenDocumentText:
    this._docZipArchiveEntry=doc.GetEntry("content.xml");
    break;

    case ContentTypeOfficeOpenXmlDocument:
    this._docZipArchiveEntry=doc.GetEntry("word/document.xml");
    break;

    default:
    throw MobileException.CreateUserError("Unknown content type. Use *.docx ("+ContentTypeOfficeOpenXmlDocument+"), *.odt ("+ContentTypeOpenDocumentText+")");
    }
    // If the expected entry is missing, GetEntry returns null and the load fails on Open; the
    // root's Document is what SaveChanges later writes.
    this.DocumentXml=GetXmlEntryFromZipDocument(this._docZipArchiveEntry).Root;
  }

  /// <summary>
  /// Runs an edit callback on a writable copy of the template package and returns the edited
  /// package as a new byte array; the input array is left as it was.
  /// </summary>
  public static async Task<byte[]> ProcessZipDocumentAsync(byte[] dTemplate, Func<ZipArchive, Task> task)
  {
    using(var memIn=new MemoryStream(dTemplate))
    {
      using(var mem=new MemoryStream())
      {
        // The template is copied into an expandable stream because Update mode rewrites the
        // stream, and a MemoryStream over a fixed array cannot grow; Seek rewinds it so the
        // archive reads from the start.
        await memIn.CopyToAsync(mem).ConfigureAwait(false);
        mem.Seek(0L, SeekOrigin.Begin);
        using(var za=new ZipArchive(mem, ZipArchiveMode.Update, true))
        {
          // Process template.

          await task(za).ConfigureAwait(false);

          // Write complete answer.

          using(var memOut=new MemoryStream())
          {
            // The result is built by reading every entry back from the still-open updated archive
            // and writing it into a fresh archive; only names and content are carried over, so
            // other entry metadata such as timestamps gets new defaults.
            using(var zaOut=new ZipArchive(memOut, ZipArchiveMode.Create, true))
            {
              foreach(var zae in za.Entries)
              {
                using(var s1=zaOut.CreateEntry(zae.FullName).Open())
                {
                  using(var s2=zae.Open())
                  {
                    s2.CopyTo(s1);
                  }
                }
              }
            }
            // ToArray runs after zaOut is disposed, which writes the archive's central directory,
            // so the bytes form a complete zip; leaveOpen keeps memOut readable.
            return memOut.ToArray();
          }
        }
      }
    }
  }

  /// <summary>
  /// Reads and parses one entry by name; a missing name yields null from GetEntry, and the overload
  /// below then fails on Open.
  /// </summary>
  public static XDocument GetXmlEntryFromZipDocument(ZipArchive za, string entryName) => GetXmlEntryFromZipDocument(za.GetEntry(entryName));

  public static XDocument GetXmlEntryFromZipDocument(ZipArchiveEntry zae)
  {
    using(var s=zae.Open())
    {
      return XDocument.Load(s);
    }
  }

  public static void SetXmlEntryInZipDocument(ZipArchive za, string entryName, XDocument xDoc) => SetXmlEntryInZipDocument(za.GetEntry(entryName), xDoc);

  /// <summary>
  /// Replaces an entry's content with the serialized document; SetLength(0) empties the old bytes
  /// first, otherwise a shorter document would leave a tail of the old XML behind it.
  /// </summary>
  public static void SetXmlEntryInZipDocument(ZipArchiveEntry zae, XDocument xDoc)
  {
    using(var a=zae.Open())
    {
      a.SetLength(0);
      xDoc.Save(a);
    }
  }

  /// <summary>
  /// Root of the main part, set only by the archive constructor; it is null for instances built
  /// from a content type alone.
  /// </summary>
  public XElement DocumentXml { get; }

  /// <summary>
  /// Must run after all edits and before ProcessZipDocumentAsync copies the entries, otherwise
  /// changes to DocumentXml never reach the output.
  /// </summary>
  public void SaveChanges()
  {
    SetXmlEntryInZipDocument(this._docZipArchiveEntry, this.DocumentXml.Document);
  }

  /// <summary>
  /// A bookmark whose start and end elements were both found; Id is the pairing key and Name is the
  /// lookup key into report sections.
  /// </summary>
  public class XmlBookmark
  {
    public string Id { get; set; }

    public string Name { get; set; }

    public XElement Start { get; set; }

    public XElement End { get; set; }
  }

  /// <summary>
  /// The same id attribute name is passed for starts and ends because each format uses one
  /// attribute name on both elements.
  /// </summary>
  public List<XmlBookmark> GetXmlBookmarks()=>GetXmlBookmarks(this.DocumentXml, this._xnBookmarkStart, this._xnBookmarkName, this._xnBookmarkId, this._xnBookmarkEnd, this._xnBookmarkId);

  /// <summary>
  /// Pairs markers in two passes: starts are collected in document order, each end is then attached
  /// to the start with its id, and starts left without an end are dropped.
  /// </summary>
  private static List<XmlBookmark> GetXmlBookmarks(XElement xDoc, XName elementNameStart, XName attributeName, XName attributeIdStart, XName elementNameEnd, XName attributeIdEnd)
  {
    var rslt=new List<XmlBookmark>();
    var dip=new Dictionary<string, XmlBookmark>();
    foreach(var e in xDoc.Descendants(elementNameStart))
    {
      var bmn=e.Attribute(attributeName)?.Value;
      var bmi=e.Attribute(attributeIdStart)?.Value;
      // Starts missing a name or an id are skipped, and for a repeated id only the first start is
      // kept; starts (1,A), (1,B), (2,C) with a single end of id 1 give just A.
      if(bmn!=null&&bmi!=null&&!dip.ContainsKey(bmi))
      {
        var xmlBm=new XmlBookmark() { Id=bmi, Name=bmn, Start=e };
        rslt.Add(xmlBm);
        dip[bmi]=xmlBm;
      }
    }
    // A later end with the same id overwrites End, so the last end in document order wins.
    foreach(var e in xDoc.Descendants(elementNameEnd))
    {
      var bmx=e.Attribute(attributeIdEnd)?.Value;
      if(dip.ContainsKey(bmx))
      {
        dip[bmx].End=e;
      }
    }

    rslt.RemoveAll(r => r.End==null);

    return rslt;
  }

  /// <summary>
  /// Wraps one paragraph element; ParseAsync edits its text nodes in place, so the changes appear
  /// directly in the owning document.
  /// </summary>
  public class XmlParagraph
  {
    public XElement Element { get; set; }

    /// <summary>
    /// Replaces each {LAS}id{/LAS} in the paragraph with what the evaluator returns for id, even
    /// when the placeholder spans several text nodes. Returning null or the id itself leaves the
    /// placeholder as it is; returning an empty string deletes it.
    /// </summary>
    public async Task ParseAsync(Func<string, Task<string>> evaluatorAsync)
    {
      // Joins all text nodes below the paragraph so a placeholder split across formatting runs is
      // still found; s and the nodes are kept in step, so offsets in s match positions across the
      // nodes.
      var runs=((this.Element).DescendantNodes().OfType<XText>()).ToList();
      var starts=new List<int>();
      var sb=new StringBuilder();
      foreach(var r in runs)
      {
        starts.Add(sb.Length);
        sb.Append(r.Value);
      }
      var s=sb.ToString();
      var iStart=s.IndexOf(DocumentBuilder.StartPlaceholder);
      while(iStart>=0)
      {
        // If no end marker follows this start, the scan stops and the rest of the paragraph stays
        // as it is.
        var iEnd=s.IndexOf(DocumentBuilder.EndPlaceholder, iStart);
        if(iEnd<0)
        {
          break;
        }
        // The id is the text strictly between the markers, e.g. P/Main/Title for
        // {LAS}P/Main/Title{/LAS}.
        var id=s.Substring(iStart+DocumentBuilder.StartPlaceholder.Length, iEnd-iStart-DocumentBuilder.StartPlaceholder.Length);
        string v=await evaluatorAsync(id).ConfigureAwait(false);
        if(v!=null&&v!=id)
        {
          // Length of the whole placeholder, markers included: for P/Main/Title it is 5+12+6 = 23.
          var iJunkLength=iEnd+DocumentBuilder.EndPlaceholder.Length-iStart;
          s=s.Remove(iStart, iJunkLength).Insert(iStart, v);
          // Finds the text node holding iStart by summing node lengths; earlier nodes already hold
          // earlier replacements, so the sum matches offsets in s.
          var beginInclusive=0;
          var runIndex=0;
          while(runIndex<runs.Count)
          {
            var run=runs[runIndex++];
            if(iStart>=beginInclusive&&iStart<(beginInclusive+run.Value.Length))
            {
              // This run contains start of the search pattern! To optimize the code, this routine assume the search pattern
              // is inside this single run, something which is true generally unless the document is string
              // formatted in wild ways.
              //
              var iRun=iStart-beginInclusive;
              // The value is inserted first, then the placeholder characters after it are removed,
              // spilling into following nodes. With nodes 'Name: {LAS}P/' and 'Main/Title{/LAS}'
              // and value Report, inserting at 6 gives 'Name: Report{LAS}P/', 7 characters are cut
              // from it, and the remaining 16 empty the second node.
              run.Value=run.Value.Insert(iRun, v);
              iRun+=v.Length;
              while(iJunkLength>0)
              {
                // cnt is what this node still holds past iRun; a node already emptied gives 0 and
                // the loop moves on to the next one.
                var cnt=Math.Min(iJunkLength, run.Value.Length-iRun);
                if(cnt>0)
                {
                  run.Value=run.Value.Remove(iRun, cnt);
                  iJunkLength-=cnt;
                }
                if(iJunkLength>0)
                {
                  run=runs[runIndex++];
                }
                iRun=0;
              }
              break;
            }
            else
            {
              beginInclusive+=run.Value.Length;
            }
          }
          // Skipping past the inserted value stops a value that contains a start marker from being
          // evaluated again.
          iStart+=v.Length;
        }
        else
        {
          // An unresolved placeholder is stepped over by one character so the next search finds
          // the following start marker.
          iStart++;
        }
        iStart=s.IndexOf(DocumentBuilder.StartPlaceholder, iStart);
        id=null;
      }
    }
  }

  /// <summary>
  /// Walks up from the element itself, so a paragraph passed in is returned as it is; returns null
  /// when no ancestor is a paragraph, and callers then fall back to the element.
  /// </summary>
  public XmlParagraph GetParentXmlParagraph(XElement element)
  {
    while (element != null && element.Name != this._xnParagraph)
    {
      element = element.Parent;
    }

    if (element != null)
    {
      return new XmlParagraph() { Element = element, };
    }

    return null;
  }

  /// <summary>
  /// Returns every descendant paragraph of the given element, or of the whole document, in document
  /// order, including nested ones such as those in table cells; the element itself is not included.
  /// </summary>
  public List<XmlParagraph> GetXmlParagraphs(XElement element = null)
  {
    var rslt = new List<XmlParagraph>();
    var xDoc = element ?? this.DocumentXml;
    foreach (var e in xDoc.Descendants(this._xnParagraph))
    {
      rslt.Add(new XmlParagraph() { Element = e });
    }

    return rslt;
  }

  public class XmlTable
  {
    public XElement Element { get; set; }
  }

  /// <summary>
  /// Nested tables are included, in document order.
  /// </summary>
  public List<XmlTable> GetXmlTables()
  {
    var rslt = new List<XmlTable>();
    var xDoc = this.DocumentXml;
    foreach (var e in xDoc.Descendants(this._xnTable))
    {
      rslt.Add(new XmlTable() { Element = e });
    }

    return rslt;
  }

  public class XmlTableRow
  {
    public XElement Element { get; set; }
  }

  /// <summary>
  /// Only direct child rows are returned, so rows wrapped in grouping elements are not included.
  /// </summary>
  public List<XmlTableRow> GetXmlTableRows(XmlTable table)
  {
    var rslt = new List<XmlTableRow>();
    var xDoc = table.Element;
    foreach (var e in xDoc.Elements(this._xnTableRow))
    {
      rslt.Add(new XmlTableRow() { Element = e });
    }

    return rslt;
  }

  public class XmlTableCell
  {
    public XElement Element { get; set; }
  }

  /// <summary>
  /// Only direct child cells of the row are returned.
  /// </summary>
  public List<XmlTableCell> GetXmlTableCells(XmlTableRow row)
  {
    var rslt = new List<XmlTableCell>();
    var xDoc = row.Element;
    foreach (var e in xDoc.Elements(this._xnTableCell))
    {
      rslt.Add(new XmlTableCell() { Element = e });
    }

    return rslt;
  }

  /// <summary>
  /// DOCX text must sit inside a run and a text element, while ODT and HTML paragraphs take the
  /// text directly; a workbook gets null.
  /// </summary>
  public XElement CreateParagraphXml(string text)
  {
    switch (this._contentType)
    {
      case DocumentBuilder.ContentTypeOfficeOpenXmlDocument:
        {
          var xn1 = XNamespace.Get("http://schemas.openxmlformats.org/wordprocessingml/2006/main");
          var xt = new XElement(xn1 + "t", text);
          var xr = new XElement(xn1 + "r", xt);
          return new XElement(_xnParagraph, xr);
        }
      case DocumentBuilder.ContentTypeOpenDocumentText:
      case DocumentBuilder.ContentTypeHtml:
        {
          return new XElement(this._xnParagraph, text);
        }
      default:
        return null;
    }
  }

  /// <summary>
  /// Renders a report table as a header row plus one row per data row; a table with no columns
  /// gives null, so the caller inserts nothing.
  /// </summary>
  public XElement CreateTableXml(ReportFactory.Table table)
  {
    if (table.Columns.Count > 0)
    {
      var xTable = new XElement(this._xnTable);
      // ODT tables declare their columns first, one table-column per report column.
      if (this._contentType == DocumentBuilder.ContentTypeOpenDocumentText)
      {
        var xTableColumns = new XElement(this._xNamespaceTable + "table-columns");
        xTable.Add(xTableColumns);
        foreach (var column in table.Columns)
        {
          xTableColumns.Add(new XElement(this._xNamespaceTable + "table-column"));
        }
      }
      CreateTableXmlSetTableStyle(xTable);

      var xTableRow = new XElement(this._xnTableRow);
      xTable.Add(xTableRow);
      var txts = new List<string>();

      // Each header text goes through CreateTableXmlAddRowText, which folds the texts of a row
      // into one entry, so each generated row holds a single cell.
      foreach (var column in table.Columns)
      {
        CreateTableXmlAddRowText(txts, column, column.Header ?? "");
      }

      foreach (var txt in txts)
      {
        var xTableCell = new XElement(this._xnTableCell, this.CreateParagraphXml(txt));
        CreateTableXmlSetCellStyle(xTableCell);
        xTableRow.Add(xTableCell);
      }

      foreach (var row in table.Rows)
      {
        xTableRow = new XElement(this._xnTableRow);
        xTable.Add(xTableRow);
        var iColumn = 0;
        txts.Clear();
        foreach (var cell in row.Cells)
        {
          // Cells are matched to columns by position, so row.Cells is indexed in step with
          // table.Columns.
          CreateTableXmlAddRowText(txts, table.Columns[iColumn], cell.DisplayValue ?? "");
          iColumn++;
        }

        foreach (var txt in txts)
        {
          var xTableCell = new XElement(this._xnTableCell, this.CreateParagraphXml(txt));
          CreateTableXmlSetCellStyle(xTableCell);
          xTableRow.Add(xTableCell);
        }
      }

      return xTable;
    }

    return null;
  }

  /// <summary>
  /// The first text starts the list; after that, an empty or equal text is ignored, a text after an
  /// empty entry replaces it, and any other text is appended after ' / '. Only the first call adds
  /// an entry. For A, A, B, B the result is 'A / B / B', because B is compared with the whole 'A /
  /// B'.
  /// </summary>
  private static void CreateTableXmlAddRowText(List<string> rowTexts, ReportFactory.TableColumn col, string txt)
  {
    if (rowTexts.Count == 0)
    {
      rowTexts.Add(txt);
    }
    else
    {
      var t = rowTexts.Last();
      if (t != txt && txt.Length > 0)
      {
        if (t.Length == 0)
        {
          rowTexts[rowTexts.Count - 1] = txt;
        }
        else
        {
          rowTexts[rowTexts.Count - 1] = t + " / " + txt;
        }
      }
    }
  }

  /// <summary>
  /// Only HTML gets style attributes; ODT and DOCX tables are emitted without style information.
  /// </summary>
  private void CreateTableXmlSetTableStyle(XElement xTable)
  {
    if (this._contentType == DocumentBuilder.ContentTypeHtml)
    {
      xTable.Add(new XAttribute("style", "border-spacing:0;border:1px solid #ddd"));
      xTable.Add(new XAttribute("cellpadding", "4"));
    }
  }

  private void CreateTableXmlSetCellStyle(XElement xTableCell)
  {
    if (this._contentType == DocumentBuilder.ContentTypeHtml)
    {
      xTableCell.Add(new XAttribute("style", "border:1px solid #ddd"));
    }
  }

  /// <summary>
  /// Turns one view item into an element for insertion. Returns null when the item is hidden, its
  /// property is missing, or it is not a navigation path, data or text item; callers skip nulls.
  /// </summary>
  public async Task<XElement> CreateXmlAsync(DataItem di, ViewItem vi, ReportFactory rf)
  {
    // A navigation path becomes a table of the related records; its visibility is compiled without
    // a property.
    if (vi is ViewItemNavigationPath vinp)
    {
      var styleVisible=await vi.Style.CompileAsync(null, di, di.MobileHost, false).ConfigureAwait(false);
      if (styleVisible.IsVisible==false)
      {
        return null;
      }
      ReportFactory.Table table=await rf.GetTableAsync(vinp, true).ConfigureAwait(false);
      return this.CreateTableXml(table);
    } else if (vi is ViewItemData vid)
    {
      // For HTML the HtmlWriter renders the item, and the visibility and header steps below are
      // not run.
      if (this._contentType==ContentTypeHtml)
      {
        var hw=new HtmlWriter(new HtmlWriter.Settings(di.MobileHost));
        await hw.WriteViewItemAsync(vid, di, true, true).ConfigureAwait(false);
        return hw.ToXElement();
      }

      DataItemProperty dip=await GetViewPropertyAsync(vid, di).ConfigureAwait(false);
      if (dip==null)
      {
        return null;
      }
      var styleVisible=await vi.Style.CompileAsync(dip, di, di.MobileHost, false).ConfigureAwait(false);
      if (styleVisible.IsVisible==false)
      {
        return null;
      }

      string header=di.MobileHost.Translator[vid.GetPropertyTidHeader(di.MobileObject)];
      string value=await di.GetDisplayValueAsync(vid.PropertyName).ConfigureAwait(false);
      // With an empty translated header only the value is printed; otherwise the result is
      // 'Header: value'.
      return this.CreateParagraphXml(string.IsNullOrEmpty(header)? value: header+": "+value);
    } else if (vi is ViewItemText vit)
    {
      if (this._contentType==ContentTypeHtml)
      {
        var hw=new HtmlWriter(new HtmlWriter.Settings(di.MobileHost));
        await hw.WriteViewItemAsync(vit, di).ConfigureAwait(false);
        return hw.ToXElement();
      }
      var styleVisible=await vi.Style.CompileAsync(null, di, di.MobileHost, false).ConfigureAwait(false);
      if (styleVisible.IsVisible==false)
      {
        return null;
      }

      // A text item prints only its translated header.
      var s=di.MobileHost.Translator[vit.tidHeader];
      return this.CreateParagraphXml(s);
    }
    return null;
  }

  /// <summary>
  /// Items flagged IsSettings read their property from the host's settings item instead of the
  /// current data item.
  /// </summary>
  public static async Task<DataItemProperty> GetViewPropertyAsync(ViewItemData vi, DataItem di)
  {
    if(vi.IsSettings)
    {
      di=await di.MobileHost.GetSettingsAsync().ConfigureAwait(false);
    }
    return di.GetProperty(vi.PropertyName);
  }

  /// <summary>
  /// Fills the AcroForm fields whose names match properties of the data item and locks each one it
  /// fills; fields without a matching property keep their template state.
  /// </summary>
  private static async Task<byte[]> GenerateReportPdfAsync(DataItem di, byte[] dTemplate)
  {
    var mio=new MemoryStream(dTemplate);
    PdfDocument doc=PdfReader.Open(mio);
    doc.SetFormValuesVisible();
    var flds=doc.AcroForm.Fields.Names;
    foreach(string fld in flds)
    {
      DataItemProperty dip=di[fld, false];
      if (dip!=null)
      {
        PdfAcroField field=doc.GetField(fld);
        // Text fields get the string value, with null mapped to empty; check boxes are checked
        // only for true, so null and false both clear them.
        if(field is PdfSharpExtension.FormField ff)
        {
          ff.Text=await dip.GetStringAsync().ConfigureAwait(false)??string.Empty;
        }
        else if(field is PdfCheckBoxField pcbf)
        {
          pcbf.Checked=await dip.GetNullableBooleanAsync().ConfigureAwait(false)==true;
        }
        // Every matched field is made read-only, whichever branch above ran, or if neither did.
        field.ReadOnly=true;
      }
    }
    using(var mo=new MemoryStream())
    {
      doc.Save(mo);
      return mo.ToArray();
    }
  }

  /// <summary>
  ///Produce report from template <paramref name="dTemplate" /> which is either
  ///an ODT file (<see cref="ContentTypeOpenDocumentText" />), a docx file (<see cref="ContentTypeOfficeOpenXmlDocument" />),
  ///a xlsx file (<see cref="ContentTypeOfficeOpenXmlWorkbook" />) or a PDF form (<see cref="ContentTypePdf" />).</summary>
  ///<param name="di">Current data item.</param>
  ///<param name="contentType">Content Type. Choices are <see cref="ContentTypeOpenDocumentText"/>, <see cref="ContentTypeOfficeOpenXmlDocument"/>, <see cref="ContentTypeOfficeOpenXmlWorkbook"/> and <see cref="ContentTypePdf"/>.</param>
  ///<param name="dTemplate">Template.</param>
  public static async Task<byte[]> GenerateReportAsync(DataItem di, string contentType, byte[] dTemplate)
  {
    // ODT and DOCX share one path, told apart by the isDocx flag; HTML and any other type end in
    // the error below.
    if(contentType==ContentTypeOpenDocumentText)
    {
      return await GenerateReportODTorDOCXAsync(di, dTemplate).ConfigureAwait(false);
    }
    else if(contentType==ContentTypeOfficeOpenXmlWorkbook)
    {
      return await GenerateReportXLSXAsync(di, dTemplate).ConfigureAwait(false);
    }
    else if(contentType==ContentTypeOfficeOpenXmlDocument)
    {
      return await GenerateReportODTorDOCXAsync(di, dTemplate, true).ConfigureAwait(false);
    }
    else if(contentType==ContentTypePdf)
    {
      return await GenerateReportPdfAsync(di, dTemplate).ConfigureAwait(false);
    }
    else
    {
      throw MobileException.CreateUserError("Unknown template content type. "+"Use *.docx ("+ContentTypeOfficeOpenXmlDocument+"), *.odt ("+ContentTypeOpenDocumentText+") or *.xlsx ("+ContentTypeOfficeOpenXmlWorkbook+").");
    }
  }

  /// <summary>
  /// Fills a workbook template from cells whose text starts with the start marker and holds
  /// kind/section/name. P writes one property into the cell. T marks the cell as a column of a
  /// related-records table; its row is then repeated once per record, and later rows, formulas,
  /// merges and hyperlinks are shifted to make room.
  /// </summary>
  private static async Task<byte[]> GenerateReportXLSXAsync(DataItem di, byte[] dTemplate)
  {
    var rsltODT=await ProcessZipDocumentAsync(dTemplate, async za =>
    {
      // Assume one and just one shared strings file, that is the way it SHOULD be.
      var zae = za.GetEntry("xl/sharedStrings.xml");
      // All sheets index into this list. Filled cells switch to inline strings, so the
      // shared-string entries are left unchanged.
      var xSharedStrings = GetXmlEntryFromZipDocument(zae);
 
      // Other zip entries containing workbook pages.

      var workSheets=new List<ZipArchiveEntry>();
      foreach(var zes in za.Entries)
      {
        // Worksheet parts are picked by name pattern, e.g. xl/worksheets/sheet1.xml.
        if(Regex.IsMatch(zes.FullName, @"xl/worksheets/sheet[0-9]+\.xml"))
        {
          workSheets.Add(zes);
        }
      }

      var rf = new ReportFactory(di);
      var sections = await rf.GetNamedSectionsAsync().ConfigureAwait(false);

      var xmlssis=xSharedStrings.Root.Elements(xSharedStrings.Root.GetDefaultNamespace()+"si").ToList();
      foreach (var ws in workSheets)
      {
        var xWorkSheet = GetXmlEntryFromZipDocument(ws);
        var xNamespaceSheetDoc=xWorkSheet.Root.GetDefaultNamespace();
        var xSheetRows=xWorkSheet.Root.Element(xNamespaceSheetDoc+"sheetData");
        var xMergeCells=xWorkSheet.Root.Element(xNamespaceSheetDoc+"mergeCells");
        var xHyperlinks=xWorkSheet.Root.Element(xNamespaceSheetDoc+"hyperlinks");

        // The rows are copied into a list first because template rows are replaced and new rows
        // inserted while looping; inserted rows are never revisited.
        foreach (var xSheetRow in new List<XElement>(xSheetRows.Elements(xNamespaceSheetDoc+"row")))
        {
          ReportFactory.Table table = null;
          // Maps a report table column index to the position of the cell among this row's c
          // elements; the clones copy the same elements, so the positions stay valid in them.
          var mapColumnToXCell=new Dictionary<int, int>();
          var xCells=xSheetRow.Elements(xNamespaceSheetDoc+"c").ToList();
          for(int xCellIndex=0;xCellIndex<xCells.Count;xCellIndex++)
          {
            var xCell=xCells[xCellIndex];
            // t='s' means the value is an index into the shared strings and t='inlineStr' means
            // the text is stored in the cell; a non-numeric or out-of-range index leaves xs null,
            // so the cell is ignored.
            var formattedValue=xCell.Attribute("t")?.Value;
            XElement xs = null;
            if(formattedValue=="s")
            {
              var v=xCell.Element(xNamespaceSheetDoc+"v")?.Value;
              if(v!=null)
              {
                if(int.TryParse(v, out int idx))
                {
                  if(idx>=0&&idx<xmlssis.Count)
                  {
                    xs=xmlssis[idx];
                  }
                }
              }
            }
            else if(formattedValue=="inlineStr")
            {
              xs=xCell.Element(xNamespaceSheetDoc+"is");
            }
            var val=xs?.Value;
            // Only text beginning with the start marker is a command; the end marker is optional,
            // so '{LAS}P/Main/Total' and '{LAS}P/Main/Total{/LAS}' both give P/Main/Total.
            if(val!=null&&val.StartsWith(DocumentBuilder.StartPlaceholder))
            {
              val=val.Substring(DocumentBuilder.StartPlaceholder.Length);
              if(val.EndsWith(DocumentBuilder.EndPlaceholder))
              {
                val=val.Substring(0, val.Length-DocumentBuilder.EndPlaceholder.Length);
              }
              #region Handle command

              var parts=val.Split('/');
              // A command needs exactly three slash-separated parts; section and property names
              // are tried exactly first and then trimmed.
              if(parts.Length==3)
              {
                var sec=GenerateReport_GetViewSection(sections, parts[1]);
                if(sec!=null)
                {
                  var pn=parts[2];
                  if(parts[0].Trim()=="P") // Print property on normal view.
                  {
                    var vi=GenerateReport_GetViewItemData(sec, pn);
                    if(vi!=null)
                    {
                      val=await di.GetDisplayValueAsync(vi).ConfigureAwait(false);
                      await GenerateReportXLSX_SetCellAsync(xCell, di.GetProperty(vi.PropertyName), val).ConfigureAwait(false);
                      vi=null;
                    }
                  }
                  else if(parts[0].Trim()=="T") // Extend rows to encompass relationship data.
                  {
                    // The first T command in the row fixes the navigation path; T commands for
                    // other paths in the same row are ignored by GenerateReport_PrepareTableAsync.
                    table=await GenerateReport_PrepareTableAsync(rf, table, mapColumnToXCell, xCellIndex, sec, pn).ConfigureAwait(false);
                  }
                }
              }

              #endregion

            }
            xCell=null;
          }
          // Once a T command has resolved, the template row is cloned once per record, the mapped
          // cells of each clone are filled from that record, and the clones replace the template
          // row.
          if(table!=null)
          {
            var newRows=new List<XElement>();
            foreach(var row in table.Rows)
            {
              var newRow=new XElement(xSheetRow);
              newRows.Add(newRow);
              xCells=newRow.Elements(xNamespaceSheetDoc+"c").ToList();
              foreach(var iCell in mapColumnToXCell.Keys) // For each column in the table
              {
                var cell=row.Cells[iCell];
                await GenerateReportXLSX_SetCellAsync(xCells[mapColumnToXCell[iCell]], cell.DataItemProperty, cell.DisplayValue).ConfigureAwait(false);
              }
            }

            // Offset rows below this current row to accommodate table.

            var add=newRows.Count-1;
            // add is the number of extra rows. Three records on template row 5 give add 2, clones
            // numbered 5, 6 and 7, and later rows moved down by 2. Zero records give add -1, so
            // the template row vanishes and later rows move up one.
            if(add!=0)
            {
              // A template row without an r attribute is taken as row 0.
              var r=int.Parse(xSheetRow.Attribute("r")?.Value??"0");
              var iOffset=0;
              // Clone i is shifted by i, which renumbers its cells and also moves its own formula
              // references at or below the template row by i.
              foreach(var nr in newRows)
              {
                GenerateReportXLSX_SetRowOffset(nr, r, iOffset);
                iOffset++;
              }
              // Runs before the clones are inserted, so only original rows are touched: rows at or
              // below the template row are renumbered, and formulas in every row are shifted. A
              // total SUM(C5:C5) under a 3-record template on row 5 becomes SUM(C5:C7).
              foreach(var xr in xSheetRows.Elements(xNamespaceSheetDoc+"row"))
              {
                GenerateReportXLSX_SetRowOffset(xr, r, add);
              }
              if(xMergeCells!=null)
              {
                // Merged ranges and hyperlink ranges use cell references too, so they are shifted
                // the same way as formulas. A merge lying wholly on the template row stays on the
                // first copy.
                GenerateReportXLSX_SetOffset(xMergeCells.Elements(xNamespaceSheetDoc+"mergeCell").Where(mc => !Regex.IsMatch(mc.Attribute("ref")?.Value??"", @"^[A-Z]+"+r+":[A-Z]+"+r+"$")), "ref", r, add);
              }
              if(xHyperlinks!=null)
              {
                // Hyperlink refs are shifted without the template-row exception used for merges.
                GenerateReportXLSX_SetOffset(xHyperlinks.Elements(xNamespaceSheetDoc+"hyperlink"), "ref", r, add);
              }
            }

            // Append new rows to sheets, replacing old row entirely.

            var xAddPoint=xSheetRow;
            // Clones are inserted after the template row in record order, and the template is then
            // removed.
            foreach(var nr in newRows)
            {
              xAddPoint.AddAfterSelf(nr);
              xAddPoint=nr;
            }
            xSheetRow.Remove();
            newRows=null;
          }
          table=null;
          mapColumnToXCell=null;
          xCells=null;
        }
        // Each sheet is written back once all its rows are processed.
        SetXmlEntryInZipDocument(ws, xWorkSheet);
        xWorkSheet=null;
        xNamespaceSheetDoc=null;
        xSheetRows=null;
        xMergeCells=null;
        xHyperlinks=null;
      }
      SetXmlEntryInZipDocument(zae, xSharedStrings);
 
      // Remove calculate chain, no longer needed, with its content type and its relationship from
      // the workbook.

      var zaec=za.GetEntry("xl/calcChain.xml");
      if(zaec!=null)
      {
        // Deleting the entry before ProcessZipDocumentAsync copies the entries keeps it out of the
        // output; its content-type override and workbook relationship are removed so no part
        // refers to it.
        zaec.Delete();
        var xContentTypes=GetXmlEntryFromZipDocument(za, "[Content_Types].xml");
        xContentTypes.Root.Elements(xContentTypes.Root.GetDefaultNamespace()+"Override").Where(o => string.Equals(o.Attribute("PartName")?.Value, "/xl/calcChain.xml", StringComparison.OrdinalIgnoreCase)).Remove();
        SetXmlEntryInZipDocument(za, "[Content_Types].xml", xContentTypes);
        var xWorkbookRels=GetXmlEntryFromZipDocument(za, "xl/_rels/workbook.xml.rels");
        xWorkbookRels.Root.Elements(xWorkbookRels.Root.GetDefaultNamespace()+"Relationship").Where(r => r.Attribute("Type")?.Value.EndsWith("/calcChain")==true).Remove();
        SetXmlEntryInZipDocument(za, "xl/_rels/workbook.xml.rels", xWorkbookRels);
      }
    }).ConfigureAwait(false);
    return rsltODT;
  }

  /// <summary>
  /// Tries the exact name first, then the trimmed one, so ' Main ' finds Main while an exact key
  /// containing spaces still takes precedence.
  /// </summary>
  private static ViewSection GenerateReport_GetViewSection(Dictionary<string, ViewSection> sections, string secName)
  {
    sections.TryGetValue(secName, out ViewSection sec);
    if(sec==null)
    {
      secName=secName.Trim();
      sections.TryGetValue(secName, out sec);
    }
    return sec;
  }

  /// <summary>
  /// Returns the first data item for the property name, trying the exact name before the trimmed
  /// one.
  /// </summary>
  private static ViewItemData GenerateReport_GetViewItemData(ViewSection vs, string pn)
  {
    var vi = vs.ViewItems.Where(i => i is ViewItemData).Cast<ViewItemData>().FirstOrDefault(i => i.PropertyName==pn);
    if(vi==null)
    {
      pn=pn.Trim();
      vi=vs.ViewItems.Where(i => i is ViewItemData).Cast<ViewItemData>().FirstOrDefault(i => i.PropertyName==pn);
    }
    return vi;
  }

  /// <summary>
  /// Rewrites the cell's content but keeps its other attributes such as style. Plain numeric
  /// properties (not references or picklists) are stored as numbers from the serialized value; all
  /// others become an inline string of the display value. A null serialized number leaves the cell
  /// empty.
  /// </summary>
  private static async Task GenerateReportXLSX_SetCellAsync(XElement c, DataItemProperty dip, string displayValue)
  {
    var ns=c.Name.Namespace;
    c.RemoveNodes(); // Strip everything down to make room for writig new contents.
    var mop = dip.Metadata;
    if(!mop.IsReference&&mop.PicklistInfo==null&&mop.IsNumber)
    {
      c.SetAttributeValue("t", null);
      var s=await dip.GetSerializedValueAsync().ConfigureAwait(false);
      if(s!=null)
      {
        c.Add(new XElement(ns+"v", s));
      }
    }
    else
    {
      c.SetAttributeValue("t", "inlineStr");
      c.Add(new XElement(ns+"is", new XElement(ns+"t", displayValue)));
    }
  }

  /// <summary>
  /// Handles one T command: takes the section's first navigation path, loads its table only on the
  /// first call and maps the named column to the cell position. A section without a path, a path
  /// other than the current table's, or an unknown column leaves the map unchanged; the table is
  /// returned, possibly newly loaded.
  /// </summary>
  private static async Task<ReportFactory.Table> GenerateReport_PrepareTableAsync(ReportFactory rp, ReportFactory.Table table, Dictionary<int, int> mapColumnToXCell, int xCellIndex, ViewSection vs, string pn)
  {
    if(vs.ViewItems.FirstOrDefault(i => i is ViewItemNavigationPath) is ViewItemNavigationPath vinp)
    {
      if(table==null||table.ViewItemNavigationPath==vinp)
      {
        table=table??await rp.GetTableAsync(vinp, true).ConfigureAwait(false);
        var col=table.GetColumn(pn);
        if(col!=null)
        {
          mapColumnToXCell[table.Columns.IndexOf(col)]=xCellIndex;
        }
      }
    }

    return table;
  }

  /// <summary>
  /// Renumbers the row and its cells only when the row is at or after startRow, but shifts formula
  /// references and drops cached values in every row passed in.
  /// </summary>
  private static void GenerateReportXLSX_SetRowOffset(XElement item, int startRow, int offset)
  {
    int oldRow = int.Parse(item.Attribute("r").Value);
    int newRow = oldRow + offset;
    if(oldRow >= startRow)
    {
      item.SetAttributeValue("r", newRow.ToString());
    }
    var ns = item.Name.Namespace;
    foreach(var xc in item.Elements(ns+"c"))
    {
      if(oldRow >= startRow)
      {
        var cell = xc.Attribute("r").Value;
        // Keeps the column letters and swaps the trailing row digits: with offset 2, B5 becomes
        // B7, and C9 becomes C11, because the old row's digit count is cut before the new number
        // is appended.
        cell = cell.Substring(0, cell.Length-oldRow.ToString().Length)+newRow.ToString();
        xc.SetAttributeValue("r", cell);
      }
      var f=xc.Element(ns+"f");
      if(f!=null)
      {
        // Removing the cached value leaves no stored result for a formula whose references have
        // changed.
        xc.Element(ns+"v")?.Remove();
        var g=f.Value;
        g=GenerateReportXLSX_SetOffset(g, startRow, offset);
        f.Value=g;
      }
    }
  }

  /// <summary>
  /// Applies formula shifting to one attribute of each element and writes back only the values that
  /// changed.
  /// </summary>
  private static void GenerateReportXLSX_SetOffset(IEnumerable<XElement> enumerable, XName attributeName, int start, int offset)
  {
    foreach (var item in enumerable)
    {
      var xa=item.Attribute(attributeName);
      var val=xa?.Value;
      if(val!=null)
      {
        var valNeu=GenerateReportXLSX_SetOffset(val, start, offset);
        if(valNeu!=val)
        {
          xa.Value=valNeu;
        }
      }
    }
  }

  /// <summary>
  /// Offsets a complete spreadsheet formula by a given amount.
  /// </summary>
  /// <param name="sFormula">Formula to evaluate on.</param>
  /// <param name="startRow">Starting row.</param>
  /// <param name="offset">Offset amount.</param>
  /// <returns>Adjusted formula.</returns>
  private static string GenerateReportXLSX_SetOffset(string sFormula, int startRow, int offset)
  {
    // Matches a range such as B5:C9 or a single reference such as B5. A single reference or a
    // range end at or after startRow is shifted; a range start moves only when strictly after it,
    // so a range starting on the template row grows instead of moving. With startRow 5 and offset
    // 2: A4 stays, B5 becomes B7, B5:B9 becomes B5:B11 and B6:B9 becomes B8:B11.
    sFormula=Regex.Replace(sFormula
                          , @"([A-Z]+(?<rowStart>[0-9]+):[A-Z]+(?<row>[0-9]+))|([A-Z]+(?<row>[0-9]+))"
                          , m =>
                            {
                              var v = m.Value;
                              var gr = m.Groups["row"];
                              if(gr.Success)
                              {
                                var n = int.Parse(gr.Value);
                                if(n >= startRow)
                                {
                                  // Group indexes count from the start of the input, so
                                  // subtracting m.Index gives positions inside the match; the end
                                  // row is spliced first because it lies later, so the start row's
                                  // index stays valid.
                                  v=v.Substring(0, gr.Index-m.Index)+(n+offset)+v.Substring(gr.Index-m.Index+gr.Length);
                                }
                              }
                              var grs = m.Groups["rowStart"];
                              if(grs.Success)
                              {
                                var n = int.Parse(grs.Value);
                                if(n > startRow)
                                {
                                  v=v.Substring(0, grs.Index-m.Index)+(n+offset)+v.Substring(grs.Index-m.Index+grs.Length);
                                }
                              }
                              return v;
                            }
                          );
    return sFormula;
  }

  /// <summary>
  /// Makes three passes over the main XML part. Bookmarks named after report sections are replaced
  /// by the section's generated content. P placeholders in all paragraphs are then replaced.
  /// Finally, in each table, the first row holding T placeholders is repeated once per related
  /// record, and the part is saved back.
  /// </summary>
  private static async Task<byte[]> GenerateReportODTorDOCXAsync(DataItem di, byte[] dTemplate, bool isDocx=false)
  {
    return await ProcessZipDocumentAsync(dTemplate, async za =>
    {
      var rp = new ReportFactory(di);
      var sections = await rp.GetNamedSectionsAsync().ConfigureAwait(false);
      var dbu = new DocumentBuilder(isDocx? DocumentBuilder.ContentTypeOfficeOpenXmlDocument : DocumentBuilder.ContentTypeOpenDocumentText, za);
      var bookmarks=dbu.GetXmlBookmarks();
      // Bookmarks whose name matches no section are left untouched in the document.
      bookmarks.RemoveAll(b => !sections.ContainsKey(b.Name));

      if(bookmarks.Count>0)
      {
        var toDeleteItems=new List<XElement>();
        foreach(var bookmark in bookmarks)
        {
          ViewSection vs=sections[bookmark.Name];
          // The start and end paragraphs are found before any insertion; a marker that is not
          // inside a paragraph stands in for itself.
          var xBookmarkParagraph=dbu.GetParentXmlParagraph(bookmark.Start)?.Element??bookmark.Start;
          var xBookmarkEndParagraph=dbu.GetParentXmlParagraph(bookmark.End)?.Element??bookmark.End;
          // Both marker paragraphs are scheduled for removal, so any other text in them goes too.
          toDeleteItems.Add(xBookmarkParagraph);
          toDeleteItems.Add(xBookmarkEndParagraph);
          foreach(var vi in vs.ViewItems)
          {
            var xItemToInsert=await dbu.CreateXmlAsync(di, vi, rp).ConfigureAwait(false);
            if(xItemToInsert!=null)
            {
              // Each generated element is inserted after the previous one, keeping view item
              // order; xBookmarkParagraph ends up on the last one inserted.
              xBookmarkParagraph.AddAfterSelf(xItemToInsert);
              xBookmarkParagraph=xItemToInsert;
            }
          }
          if(xBookmarkEndParagraph!=null)
          {
            // The siblings after the last inserted element, up to but not including the end
            // paragraph, are the old bookmarked content and are scheduled for removal; the end
            // paragraph is already scheduled.
            foreach(var xItemToDelete in xBookmarkParagraph.ElementsAfterSelf().ToList())
            {
              if(!xItemToDelete.IsBefore(xBookmarkEndParagraph))
              {
                break;
              }
              toDeleteItems.Add(xItemToDelete);
            }
          }
          // The list accumulates across bookmarks and is removed after each one; the Parent check
          // skips elements already removed, such as a paragraph holding both markers and so added
          // twice.
          foreach(var xItemToDelete in toDeleteItems)
          {
            if(xItemToDelete.Parent!=null)
            {
              xItemToDelete.Remove();
            }
          }
          xBookmarkEndParagraph=null;
        }
      }

      #region Replace text variables

      var xmlParagraphs = dbu.GetXmlParagraphs();
      foreach (var paragraph in xmlParagraphs)
      {
        // Only P commands resolve here; any other id is returned unchanged, which ParseAsync
        // treats as no replacement, so T placeholders survive for the table pass.
        await paragraph.ParseAsync(async id =>
        {
          var parts=id.Split('/');
          if(parts.Length==3)
          {
            var sec=GenerateReport_GetViewSection(sections, parts[1]);
            if(sec!=null)
            {
              var pn=parts[2];
              if(parts[0].Trim()=="P") // Print property on normal view.
              {
                var vi=GenerateReport_GetViewItemData(sec, pn);
                if(vi!=null)
                {
                  id=await di.GetDisplayValueAsync(vi).ConfigureAwait(false);
                }
              }
            }
          }
          return id;
        }).ConfigureAwait(false);
      }

      #endregion

      #region Replace table rows with multiple rows

      var tables=dbu.GetXmlTables();
      foreach (var table in tables)
      {
        // rt and the column map are per table and are filled by the evaluator closures below.
        ReportFactory.Table rt = null;
        var mapColumnToXCell = new Dictionary<int, int>();
        XElement xmlTableRowToDelete = null;
        var rows = dbu.GetXmlTableRows(table);
        foreach (var row in rows)
        {
          var xCellIndex = 0;
          foreach (var cell in dbu.GetXmlTableCells(row))
          {
            // Parsing a copy leaves the template cell as it is; this evaluator only records
            // columns through GenerateReport_PrepareTableAsync and always returns the id.
            var newXmlCell = new XElement(cell.Element);
            var paragraphs = dbu.GetXmlParagraphs(newXmlCell);
            foreach (var paragraph in paragraphs)
            {
              await paragraph.ParseAsync(async id =>
              {
                var parts=id.Split('/');
                if(parts.Length==3&&parts[0].Trim()=="T")
                {
                  var sec=GenerateReport_GetViewSection(sections, parts[1]);
                  var pn=parts[2];
                  if(sec!=null)
                  {
                    // xCellIndex is read while ParseAsync for the current cell is being awaited,
                    // so it holds that cell's position.
                    rt=await GenerateReport_PrepareTableAsync(rp, rt, mapColumnToXCell, xCellIndex, sec, pn).ConfigureAwait(false);
                  }
                }
                return id;
              }).ConfigureAwait(false);
            }
            xCellIndex++;
          }
          // The first row that yields a table becomes the template row; the rows after it are not
          // examined.
          if(rt!=null)
          {
            xmlTableRowToDelete=row.Element;
            break;
          }
        }
        if(rt!=null&&xmlTableRowToDelete!=null)
        {
          foreach(var row in rt.Rows)
          {
            // Each clone goes before the template, so the clones end up in record order and the
            // template, removed afterwards, never reaches the output; zero records remove the row
            // and put nothing in its place.
            var xnew=new XElement(xmlTableRowToDelete);
            xmlTableRowToDelete.AddBeforeSelf(xnew);
            var cells=dbu.GetXmlTableCells(new XmlTableRow() { Element=xnew });
            foreach(var cell in cells)
            {
              var paragraphs=dbu.GetXmlParagraphs(cell.Element);
              foreach(var paragraph in paragraphs)
              {
                await paragraph.ParseAsync(id =>
                {
                  var parts=id.Split('/');
                  if(parts.Length==3&&parts[0].Trim()=="T")
                  {
                    var sec=GenerateReport_GetViewSection(sections, parts[1]);
                    var pn=parts[2];
                    if(sec!=null)
                    {
                      // Columns are looked up by name in the loaded table, so a T placeholder for
                      // a column the table lacks stays in the clone as written.
                      var column=rt.GetColumn(pn);
                      if(column!=null)
                      {
                        var idx=rt.Columns.IndexOf(column);
                        // A null display value becomes an empty string, which ParseAsync treats as
                        // a replacement, so the placeholder is deleted.
                        id=row.Cells[idx].DisplayValue??"";
                      }
                    }
                  }
                  return Task.FromResult(id);
                }).ConfigureAwait(false);
              }
            }
          }
          xmlTableRowToDelete.Remove();
        }
        xmlTableRowToDelete=null;
      }

      #endregion

      // Writes DocumentXml into its entry before ProcessZipDocumentAsync copies the archive.
      dbu.SaveChanges();
    }).ConfigureAwait(false);
  }
  #region Constants
  /// <summary>
  /// Markers around a command such as {LAS}P/Main/Title{/LAS}; in XLSX cells the start marker must
  /// open the text, while paragraphs may hold placeholders anywhere.
  /// </summary>
  public const string StartPlaceholder="{LAS}";
  public const string EndPlaceholder="{/LAS}";
  #endregion
}
}
