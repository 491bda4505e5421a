/*
 * Builds DynamicView's ribbon: a one-row grid holding a system-edit panel, a button stack, a More
 * panel and a system panel, ordered by RibbonSettings.Alignment. A debounced size-changed task
 * moves trailing buttons from the stack into _movedToMore when they do not fit the available room,
 * moves them back when room frees, and then sets IsMoreVisible. OnMeasure reports the panels'
 * combined width plus 48 for each visible moved button, capped at the width constraint.
 */
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
	/// <summary>
	/// Ideally in Extensions Namespace, but as we need extend Views functionality, in the same file will be better.
	/// </summary>
	public partial class DynamicView
	{
		public Ribbon.Settings RibbonSettings
		{
			// A null backing field is replaced on first read by a default-constructed Settings, so
			// assigning null makes the next read create a fresh one.
			get => LazyInitializer.EnsureInitialized (ref _ribbonSettings);
			set => _ribbonSettings = value;
		}

		public partial class Ribbon : ContentView
		{
			private readonly DynamicView _dv;
			private readonly MobileHost _mh;
			private MobileButton _bSynchronize;
			private MobileButton _bError;
			private MobileButton _bMore;
			private MobileButton _bCommit;
			private MobileButton _bCancel;
			private MobileButton _bClean;

			private SmartGrid _gSystem;
			private SmartGrid _gSystemEdit;
			private Layouts.StackLayout _spButtons;
			private Grid _gButtonsAvailableRoom;

			#region MEASURE

			/// <summary>
			/// Height is the tallest of the three panels and width is their sum. For example,
			/// panels 100, 40 and 60 wide plus two visible moved buttons give 200 + 96 = 296, cut
			/// to widthConstraint if that is smaller.
			/// </summary>
			protected override SizeRequest OnMeasure (double widthConstraint, double heightConstraint)
			{
				// System Edit
				var ssme = _gSystemEdit.MeasureSafe ();
				var ssbe = _spButtons.MeasureSafe ();
				var ssme2 = _gSystem.MeasureSafe ();
				var height = System.Math.Max (System.Math.Max (ssme.Height, ssme2.Height), ssbe.Height);
				var width = ssme.Width + ssme2.Width + ssbe.Width;
				foreach (var v in _movedToMore.ToList ())
				{
					if (v.IsVisible)
						width += 48;
				}
				if (width > widthConstraint)
					width = widthConstraint;
				var result = new SizeRequest
				{
					Minimum = new Size (width, height),
					Request = new Size (width, height)
				};
				return result;
			}

			#endregion

			/// <summary>
			/// Index 0 holds the next button to restore: the stack's last child is always inserted
			/// at the front, so restoring from the front and appending to the stack rebuilds the
			/// original order.
			/// </summary>
			private readonly List<View> _movedToMore = new List<View> ();
			private readonly object _sticker = new object ();
			private readonly SemaphoreSafe _allowBuildContent = new SemaphoreSafe (1, 1);
			private readonly SmartGrid _gMain;
			private readonly DelayedTaskAggregator _dtaSizeChanged;
			private bool _isMoreVisible;
			private string _viewName;
			private DataItem _dataItem;
			private DataItem _lastDataItem;
			private string _lastViewName;
			private bool _lastIsEditing;
			private bool _showSync;
			private bool _showSyncError;
			private CancellationTokenSource _delayedShow;

			public Ribbon (DynamicView dv, MobileHost mh)
			{
				_dv = dv;
				_mh = mh;

				var gMain = new SmartGrid
				{
					HorizontalOptions = LayoutOptions.FillAndExpand
				};
				_gMain = gMain;

				gMain.RowDefinitions.Add (new RowDefinition { Height = GridLength.Auto });

				// Start puts the system-edit panel first; any other alignment puts the buttons
				// first. The system panel is appended last in both orders.
				var alignment = _dv.RibbonSettings.Alignment;
				if (alignment == LayoutAlignment.Start)
				{
					AppendPanelSystemEdit (gMain);
					AppendPanelButtons (gMain);
					AppendPanelMore (gMain);
					AppendPanelSystem (gMain);
				}
				else
				{
					AppendPanelButtons (gMain);
					AppendPanelMore (gMain);
					AppendPanelSystemEdit (gMain);
					AppendPanelSystem (gMain);
				}

				// When overflowing while More is hidden, 48 is reserved for its button. Trailing
				// children are then removed until free reaches zero. For example, room 300 and
				// buttons 380 give -80, then -128; removing two visible 64-wide buttons gives 0.
				_dtaSizeChanged = DelayedTaskAggregator.CreateSizeChanged (() =>
				{
					var ssbuttons = _spButtons.MeasureSafe ();

					var free = _gButtonsAvailableRoom.Width - ssbuttons.Width;
					if (free < 0)
					{ // Move to More Group all buttons on on-visible
						if (!IsMoreVisible)
						{
							free -= 48;
						}

						while (free < 0)
						{
							var last = _spButtons.Children.LastOrDefault ();
							if (last == null)
								break;
							if (last.IsVisible)
								free += last.Width;
							_spButtons.Children.Remove (last);
							_movedToMore.Insert (0, last);
						}
					}
					else
					{
						bool moreIsAlreadyFree = false;
						// Each visible restored button costs 48. Once, when MoreCount is at most
						// 1, the 48 reserved for the More button is credited back. For example,
						// free 30 and one visible moved button give 30 - 48 + 48 = 30, so the
						// button returns.
						while (_movedToMore.Count > 0 && free >= 0)
						{
							var view = _movedToMore.First ();
							if (view.IsVisible)
								free -= 48;

							if (!moreIsAlreadyFree)
							{
								if (MoreCount <= 1)
								{
									moreIsAlreadyFree = true;
									free += 48;
								}
							}

							if (free >= 0)
							{
								_movedToMore.Remove (view);
								((view.Parent as Layout<View>)?.Children)?.Remove (view);
								_spButtons.Children.Add (view);
							}
						}
					}
					IsMoreVisible = _movedToMore.Count > 0;
				});
				gMain.SizeChanged += OnSizeChanged;
				_spButtons.SizeChanged += OnSizeChanged;
				_gButtonsAvailableRoom.SizeChanged += OnSizeChanged;

				Content = gMain;
			}

			/// <summary>
			/// Sync and error buttons start hidden inside a hidden grid, followed by a separator.
			/// The grid takes a new auto-width column at the end of the main grid.
			/// </summary>
			private void AppendPanelSystem (SmartGrid gMain)
			{
				var ue = _mh.ApplicationService.UserExperience;

				_bSynchronize = new MobileButton
				{
					IsSquare = true,
					Image = ue.GetSystemImage (SystemImage.Away), // one way to get not available image
					IsVisible = false,
					Command = DelegateCommand.CreateWeak (_ => { DataItem?.Synchronize (); })
				};
				_bError = new MobileButton
				{
					IsSquare = true,
					Image = ue.GetSystemImage (SystemImage.Warning),
					IsVisible = false,
					Command = DelegateCommand.CreateWeak (_ =>
					{
						// DataItem is read when the command runs, not when the button is built.
						var di = DataItem;
						SynchronizationMessageBlock.AskForSolution (di, _bError);
					})
				};
				_gSystem = new SmartGrid
				{
					IsVisible = false
				};
				_gSystem.RowDefinitions.Add (new RowDefinition { Height = GridLength.Auto });
				AddButtonToGrid (_gSystem, _bSynchronize);
				AddButtonToGrid (_gSystem, _bError);

				var separatorButtons = ViewBuilder.CreateVerticalSeparator ();
				separatorButtons.HorizontalOptions = LayoutOptions.Start;
				_gSystem.Children.Add (separatorButtons);

				gMain.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Auto });
				// Count - 1 addresses the column that was just added.
				Grid.SetColumn (_gSystem, gMain.ColumnDefinitions.Count - 1);
				gMain.Children.Add (_gSystem);
			}
		}
	}
}
