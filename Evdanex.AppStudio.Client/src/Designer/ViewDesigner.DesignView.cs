using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Converters;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Client.Pages;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Client.Pages.Common;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Designer
{
	public partial class ViewDesigner : CommonDesigner
	{
		public async virtual Task<View> BuildDesignViewAsync(MobileObjectView movDesigned, MobileObject objDesigned)
		{
			// A view needs at least one tab before it can be built.
			if(movDesigned.ViewTabs.Count == 0) movDesigned.CreateAndAddDefaultViewTab();

			// Column 0 stretches for the framed view and column 1 sizes to the button stack.
			SmartGrid gridMain = new SmartGrid(); gridMain.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			gridMain.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); gridMain.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

			SmartGrid gridContent = new SmartGrid();
			Border bView = new Border { HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill, BorderColor = DesignBorderColor, BorderThickness = DesignBorderThickness, Padding = DesignPadding, Content = gridContent };
			gridMain.Children.Add(bView);

			movDesigned.Style.UseBackground(background => bView.BackgroundColor = background, DataItem, MobileHost);

			ViewDesigner vdDesigner = new ViewDesigner(MobileHost) { IsPreview = this.IsPreview, MobileObject = objDesigned, MobileObjectView = movDesigned, DataItem = this.DataItem, Parent = this };
			// Handlers stored on buttons and in DesignViewChanged capture only weak references, so
			// they do not keep either designer alive; once a target is collected the handler does
			// nothing.
			WeakReference<ViewDesigner> weakThis = new WeakReference<ViewDesigner>(this);
			WeakReference<ViewDesigner> weakViewDesigner = new WeakReference<ViewDesigner>(vdDesigner);

			MobileButton bEdit = CreateButtonViewSettings(weakViewDesigner, objDesigned, movDesigned);
			RegisterWhenReturned(weakViewDesigner, vdDesigner);
			MobileButton bPreview = CreateButtonViewPreview(weakThis, weakViewDesigner, bView);
			List<ActionItem> viewVariants = new List<ActionItem>(); MobileButton bVariants = CreateButtonViewVariants(weakThis, viewVariants);
			RegisterWhenReturnedRefreshVariants(weakThis, bVariants, viewVariants, movDesigned, objDesigned);

			StackLayout slButtons = new StackLayout { Orientation = StackOrientation.Vertical }; slButtons.Children.Add(bPreview); slButtons.Children.Add(bEdit); slButtons.Children.Add(bVariants);
			if(movDesigned.ViewType == MobileObjectViewType.Detail && objDesigned.IsSystem == false) //Na '-Detail' predlogo ne dodajam gumba za urejanje pogleda.
			{
				MobileButton bEditOpen = this.CreateButtonViewEdit(weakThis, objDesigned, movDesigned); slButtons.Children.Add(bEditOpen);
			}

			Grid.SetColumn(slButtons, 1); gridMain.Children.Add(slButtons);

			Action<Border> click = null; Action<Border> onTitleTapped = null;
			if(objDesigned.SystemName == MobileSystemObjectName.MobileProcess)
			{
				if(movDesigned.ViewType == MobileObjectViewType.Detail)
				{
					click = tbBorder =>
					{
						if(weakThis.TryGetTarget(out ViewDesigner viewDesigner))
						{
							viewDesigner.AppendDesignViewFromApplicationName(tbBorder, movDesigned, objDesigned);
						}
					};
					onTitleTapped = tbBorder =>
					{
						if(weakThis.TryGetTarget(out ViewDesigner viewDesigner))
							viewDesigner.ShowDesignerSettings_ApplicationDisplayName(viewDesigner.DesignedApplication, tbBorder, movDesigned, objDesigned);
					};
				}
			}
			else
			if(movDesigned.ViewType == MobileObjectViewType.Edit || movDesigned.ViewType == MobileObjectViewType.GridRow || movDesigned.ViewType == MobileObjectViewType.ReportView || movDesigned.ViewType == MobileObjectViewType.PivotView)
			{
				click = tbBorder =>
				{
					if(weakThis.TryGetTarget(out ViewDesigner viewDesigner))
					{
						viewDesigner.AppendDesignViewFromObjectName(tbBorder, movDesigned, objDesigned);
					}
				};
				onTitleTapped = tbBorder =>
				{
					if(weakThis.TryGetTarget(out ViewDesigner viewDesigner))
						viewDesigner.ShowDesignerSettings_ObjectDisplayName(tbBorder, movDesigned, objDesigned);
				};
			}

			// The content border is built for every view type. It only gets a title row above it
			// when a click action was chosen.
			Border tbBorder = new Border { HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill }; View vContent = await vdDesigner.InitializeVisualAsync(); tbBorder.Content = vContent;

			if(click != null)
			{
				// The rows are the title (auto), a 10-unit spacer and the content (star). The
				// title box stays in the default row 0.
				gridContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); gridContent.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) }); gridContent.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
				Grid.SetRow(tbBorder, 2);

				Border tbLink = new Border();
				// The title border is filled with the object or application name before it is
				// wrapped in the tappable box.
				click(tbLink);

				ActionBox abTitle = new ActionBox(null) { Content = tbLink, Command = DelegateCommand.CreateWeak((o) =>
				{
					// onTitleTapped is always set together with click, so it is never null here.
					onTitleTapped(tbLink);
				}, false, null) };
				gridContent.Children.Add(abTitle);
			}

			gridContent.Children.Add(tbBorder);

			WeakReference<Border> weakBorder = new WeakReference<Border>(tbBorder);
			// This assignment replaces any earlier handler, so only the most recently built design
			// view is refreshed.
			this.DesignViewChanged = async saveChanges =>
			{
				if(weakThis.TryGetTarget(out ViewDesigner viewDesigner) && weakViewDesigner.TryGetTarget(out ViewDesigner lviewDesigner) && weakBorder.TryGetTarget(out Border mobileBorder))
				{
					try
					{
						// Empty ruler items are removed before the cache is cleared; once cleared,
						// they could no longer be reached.
						foreach(GridManipulation gmItem in viewDesigner.GridManipulationCache) gmItem.RemoveEmptyRulerItems();
						viewDesigner.GridManipulationCache.Clear();

						// The old content is detached before the awaited rebuild so the border
						// never holds the stale view alongside the new one.
						mobileBorder.Content = null;
						Border tbReload = mobileBorder;
						// The preview toggle flips the outer designer's IsPreview; the inner one draws.
						lviewDesigner.IsPreview = viewDesigner.IsPreview;
						View vReload = await lviewDesigner.InitializeVisualAsync();
						tbReload.Content = vReload;

						// When the style supplies no background, the color is reset, otherwise the
						// previous background would remain after a style change.
						if(movDesigned.Style.UseBackground(background => bView.BackgroundColor = background, viewDesigner.DataItem, (this as CommonDesigner).MobileHost) == false) bView.BackgroundColor = Color.Default;
						if(saveChanges != false) viewDesigner.SaveChanges();
					}
					catch(Exception ex)
					{
						// Failures during the rebuild are reported through the host instead of
						// escaping the handler.
						viewDesigner.MobileHost.Task.ShowException(ex, null);
					}
				}
			};

			return gridMain;
		}

		#region Private helpers
