using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Helpers;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Model;
using Xamarin.Forms;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Threading;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Label = Evdanex.AppStudio.Client.Views.Label;
using Layout = Evdanex.AppStudio.Model.Layout;
using Picker = Evdanex.AppStudio.Client.Views.Picker;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Designer
{
	public partial class ViewDesigner : CommonDesigner
	{
		#region [. object design .]

		internal async void ShowDesignerSettings(MobileObjectView mov, MobileObject obj)
        {
            try
            {
                // Fills in the default style name before any section reads StyleName. Note that
                // this stores it on the view itself.
                if (string.IsNullOrEmpty(mov.StyleName))
                    mov.StyleName = mov.GetDefaultStyleName();

                DesignerSettingsViewFragment dsvf = new DesignerSettingsViewFragment(this);

                dsvf.AddPropertySection("!DesignerSettings.Properties.Appearance", p =>
                    PrepareDesignView(mov, obj, p), p => AppendDesignerSettings_PrepareDesignView(null, obj, p, mov), true);
                dsvf.AddPropertySection("!DesignerSettings.Properties.SelectedTab", p => AppendSelectedTabStyleEditor(p, mov));
                dsvf.AddPropertySection("!DesignerSettings.Properties.Tab", p => AppendTabStyleEditor(p, mov));
                dsvf.AddPropertySection("!DesignerSettings.Properties.Layout", p => AppendViewStyleLayoutEditor(p, mov));
#if OTHER_VERSION // the system toolbar section (ViewDesigner.ListScreen) uses another version's API
                AddPropertySectionSystemToolbar(dsvf, obj);
#endif

                // The Interactions section is offered only for views of type Filter.
                if (mov.ViewType == MobileObjectViewType.Filter)
                    dsvf.AddPropertySection("!DesignerSettings.Properties.Interactions", p => AppendMenuEditor(p, mov, obj));
                // On system objects, the Miscellaneous section appears only for named variants,
                // that is, when SubName is not null.
                if (!obj.IsSystem || mov.SubName != null)
                    dsvf.AddPropertySection("!DesignerSettings.Properties.Miscellaneous", p => _ = AppendEditorsAsync(p, obj, mov));

                // The data events are built in filter mode according to the view type.
                Boolean isFilterProperty = mov.ViewType.IsFilterType();
                await dsvf.AddEventsAsync(
                    p => AppendDesignerSettings_ObjectEventsAsync(p, mov, obj),
                    p => AppendDesignerSettings_DataEventsAsync(p, obj, isFilterProperty));

                DesignerItem di = new DesignerItem() { Header = MobileHost.Translator["Object.View"] };

                ShowDesignerSettings(dsvf, di);
            }
            catch (Exception ex)
            {
                MobileHost.Task.ShowException(ex, null);
            }
        }

		private async Task AppendTailoringRuleAsync(Layout<View> p, Func<String> getTailoringRule, Action<String> setTailoringRule)
        {
            MobileObject objView = MobileHost.Application.GetObject("MADS:ObjectView", false);

            // The editor is added only when the "MADS:ObjectView" object exists and its
            // TailoringRule property has picklist info. Otherwise nothing is appended.
            if (objView?.GetProperty("TailoringRule", false)?.PicklistInfo != null)
            {
	            DataItem di = await objView.CreateDataItemAsync(false, MobileHost);
                DataItemProperty di_prop = di.GetProperty("TailoringRule", false);

                // The editor is seeded from a scratch data item holding the current rule. Edits
                // are passed back through setTailoringRule, never written to the model directly.
                await di_prop.SetValueAsync(getTailoringRule());

                View cDv = PicklistViewModel.BuildElement(di_prop, v =>
                {
                    // Changes are ignored while the designer is read-only, though the picker
                    // itself stays visible.
                    if (IsReadOnly)
                        return;

                    setTailoringRule(v as String);
                });

                RegisterEditor(cDv);
                p.Children.Add(cDv);
            }
        }

        #endregion

        #region [. design view .]

        public Boolean IsPreview
        {
            get;
            set;
        }

        /// <summary>
        /// Switches the designed view between design and preview and redraws it; nothing is saved,
        /// as the switch is no design change.
        /// </summary>
        internal void OnPreviewDesignView(Boolean isPreview)
        {
            IsPreview = isPreview;
            OnDesignViewChanged(false);
        }

        /// <summary>Runs <paramref name="f"/> on this designer; when it throws, <paramref name="fallback"/> is returned.</summary>
        T SafeInvoke<T>(Func<ViewDesigner, T> f, T fallback)
        {
            try
            {
                return f(this);
            }
            catch (Exception)
            {
                return fallback;
            }
        }

		private static MobileButton CreateButtonViewPreview(WeakReference<ViewDesigner> weakThis, WeakReference<ViewDesigner> weakViewDesigner, Border bView)
        {
            MobileButton bPreview = new MobileButton
            {
                IsSquare = true,
                VerticalOptions = LayoutOptions.Center
            };

            // This reads IsPreview through the weak reference, so the button never keeps the
            // designer alive. If the designer is gone, the icon is left unchanged.
            void UpdatePreviewImage()
            {
                if (weakThis.TryGetTarget(out ViewDesigner td))
                    bPreview.SystemImage = td.IsPreview ? SystemImage.Cancel : SystemImage.CheckCircle;
            }

            UpdatePreviewImage();

            bPreview.Command = DelegateCommand.CreateWeak(_ =>
            {
                if (weakThis.TryGetTarget(out ViewDesigner td))
                {
                    // A return handler is registered on every preview toggle, so repeated taps add
                    // further subscriptions to the same page state.
                    RegisterWhenReturned(weakViewDesigner, td);

                    // The preview flag is flipped first and the icon updated after it. The icon
                    // shows Cancel while preview is on and CheckCircle while it is off.
                    td.OnPreviewDesignView(!td.IsPreview);
                    UpdatePreviewImage();
                }
            });

            return bPreview;
        }

        private static MobileButton CreateButtonViewSettings(WeakReference<ViewDesigner> weakViewDesigner, MobileObject objDesigned, MobileObjectView movDesigned)
        {
            return new MobileButton
            {
                SystemImage = SystemImage.Settings,
                IsSquare = true,
                VerticalOptions = LayoutOptions.Center,
                Command = DelegateCommand.CreateWeak(_ =>
                {
                    if (weakViewDesigner.TryGetTarget(out ViewDesigner vd))
                        vd.ShowDesignerSettings(movDesigned, objDesigned);
                })
            };
        }

        private MobileButton CreateButtonViewEdit(WeakReference<ViewDesigner> weakThis, MobileObject objDesigned, MobileObjectView movDesigned)
        {
            // The edit icon is tinted red when the object already has a Form view. The button
            // navigates to the Form for this view's Name either way.
            Boolean hasForm = objDesigned.Views.Any(v => v.ViewType == MobileObjectViewType.Form);
            MobileImage miImg = MobileHost.GetSystemImage(SystemImage.Edit);

            if (hasForm)
                miImg = miImg.WithFill(new MobileSolidColorBrush("#ff0000"));

            MobileButton bViewEdit = new MobileButton
            {
                Image = miImg,
                IsSquare = true,
                VerticalOptions = LayoutOptions.Center,
                Command = DelegateCommand.CreateWeak(_ =>
                {
                    if (weakThis.TryGetTarget(out ViewDesigner vd))
                        vd.NavigateToDesignedObjectView(objDesigned, MobileObjectViewType.Form, movDesigned.Name);
                })
            };

            return bViewEdit;
        }

        private static MobileButton CreateButtonViewVariants(WeakReference<ViewDesigner> weakThis, List<ActionItem> viewVariants)
        {
            MobileButton bViewVariants = new MobileButton
            {
                IsSquare = true,
                SystemImage = SystemImage.ArrowDropDownCircle,
                VerticalOptions = LayoutOptions.Center,
                Command = DelegateCommand.CreateWeak(_ =>
                {
                    // The list is shared by reference, so refreshes made by
                    // RegisterWhenReturnedRefreshVariants show up in later menus.
                    if (weakThis.TryGetTarget(out ViewDesigner vd))
                        vd.MobileHost.Task.ShowMenu(viewVariants, true);
                }, true)
            };

            return bViewVariants;
        }

        private static void RegisterWhenReturnedRefreshVariants(WeakReference<ViewDesigner> weakThis, MobileButton bViewVariants, List<ActionItem> viewVariants, MobileObjectView movDesigned, MobileObject objDesigned)
        {
            WeakReference<MobileButton> weakButton = new WeakReference<MobileButton>(bViewVariants);

            void RefreshVariants()
            {
                // Both the designer and the button are held weakly. If either has been collected,
                // nothing is done, so this callback never keeps them alive.
                if (weakThis.TryGetTarget(out ViewDesigner vd) && weakButton.TryGetTarget(out MobileButton btn))
                {
                    // If the build throws, SafeInvoke yields null. The list is cleared and
                    // refilled in place, so the menu command built earlier sees the new items.
                    List<ActionItem> lViewVariants = vd.SafeInvoke(d => d.BuildViewVariantsList(movDesigned, objDesigned), (List<ActionItem>)null);

                    viewVariants.Clear();
                    viewVariants.AddRange(lViewVariants);

                    // The caption is replaced only while it still shows this view's own variant
                    // name, or the translated default for the unnamed variant. Any other text is
                    // left as it is.
                    if (btn.Text == movDesigned.SubName || (btn.Text == vd.MobileHost.Translator["Default"] && movDesigned.SubName == null))
                    {
                        // This prefers the item matching the current SubName and falls back to the
                        // first item. With an empty list the caption becomes null.
                        btn.Text = (lViewVariants.FirstOrDefault(i => i.Text == movDesigned.SubName) ?? lViewVariants.FirstOrDefault())?.Text;
                    }
                }
            }

            RefreshVariants();

            // Refreshes once now, then again each time the current page is returned to. The
            // subscription is tied to the button with Stick, so it lives as long as the button.
            PageState.Current.WhenReturned.Subscribe((ps) =>
            {
                RefreshVariants();
            }).Stick(bViewVariants);
        }

        /// <summary>
        /// When the page is returned to, the designed view is redrawn with
        /// OnDesignViewChanged(false). The subscription is tied to the designer, and the callback
        /// re-reads the weak reference so it never holds the designer itself.
        /// </summary>
        private static void RegisterWhenReturned(WeakReference<ViewDesigner> weakViewDesigner, ViewDesigner vd)
        {
            PageState.Current.WhenReturned.Subscribe((ps) =>
            {
                if (weakViewDesigner.TryGetTarget(out ViewDesigner viewDesigner))
                {
                    viewDesigner.OnDesignViewChanged(false);
                }
            }).Stick(vd);
        }

        private List<ActionItem> BuildViewVariantsList(MobileObjectView movDesigned, MobileObject objDesigned)
        {
            List<ActionItem> viewVariants = new List<ActionItem>();

            // Only views of the same ViewType are listed, sorted by SubName. A null SubName sorts
            // first and is shown as the translated "Default".
            foreach (MobileObjectView locView in objDesigned.Views.Where(v => v.ViewType == movDesigned.ViewType).OrderBy(v => v.SubName).ToList())
            {
                viewVariants.Add(new ActionItem
                {
                    Text = locView.SubName ?? MobileHost.Translator["Default"],
                    Command = DelegateCommand.CreateWeak(_ => NavigateToDesignedView(locView), true)
                });
            }

            // The "+" entry for adding a variant is offered only when the designer is not
            // read-only.
            if (!this.IsReadOnly)
            {
                viewVariants.Add(new ActionItem
                {
                    Text = "+", Command = DelegateCommand.CreateWeak(async _ =>
                    {
                        String newActionName = await MobileHost.Task.ShowInputAsync("New Name:");

                        // A cancelled or empty name creates nothing.
                        if (!String.IsNullOrEmpty(newActionName))
                        {
                            // The new view is a copy of movDesigned, renamed by SubName.
                            {
                                // The new view is added before navigating, so GetView
                                // can find it by type, name and the new SubName.
                                var newOV = movDesigned.Clone();

                                newOV.SubName = newActionName;

                                objDesigned.Views.Add(newOV);
                                NavigateToDesignedView(objDesigned.GetView(movDesigned.ViewType, movDesigned.Name, newActionName));
                                OnDesignViewChanged();
                            }
                        }

                    }, true)
                });
            }

            return viewVariants;
        }

        private void AppendDesignViewFromApplicationName(Border b, MobileObjectView mov, MobileObject obj)
        {
            String text = DesignedTranslate(DesignedApplication.tidDisplayName);

            AppendDesignViewHeader(b, mov, obj, text);
        }

        private void AppendDesignViewFromObjectName(Border b, MobileObjectView mov, MobileObject obj)
        {
            String text = DesignedTranslate(mov.tidDisplayName ?? obj.tidDisplayName);

            AppendDesignViewHeader(b, mov, obj, text);
        }

        private String AppendDesignViewHeader(Border b, MobileObjectView mov, MobileObject obj, String text)
        {
            SmartGrid g = new SmartGrid();

            // Column 0 is auto-sized and left empty here. The title or header view always goes
            // into the star column 1.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            if (mov.HeaderViewName != null)
            {
                // The header view is looked up and built later on the dispatcher. Its element is
                // added to column 1 of the grid after b.Content has already been set below.
                SmartDispatcher.CallLaterAsync(async () =>
                {
                    MobileObjectView hov = obj.GetView(MobileObjectViewType.Header, mov.HeaderViewName);

                    // A missing header view is shown as a red message in column 1 rather than an
                    // error.
                    if (hov == null)
                    {
                        var hl = new Label { Text = $"HeaderView: {mov.HeaderViewName} not found", TextColor = Color.Red };

                        Grid.SetColumn(hl, 1);
                        g.Children.Add(hl);
                    }
                    else
                    {
                        View cvHeader = await BuildDesignPreviewAsync(hov, obj);

                        Grid.SetColumn(cvHeader, 1);
                        g.Children.Add(cvHeader);
                    }
                });
            }
            else
            {
                Label lTitle = new Label();

                MobileStyle msTitle = mov.HeaderStyle.WithDesigner(this, this.DesignedHost, "ViewHeader");

                // With no title text, the translated placeholder is shown at half opacity. The
                // placeholder is also what the method returns.
                if (String.IsNullOrEmpty(text))
                {
                    msTitle.Opacity = 0.5;
                    text = MobileHost.Translator["Placeholder.SetHeader"];
                }

                lTitle.Text = text;

                Grid.SetColumn(lTitle, 1);
                g.Children.Add(lTitle);

                // The title style is applied both to the label and to the surrounding Border's
                // layout.
                lTitle.ApplyStyle(msTitle, MobileHost, b);
                b.ApplyLayout(msTitle, MobileHost);
            }

            // Calendar headers get two extra auto columns. Column 2 holds a picker and a save
            // button, and column 3 holds the done and clean buttons. These buttons have no
            // commands here.
            if (mov.ViewType == MobileObjectViewType.Calendar)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                StackLayout sl = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center };

                Grid.SetColumn(sl, 2);
                g.Children.Add(sl);

                sl.Children.Add(new Picker { VerticalOptions = LayoutOptions.Center });

                MobileButton mb = new MobileButton { SystemImage = SystemImage.Save, IsSquare = true };

                mb.SetValue(AutomationProperties.NameProperty, MobileHost.Translator["!Menu.Save"]);
                sl.Children.Add(mb);

                sl = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center };

                Grid.SetColumn(sl, 3);
                g.Children.Add(sl);
                mb = new MobileButton { SystemImage = SystemImage.Create, Text = MobileHost.Translator["!Menu.Done"] };
                sl.Children.Add(mb);
                mb = new MobileButton { SystemImage = SystemImage.Backspace, Text = MobileHost.Translator["!Menu.Clean"] };
                sl.Children.Add(mb);
            }
            else if (mov.ViewType == MobileObjectViewType.Form || mov.ViewType == MobileObjectViewType.List)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                StackLayout sl = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center };

                Grid.SetColumn(sl, 2);
                g.Children.Add(sl);

                MobileButton mb = new MobileButton { SystemImage = SystemImage.Save, IsSquare = true, ToolTip = MobileHost.Translator["!Menu.Save"] };

                sl.Children.Add(mb);
            }

            b.Content = g;

            return text;
        }

        #endregion
        /// <summary>The events of a view: the actions run when it is shown and on a right tap, keyed by its template path.</summary>
        private async Task AppendDesignerSettings_ObjectEventsAsync(StackLayout p, MobileObjectView mov, MobileObject obj)
        {
            AppendHeader(p, MobileHost.Translator["Actions.View"]);
            await AppendActionEditorAsync(p, DesignedApplication.GetTemplatePath(mov), obj.Name, nameof(MobileObjectView.ShowAction), false, false, false, true, true);
            await AppendActionEditorAsync(p, DesignedApplication.GetTemplatePath(mov), obj.Name, nameof(MobileObjectView.RightTapAction), false, false, false, true, true);
        }

        static readonly String[] DataEventNames = { "System.GetData", "System.Deleting", "System.Deleted", "System.Undoing", "System.Undone", "System.BeforeEdit", "System.BeginEdit",
            "System.CancelEdit", "System.Validating", "System.Saving", "System.Saved", "System.FileUploading", "System.FileOpening" };

        static readonly String[] InteractiveEventNames = { "Seen", "System.View", "System.NavigatingToEdit", "System.NavigatingBack", "System.Edit", "System.Deleting", "System.Delete",
            "System.Undo", "System.Creating", "System.Creating.Finalize", "System.Canceled", "System.Saved", "System.MoveToDay" };

        /// <summary>
        /// The events of the object a view shows: its data events, then its interactive ones (a
        /// name may stand in both groups, as a data and as an interactive script). A filter view
        /// edits the events of the object's filter item.
        /// </summary>
        private async Task AppendDesignerSettings_DataEventsAsync(StackLayout p, MobileObject obj, Boolean isFilterProperty)
        {
            AppendHeader(p, MobileHost.Translator["Actions.Data"]);
            foreach (String name in DataEventNames)
                await AppendActionEditorAsync(p, name, obj.Name, null, false, isFilterProperty, false, false, true);
            AppendHeader(p, MobileHost.Translator["Actions.Interactive"]);
            foreach (String name in InteractiveEventNames)
                await AppendActionEditorAsync(p, name, obj.Name, null, true, isFilterProperty, false, false, true);
        }

        private Task AppendDesignerSettings_EventsAsync(DesignerSettingsViewFragment dsvf, ViewItem vi)
        {
			return dsvf.AddEventsAsync(
                async p =>
                {
                    AppendHeader(p, MobileHost.Translator["Actions.View"]);
                    await AppendActionEditorAsync(p, DesignedApplication.GetTemplatePath(vi), MobileObject.Name, nameof(ViewItem.TapAction), false, false, false, true, true);
                    await AppendActionEditorAsync(p, DesignedApplication.GetTemplatePath(vi), MobileObject.Name, nameof(ViewItem.RightTapAction), false, false, false, true, true);
					// The header-tap action is offered only for headered items. Focus, data,
					// interactive and other actions are offered only for data-bound items.
					if (vi is HeaderedViewItem)
					{
						await AppendActionEditorAsync(p, DesignedApplication.GetTemplatePath(vi), MobileObject.Name, nameof(HeaderedViewItem.HeaderTapAction), false, false, false, true, true);
					}
                    if (vi is ViewItemData vid)
                    {
                        await AppendActionEditorAsync(p, DesignedApplication.GetTemplatePath(vi), MobileObject.Name, nameof(ViewItemData.FocusAction), false, false, false, true, true);
                        await AppendActionEditorAsync(p, DesignedApplication.GetTemplatePath(vi), MobileObject.Name, nameof(ViewItemData.LostFocusAction), false, false, false, true, true);

                        Boolean isFilter = GetIsFilter(vid);
                        MobileObject mo = GetDataObject(vid);

                        AppendHeader(p, MobileHost.Translator["Actions.Data"]);
                        // The data-level scripts are keyed by the data object's name and the
                        // item's PropertyName, not by the view's template path.
                        await AppendActionEditorAsync(p, "System.Property.ValueChangedScript", mo.Name, vid.PropertyName, false, isFilter, false, false, true);

                        AppendHeader(p, MobileHost.Translator["Actions.Interactive"]);
                        await AppendActionEditorAsync(p, "System.Property.ValueChangedInteractiveScript", mo.Name, vid.PropertyName, true, isFilter, false, false, true);

                        AppendHeader(p, MobileHost.Translator["Actions.Other"]);
                        await AppendActionEditorAsync(p, "IsDateBlackout", mo.Name, vid.PropertyName, true, isFilter, false, false, true);
                        await AppendActionEditorAsync(p, "GetDateDensityColors", mo.Name, vid.PropertyName, true, isFilter, false, false, true);
                        await AppendActionEditorAsync(p, "System.Property.IsReadAllowedAction", mo.Name, vid.PropertyName, false, isFilter, false, false, true);
                        await AppendActionEditorAsync(p, "System.Property.IsWriteAllowedAction", mo.Name, vid.PropertyName, false, isFilter, false, false, true);
                    }
                }, null);
        }

        #region [. static designer .]

        /// <summary>
        /// The advanced panel starts hidden behind a button that reveals it once and then hides
        /// itself.
        /// </summary>
        public static Action AppendAdvancedSettings(MobileHost mh, Layout<View> p, Layout<View> pAdvanced)
        {
            pAdvanced.IsVisible = false;

            MobileButton bShowAdvancedSettings = new MobileButton
            {
                Text = mh.Translator["!ShowAdvancedSettings"], Margin = new Thickness(0, 5, 0, 0), SystemImage = SystemImage.ArrowDropDown
            };

            bShowAdvancedSettings.Command = DelegateCommand.CreateWeak(_ =>
            {
                pAdvanced.IsVisible = true;
                bShowAdvancedSettings.IsVisible = false;
            });

            p.Children.Add(bShowAdvancedSettings);
            p.Children.Add(pAdvanced);

            // The returned action syncs visibility after the panel has been filled. An empty panel
            // is hidden and so is its button; a non-empty one is shown without the button.
            return () =>
            {
                pAdvanced.IsVisible = pAdvanced.Children.Any();
                bShowAdvancedSettings.IsVisible = !pAdvanced.IsVisible;
            };
        }

        #endregion

        void ShowDesignerSettings_LayoutSettings<T>(Layout<View> p, List<Layout> vhs, String tidHeader, Action<StackLayout, T> createSettings, Action onSelected = null, Boolean force = false, Boolean headerCheckBoxVisible = true) where T : Layout, new()
        {
            // This shares the settings-list logic with the ViewHint variant. The true flag marks
            // layout lists, and only layouts take an onSelected callback.
            ShowDesignerSettings_SettingsList(p, vhs, tidHeader, createSettings, onSelected, true, force, headerCheckBoxVisible);
        }

        private void ShowDesignerSettings_ViewHintSettings<T>(Layout<View> p, List<ViewHint> vhs, String tidHeader, Action<StackLayout, T> createSettings, Boolean force = false, Boolean headerCheckBoxVisible = true) where T : ViewHint, new()
        {
            ShowDesignerSettings_SettingsList(p, vhs, tidHeader, createSettings, null, false, force, headerCheckBoxVisible);
        }
	}
}
