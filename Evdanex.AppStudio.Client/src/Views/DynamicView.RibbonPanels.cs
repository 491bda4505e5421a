/*
 * Builds and refreshes a ribbon of action buttons for one data item: a hidden system-edit grid, a
 * More button and a star-width buttons area, each appended as a new column of the caller's main
 * grid. Setting ViewName or DataItem calls BuildContent, which waits on _allowBuildContent and
 * returns early when the item, view name and editing state match the previous build. Otherwise it
 * clears the panels and the per-build sticker, then fills them. While the item is editing, it
 * fills the system-edit grid from a System.* action view or from fallback Clean, Cancel and Commit
 * buttons. When not editing, it fills the buttons area from the named or default action view and
 * subscribes to synchronization changes. ShowSynchronizationState decides on the dispatcher
 * whether the synchronize or error button shows, and SetupSystemVisibility applies that choice.
 */
using System;
using System.Reactive.Linq;
using NLog;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Client.Views.Internal;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Xamarin.Essentials;
using Xamarin.Forms;
using Style = Evdanex.AppStudio.Client.Resources.Style;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;
using Evdanex.AppStudio.Threading;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Runtime.View;

namespace Evdanex.AppStudio.Client.Views
{
    public partial class DynamicView
    {
        public partial class Ribbon : ContentView
        {
            /// <summary>
            /// One logger is shared by every ribbon; BuildContent and Section.BuildView write their
            /// failures to it.
            /// </summary>
            static readonly Logger Log = LogManager.GetLogger("Ribbon");

            /// <summary>
            /// The grid starts hidden with one auto row; BuildContent adds one column per button
            /// and sets its visibility after each build.
            /// </summary>
            private void AppendPanelSystemEdit(SmartGrid gMain)
            {
                _gSystemEdit = new SmartGrid { IsVisible = false };
                _gSystemEdit.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                gMain.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Count - 1 is the column just added, so the panel lands after the columns already
                // in gMain, and the order of the Append calls sets the left-to-right order.
                Grid.SetColumn(_gSystemEdit, gMain.ColumnDefinitions.Count - 1);
                gMain.Children.Add(_gSystemEdit);
            }

            private void AppendPanelMore(SmartGrid gMain)
            {
                var es = _mh.ApplicationService.UserExperience;

                _bMore = new MobileButton
                {
                    Image = es.GetSystemImage(SystemImage.Expanded),
                    IsSquare = true,
                    IsVisible = false,
                    Command = DelegateCommand.CreateWeak(_ =>
                    {
                        // With nothing moved to More, the button does nothing.
                        if (_movedToMore.Count == 0)
                        {
                            return;
                        }

                        // Only MobileButton entries carry an ActionItem, so other views are
                        // skipped. The list can therefore be empty even when _movedToMore is not,
                        // which is why it is checked again.
                        var actionsMore = _movedToMore.OfType<MobileButton>().Select(b => b.ActionItem).ToList();

                        if (actionsMore.Count > 0)
                        {
                            _mh.Task.ShowMenu(actionsMore, true);
                        }
                    })
                };
                gMain.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(_bMore, gMain.ColumnDefinitions.Count - 1);
                gMain.Children.Add(_bMore);
            }

            private void AppendPanelButtons(SmartGrid gMain)
            {
                _gButtonsAvailableRoom = new Grid();
                 // The inner grid is aligned by RibbonSettings.Alignment, End unless set, so the
                 // button stack hugs that side of the star column that holds the remaining width.
                 var sg = new SmartGrid { HorizontalOptions = new LayoutOptions(_dv.RibbonSettings.Alignment, false) };
                sg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                _gButtonsAvailableRoom.Children.Add(sg);
                _spButtons = new StackLayout
                {
                    Spacing = 0,
                    Orientation = StackOrientation.Horizontal,
                };
                sg.Children.Add(_spButtons);

                gMain.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
                Grid.SetColumn(_gButtonsAvailableRoom, gMain.ColumnDefinitions.Count - 1);
                gMain.Children.Add(_gButtonsAvailableRoom);
            }