#if REPEATED_MEMBER // CreateButtonViewPreview is built from ViewDesigner.DesignViewButtons.cs
		private static MobileButton CreateButtonViewPreview(WeakReference<ViewDesigner> weakThis, WeakReference<ViewDesigner> weakViewDesigner, Border bView)
		{
			MobileButton bPreview = new MobileButton { VerticalOptions = LayoutOptions.Center };
			Action setSymbol = () =>
			{
				if(weakViewDesigner.TryGetTarget(out ViewDesigner viewDesigner))
					bPreview.SystemImage = (viewDesigner.IsPreview ? SystemImage.EyeOpen : SystemImage.EyeClosed);
			};
			bPreview.ClickAction = o =>
			{
				if(weakThis.TryGetTarget(out ViewDesigner viewDesigner) && weakViewDesigner.TryGetTarget(out ViewDesigner designer))
				{
					// The current state is read from the button icon, not from IsPreview, so the
					// icon must always be updated through setSymbol after a toggle.
					bool isPreview = bPreview.SystemImage == SystemImage.EyeOpen;
					isPreview = !isPreview;

					// Preview drops the design padding so the view shows at its real size; leaving
					// preview restores DesignPadding.
					bView.Padding = (isPreview ? new Thickness(0) : DesignPadding);

					designer.IsPreview = isPreview;
					setSymbol();
					// The view is rebuilt but not saved, because toggling preview is not a design
					// change.
					viewDesigner.OnDesignViewChanged(false);
				}
			}; setSymbol(); return bPreview;
		}
#endif
		#endregion
	}
}
