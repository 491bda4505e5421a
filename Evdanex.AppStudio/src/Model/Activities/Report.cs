/*
 * Produces a report for a root data item and returns it as text, as an in-memory UTF-8 file, or as
 * a generated document, choosing the kind of report from the activity's Name. "Document" hands a
 * template to DocumentBuilder and returns straight away. "Tree" and "Tree.Aggregate.SumWeights"
 * walk child rows along a navigation path and render them as an HTML table. "ViewSection.*" and
 * "Print"/"Print.*" render view definitions through HtmlWriter or DocumentBuilder. Every branch
 * except "Document" leaves its text in fileName, which the ResultType binding then turns into a
 * string or a SmartFile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.Text;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model.Activities
{
	/// <summary>
	/// Activity that turns a root DataItem into report output. Which of its branches runs depends
	/// only on the Name value.
	/// </summary>
	[ActivityCategory(ActivityCategory.Data)]
	public class Report: Activity
	{
		/// <summary>
		/// Name prefix whose remainder selects a named view section, e.g. "ViewSection.Summary"
		/// selects "Summary".
		/// </summary>
		private const string Name_ViewSectionPrefix = "ViewSection.";
		/// <summary>
		/// Name prefix whose remainder is passed to HtmlWriter as the named print section; a bare
		/// "Print" passes null.
		/// </summary>
		private const string Name_PrintPrefix = "Print.";
		private const string Name_Document = "Document";

		#region Bindings

		/// <summary>
		/// Adds this activity's bindings to those of the base class. Union drops any binding the
		/// base already returns that compares equal to one of these.
		/// </summary>
		protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
		{
			return base.OnGetDefaultActivityBindings()
				.Union( new [] 
				{
					new ActivityBinding("Name", 0, int.MaxValue, true, false, false, false),
					new ActivityBinding("Root"),
					new ActivityBinding("DrillDownPath"),
					new ActivityBinding("BranchPath"),
					new ActivityBinding("WeightPath"),
					new ActivityBinding("Format"),
                    new ActivityBinding("MergeCells"),
                    new ActivityBinding("ResultType"),
                    new ActivityBinding("Template"),
                    new ActivityBinding("FileName"),
				});
		}

		#endregion

		#region Execution

		/// <summary>
		/// Resolves Root and Format first, then branches on Name. It returns null when no branch
		/// fills fileName, for example "Tree" with a format other than text/html, or a Name that
		/// matches no branch.
		/// </summary>
		protected override async Task<object> OnExecuteAsync(ActivityContext context)
		{
			DataItem diRoot = await GetObjectSourceAsync(context, "Root").ConfigureAwait(false) as DataItem;

			String outputFormat = (await ExecuteAsync("Format", context).ConfigureAwait(false))?.ToString();

            // Despite its name, this holds the generated report text. For "File" results it later
            // becomes the stream content.
            string fileName = null;

            if (Name == Name_Document)
            {
                byte[] template = await this.ExecuteAsync("Template", context).ConfigureAwait(false) as byte[];
                return await DocumentBuilder.GenerateReportAsync(diRoot, outputFormat, template).ConfigureAwait(false);
            }

            // Calculating aggregate tree summaries
            #region Tree Aggregates

            if (Name == "Tree.Aggregate.SumWeights" || Name == "Tree")
            {
                // Maps each registered data item to the TreeItem that records its weighted
                // children. Register keeps one entry per item.
                var map = new Dictionary<DataItem, TreeItem>();

                string drillDownPath = (await ExecuteAsync("DrillDownPath", context).ConfigureAwait(false))?.ToString(),
                    branchPath = (await ExecuteAsync("BranchPath", context).ConfigureAwait(false))?.ToString(),
                    weightPath = (await ExecuteAsync("WeightPath", context).ConfigureAwait(false))?.ToString();

                (await ExecuteAsync("Destination", context).ConfigureAwait(false))?.ToString();

                // The drill-down path is used both to query the child rows of a set of items and
                // to find a row's parent.
                NavigationPath path = diRoot.MobileObject.GetNavigationPath(drillDownPath);

                var rootItem = Register(map, diRoot);

                // Rows already seen during the walk. Meeting a row a second time is treated as a
                // cycle.
                var queued = new List<DataItem>();

                // The default list view's query, if one exists, later gives the sort order for the
                // aggregate rows.
                MobileQuery q = diRoot.MobileObject.GetDefaultListView()?.Query;

                if (Name == "Tree")
                {
                    int level = 0;

                    if (outputFormat == "text/html")
                    {
                        XElement tBody = new XElement("body");
                        XElement tHtml = new XElement("html", tBody);

                        await diRoot.GenerateNameAsync().ConfigureAwait(false);
                        tBody.Add(new XElement("p", diRoot.Name ?? ""));

                        var tTable = CreateHtmlTable();
                        tBody.Add(tTable);

                        tTable.Add(new XElement("tr",
                            CreateHtmlTableData("Nazwa"),
                            CreateHtmlTableData("Ilość"),
                            CreateHtmlTableData("Il. na mag."),
                            CreateHtmlTableData("Kategoria")
                        ));

                        // Starts the recursive walk at level 0. Because queued is passed in, rows
                        // seen at the top level are shared with the first call.
                        await AppendTreeLevelAsync(
                            context, tTable, diRoot, branchPath, weightPath,
                            path, queued, level).ConfigureAwait(false);

                        fileName = tHtml.ToString();
                    }
                }
                else
                {
                    // Breadth-first walk: each pass queries the children of every item gathered in
                    // the previous pass, then gathers the next level.
                    var queue = new List<DataItem>() { diRoot };
                    while (queue.Count > 0)
                    {
                        // The array snapshot is taken before clearing, so items added during this
                        // pass go into the next level rather than the current query.
                        var tempQueue = queue.ToArray();
                        queue.Clear();

                        MobileQuery c = await path.CreateQueryAsync(tempQueue, null, null).ConfigureAwait(false);

                        var dis = await context.MobileHost.Data.GetAllDataAsync( c, null, null, null, -1, 100 ).ConfigureAwait(false);

                        foreach (var di in dis)
                        {
                            // Any row returned twice across the whole walk aborts the report, even
                            // when it arrives from different parents.
                            if (queued.Contains(di))
                            {
                                throw new InvalidOperationException("Data cycle detected.");
                            }
                            queued.Add(di);

                            // The edge is recorded under the row's parent. A parent that was never
                            // registered means the row is not reachable from the root, so it is
                            // skipped.
                            var parent = await context.MobileHost.Data.GetParentAsync(di, path, false).ConfigureAwait(false);
                            if (parent == null)
                                continue;

                            TreeItem treeItem = null;
                            map.TryGetValue(parent, out treeItem);
                            if (treeItem == null)
                                continue;

                            // Rows missing the weight property, the branch references or a weight
                            // value add no edges and are dropped silently.
                            var weightProp = di.GetProperty(weightPath, false);
                            if (weightProp == null)
                                continue;

                            var branches = await di.GetProperty(branchPath, false).GetSafeReferencesAsync(false).ConfigureAwait(false);
                            if (branches == null)
                                continue;

                            object quantity = await weightProp.GetValueAsync(null, false).ConfigureAwait(false);
                            if (quantity == null)
                                continue;

                            foreach (var branch in branches)
                            {
                                var item = await branch.GetDataItemAsync(context.MobileHost).ConfigureAwait(false);
                                if (item == null)
                                    continue;

                                // Adding the edge parent→item would close a loop if item is the
                                // parent or can already reach it through recorded edges. In either
                                // case an exception is thrown.
                                if (item.Equals(parent) || Reaches(map, item, parent))
                                    throw new InvalidOperationException("Data cycle detected.");

                                // Every child passed to AddChild is registered just after, so the
                                // map lookup inside Calculate always finds it. Register returns
                                // null for items already known, so each item is queued at most
                                // once.
                                treeItem.AddChild(item, Convert.ToDecimal(quantity));
                                if (Register(map, item) != null)
                                    queue.Add(item);
                            }
                        }
                    }

                    var result = new Dictionary<DataItem, decimal>();
                    // Multiplies weights down every path from the root and adds them up per item.
                    // For example, root→A with weight 2 and A→B with weight 3 gives A=2 and B=6.
                    rootItem.Calculate(map, result);

                    var keys = result.Keys.ToList();
                    // Keys keep dictionary order unless the list view supplies a comparer.
                    if (q != null)
                        await keys.SortAsync(q.CompareItemsAsync).ConfigureAwait(false);

                    if (outputFormat == "text/html")
                    {
                        XElement tBody = new XElement("body");
                        XElement tHtml = new XElement("html", tBody);

                        await diRoot.GenerateNameAsync().ConfigureAwait(false);
                        tBody.Add(new XElement("p", diRoot.Name ?? ""));

                        int level = 0;

                        var tTable = CreateHtmlTable();
                        tBody.Add(tTable);

                        tTable.Add(new XElement("tr",
                            CreateHtmlTableData(""),
                            CreateHtmlTableData("Nazwa"),
                            CreateHtmlTableData("Ilość"),
                            CreateHtmlTableData("Il. na mag."),
                            CreateHtmlTableData("Kategoria")
                        ));

                        foreach (var di in keys)
                        {
                            await di.GenerateNameAsync().ConfigureAwait(false);

                            decimal quantity = result[di];
                            string kat = await di.GetDisplayValueAsync("Id_kategorii").ConfigureAwait(false);
                            decimal? ilNaMagDostAkt = await di.GetNullableDecimalAsync("Stan_mag_akt").ConfigureAwait(false);

                            // A running row number starting at 1. Despite its name, it does not
                            // count tree depth.
                            string nLevel = "" + (++level);

                            // A missing stock value is shown as 0. Numbers are formatted with the
                            // current culture.
                            tTable.Add(new XElement("tr",
                                CreateHtmlTableData(nLevel),
                                CreateHtmlTableData(di.Name ?? ""),
                                CreateHtmlTableData(quantity.ToString(CultureInfo.CurrentCulture)),
                                CreateHtmlTableData("" + (ilNaMagDostAkt ?? 0).ToString(CultureInfo.CurrentCulture)),
                                CreateHtmlTableData(kat)
                                ));
                        }

                        fileName = tHtml.ToString();
                    }
                }
            }

            #endregion
            // Generating report using defined view section
            else if (Name.StartsWith(Name_ViewSectionPrefix))
            {
                string viewSectionName = Name.Substring(Name_ViewSectionPrefix.Length);

                DocumentBuilder builder = new DocumentBuilder(outputFormat);

                XElement objBody = new XElement("body");

                var factory = new ReportFactory(diRoot);
                var namedSections = await factory.GetNamedSectionsAsync().ConfigureAwait(false);
                // Looks the section up by the text after the prefix in the dictionary of named
                // sections built from the root.
                ViewSection viewSection = namedSections[viewSectionName];

                if (outputFormat == "text/html")
                {
                    bool mergeCells = false;
                    var o = await this.ExecuteAsync("MergeCells", context).ConfigureAwait(false);
                    // MergeCells applies only when the binding yields a real bool. Any other value
                    // leaves it false.
                    if (o is bool)
                    {
                        mergeCells = (bool)o;
                    }

                    var settings = new HtmlWriter.Settings(context.MobileHost);
                    settings.IsFullHtml = true;
                    settings.MergeCells = mergeCells;

                    HtmlWriter writer = new HtmlWriter(settings);
                    await writer.WriteViewSectionAsync(diRoot, viewSection).ConfigureAwait(false);
                    fileName = writer.ToString();
                }
                else
                {
                    // Non-HTML formats build one XML element per view item with DocumentBuilder
                    // and wrap them in html/body.
                    List<ViewItem> viewItems = viewSection.ViewItems;

                    // sort by grid layout hint
                    if (viewSection.GetLayout<GridLayout>() != null)
                    {
                        // The sort works on a copy so the view section's own item list is not
                        // reordered. Items without a GridLayoutHint count as row 0.
                        viewItems = new List<ViewItem>(viewItems);

                        viewItems.Sort((v1, v2) =>
                        {
                            int h1 = v1.GetViewHint<GridLayoutHint>()?.Row ?? 0;
                            int h2 = v2.GetViewHint<GridLayoutHint>()?.Row ?? 0;

                            return h1.CompareTo(h2);
                        });
                    }

                    foreach (var viewItem in viewItems)
                    {
                        XElement item = await builder.CreateXmlAsync(diRoot, viewItem, factory).ConfigureAwait(false);
                        // Items for which the builder returns null are left out of the output.
                        if (item != null)
                        {
                            objBody.Add(item);
                        }
                    }

                    fileName = new XElement("html", objBody).ToString();
                }
            }
            else if (Name == "Print" || Name.StartsWith(Name_PrintPrefix))
            {
                string namedSection = null;

                if(Name.StartsWith(Name_PrintPrefix))
                {
                    namedSection = Name.Substring(Name_PrintPrefix.Length);
                }

                var settings = new HtmlWriter.Settings(context.MobileHost);
                settings.IsFullHtml = true;

                HtmlWriter writer = new HtmlWriter(settings);

                // Writes the root's print view, limited to the named section when the Name has a
                // "Print." suffix.
                await writer.WriteViewAsync(diRoot, MobileObjectViewType.Print, namedSection).ConfigureAwait(false);

                fileName = writer.ToString();
            }

            if (fileName != null)
            {
                // A missing ResultType defaults to "String". Any value other than "String" or
                // "File" throws.
                string resultType = (await ExecuteAsync("ResultType", context).ConfigureAwait(false))?.ToString() ?? "String";

                switch(resultType)
                {
                    case "String": // $ string containing the result
                        return fileName;

                    case "File": // file, if file should be saved
                        // write utf-8 signature
                        byte[] preamble = Encoding.UTF8.GetPreamble(); 
                        byte[] fileBytes = Encoding.UTF8.GetBytes(fileName);

                        // The capacity is sized to hold exactly the BOM plus the encoded text.
                        MemoryStream file = new MemoryStream(preamble.Length + fileBytes.Length);
                        file.Write(preamble, 0, preamble.Length);
                        file.Write(fileBytes, 0, fileBytes.Length);
                        // Without this reset, a consumer reading from the current position would
                        // see an empty stream.
                        file.Position = 0; // move back to the beginning

                        // The FileName binding supplies the file's name. When it is null or empty,
                        // "print.html" is used.
                        string fileExt = (await ExecuteAsync("FileName", context).ConfigureAwait(false))?.ToString();
                        if (String.IsNullOrEmpty(fileExt))
                        {
                            fileExt = "print.html";
                        }

                        return SmartFile.CreateFromStream(file, fileExt);

                    default:
                        throw new InvalidOperationException("Unknown result type: " + resultType);
                }
            }

			return null;
		} 

		/// <summary>
		/// Outer table styled so that, together with the left and top borders of each cell, every
		/// cell shows a full grid line.
		/// </summary>
		private static XElement CreateHtmlTable()
		{

			return new XElement("table", 
			                    new XAttribute("style", "border-spacing:0;border-right:1px solid #ddd;border-bottom:1px solid #ddd"), 
							    new XAttribute("cellpadding", "4")
			);
		}

		/// <summary>
		/// Every cell carries left and top borders. Content may be text or XElements such as the
		/// spans used for tree rows.
		/// </summary>
		private static XElement CreateHtmlTableData(params object[] content)
		{
			return new XElement("td", 
				new XAttribute("style", "border-left:1px solid #ddd;border-top:1px solid #ddd"),
				content);
		}

		/// <summary>
		/// Writes one table row per branch target of each child of diRoot, then recurses into that
		/// target one level deeper. Rows therefore come out in depth-first order.
		/// </summary>
		private static async Task AppendTreeLevelAsync(
			ActivityContext context, XElement hTable,
			DataItem diRoot, string branchPath, string weightPath,
			NavigationPath np,
			List<DataItem> processed, int level)
		{
			// Indents with non-breaking spaces so HTML does not collapse them. Level 0 has no
			// prefix, level 1 gives "└─ ", and level 3 gives six spaces then "└─ ".
			string nLevel = level > 0 ? new String('\u00A0', (level-1)*3) + "└─ " : "";

            MobileQuery c = await np.CreateQueryAsync(diRoot).ConfigureAwait(false);

            var children = await context.MobileHost.Data.GetAllDataAsync(c, null, null, null, -1, 100).ConfigureAwait(false);

			// Siblings are ordered by their integer "Poz" value, which is also printed in the row
			// prefix.
			await children.SortAsync(async (DataItem di1, DataItem di2) => {
				int compA = await di1.GetIntegerAsync("Poz").ConfigureAwait(false);
				int compB = await di2.GetIntegerAsync("Poz").ConfigureAwait(false);

				return compA.CompareTo(compB);
			});

			var lastItem = children.LastOrDefault();

			foreach (var diChild in children)
			{
				// Each level gets its own copy of the processed list, so only rows on the path
				// from the root (and earlier siblings) are checked, and only a real cycle throws.
				if (processed.Contains(diChild))
				{
					// The check covers this level's earlier siblings plus the list inherited from
					// the caller.
					throw new InvalidOperationException("Data cycle detected.");
				}
				processed.Add(diChild);
				
				var propWeightPath = diChild.GetProperty(weightPath, false);
				if (propWeightPath == null)
				{
					continue;
				}

				// A child without branch references is skipped and produces no rows.
				var branchPaths = await diChild.GetProperty(branchPath, false).GetSafeReferencesAsync(false).ConfigureAwait(false);
				if (branchPaths == null)
					continue;

                object valueWeight = await propWeightPath.GetValueAsync (null, false).ConfigureAwait(false);
				if (valueWeight == null)
				{
					continue;
				}

				int poz = await diChild.GetIntegerAsync("Poz").ConfigureAwait(false);
                decimal quantity = Convert.ToDecimal (valueWeight);

				if (lastItem == diChild)
				{
					nLevel = nLevel.Replace("├─","└─");
				}

				foreach (var branch in branchPaths)
				{
					var diNext = await branch.GetDataItemAsync(context.MobileHost).ConfigureAwait(false);
					if (diNext == null)
						continue;

					var diProduct = diNext;

					await diProduct.GenerateNameAsync().ConfigureAwait(false);
					string kat = await diProduct.GetDisplayValueAsync("Id_kategorii").ConfigureAwait(false);
					decimal? ilNaMagDostAkt = await diProduct.GetNullableDecimalAsync("Stan_mag_akt").ConfigureAwait(false);

					// The first cell shows the child's prefix and "Poz" next to the branch
					// target's name. The remaining cells show the child's weight and the target's
					// "Stan_mag_akt" and "Id_kategorii" values.
					hTable.Add(new XElement("tr",
				        CreateHtmlTableData(
							new XElement("span", 
							             new XAttribute("style", "font-family: monospace"), 
							             String.Format("{0} {1} ", nLevel, poz)),
							new XElement("span", diProduct.Name ?? "")),
				        CreateHtmlTableData(quantity.ToString(CultureInfo.CurrentCulture)),
						CreateHtmlTableData("" + (ilNaMagDostAkt ?? 0).ToString(CultureInfo.CurrentCulture)),
				        CreateHtmlTableData(kat)
				    ));

					// Each recursive call gets a fresh copy, so rows added deeper down do not
					// reach back to this level or to later branches.
					await AppendTreeLevelAsync(context, hTable, diProduct, branchPath, weightPath, 
					                           np, new List<DataItem>(processed), level + 1).ConfigureAwait(false);
				}
			}
		}

		private static string GetRtfUnicodeEscapedString(string s)
		{
			var sb = new StringBuilder();

			foreach (var c in s)
			{
				if (c == '\\' || c == '{' || c == '}')
				{
					sb.Append(@"\" + c);
				}
				else if (c <= 127)
				{
					sb.Append(c);
				}
				else
				{
					sb.Append(@"\u" + Convert.ToUInt32(c) + "?");
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Holds one item's outgoing weighted edges, collected during the breadth-first walk.
		/// </summary>
		private class TreeItem
		{
			public List<Tuple<DataItem, decimal>> Children { get; } = new List<Tuple<DataItem, decimal>>();

			public void AddChild (DataItem diChild, decimal valueWeight)
			{
				Children.Add (Tuple.Create (diChild, valueWeight));
			}

            /// <summary>
            /// Recursive accumulation: each child's weight is multiplied by the weight reaching its
            /// parent, starting at 1, and added to the child's running total. An item reached by
            /// two paths gets the sum of both, e.g. 6 + 4 = 10.
            /// </summary>
            public void Calculate(Dictionary<DataItem, TreeItem> map, Dictionary<DataItem, decimal> res, decimal waga = 1)
			{
				foreach (var t in Children)
				{
                    decimal currentWaga = t.Item2 * waga;

					decimal sum;
					// TryGetValue leaves sum at 0 the first time an item is seen.
					res.TryGetValue (t.Item1, out sum);

					sum += currentWaga;

					res [t.Item1] = sum;

                    // Termination depends on the edges being acyclic, which the Reaches check
                    // enforces as they are added.
                    map[t.Item1].Calculate (map, res, currentWaga);
				}
			}
		}

        /// <summary>
        /// Returns a new TreeItem only the first time an item is seen. A null result tells the
        /// caller the item is already registered and must not be queued again.
        /// </summary>
        private static TreeItem Register(Dictionary<DataItem, TreeItem> map, DataItem di)
		{
            if (map.ContainsKey(di))
			{
				return null;
			}

            TreeItem sum = new TreeItem();

            map[di] = sum;
            return sum;
		}

		/// <summary>
		/// Depth-first search over recorded edges that reports whether `to` is reachable from
		/// `from`. Items with no TreeItem are treated as leaves.
		/// </summary>
		private static bool Reaches(Dictionary<DataItem, TreeItem> map, DataItem from, DataItem to)
		{
			var seen = new HashSet<DataItem>();
			var stack = new Stack<DataItem>();
			stack.Push(from);
			while (stack.Count > 0)
			{
				var di = stack.Pop();
				if (di.Equals(to))
					return true;
				TreeItem ti;
				// The seen set stops shared sub-branches from being expanded more than once.
				if (!seen.Add(di) || !map.TryGetValue(di, out ti))
					continue;
				foreach (var t in ti.Children)
					stack.Push(t.Item1);
			}
			return false;
		}

		#endregion
	}
}