            void OnSizeChanged(object sender, EventArgs sizeChangedEventArgs)
            {
                _dtaSizeChanged.Execute();
            }

            /// <summary>
            /// Zero while the More button is hidden; otherwise only visible moved items count, so 3
            /// moved items with 1 hidden give 2.
            /// </summary>
            int MoreCount => !IsMoreVisible ? 0 : _movedToMore.Count(i => i.IsVisible);

            private void HideMoreFlyout()
            {
              
            }

            public bool IsMoreVisible
            {
                get { return _isMoreVisible; }
                set
                {
                    // Setting the same value returns early, so HideMoreFlyout runs only when the
                    // button actually turns hidden.
                    if (_isMoreVisible == value)
                    {
                        return;
                    }

                    _isMoreVisible = value;

                    _bMore.IsVisible = _isMoreVisible;

                    if (!_isMoreVisible)
                    {
                        HideMoreFlyout();
                    }
                }
            }

            public string ViewName
            {
                get { return _viewName; }
                set
                {
                    // An unchanged name returns early without rebuilding; BuildContent also
                    // compares against its last inputs.
                    if (_viewName == value)
                    {
                        return;
                    }
                    _viewName = value;

                    BuildContent();
                }
            }

            public DataItem DataItem
            {
                get { return _dataItem; }
                set
                {
                    if (_dataItem == value)
                    {
                        return;
                    }

                    // The new item triggers a full rebuild at the end of the setter.
                    _dataItem = value;

                    // The subscription sticks to the ribbon itself, not to the per-build sticker,
                    // so it lasts through rebuilds; the previous item's subscription is not
                    // removed here. IsEditing is raised on the thread that begins or ends the
                    // edit, so the rebuild goes to the UI thread.
                    _dataItem?.SubscribeToPropertyChanged(nameof(DataItem.IsEditing), () => SmartDispatcher.BeginInvoke(BuildContent)).Stick(this);
                
                    BuildContent();
                }
            }
            private void OnSynchronize(object parameter)
            {
                // With no item, the command does nothing.
                DataItem?.Synchronize();
            }

            private void OnShowSynchronizationError(object parameter)
            {
                var dataItem = DataItem;
                // The prompt is anchored to the error button and passes false, where the automatic
                // prompt in SetupSystemVisibility passes true.
                if (dataItem != null) SynchronizationMessageBlock.AskForSolution(dataItem, _bError, false);
            }

            private async Task OnCleanFilterAsync(object parameter)
            {
                // The item is read once, so the commit command below runs for the same item that
                // was cleaned, even if DataItem changes during the await.
                var dataItem = DataItem;
                if (dataItem == null)
                {
                    return;
                }
                await dataItem.CleanFilterAsync();
                _dv.RibbonSettings.CommitCommand?.Execute(null);
            }

            public ObjectListViewModel ViewModel { get; set; }
           

