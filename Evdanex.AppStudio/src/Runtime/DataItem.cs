/*
 * Builds a view definition on the fly for a name that starts with the "System.Dynamic:" prefix.
 * The rest of the name is parsed as a query string, and its Name,
 * RelatedActionPreviewNavigationPaths and Tab entries choose the result. A Name of "Empty" gives a
 * bare view. A View is either a designer criteria grid or a set of preview tabs, one per
 * navigation path. A Ribbon is always empty. A Print view is a named view cut down to one tab.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;

namespace Evdanex.AppStudio.Runtime
{
	public partial class DataItem : ViewModelBase, IDisposable
	{
		public delegate void DeferralEventHandler(DataItem sender, DeferralEventArgs args);


		public async Task<MobileObjectView> GetDynamicViewAsync(MobileObjectViewType type, string name)
		{
			// The prefix length is skipped without checking it, so a name shorter than the prefix
			// throws ArgumentOutOfRangeException.
			var qs = QueryString.Create(name.Substring("System.Dynamic:".Length));
			var dynViewName = qs["Name"];

			if (dynViewName == "Empty")
			{
				var mov = new MobileObjectView
				{
					ViewType = type,
					Name = name
				};
				// Only list views get a fixed layout height (512); other types keep the default
				// style.
				if (type == MobileObjectViewType.List)
					mov.Style.Layout = new MobileStyleLayout { Height = 512 };
				return mov;
			}

			switch (type)
			{
				case MobileObjectViewType.View:
				{
					MobileObjectView mov;

					// The criteria designer grid is built only when the application Id is
					// Guid.Empty and this item's object is "MADS:ObjectProperty". Otherwise, or if
					// no prefix below matches, control falls through to the preview-path case.
					if (dynViewName != null &&
						(MobileHost.Application.Id == Guid.Empty && ObjectName == "MADS:ObjectProperty"))
					{
						string tid = null;

						if (dynViewName == DynamicViewNameIsRequiredCriteria)
							tid = "!Criteria";
						else if (dynViewName.StartsWith(PrefixDynamicViewNamePicklistFilterCriteria))
							tid = "PicklistOption.FilterCriteria";
						else if (dynViewName.StartsWith(PrefixDynamicViewNamePicklistSelectableCriteria))
							tid = "PicklistOption.SelectableCriteria";
						else if (dynViewName.StartsWith(PrefixDynamicViewNamePicklistVisibilityCriteria))
							tid = "PicklistOption.VisibilityCriteria";

						if (tid != null)
						{
							mov = new MobileObjectView
							{
								ViewType = type,
								Name = name,
								tidDisplayName = tid,
								StyleName = "Grid",
								HeaderStyle = { BasedOn = "ViewHeader" },
								Style = { Layout = new MobileStyleLayout
								{
									HorizontalAlignment = MobileStyleLayout.HorizontalAlignmentEnum.Stretch,
									VerticalContentAlignment = MobileStyleLayout.VerticalAlignmentEnum.Stretch
								} }
							};

							// The grid has one partial view in the first section of its default
							// tab, and that view uses dynViewName as its view name.
							mov.CreateAndAddDefaultViewTab().ViewSections.First().ViewItems.Add(
								new ViewItemPartialView
								{
									ViewName = dynViewName,
									IsDesigner = true
								});


							return mov;
						}
					}

					var paths = qs["RelatedActionPreviewNavigationPaths"];

					// Leaving the switch here makes the method return null.
					if (paths == null)
						break;

					// Convert.FromBase64String throws FormatException on text that is not valid
					// base64. The deserialized result is enumerated as navigation path names.
					var r = ClassExtensions.Deserialize(Convert.FromBase64String(paths));
					mov = new MobileObjectView
					{
						ViewType = type,
						Name = name,
						tidDisplayName = "!Menu.Preview",
						StyleName = "Tab",
						HeaderStyle = { BasedOn = "ViewHeader" },
						Style = { Layout = new MobileStyleLayout
						{
							HorizontalAlignment = MobileStyleLayout.HorizontalAlignmentEnum.Stretch,
							VerticalAlignment = MobileStyleLayout.VerticalAlignmentEnum.Stretch,
							VerticalContentAlignment = MobileStyleLayout.VerticalAlignmentEnum.Stretch
						} }
					};

					foreach (var pathName in r)
					{
						var pn = MobileObject.GetNavigationPath(pathName);

						// Path names that GetNavigationPath cannot resolve are skipped, so unknown
						// names add no tab.
						if (pn == null)
							continue;

						var vs = mov.CreateAndAddDefaultViewTab(pn.tidDisplayName).ViewSections.First();
						// A single star row lets the one list item fill the whole section.
						vs.GetLayout<GridLayout>(false).DefaultRowDefinition = MobileGridLength.CreateStar(1);

						var vi = new ViewItemNavigationPath { PathName = pn.Name };
						vi.ViewHints.Add(new DataItemListViewHint());
						vi.ViewHints.Add(new GridLayoutHint { Column = 0, Row = 0 });
						vs.ViewItems.Add(vi);
					}

					return mov;
				}

				case MobileObjectViewType.Ribbon:
					return new MobileObjectView
					{
						ViewType = type,
						Name = name
					};

				case MobileObjectViewType.Print:
				{
					var mov = await GetViewAsync(type, dynViewName, null).ConfigureAwait(false);

					var ix = qs["Tab"];

					if (ix != null)
					{
						// int.Parse throws on a non-numeric Tab value. An index outside the tab
						// range blanks every tab.
						var i = int.Parse(ix);
						// The tabs are changed on the clone, not on the view that GetViewAsync
						// returned.
						mov = mov.Clone();
						for (var k = 0; k < mov.ViewTabs.Count; k++)
						{
							// The other tabs stay in the list, so indexes do not move, but they
							// lose their title, sections and style. For example, Tab=1 with three
							// tabs empties tabs 0 and 2.
							if (k == i)
								continue;
							mov.ViewTabs[k].tidDisplayName = null;
							mov.ViewTabs[k].ViewSections.Clear();
							mov.ViewTabs[k].Style = null;
						}
					}

					return mov;
				}
			}

			// Reached for types other than View, Ribbon and Print, and for a View with no
			// navigation paths.
			return null;
		}
	}
}
