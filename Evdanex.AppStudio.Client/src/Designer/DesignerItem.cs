/*
 * Shows a designed view item, section or tab inside the designer as a preview wrapped in two
 * nested borders. The inner border carries the item's colour and thickness, and the outer border
 * shows whether the item is selected. CreateDesignerActionBox builds these borders once and can
 * wrap them in a tappable action box whose tap selects the item and calls ShowSettings. It then
 * starts RefreshContent, which awaits the stored content builder and passes the result to
 * SetPreviewContent. A static field shared by all instances remembers the last selected item, so
 * selecting one item clears the border of the previous one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Client.Converters;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Xamarin.Forms;
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Border = Evdanex.AppStudio.Client.Views.Border;

namespace Evdanex.AppStudio.Client.Designer
{
	public partial class DesignerItem
	{
		#region Private Members

		Border _containerSelection;
		/// <summary>
		/// Shared by every instance; holds the one item whose selection border is currently shown,
		/// or null.
		/// </summary>
		static DesignerItem _lastSelected;
		Border _containerPreview;
		Func<Task<View>> _buildContentAsync;

		#endregion

		#region Properties

		public View Preview { get; set; }
		public string Header { get; set; }
		public Thickness BorderThickness { get; set; }
		/// <summary>Border colour of the preview, marking the item's designer state.</summary>
		public Color Color { get; set; }
		public Action ShowSettings { get; set; }
		public ViewItem ViewItem { get; set; }
		public ViewSection ViewSection { get; set; }
		public ViewTab ViewTab { get; set; }
		public Action RefreshAction { get; set; }
		public ViewItemDesignViewModel.ViewItemLocation ViewItemLocation { get; set; }
		public ViewDesigner ViewDesigner { get; set; }

		#endregion

		#region Designer selection

		public void SetIsSelected(bool isSelected)
		{
			// Deselecting the previous item calls this method again with false, which also resets
			// _lastSelected there; comparing against this keeps an item from recursing into
			// itself.
			if(_lastSelected!=null && _lastSelected!=this)
				_lastSelected.SetIsSelected(false);
			_lastSelected = null;
			// Until CreateDesignerActionBox has run there is no selection border, so the item
			// can't become the last selected.
			if (_containerSelection == null) return;
			_containerSelection.BorderThickness = isSelected ? ViewDesigner.SelectedItemBorderThickness : default;
			if (isSelected)
				_lastSelected = this;
		}
		#endregion
		/// <summary>
		/// Needs the preview border from CreateDesignerActionBox to exist. If more than one of
		/// ViewItem, ViewSection and ViewTab is set, each style is applied to Preview in that
		/// order.
		/// </summary>
		public void SetPreviewContent(View element)
		{
			_containerPreview.Content = element;
			_containerPreview.BorderColor = this.Color;
			_containerPreview.BorderThickness = this.BorderThickness;

			if (this.ViewItem != null)
				Preview.ApplyLayout(ViewItem.Style.WithDesigner(this.ViewDesigner), this.ViewDesigner.DesignedHost, null);
			if (this.ViewSection!=null)
				Preview.ApplyLayout(ViewSection.Style.WithDesigner(this.ViewDesigner), this.ViewDesigner.DesignedHost, null);
			if (this.ViewTab!=null)
				Preview.ApplyLayout(ViewTab.Style.WithDesigner(this.ViewDesigner), this.ViewDesigner.DesignedHost, null);
			
		}
		public View CreateDesignerActionBox(Func<Task<View>> buildContentAsync, double minimumSize = 40, bool isInputTransparent=false,Func< List<ActionItem>> buildContextMenu = null)
		{
			// One box per item; a second call throws instead of replacing the borders.
			if (_containerPreview != null)
				throw new InvalidOperationException("ActionBox already created");

			_buildContentAsync = buildContentAsync;
			_containerPreview = new Border
			{
				BorderColor = Color,
				BorderThickness = BorderThickness,
				Margin = ViewDesigner.ItemMargin,
				MinimumWidthRequest = minimumSize,
				MinimumHeightRequest = minimumSize
			};
			_containerSelection = new Border
			{
				BackgroundColor = Xamarin.Forms.Color.Transparent,
				BorderThickness = default,
				BorderColor = ViewDesigner.SelectedItemBorderColor,
				Margin = ViewDesigner.ItemMargin,
				Content = _containerPreview
			};
			
			// With isInputTransparent the selection border itself becomes the preview, and no tap
			// or context command is attached.
			if (isInputTransparent)
			{
				Preview = _containerSelection;
			}
			else
			{
				// If ShowSettings throws, the exception is shown and the selection just set is
				// cleared again.
				var actionBox = new Client.Views.ActionBox() {  Content = _containerSelection, Command = DelegateCommand.CreateWeak(_ =>
				{
					try
					{
						this.SetIsSelected(true);
						this.ShowSettings();
					}
					catch (Exception e)
					{
						ApplicationService.Browser.MobileHost.Task.ShowException(e);
						this.SetIsSelected(false);
					}
				})  };
				// A context menu is offered only when both a designer and a menu builder exist; a
				// null or empty list shows nothing.
				if (this.ViewDesigner != null && buildContextMenu!=null)
					actionBox.ContextCommand = DelegateCommand.CreateWeak(_ =>
					{
						var l = buildContextMenu();
						if (l != null && l.Count > 0)
							this.ViewDesigner.MobileHost.Task.ShowMenu(l, true);

					});
				this.Preview = actionBox;
			}
			// RefreshContent is async void, so Preview is returned before its content has been
			// built.
			RefreshContent();
			return this.Preview;
		   
		}

		
		/// <summary>
		/// Does nothing until CreateDesignerActionBox has stored a builder; any exception from the
		/// builder or SetPreviewContent is swallowed, leaving the previous content in place.
		/// </summary>
		public async void RefreshContent()
		{
			try
			{
				
				if (_buildContentAsync == null)
					return;
				var o = await _buildContentAsync();
				SetPreviewContent(o);
			}
			catch (Exception)
			{
			}
		}

	}
}
