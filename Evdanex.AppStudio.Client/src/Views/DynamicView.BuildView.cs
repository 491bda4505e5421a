/*
 * Builds the content of a DynamicView from its current item, view type, view name, forced view and
 * view settings. BuildViewAsync first compares these inputs with the ones used by the last build
 * and returns when nothing differs. Otherwise it resolves the item to a DataItem, loading a
 * referenced one in the background, and gets the view definition. It then turns that definition
 * into a grid of tabs, a tabbed view or a Ribbon, or it falls back to a system view or a label.
 * The subscriptions it makes call the two handlers at the end, which run _dtaInvalidateView so a
 * new build can happen.
 */
using System;

using Xamarin.Forms;

using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.View;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Builders;
using System.Reactive.Linq;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Threading;
using MobileItem = Evdanex.AppStudio.Client.ViewModels.ItemViewModel;
using MobileObjectViewTailoring = Evdanex.AppStudio.Runtime.Tailor;

namespace Evdanex.AppStudio.Client.Views
{
	public partial class DynamicView : ContentView, IBackgroundView, Runtime.View.IView
	{
		/// <summary>
		/// Raised once for each build that gets past the unchanged-inputs check. A build that finds
		/// a different value after an await stops, so only the newest build sets Content.
		/// </summary>
		private int _rebuildGeneration;
		public async System.Threading.Tasks.Task BuildViewAsync()
		{
			// The bindable inputs are copied into locals once. The comparison, the stored "last"
			// values and the build itself then all use one set, even if the properties change
			// during an await.
			MobileItem item;
			MobileObjectViewType viewType;
			string viewName;
			MobileObjectView view;
			Common.ViewSettings viewSettings;

			MobileObjectViewTailoring tailor;
			string frameProperties;

			try
			{
				item = Item;
				viewType = ViewType;
				viewName = ViewName;
				view = View;
				viewSettings = ViewSettings;

				tailor = viewSettings?.Tailor;
				frameProperties = tailor?.FrameProperties;

				// Item, View and ViewSettings are compared by reference, and the strings by value.
				// _diChanged lets a data change force a rebuild even when every input is the same
				// object.
				if( !_diChanged && ( _lastItem == item ) &&
					( _lastViewType == viewType ) &&
					( _lastViewName == viewName ) &&
					( _lastForceView == view ) &&
					( _lastViewSettings == viewSettings ) &&
					( _lastFrameProperties == frameProperties ) )
				{
					return;
				}

				_diChanged = false;
				_lastItem = item;
				_lastViewType = viewType;
				_lastViewName = viewName;
				_lastForceView = view;
				_lastViewSettings = viewSettings;
				_lastFrameProperties = frameProperties;

				// Example: build A takes generation 1 and awaits a load. Build B then takes
				// generation 2. When A resumes it sees 1 != 2 and returns, leaving B's content in
				// place.
				var generation = ++_rebuildGeneration;

				// The reset runs before this build attaches its own subscriptions with Stick
				// further down.
				Sticker.Reset(_sticker);
				DisposeEmbeddedLists();

				View contentLoading = null;

				if( item != null )
				{
					String itemName = null;
					var di = item.Item as DataItem;

					if( di == null )
					{
						var dir = item.Item as DataItemReference;

						if( dir != null )
						{
							itemName = dir.Name;
							di = dir.DataItem;

							if( di == null )
							{
								// Until the referenced record is loaded, the reference's name is
								// shown as a placeholder.
								this.Content = new Label
								{
									Text = itemName ?? "",
									IsTextSelectionEnabled = false
								};

								// In the designer host the record is not loaded. di stays null, so
								// the label with the reference name (or "???") is built below.
								if( !( item.MobileHost is Designer.DesignedHost ) )
								{
									di = await SmartDispatcher.RunBackgroundAsync( () => dir.LoadDataItemAsync() );

									// A newer rebuild has started meanwhile, so this one is outdated.
									if( generation != _rebuildGeneration )
									{
										return;
									}
								}
							}

							// Called with the loaded record, which may still be null.
							ReferenceResolver?.Notify( item, di );
						}
					}

					if( di != null )
					{
						// Registers the record with the current page's refresh service, when a
						// page state exists.
						Pages.Common.PageState.Current?.RefreshService.Add( di );

						if( viewType == MobileObjectViewType.Layout )
						{
							contentLoading = new Ribbon( this, di.MobileHost )
							{
								ViewName = viewName,
								DataItem = di
							};
						}
						else
						{
							if( (viewType == MobileObjectViewType.Embedded) &&
								di.MobileHost.ApplicationService.IsOnlineAndStableLogOnState )
							{
									// Fire-and-forget: the embedded list is requested only while
									// the application is online and in a stable log-on state, and
									// the build does not wait for it.
									SmartDispatcher.RunDetachedTask( () => di.EnsureEmbeddedListIsLoadedAsync( true ) );
							}

							// A forced View takes precedence. Only when none is set is the
							// definition fetched in the background for this type, name and frame
							// properties.
							var view2call = view;

							if( view2call == null )
							{
								view2call = await SmartDispatcher.RunBackgroundAsync( () =>
								{
									return di.GetMobileObjectViewAsync( viewType, viewName, frameProperties );
								} );

								// A newer rebuild has started meanwhile, so this one is outdated.
								if( generation != _rebuildGeneration )
								{
									return;
								}
							}

							// The change handlers reach the view through a weak reference, so the
							// subscriptions do not keep it alive.
							var dvWeak = new WeakReference<DynamicView>( this );

							// Data changes are only watched when the view was not forced and the
							// record reports this view as dynamic.
							if( ( view == null ) && di.GetIsViewDynamic( viewType, viewName ) )
							{
								di.SubscribeToDataItemChanged( () =>
								{
									if( dvWeak.TryGetTarget( out var dv ) )
									{
										dv.OnWhenSingleDataItemChanged( dv, di );
									}
								} )
									.Stick( _sticker );
							}

							if( ( tailor != null ) && ( view == null ) )
							{
								if( di.GetIsViewTailoring( viewType, viewName ) )
								{
									tailor.WhenFramePropertiesChanged.Subscribe
									(
										fp =>
										{
											if( dvWeak.TryGetTarget( out var dv ) )
											{
												dv.OnWhenFramePropertiesChanged( dv, fp );
											}
										}
									)
										.Stick( _sticker );
								}
							}

							if( view2call != null )
							{
								var viewStyleName = view2call.StyleName;
								viewSettings = CreateViewSettings( viewSettings, di, view2call, RibbonSettings.CommitCommand );

								Common.LayoutSettings.ScrollSettings scrollSettingsApplyChildren = null;

								// In the designer, Layout and Window views are always laid out as
								// a grid whose tabs scroll horizontally with auto-sized rows and
								// columns. A main view in design view scrolls both ways.
								if( viewSettings.IsDesigner )
								{
									if( view2call.ViewType == MobileObjectViewType.Layout || view2call.ViewType == MobileObjectViewType.Window )
									{
										viewStyleName = "Grid";
										scrollSettingsApplyChildren = new Common.LayoutSettings.ScrollSettings()
										{
											DefaultScrollOrientation = ScrollOrientation.Horizontal,
											RowHeight = GridLength.Auto,
											ColumnWidth = GridLength.Auto
										};
									}
									else if( IsMainView && viewSettings.IsDesignerInDesignView )
									{
										scrollSettingsApplyChildren = new Common.LayoutSettings.ScrollSettings()
										{
											DefaultScrollOrientation = ScrollOrientation.Both,
											RowHeight = GridLength.Auto,
											ColumnWidth = GridLength.Auto
										};
									}
								}

								ScrollOrientation? mainScrollOrientation = null;

								var applyChildren = true;

								// Only "Grid", "GridView" and "Tab" build content here. Any other
								// style name leaves contentLoading null, so the styling block
								// below is skipped.
								switch( viewStyleName )
								{
								case "Grid":
								case "GridView":

									if( scrollSettingsApplyChildren == null )
									{
										scrollSettingsApplyChildren = viewSettings.Layout.GetDefaultScrollOrientation( view2call.Style );
									}

									// One auto or style-defined row holds one column per view tab,
									// and each tab goes into its own column in order.
									var grid = new SmartGrid();

									grid.RowDefinitions.Add( new RowDefinition()
									{
										Height = scrollSettingsApplyChildren.RowHeight
									} );

									int column = 0;

									foreach( var vt in view2call.ViewTabs)
									{
										if( IsMainView )
										{
											var childScrollOrientation = scrollSettingsApplyChildren.GetScrollOrientation( vt );

											if( childScrollOrientation != null )
											{
												// Tab orientations are merged for the main view. The
												// first non-null one is taken, Both always wins, and
												// Horizontal with Vertical becomes Both. Example:
												// Horizontal, then Vertical gives Both, while
												// Horizontal, then Horizontal stays Horizontal.
												if( !mainScrollOrientation.HasValue || 
													( childScrollOrientation.Value == ScrollOrientation.Both ) )
												{
													mainScrollOrientation = childScrollOrientation;
												}
												else if( ( mainScrollOrientation.Value == ScrollOrientation.Horizontal && childScrollOrientation.Value == ScrollOrientation.Vertical ) ||
														 ( mainScrollOrientation.Value == ScrollOrientation.Vertical && childScrollOrientation.Value == ScrollOrientation.Horizontal ) )
												{
													mainScrollOrientation = ScrollOrientation.Both;
												}
											}
										}

										viewSettings.Sequencer.NextTab();

										grid.ColumnDefinitions.Add( new ColumnDefinition()
										{
											Width = scrollSettingsApplyChildren.ColumnWidth
										} );

										var tab = new Tab( di, vt, view2call, true, viewSettings, this );

										Grid.SetColumn( tab, column );

										grid.Children.Add( tab );

										column++;
									}

									// When the tabs asked for scrolling, the grid is wrapped here.
									// applyChildren is cleared so the alignment-based wrapping
									// below is not added outside the designer's design view.
									if( mainScrollOrientation.HasValue )
									{
										applyChildren = false;
										contentLoading = CreateMainScrollView( grid, mainScrollOrientation.Value );
									}
									else
									{
										contentLoading = grid;
									}

									break;

								case "Tab":

									// The tabbed view is never wrapped by the alignment-based
									// scrolling below unless the designer is in design view.
									applyChildren = false;
									contentLoading = new TabbedView( di, view2call, viewSettings, this );

									break;
								}

								var style = view2call.Style;

								if( view2call.ViewType == MobileObjectViewType.ButtonsBar || view2call.ViewType == MobileObjectViewType.ButtonsBarMenu )
								{
									// The style and its layout are cloned before any padding is
									// filled in, so the defaults do not change the view
									// definition's own style. NaN means a padding was not set, and
									// each unset side gets 4.
									style = style.ShallowClone();
									style.Layout = style.Layout?.Clone() ?? new MobileStyleLayout();

									var layout = style.Layout;

									if( double.IsNaN( layout.LeftPadding ) )
									{
										layout.LeftPadding = 4;
									}

									if( double.IsNaN( layout.TopPadding ) )
									{
										layout.TopPadding = 4;
									}

									if( double.IsNaN( layout.RightPadding ) )
									{
										layout.RightPadding = 4;
									}

									if( double.IsNaN( layout.BottomPadding ) )
									{
										layout.BottomPadding = 4;
									}
								}

								// In the designer's design view the main view drops its size
								// limits and is pinned to the top left. This happens on a clone
								// again, so the stored style stays unchanged.
								if( (IsMainView && viewSettings.IsDesignerInDesignView) && (style.Layout != null) )
								{
									style = style.ShallowClone();
									style.Layout = style.Layout.Clone();

									var layout =  style.Layout;

									layout.Width = Double.NaN;
									layout.MaxWidth = Double.NaN;
									layout.Height = Double.NaN;
									layout.MaxHeight = Double.NaN;
									layout.HorizontalAlignment = MobileStyleLayout.HorizontalAlignmentEnum.Left;
									layout.HorizontalContentAlignment = MobileStyleLayout.HorizontalAlignmentEnum.Left;
									layout.VerticalAlignment = MobileStyleLayout.VerticalAlignmentEnum.Top;
									layout.VerticalContentAlignment = MobileStyleLayout.VerticalAlignmentEnum.Top;
								}

								if( contentLoading != null )
								{
									style = style.WithDesigner( viewSettings.ViewDesigner );

									var layout = style.Layout;

									this.ApplyStyle( style, di );

									if( ( IsMainView ) && ( layout != null ) )
									{
										// Alignment picks the scroll direction. Left or Stretch
										// horizontally allows horizontal scrolling, and Top or
										// Stretch vertically allows vertical scrolling. Example:
										// Left with Center gives Horizontal. Center with Bottom
										// gives no scroll view at all.
										if( ( applyChildren ) || (viewSettings.IsDesignerInDesignView) )
										{
											var isHorzAlignLeftOrStretch = ( layout.HorizontalAlignment == MobileStyleLayout.HorizontalAlignmentEnum.Left ) ||
																		   ( layout.HorizontalAlignment == MobileStyleLayout.HorizontalAlignmentEnum.Stretch);

											var isVertAlignTopOrStretch = ( layout.VerticalAlignment == MobileStyleLayout.VerticalAlignmentEnum.Top ) ||
																		  ( layout.VerticalAlignment == MobileStyleLayout.VerticalAlignmentEnum.Stretch);

											if( isHorzAlignLeftOrStretch && isVertAlignTopOrStretch )
											{
												contentLoading = CreateMainScrollView( contentLoading, ScrollOrientation.Both );
											}
											else if( isHorzAlignLeftOrStretch )
											{
												contentLoading = CreateMainScrollView( contentLoading, ScrollOrientation.Horizontal );
											}
											else if( isVertAlignTopOrStretch )
											{
												contentLoading = CreateMainScrollView( contentLoading, ScrollOrientation.Vertical );
											}
										}
									}
								}

								// Forms and button bars get the accent color, but only when no
								// background color has been set on this view.
								if( (view2call.ViewType == MobileObjectViewType.Form) ||
									(view2call.ViewType == MobileObjectViewType.ButtonsBar) )
								{
									var backgroundColor = this.BackgroundColor;

									if( backgroundColor.IsDefault )
									{
										this.BackgroundColor = Color.Accent;
									}
								}
							}
							else if( this.ViewType != MobileObjectViewType.ButtonsBarMenu )
							{
								var systemViewContent = BuildSystemItemView( di );

								if( systemViewContent == null )
								{
									// A missing non-embedded view shows a not-found view with the
									// object, type, name and tailor. An embedded one just shows
									// the record's name as data text.
									if( ViewType != MobileObjectViewType.Embedded )
									{
										systemViewContent = BuildSystem_ViewNotFound( di.MobileHost,
											String.Format( "Object={0}, Type={1}, Name={2}, Tailor={3}",
												di.ObjectName, viewType, viewName, frameProperties ) );
									}
									else
									{
										systemViewContent = new Label
										{
											Text = di.Name ?? "",
											TextStyle = "Data",
											IsTextSelectionEnabled = false
										};
									}
								}

								contentLoading = systemViewContent;
							}
						}
					}
					else
					{
						contentLoading = new Label
						{
							Text = itemName ?? "???",
							IsTextSelectionEnabled = false
						};
					}
				}

				// A non-default color from the developer configuration is painted over whatever
				// content was built.
				var backgroundColorConfiguration = DeveloperTools.Configuration.DynamicViewBackgroundColor;

				if( !backgroundColorConfiguration.IsDefault && ( contentLoading != null ) )
				{
					contentLoading.BackgroundColor = backgroundColorConfiguration;
				}

				// Content is replaced even when contentLoading is null, for example when there is
				// no item.
				this.Content = contentLoading;
			}
			catch( Exception ex )
			{
				var errorMessage = ex.Message;

				await SmartDispatcher.RunAsync( () => Messages.ShowError( errorMessage ) );
			}
		}

		/// <summary>
		/// The shown record changed in a way that may pick another view: the next build runs even
		/// though the inputs look the same.
		/// </summary>
		private void OnWhenSingleDataItemChanged( DynamicView dv, DataItem di )
		{
			// Setting this flag makes the next BuildViewAsync skip the unchanged-inputs check.
			dv._diChanged = true;
			dv._dtaInvalidateView.Execute();
		}

		/// <summary>
		/// The frame's tailoring properties changed (size, orientation): the build compares them
		/// with the last ones and rebuilds when they differ.
		/// </summary>
		private void OnWhenFramePropertiesChanged( DynamicView dv, string frameProperties )
		{
			dv._dtaInvalidateView.Execute();
		}
	}
}
