/*
 * Builds the view for one item of a dynamic view's section. It first works out visibility from the
 * item's scope and the section's view type, a step skipped in the designer's design view. It then
 * picks a builder by the item's concrete type, awaiting the navigation builders. Partial views are
 * handled apart: the designer may show a placeholder label, while a designer-built partial view
 * outside the designer is rebuilt whenever the page is returned to.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Helpers;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Threading;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Client.Pages.Common;
using System.Reactive.Linq;
using Evdanex.AppStudio.Runtime.View;
using System.Reactive.Subjects;
using Evdanex.AppStudio.Client.Views.Internal;

namespace Evdanex.AppStudio.Client.Views
{
	public partial class DynamicView : ContentView, IBackgroundView, IView
	{
		public partial class Section : SmartContentView, IViewSection
		{
			private async Task<View> BuildSectionItemAsync(ViewItem vi, ViewSettings vs, bool allowNull)
			{
				View? vie = null;
				bool isVisible = true;
				if (!vs.IsDesignerInDesignView)
				{
					switch (vi.VisibilityScope)
					{
						case ViewItemVisibilityScope.Edit:
							isVisible = _viewType.IsEditingType();
							break;
						case ViewItemVisibilityScope.View:
							// View-scoped items show in every non-editing type and also in
							// ItemDetailsExtended, even though that type counts as editing.
							isVisible = !_viewType.IsEditingType() || _viewType == MobileObjectViewType.ItemDetailsExtended;
							break;
						case ViewItemVisibilityScope.ViewOrEdit:
							isVisible = true;
							break;
						default:
							// An unknown scope throws instead of falling back to visible.
							throw new IndexOutOfRangeException($"Invalid ViewItemVisibilityScope='{vi.VisibilityScope}'");
					}
				}

				if (isVisible)
				{
					if (vi is ViewItemData vid)
						vie = DataBox.Create(this, vid, _di, _viewType, vs, ViewSection.AreItemHeadersAligned ? ItemHeaderAlign : null, false, this);
					else if (vi is ViewItemButton viButton)
						vie = BuildButton(viButton, _di, vs, new VirtualViewItem() { Section = this });
					else if (vi is ViewItemFile vif)
						vie = BuildFile(vif, _di, vs);
					else if (vi is ViewItemImage vii)
					{
						vie = BuildImage(vii, vs);
					}
					else if (vi is ViewItemNavigation vin)
						vie = await BuildNavigationAsync(vin, vs);
					else if (vi is ViewItemNavigationPath vinp)
						vie = await BuildNavigationPathAsync(vinp, vs, this);
					else if (vi is ViewItemPartialView vip)
					{
						if (vs.IsDesigner)
						{
							// Designer-made partial views are not built inside the designer; when
							// skipped, or when building yields null, a red label with the
							// translated view type and name stands in, marked 📐 for designer views
							// and ⭐ for the main view.
							if (!vip.IsDesigner)
								vie = BuildPartialView(vip, _di, vs, false, null, null);

							if (vie == null)
							{
								var str = _di.MobileHost.Translator[$"MobileObjectViewType.{vip.ViewType}"] + ", " + vip.ViewName;

								if (vip.IsDesigner)
									str += " 📐";

								if (vip.IsMainView)
									str += " ⭐";

								vie = new Label() { Text = str, TextColor = Color.Red };
							}
						}
						else
						{
							if (vip.IsDesigner)
							{
								var vd = new ViewDesigner(_di.MobileHost);
								var mainView = new SmartGrid();
								// The rebuild callback holds the grid only weakly, so once the
								// grid is collected a rebuild returns early.
								var weakReferenceGrid = new WeakReference<SmartGrid>(mainView);

								var diLocal = _di;

								// Being async void, it catches and shows its own errors through
								// the host so they do not escape the caller.
								async void buildMainView()
								{
									try
									{
										if (!weakReferenceGrid.TryGetTarget(out SmartGrid mainView))
											return;

										var mainViewVip = diLocal.GetViewItemPartialView(vip.ViewName, vip.ViewType);

										if (mainViewVip != null)
											mainViewVip.IsMainView = true;

										// The designer builds the panel of the record's designed object.
										var designerView = await vd.BuildViewAsync(diLocal, vip.ViewName, vip.ViewType);
										// Clearing first keeps repeated rebuilds from stacking old
										// panels.
										mainView.Children.Clear();
										if (designerView != null)
											mainView.Children.Add(designerView);
									}
									catch (Exception ex)
									{
										diLocal.MobileHost.Task.ShowException(ex);
									}
								}

								// Rebuilds the panel each time the current page is returned to.
								PageState.Current.WhenReturned.Subscribe(_ =>
								{
									buildMainView();
								}).Stick(mainView);

								buildMainView();

								vie = mainView;
							}
							else
								vie = BuildPartialView(vip, _di, vs, false, null, this);
						}
					}
					else if (vi is ViewItemText vt)
						vie = BuildText(vt, vs);
				}

				// With allowNull true, hidden or unmatched items yield null; otherwise an empty
				// grid is returned.
				if (vie == null && !allowNull)
					vie = new SmartGrid();

				return vie;
			}
		}
	}
}