            async void BuildContent()
            {
                // The wait comes before the inputs are read, so a build queued behind another one
                // sees the latest DataItem, ViewName and IsEditing.
                await _allowBuildContent.WaitAsync();

                try
                {

                    var di = DataItem;
                    var viewName = ViewName;
                    var isEditing = di?.IsEditing ?? false;

                    // The IsEditing subscription, both setters and repeated calls all end here
                    // when nothing changed, so a duplicate call costs no rebuild.
                    if (_lastDataItem == di && _lastViewName == viewName && _lastIsEditing == isEditing)
                    {
                        return;
                    }

                    // The inputs are recorded before any await, so a second call with the same
                    // values returns even if this build later fails.
                    _lastDataItem = di;
                    _lastViewName = viewName;
                    _lastIsEditing = isEditing;

                    HideMoreFlyout();
                    // Resetting the sticker removes the subscriptions and bindings the previous
                    // build stuck to it, before this build adds new ones.
                    Sticker.Reset(_sticker);
                    _spButtons.Children.Clear();
                    _gSystemEdit.Children.Clear();
                    // AddButtonToGrid adds a column per button, so the columns must be cleared
                    // along with the children or they would pile up across rebuilds.
                    _gSystemEdit.ColumnDefinitions.Clear();
                    _movedToMore.Clear();

                    // Stays false unless the item is editing and not null, which hides the
                    // system-edit grid at the end.
                    var hasSystemEdit = false;

                    if (isEditing)
                    {
                        if (di != null)
                        {
                            hasSystemEdit = true;
                            // The system-edit buttons are built only while the grid is empty; the
                            // grid is cleared at the start of each rebuild, so every edit gets the
                            // buttons of the current item.
                            if (_gSystemEdit.Children.Count == 0)
                            {
                                var es = _mh.ApplicationService.UserExperience;
                                // True only when MobileObject exists and is not virtual; a null
                                // MobileObject gives false, because null == false is false.
                                var canSave = di.MobileObject?.IsVirtual == false;

                                // Filter items use System.Filter. Saveable items use System.Edit
                                // and have the commit command registered as @System.Save.
                                // Everything else uses System.Dialog.
                                var viewNameForEditing = "System.Dialog";
                                if (di.IsFilterItem)
                                {
                                    viewNameForEditing = "System.Filter";
                                }
                                else if (canSave)
                                {
                                    viewNameForEditing = "System.Edit";
                                    di.Command["@System.Save"] = _dv.RibbonSettings.CommitCommand;
                                }
                              
                                // When the item defines this action view, its buttons replace the
                                // whole fallback set below.
                                var movEditing = await di.GetViewAsync(MobileObjectViewType.Action, viewNameForEditing);
                                if (movEditing != null)
                                {
                                    var vs = new ViewSettings
                                    {
                                        ObjectListViewModel = _dv.RibbonSettings.ObjectListViewModel,
                                    };

                                    foreach (var viewItem in movEditing.GetAllViewItems().OfType<ViewItemButton>().ToList())
                                    {
                                        var b = BuildViewFromViewItem(viewItem, vs, di);
                                        AddButtonToGrid(_gSystemEdit, b);
                                    }
                                }
                                else
                                {
                                    // Fallback: Clean for filter items, then Cancel, then Commit,
                                    // left to right. Texts from the settings override the
                                    // translated defaults, so a saveable item with no CommitText
                                    // gets the Save image and the !Menu.Save text.
                                    var cancelText = _mh.Translator["!Menu.Cancel"];
                                    var commitImage = SystemImage.Commit;

                                    var commitText = _mh.Translator["!Menu.Done"];

                                    if (di.IsFilterItem)
                                    {
                                        _bClean = new MobileButton
                                        {
                                            Text = _mh.Translator["!Menu.Clean"],
                                            SystemImage = SystemImage.Clear,
                                            Command = DelegateCommand.CreateWeak(OnCleanFilterAsync)
                                        };
                                        AddButtonToGrid(_gSystemEdit, _bClean);
                                    }
                                    else if (canSave)
                                    {
                                        commitImage = SystemImage.Save;
                                        commitText = _mh.Translator["!Menu.Save"];
                                    }

                                    // Cancel needs both a command and IsCancelVisible; Commit
                                    // needs only a command.
                                    if (_dv.RibbonSettings.CancelCommand != null && _dv.RibbonSettings.IsCancelVisible)
                                    {
                                        _bCancel = new MobileButton
                                        {
                                            Text = _dv.RibbonSettings.CancelText ?? cancelText,
                                            Image = es.GetSystemImage(SystemImage.Cancel),
                                            Command = _dv.RibbonSettings.CancelCommand
                                        };
                                        AddButtonToGrid(_gSystemEdit, _bCancel);
                                    }

                                    if (_dv.RibbonSettings.CommitCommand != null)
                                    {
                                        _bCommit = new MobileButton
                                        {
                                            Text = _dv.RibbonSettings.CommitText ?? commitText,
                                            Image = es.GetSystemImage(commitImage),
                                            Command = _dv.RibbonSettings.CommitCommand
                                        };
                                        AddButtonToGrid(_gSystemEdit, _bCommit);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        if (di != null)
                        {
                            // Both subscriptions are stuck to the per-build sticker, so the next
                            // rebuild's reset removes them.
                            di.SubscribeToPropertyChanged(nameof(di.AggregatedSynchronizationState), () => ShowSynchronizationState(di)).Stick(_sticker);
                            di.SubscribeToPropertyChanged(nameof(di.CanUndo), () => ShowSynchronizationState(di)).Stick(_sticker);
                            ShowSynchronizationState(di);

                            // The tooltips follow the messages for as long as the sticker lives.
                            _dataItem.SetBinding<string>(nameof(_dataItem.AggregatedSynchronizationMessage), () => _dataItem.AggregatedSynchronizationMessage, _sticker, s => _bError.ToolTip = s);
                            _dataItem.SetBinding<string>(nameof(_dataItem.SynchronizationMessage), () => _dataItem.SynchronizationMessage, _sticker, s => _bSynchronize.ToolTip = s);

                            _bMore.Text = di.MobileHost.Translator["!Menu.More"];
                            // When the named view is missing, viewName becomes null and the
                            // default action view is loaded, and that null then adds the standard
                            // actions below.
                            var mov = await di.GetViewAsync(MobileObjectViewType.Action, viewName);
                            if (mov == null)
                            {
                                viewName = null;
                                mov = await di.GetViewAsync(MobileObjectViewType.Action);
                            }

                            // No view at all gives an empty list, so no buttons are added.
                            var l = mov?.GetAllViewItems().ToList() ?? new List<ViewItem>();

                            if (viewName == null)
                            {
                                MobileObjectView.SupplementRibbonWithStandardActions(l);
                            }

                            // Only persistent, edit-suspended or virtual items get ribbon buttons;
                            // other items show only the synchronization state.
                            if (di != null && (di.IsPersistent || di.IsEditSuspended || di.MobileObject?.IsVirtual == true))
                            {
                                var vs = new ViewSettings
                                {
                                    ObjectListViewModel = _dv.RibbonSettings.ObjectListViewModel
                                };

                                foreach (var viewItem in l.OfType<ViewItemButton>())
                                {
                                    var b = BuildViewFromViewItem(viewItem, vs, di, _dv.RibbonSettings.ViewNameForEditing, true);
                                    b.IsSquare = true;
                                    _spButtons.Children.Add(b);
                                }
                            }
                        }

                        // This also runs for a null item, hiding both synchronization buttons; for
                        // an item it runs a second time after the call above.
                        ShowSynchronizationState(di);
                    }

                    _gSystemEdit.IsVisible = hasSystemEdit;
                }
                catch (Exception exc)
                {
                    Log.Error(exc, "Ribbon error");
                }
                finally
                {
                    // Released in finally, so a failed build does not block later ones.
                    _allowBuildContent.Release();
                }
            }

            private void AddButtonToGrid(SmartGrid g, View b)
            {
                // Each button gets a new auto column at the end, so buttons appear in the order
                // they are added.
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(b, g.ColumnDefinitions.Count - 1);
                g.Children.Add(b);
            }

            void ShowSynchronizationState(DataItem di)
            {
                // The flags are cleared before the attachment check, so a detached ribbon keeps
                // its earlier visibility but drops its pending state, and its delayed show too.
                _showSync = false;
                _showSyncError = false;
              
                  
                // The work is posted to the dispatcher, so every change to the buttons happens on
                // the UI thread.
                SmartDispatcher.BeginInvoke(async () =>
                {
                    try
                    {
                        // Cancelling the previous delayed show makes that call's Task.Delay throw,
                        // and the catch below ends it silently, so only the newest call shows
                        // anything.
                        var delayedShow = _delayedShow;
                        if (delayedShow != null)
                        {
                            _delayedShow = null;
                            delayedShow.Cancel();
                            delayedShow = null;
                        }
                        // Checked here, not when called: a ribbon built for a page (a record's page
                        // rebuilt on its change) is on the page by now and shows its state.
                        if (!this.IsAttachedToPage())
                        {
                            return;
                        }

                        if (di == null)
                        {
                            _showSync = _showSyncError = false;
                            SetupSystemVisibility();
                            return;
                        }

                        var msg = di.AggregatedSynchronizationMessage;

                        // With no aggregated message, the synchronize button shows only when the
                        // item can undo, and the error button stays hidden.
                        if (msg == null)
                        {
                            _showSync = di.CanUndo;
                            _showSyncError = false;
                            _bSynchronize.ToolTip = di.SynchronizationMessage;
                            SetupSystemVisibility();
                            return;
                        }

                        // A message stamped within the last 5 seconds is held for the rest of
                        // them: 2 s old waits 3 s, while 6 s old, in the future or with no
                        // timestamp shows at once.
                        var smt = di.SynchronizationMessageTimestamp;
                        var utcNow = DateTime.UtcNow;

                        if (smt <= utcNow)
                        {
                            var span = TimeSpan.FromSeconds(5.0);
                            if (smt + span > utcNow)
                            {
                                delayedShow = new CancellationTokenSource();
                                _delayedShow = delayedShow;
                                await Task.Delay((smt + span - utcNow).Value, delayedShow.Token);
                            }
                        }

                        if (delayedShow == null || !delayedShow.IsCancellationRequested)
                        {
                            // These four states show the error button with the message as its
                            // tooltip; any other state shows the synchronize button. Both flags
                            // were cleared at the start, so only one is set.
                            switch (di.AggregatedSynchronizationState)
                            {
                                case SynchronizationState.Error:
                                case SynchronizationState.RefreshRequired:
                                case SynchronizationState.Collision:
                                case SynchronizationState.Warning:
                                    _showSyncError = true;
                                    _bError.ToolTip = msg;
                                    break;

                                default:
                                    _bSynchronize.ToolTip = di.SynchronizationMessage;
                                    _showSync = true;
                                    break;
                            }
                            SetupSystemVisibility();
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // Ignore
                    }
                });
            }

            void SetupSystemVisibility()
            {
                // View names starting with System.Dynamic: hide the synchronize button, the error
                // button and the system grid whatever the flags say.
                var isNormal = ViewName == null || !ViewName.StartsWith("System.Dynamic:");

                _bSynchronize.IsVisible = isNormal && _showSync;
                bool showError = isNormal && _showSyncError;

                // Acting only on a change means the delayed prompt is scheduled once each time the
                // error button turns visible, not on every refresh.
                if (_bError.IsVisible != showError)
                {
                    _bError.IsVisible = showError;
                    if (showError)
                    {
                        SmartDispatcher.CallLaterAsync(async () =>
                        {
                            // Half a second later the button is checked again, so an error that
                            // clears quickly never opens the resolution prompt; only the ribbon of
                            // the page shown opens it, not one of a page below or one left by a
                            // rebuild meanwhile, so the record's one refusal prompts once.
                            await Task.Delay(500);
                            if (_bError.IsVisible && (this.TryFindParent<Page>() as Pages.Common.IPageWithState)?.PageState?.IsCurrent == true)
                            {
                                var dataItem = DataItem;
                                if (dataItem != null) SynchronizationMessageBlock.AskForSolution(dataItem, _bError, true);
                            }
                        });
                    }
                }

                // The system grid shows whenever either synchronization button would show.
                _gSystem.IsVisible = isNormal && (_showSync || _showSyncError);
            }

            /// <summary>
            /// The options BuildContent reads through _dv.RibbonSettings.
            /// </summary>
            public class Settings
            {
                public ICommand CommitCommand { get; set; }

                public string CommitText { get; set; }

                /// <summary>
                /// Cancel shows only when this is true and CancelCommand is set.
                /// </summary>
                public bool IsCancelVisible { get; set; }

                public ICommand CancelCommand { get; set; }

                public string CancelText { get; set; }

                public ObjectListViewModel ObjectListViewModel { get; set; }

                /// <summary>
                /// Passed to every ribbon action button when it is built from its view item.
                /// </summary>
                public string ViewNameForEditing { get; set; }

                public LayoutAlignment Alignment { get; set; } = LayoutAlignment.End;
            }
        }
    }
}
