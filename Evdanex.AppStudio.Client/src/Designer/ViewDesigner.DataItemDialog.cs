using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Views.Common;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using NLog;
using Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading.Tasks;
using ZXing;
using ZXing.Common;
using Xamarin.Essentials;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;
using TimeZoneConverter;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;
using Picker = Evdanex.AppStudio.Client.Views.Picker;

namespace Evdanex.AppStudio.Client.Designer
{
    public partial class ViewDesigner : CommonDesigner {
        /// <summary>
        /// Translates a style name through the translator under the given key prefix. A null prefix
        /// or an empty name is returned untranslated.
        /// </summary>
        internal string GetStyleTranslation(string sn, string tidPrefiks) {
            if (tidPrefiks == null)
                return sn;

            if (String.IsNullOrEmpty(sn))
                return sn;

            string zTidPrefiks;
            // Only the part before the first colon is translated, and the suffix is appended from
            // the colon on. For example, "Header:Bold" with prefix "Style." looks up
            // "Style.Header" and then appends ":Bold". A name without a colon is translated whole.
            int ix = sn.IndexOf(':');
            if(ix >= 0) 
                zTidPrefiks = MobileHost.Translator[tidPrefiks + sn.Substring(0, ix)] + sn.Substring(ix - 0);
            else
                zTidPrefiks = MobileHost.Translator[tidPrefiks + sn];
            return zTidPrefiks;
        }

        /// <summary>
        /// Builds the theme editor as three lazily built tabs: number alignment, color mode with
        /// styles, and per-button appearance. Each tab's content is created by its Func only when
        /// the tab needs it.
        /// </summary>
        internal void AppendDesignerSettings_ThemePanel(Layout<View> p, MobileTheme theme) {
            TabControl tc = new TabControl(MobileHost, new Client.Views.Common.LayoutSettings.ScrollSettings { ColumnWidth = GridLength.Star, RowHeight = GridLength.Star });
            p.Children.Add(tc);

            tc.Items.Add(new TabItem {
                Header = MobileHost.Translator["!DesignerSettings.Properties.Layout"],
                Content = (Func<View>)(() => {
                    StackLayout sl = new StackLayout();
                    AppendEnumEditor<MobileStyleText.TextAlignmentEnum>(sl, theme, "DefaultNumberAlignmentInView", "Theme.NumberAlignmentInView", "TextAlignment.", null, null, false, null);
                    AppendEnumEditor<MobileStyleText.TextAlignmentEnum>(sl, theme, "DefaultNumberAlignmentInList", "Theme.NumberAlignmentInList", "TextAlignment.", null, null, false, null);
                    AppendEnumEditor<MobileStyleText.TextAlignmentEnum>(sl, theme, "DefaultNumberAlignmentInGrid", "Theme.NumberAlignmentInGrid", "TextAlignment.", null, null, false, null);
                    return sl;
                }
                )
            });

            tc.Items.Add(new TabItem {
                Header = MobileHost.Translator["Object.Style"],
                Content = (Func<View>)(() => {
                    StackLayout sl = new StackLayout();
                    AppendEnumEditor<ThemeColorMode>(sl, theme, "ColorMode", "!Theme.ColorMode", "!ColorMode.", null, null, false, null);
                    AppendHeader(sl, MobileHost.Translator["Object.Style"]).Margin = new Thickness(0, 20, 0, 0);

                    // The style names are sorted once, when the tab is built. A style added to the
                    // theme later does not appear until the tab is rebuilt.
                    var pkStyles = Picker.Create(
                            validTexts: theme.Styles.Keys.OrderBy(k => k).ToList()
                            );
                    sl.Children.Add(pkStyles);

                    var slDetails = new StackLayout { Margin = new Thickness(0, 20, 0, 0) };
                    sl.Children.Add(slDetails);
                    // The details panel is cleared on every selection change, so only the selected
                    // style's editors are ever shown. A cleared selection leaves the panel empty.
                    pkStyles.SelectedIndexChanged += (s, e) => {
                        slDetails.Children.Clear();

                        var sn = pkStyles.GetSelectedValue<string>();
                        if (sn != null) {
                            // The name comes from the same Styles dictionary the picker was filled
                            // from, so the indexer lookup is expected to find it.
                            var ms = theme.Styles[sn];
                            AppendDesignerSettings_StylePanel(slDetails, ms, false, true);
                        }
                    };

                    return sl;
                }
                )
            });

            tc.Items.Add(new TabItem {
                Header = MobileHost.Translator["ViewItem.Button"],
                Content = (Func<View>)(() => {
                    StackLayout sl = new StackLayout();

                    var pkButtons = Picker.Create(
                            validTexts: MobileMenuItem.ButtonNames.OrderBy(k => k).ToList()
                            );
                    sl.Children.Add(pkButtons);

                    var slDetails = new StackLayout { Margin = new Thickness(0, 20, 0, 0) };
                    sl.Children.Add(slDetails);
                    pkButtons.SelectedIndexChanged += (s, e) => {
                        slDetails.Children.Clear();

                        var sn = pkButtons.GetSelectedValue<string>();
                        if (sn != null) {
                            ButtonAppearance ba;
                            // Selecting a button with no stored appearance creates one and adds it
                            // to the theme immediately. Merely browsing buttons therefore grows
                            // theme.Buttons even if nothing is edited.
                            if (!theme.Buttons.TryGetValue(sn, out ba))
                                theme.Buttons[sn] = ba = new ButtonAppearance();

                            AppendImageNameEditor(slDetails, ba, "ImageName", "Property.ViewItem.Image");

                            AppendTidEditor(slDetails, ba, "tidDisplayName", "Property.ViewItem.tidDisplayName");
                        }
                    };

                    return sl;
                }
                )
            });
        }

        #region

        /// <summary>
        /// Wraps a designed element in a frame that shows its validation state, sets its color, and
        /// sets the action that opens its settings dialog. The frame label is taken from the item's
        /// property, binding, image, object, path or name.
        /// </summary>
        public View CreateDesignerBorder(DesignerItem dei, View v) {
            string lgpn = null;
            var dstate = DesignerState.None;
            // Filter views validate items differently, so the flag is passed to Validate. It is
            // false when there is no object view.
            bool isFilter = MobileObjectView?.ViewType.IsFilterType() ?? false;

            if(dei.ViewItem != null) {
                // Start validator

                var av_vi = new MobileApplicationValidation(MobileHost) { Application = DesignedApplication, MobileObject = MobileObject };
                dei.ViewItem.Validate(av_vi, isFilter);
                // Any error outranks warnings. A nonzero count with no errors means warnings only.
                // No validation items leaves the state None.
                if(av_vi.Items.Any((val) => val.IsError))
                    dstate = DesignerState.Error;
                else if(av_vi.Items.Count > 0)
                    dstate = DesignerState.Warning;

                // Each item type gets its own color and settings dialog. Unknown types trip the
                // assertion in debug builds and keep the default color and no label.
                switch(dei.ViewItem) {
                case ViewItemData vid:
                    lgpn = vid.PropertyName;
                    dei.Color = Xamarin.Forms.Color.Orange;
                    dei.ShowSettings = (() => ShowDesignerSettings(vid, dei));
                    break;

                case ViewItemButton vib:
                    dei.Color = Xamarin.Forms.Color.Beige;
                    dei.ShowSettings = (() => ShowDesignerSettings(vib, dei));
                    break;

                case ViewItemFile vif:
                    dei.Color = Xamarin.Forms.Color.YellowGreen;
                    lgpn = vif.BindingName;
                    dei.ShowSettings = (() => ShowDesignerSettings(vif, dei));
                    break;

                case ViewItemImage vii:
                    dei.Color = Xamarin.Forms.Color.Green;
                    lgpn = vii.ImageName;
                    dei.ShowSettings = (() => ShowDesignerSettings(vii, dei));
                    break;

                case ViewItemNavigation vin:
                    dei.Color = Xamarin.Forms.Color.LightGray;
                    lgpn = vin.ObjectName;
                    dei.ShowSettings = (() => ShowDesignerSettings(vin, dei));
                    break;

                case ViewItemNavigationPath vinp:
                    dei.Color = Xamarin.Forms.Color.BlueViolet;
                    lgpn = vinp.PathName;
                    dei.ShowSettings = (() => ShowDesignerSettings(vinp, dei));
                    break;

                case ViewItemPartialView vipv:
                    dei.Color = Xamarin.Forms.Color.YellowGreen;
                    dei.ShowSettings = (() => ShowDesignerSettings(vipv, dei));
                    break;

                case ViewItemRichText _:
                    dei.Color = Xamarin.Forms.Color.Brown;
                    // Rich text items get a no-op action, so tapping settings opens nothing.
                    dei.ShowSettings = (() => { });
                    break;

                case ViewItemText vit:
                    dei.Color = Xamarin.Forms.Color.Beige;
                    dei.ShowSettings = (() => ShowDesignerSettings(vit, dei));
                    break;

                default:
                    Debug.Assert(false);
                    break;

                }
            }

            // These checks run after the view item case, so a section or tab on the same
            // DesignerItem overwrites the color, label and settings action set above.
            if(dei.ViewSection != null) {
                dei.Color = Xamarin.Forms.Color.Azure;
                var vs = dei.ViewSection;
                lgpn = vs.Name;

                dei.ShowSettings = (() => {
                    DesignerSettingsViewFragment dsvf = new DesignerSettingsViewFragment(this);
                    // The appearance section's first builder is empty. Sections show only the
                    // style panel, while tabs also get a style name picker.
                    dsvf.AddPropertySection("!DesignerSettings.Properties.Appearance", (p) => {
                        }, (p) => {
                            AppendDesignerSettings_StylePanel(p, vs.Style, true, true);
                        }, false);
                    AppendDesignerSettings(dsvf, vs);
                    ShowDesignerSettings(dsvf, dei);
                });
            }

            if(dei.ViewTab != null) {
                dei.Color = Xamarin.Forms.Color.Azure;
                var vt = dei.ViewTab;
                lgpn = vt.Name;

                dei.ShowSettings = (() => {
                    DesignerSettingsViewFragment dsvf = new DesignerSettingsViewFragment(this);

                    dsvf.AddPropertySection("!DesignerSettings.Properties.Appearance", (p) =>
                        AppendImageContainerEditor(p, vt), (p) =>
                            AppendDesignerSettings_StylePanel(p, vt.Style, true, true), false);
                    ShowDesignerSettings(dsvf, dei);
                });
            }

            v = BuildDesignerElement(v, dei.Header, lgpn, dstate);
            return v;
        }

        /// <summary>
        /// Moves a tab by offset within ViewTabs and mirrors the move in the on-screen UI. Returns
        /// false and changes nothing when the target index falls outside the list. Only one of the
        /// three UI updates runs: moveAction first, then the tab control, then the grid.
        /// </summary>
        private bool MoveTab(ViewTab vt, Client.Views.TabControl tc, Client.Views.TabItem ti, Grid grMain, int offset, Action<int, int> moveAction = null) {
            int ix = MobileObjectView.ViewTabs.IndexOf(vt);
            var nix = ix + offset;
            if(nix >= 0 && nix < MobileObjectView.ViewTabs.Count) {
                MobileObjectView.ViewTabs.Remove(vt);
                MobileObjectView.ViewTabs.Insert(nix, vt);
                if(moveAction != null)
                    moveAction(ix, nix);
                else if(tc != null) {
                    // Batching keeps the tab control from reacting to the remove and insert
                    // separately. The selection is set after the batch ends so that it lands on
                    // the moved tab at its new index.
                    tc.BeginBatchItemsUpdate();
                    tc.Items.Remove(ti);
                    tc.Items.Insert(nix, ti);
                    tc.EndBatchItemsUpdate();
                    tc.SelectedIndex = nix;
                }
                else if(grMain != null) {
                    // In the grid layout each tab occupies every other column, so tab 1 sits in
                    // column 2. The loop exchanges the children of the two tab columns and leaves
                    // every other column alone.
                    int ixc = ix * 2;
                    int nixc = nix * 2;
                    foreach(View fe in grMain.Children) {
                        int c = Grid.GetColumn(fe);
                        if(c == ixc)
                            Grid.SetColumn(fe, nixc);
                        else if(c == nixc)
                            Grid.SetColumn(fe, ixc);
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns -1 when the section belongs to no tab.
        /// </summary>
        private int SectionIndexOf(ViewSection section) {
            ViewTab vt = GetViewTab(section);
            if(vt == null)
                return -1;
            return vt.ViewSections.IndexOf(section);
        }

        private int TabIndexOf(ViewSection section) {
            var vt = GetViewTab(section);
            if(vt == null)
                return -1;
            return MobileObjectView.ViewTabs.IndexOf(vt);
        }

        /// <summary>
        /// Linear search over all tabs. It returns the first tab containing the section, or null.
        /// </summary>
        private ViewTab GetViewTab(ViewSection  section) {
            foreach(ViewTab vt in MobileObjectView.ViewTabs)
                if(vt.ViewSections.Contains(section))
                    return vt;
            return null;
        }

        /// <summary>
        /// Moves a section within its own tab. Out-of-range targets return false. The section must
        /// belong to a tab, because vt is used without a null check.
        /// </summary>
        private bool ChangeSectionIndex(View fe, ViewSection section, int offset) {
            int ix = SectionIndexOf(section);
            int nix = ix + offset;
            ViewTab vt = GetViewTab(section);
            if(nix >= 0 && nix < vt.ViewSections.Count) {
                vt.ViewSections.RemoveAt(ix);
                vt.ViewSections.Insert(nix, section);
                if(fe.Parent is SmartGrid xGrid) {
                    int r = Grid.GetRow(fe);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves a section into the neighbouring tab given by offset. Moving back appends it to the
        /// end of the previous tab, and moving forward puts it first in the next tab, so it stays
        /// visually adjacent. Returns false when no such tab exists.
        /// </summary>
        private bool ChangeTabIndex(View fe, ViewSection section, int offset) {
            int ix = TabIndexOf(section);
            int nix = ix + offset;
            var mov = MobileObjectView;

            if(nix >= 0 && nix < mov.ViewTabs.Count) {

                ViewTab vt = mov.ViewTabs[ix];
                ViewTab nvt = mov.ViewTabs[nix];

                int six = vt.ViewSections.IndexOf(section);
                int dix = offset < 0 ? nvt.ViewSections.Count : 0;
                // The model is updated before the grids, so nvt.ViewSections.Count already
                // includes the moved section in the row calculation below.
                vt.ViewSections.RemoveAt(six);
                nvt.ViewSections.Insert(dix, section);

                if(fe.Parent is SmartGrid gr) {
                    int i = dix;
                    SmartGrid ngr = null;
                    if(gr.Parent is SmartGrid pgr) {
                        // Tab grids sit in every other column of the parent grid, matching the
                        // column spacing used in MoveTab.
                        int c = Grid.GetColumn(gr) + offset * 2;
                        foreach(SmartGrid cgr in pgr.Children.OfType<SmartGrid>())
                            if(Grid.GetColumn(cgr) == c) {
                                ngr = cgr;
                                break;
                            }
                        if(ngr != null)
                            i = i + ngr.Children.Count - nvt.ViewSections.Count + 1;
                    }
                    if(ngr != null) {
                        // Rows below the removed element in the source grid move up by one, and
                        // its row definition is carried over with its height. In the target grid,
                        // rows at or after the insert point move down before the element is added.
                        int r = Grid.GetRow(fe);
                        gr.Children.Remove(fe);
                        foreach(View cfe in gr.Children) {
                            int cr = Grid.GetRow(cfe);
                            if(cr > r)
                                Grid.SetRow(cfe, cr - 1);
                        }
                        var gl = gr.RowDefinitions[r].Height;
                        gr.RowDefinitions.RemoveAt(r);
                        ngr.RowDefinitions.Insert(i, new RowDefinition { Height = gl });
                        foreach(View cfe in ngr.Children) {
                            int cr = Grid.GetRow(cfe);
                            if(cr >= i)
                                Grid.SetRow(cfe, cr + 1);
                        }
                        Grid.SetRow(fe, i);
                        ngr.Children.Add(fe);
                    }
                }

                return true;
            }
            return false;
        }

        private bool InTabControl(View fe) {
            return false;
        }

        #endregion Builds editor appearance
		#region

		/// <summary>
		/// The delete entry is added only when the designer is editable. Cut, copy and paste are
		/// always offered.
		/// </summary>
		internal List<ActionItem> CreateDesignerMenu(ViewItem vi) {
            var result = new List<ActionItem>();
			AddMenuCutCopyPaste(result, vi);
            if(!IsReadOnly) {
                ActionItem dai = MobileMenuItem.GetDefaultActionItemPart(MobileHost, "@System.Delete");
                // The command is created weakly and looks up the container again when it runs. An
                // item that is already detached is ignored, and the view is left unchanged.
                dai.Command = DelegateCommand.CreateWeak((o) => {
                    var container = GetContainer(vi);
                    if(container == null)
                        return;
                    container.Item2.ViewItems.Remove(vi);
                    OnDesignViewChanged(true);
                });
                result.Add(dai);
            }
            return result;
        }

        #endregion MENU Utility methods for DesignerSettings
        #region

        /// <summary>
        /// Image, description and short name editors are visible only for tile styles. Nothing
        /// changes when the application has no default theme.
        /// </summary>
        private void OnStyleChangedCalcVisibility(ViewItem vi, View feImageName, View feDescription, View feShortName) {
            var defaultAppearance = DesignedApplication.GetObject(MobileSystemObjectName.DefaultTheme, false);
            if(defaultAppearance != null) {
                var mobileStyleName = vi.StyleName;
                bool isTileImage = false;
                bool isTileDescription = false;
                bool isTileShortName = false;
                if(MobileObjectView.IsTileStyle(mobileStyleName)) {
                    isTileImage = true;
                    isTileDescription = true;
                    isTileShortName = true;
                }

                if(feImageName != null)
                    feImageName.IsVisible = isTileImage;
                if(feDescription != null)
                    feDescription.IsVisible = isTileDescription;
                if(feShortName != null)
                    feShortName.IsVisible = isTileShortName;
            }
        }

        /// <summary>
        /// The dialog is built asynchronously inside async void, so every failure is caught here
        /// and shown to the user instead of escaping.
        /// </summary>
        async void ShowDesignerSettings(ViewItemButton vi, DesignerItem dei) {
            try {
                // Ribbon buttons have no style or layout sections. Only the image, texts and menus
                // apply to them.
                bool isRibbon = MobileObjectView?.ViewType == MobileObjectViewType.Ribbon;

                var dsvf = new DesignerSettingsViewFragment(this);
                dsvf.AddPropertySection("!DesignerSettings.Properties.Appearance", (p) => {
                        if(!isRibbon)
                            AppendDesignerSettings_Style(p, vi, "StyleName");
                        AppendImageContainerEditor(p, vi);
                        AppendTidEditor(p, vi, "tidDisplayName", "Property.ViewItem.tidDisplayName");
                        AppendTidEditor(p, vi, "tidToolTip", "Property.ViewItem.tidToolTip");
                    }, (p) => {
                        if(!isRibbon)
                            AppendDesignerSettings_StylePanel(p, vi.Style, true, true);
                        AppendLeaveOnEditView(p, vi);
                    }, false);
                if(!isRibbon)
                    dsvf.AddLayoutPropertySection(vi, dei.Preview);
                dsvf.AddPropertySection("!DesignerSettings.Properties.Miscellaneous", (p) => {
                        var pkMenuNames = new List<string>();
                        // Offers the object's named menus together with the default names, with
                        // duplicates removed and sorted. Items without a name are skipped.
                        pkMenuNames.AddRange(MobileObject.MenuItems.Where((v) => v.Name != null).Select((v) => v.Name).Union(MobileMenuItem.DefaultNames).Distinct());
                        pkMenuNames.Sort();
                        AppendPickerEditor(p, vi, "MenuName", pkMenuNames, "Property.ViewItem.MenuName");
                        AppendDesignerSettings_Menu(p, vi, "SubMenuName", MobileObject, "Property.ViewItem.SubMenuName");
                    }, null, true);

                // Events
                await AppendDesignerSettings_EventsAsync(dsvf, vi);

                ShowDesignerSettings(dsvf, dei);
            } catch(Exception exc) {
                MobileHost.Task.ShowException(exc);
            }
        }

        /// <summary>
        /// Adds the image location picker to p and an indented image block below it. The block is
        /// visible only while the location is not None, and the change callback keeps it in sync.
        /// </summary>
        private void AppendImageContainerEditor(StackLayout p, IImageContainer ic)
        {
            var sl = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Vertical };
            var gImage = CommonDesigner.CreateViewIndent(sl);

            var isViewTab = ic is ViewTab;
            // Tabs allow only the Top and Left image locations. Other containers accept every
            // location.
            AppendEnumEditor<ItemLocation>(p, ic, "ImageLocation", "ImageLocation", "Location.", vt => (!isViewTab || vt == ItemLocation.Top || vt == ItemLocation.Left), () => {
                gImage.IsVisible = ic.ImageLocation != ItemLocation.None;
            });
        gImage.IsVisible = ic.ImageLocation != ItemLocation.None;
        AppendImageNameEditor(sl, ic, "ImageName", "Property.ViewItem.Image");
            AppendNumericDoubleEditor(sl, ic, "ImageWidth", "Property.ViewItem.Width", true, Double.NaN);
            AppendNumericDoubleEditor(sl, ic, "ImageHeight", "Property.ViewItem.Height", true, Double.NaN);
            if(isViewTab)
                AppendNumericDoubleEditor(sl, ic, "Spacing", "Property.ViewItem.Spacing", false, Double.NaN);

            p.Children.Add(gImage);
        }

#if OTHER_VERSION // data item dialog of another model: ExpressionType structure, validators (MobileObjectValidationView, CodeService), medical context, Label/Hidden/IsWriteable items, MobilePropertyType; the one built follows
        /// <summary>
        /// Builds the data item dialog. Sections that depend on metadata are left out when the
        /// property is not found on the data object, or on its filter properties in a filter view.
        /// </summary>
        private async void ShowDesignerSettings(ViewItemData vi, DesignerItem dei) {
            try {
                DesignerSettingsViewFragment dsvf = new DesignerSettingsViewFragment(this);

                MobileObject dataObject = GetDataObject(vi);
                bool isFilter = GetIsFilter(vi);
                List<string> listaPól = GetAvailableDataPropertyNames(vi);
                var metadata = isFilter ? dataObject.GetFilterProperty(vi.PropertyName) : dataObject.GetProperty(vi.PropertyName);
                if(metadata != null)
                    dsvf.AddPropertySection("!DesignerSettings.Properties.Appearance.Common", (p) => {
                        var gStruct = p.Structure(MobileHost, MobileObject, dataObject);
                        #region Struktura ExpressionType
                        // Types that can be enumerable or single get an editable type picker.
                        // Otherwise the type is shown in a picker bound to no property.
                        if(metadata.IsEnumerableOrSingleType)
                            AppendEnumEditor<ExpressionType>(gStruct, metadata, "Flags", "ExpressionType", "ExpressionType.", et => (et != ExpressionType.Invalid));
                        else {
                            var pkType = Picker.CreateEnum(metadata.Flags, et => (et != ExpressionType.Invalid));
                            gStruct.Children.Add(pkType);
                        }
                        AppendVisibilityField(gStruct, metadata, "Visibility");
                        #endregion
                    });

                dsvf.AddPropertySection("!DesignerSettings.Properties.Appearance", (p) => {
                    AppendDesignerSettings_Style(p, vi, "StyleName");
                    AppendImageContainerEditor(p, vi);
                    AppendTidEditor(p, vi, "tidDisplayName", "Property.ViewItem.tidDisplayName");
                    AppendTidEditor(p, vi, "tidToolTip", "Property.ViewItem.tidToolTip");
                }, (p) => {
                    AppendDesignerSettings_StylePanel(p, vi.Style);
                    AppendLeaveOnEditView(p, vi);
                }, false);

                AppendHeader(dsvf, vi);

                // Data properties
                dsvf.AddPropertySection("!DesignerSettings.Properties.Data", (p) => {
                    AppendPickerEditor(p, vi, "PropertyName", listaPól, "Property.ViewItemData.PropertyName");

                    if(isFilter) {
                        AppendDesignerSettings_Menu(p, vi, "MenuName", dataObject, "Property.ViewItem.MenuName", true);
                        AppendNumericDoubleEditor(p, vi, "Spacing", "Property.ViewItem.Spacing", false);
                        AppendNumericDoubleEditor(p, vi, "Width", "Property.ViewItem.Width", true);
                    }
                    else {
                        AppendLabelEditor(p, vi, "Label", "Property.ViewItemData.Label", MobileSchemaDefinitions);
                        AppendDesignerSettings_Menu(p, vi, "MenuName", dataObject, "Property.ViewItem.MenuName", false, vi.Label);
                        AppendNumericDoubleEditor(p, vi, "Spacing", "Property.ViewItem.Spacing", false);
                        AppendNumericDoubleEditor(p, vi, "Width", "Property.ViewItem.Width", false);
                        AppendNumericDoubleEditor(p, vi, "RelativeWidth", "Property.ViewItemData.RelativeWidth", false);
                        AppendDesignerSettings_Menu(p, vi, "SubMenuName", dataObject, "Property.ViewItem.SubMenuName");
                        AppendEnumEditor(p, vi, "IsReadOnly", "Property.ViewItemData.Readonly");
                        AppendDesignerSettings_Bool(p, vi, "CanViewHistory", "Property.ViewItemData.CanViewHistory");
                        AppendDesignerSettings_Bool(p, vi, "Hidden", "Property.ViewItemData.Hidden");
                        // CanHide is offered only for items that are not hidden. It is evaluated
                        // when the section is built, so toggling Hidden does not add or remove the
                        // editor until the section is rebuilt.
                        if(!vi.Hidden)
                            AppendDesignerSettings_Bool(p, vi, "CanHide", "Property.ViewItemData.CanHide");
                        if(dataObject.IsMedicalEncounterApplicable)
                            AppendDesignerSettings_Bool(p, vi, "MarkAsMedicalContentProvider", "ViewItemData.MarkAsMedicalContentProvider");
                        AppendDesignerSettings_Bool(p, vi, "ShowAsProvider", "Property.ViewItemData.ShowAsProvider");
                        AppendDesignerSettings_Bool(p, vi, "Unicode", "Property.ViewItemData.Unicode");
                        AppendIntegerEditor(p, vi, "MaxLength", "Property.ViewItemData.MaxLength");
                    }
                });

                if(metadata != null)
                    dsvf.AddPropertySection("Validation", (p) => {
                        // fnRefresh refers to itself so that, after a new validator is saved, the
                        // section rebuilds its validation list and the New button.
                        Func<Task> fnRefresh = null;
                        fnRefresh = async () => {
                            var stacks = await MobileObjectValidationView.CreatePropertyValidationAsync(Parent.MobileHost, new MobileApplicationValidation(MobileHost) {
                                MobileObject = MobileObject,
                                DataObject = dataObject,
                                DataSelector = vi.PropertyName
                            });
                            p.Children.Clear();
                            foreach(var stack in stacks)
                                p.Children.Add(stack);

                            p.Children.Add(DesignerSettingsViewFragment.CreateButton(MobileHost.Translator["Object.New"], DelegateCommand.CreateWeak(async (o) => {
                                var li = CodeService.CreateValidator(MobileHost, MobileObject, dataObject);
                                li.DataSelector = vi.PropertyName;
                                li.DataProperty = metadata;
                                var mir = await MobileHost.Task.ShowPropertyValidatorRulesDialogAsync(li);
                                // A cancelled rules dialog returns null, and then nothing is saved
                                // or refreshed.
                                if(mir == null)
                                    return;

                                await vi.Save();
                                await fnRefresh();
                            })));
                        };
                        return fnRefresh();
                    });

                // Aggregate parameters apply only to items that are not settings items, whose
                // calculation has an aggregate path resolving to a navigation path.
                if(!vi.IsSettings && metadata != null) {
                    string lpn = metadata.CalculationDefinition?.AggregatePath;
                    if(lpn != null) {
                        var ns = MobileObject.GetNavigationPath(lpn);
                        if(ns != null)
                            AddParametersPropertySection(dsvf, metadata.CalculationDefinition, ns.GetParameters(), false, dataObject.Name);
                    }
                }

                dsvf.AddLayoutPropertySection(vi, dei.Preview);

                dsvf.AddPropertySection("!DesignerSettings.Properties.Miscellaneous", (p) => {
                    // Format is editable only when it is Invalid or LabelRightValueRight. Other
                    // values are shown read-only, using the medical alignment text in a medical
                    // context.
                    switch(vi.Format) {
                    case ViewItem.TextAlignmentEnum.Invalid:
                    case ViewItem.TextAlignmentEnum.LabelRightValueRight:
                        AppendEnumEditor(p, vi, "Format", "Property.ViewItemData.Format", "TextAlignment.");
                        break;

                    default:
                        if(metadata != null && MobileHost.Context.IsViewItemDataInMedicalContext(metadata)) {
                            p.Children.Add(new LabelValue(MobileHost, "Format", MobileHost.Context.MedicationTextAlignment.Wrap()));
                        }
                        else {
                            p.Children.Add(new LabelValue(MobileHost, "Format"));
                        }
                        break;
                    }
                    AppendPickerEditor(p, vi, "TotalType", null, "Property.ViewItemData.TotalType", false);
                    if(!String.IsNullOrEmpty(vi.TotalType))
                        AppendSimpleBindingEditor(p, vi, "TotalName", (sel) => MobileCodeService.GetAvailableDataPropertyNames(dataObject, md => String.Equals(md.PropertyType.GetEnumerableType()?.Name, sel)), dataObject, "Property.ViewItemData.TotalName");

                    AppendPickerEditor(p, vi, "CalculationName", dataObject.Calculations.Select(a => a.Name).Distinct().ToList(), "Property.ViewItemData.CalculationName");
                    // Warns only for properties not managed by the client whose AllowEmpty is No
                    // or unset, when validation reports invalid content.
                    if(metadata != null && !metadata.IsManagedByClient && (metadata.Validations?.AllowEmpty == MobilePropertyValidation.AllowEmptyEnum.No || metadata.Validations?.AllowEmpty == null)) {
                        if(MobileApplication.GetIsInvalidContent(new MobileApplicationValidation(MobileHost) { MobileObject = MobileObject, DataObject = dataObject, DataSelector = metadata.Name }))
                            p.Children.Add(DesignerSettingsViewFragment.CreateInformationEditor(MobileHost, "!WARN",
                                Utf8NManager.Substitute(MobileHost.Translator["ViewItemDesigner.PropertyValueAllowsEmptyWarning"], metadata.Name)));
                    }
                    if(metadata != null && metadata.PropertyType == MobilePropertyType.Attachment)
                        AppendEnumEditor(p, vi, "AttachmentOptions", "ViewItemDataAttachment.FileLocation");

                    // WriteToDatabase applies only to writable items that are not attachments and
                    // have a total or a calculation.
                    if((metadata == null || metadata.PropertyType != MobilePropertyType.Attachment) &&
                        vi.IsWriteable(MobileObject) &&
                       (!String.IsNullOrEmpty(vi.TotalType) || !String.IsNullOrEmpty(vi.CalculationName))) {
                        AppendDesignerSettings_Bool(p, vi, "WriteToDatabase", "Property.ViewItemData.WriteToDatabase");
                    }

                    AppendPickerEditor(p, vi, "MenuName", new string[] { }, "Property.ViewItem.MenuName", false);
                    AppendDesignerSettings_Menu(p, vi, "SubMenuName", dataObject, "Property.ViewItem.SubMenuName");
                }, true);

                // Events
                await AppendDesignerSettings_EventsAsync(dsvf, vi);

                ShowDesignerSettings(dsvf, dei);
            } catch(Exception exc) {
                MobileHost.Task.ShowException(exc);
            }
        }
#endif

        /// <summary>
        /// Builds the data item dialog: appearance, header, the bound property and how its value
        /// is shown, the parameters of an aggregate calculation, the reference settings of a
        /// reference property, layout and events. Sections that depend on the property are left
        /// out when the data object (its filter properties in a filter view) does not have it.
        /// </summary>
        private async void ShowDesignerSettings(ViewItemData vi, DesignerItem dei) {
            try {
                DesignerSettingsViewFragment dsvf = new DesignerSettingsViewFragment(this);

                MobileObject dataObject = GetDataObject(vi);
                bool isFilter = GetIsFilter(vi);
                List<string> listaPól = GetAvailableDataPropertyNames(vi);
                var metadata = (isFilter ? dataObject.FilterProperties : dataObject.Properties).FirstOrDefault(mp => mp.Name == vi.PropertyName);

                dsvf.AddPropertySection("!DesignerSettings.Properties.Appearance", (p) => {
                    AppendDesignerSettings_Style(p, vi, "StyleName");
                    AppendImageNameEditor(p, vi, "ImageName", "Property.ViewItem.Image");
                    AppendTidEditor(p, vi, "tidToolTip", "Property.ViewItem.tidToolTip");
                }, (p) => {
                    AppendDesignerSettings_StylePanel(p, vi.Style);
                    AppendLeaveOnEditView(p, vi);
                    AppendDesignerSettings_ContextMenu(p, vi, dataObject);
                }, false);

                AppendHeader(dsvf, vi);

                dsvf.AddPropertySection("!DesignerSettings.Properties.Data", (p) => {
                    AppendPickerEditor(p, vi, "PropertyName", listaPól, "Property.ViewItemData.PropertyName");
                    if(metadata != null)
                        AppendDesignerSettings_Format(p, metadata, vi, "Format", "Property.ViewItemData.Format");
                    AppendBooleanEditor(p, vi, "IsHiddenWhenEmpty", "Property.ViewItem.IsHiddenWhenEmpty");
                    AppendBooleanEditor(p, vi, "IsTapActionWhenEmpty", "Property.ViewItemData.IsTapActionWhenEmpty");
                    AppendBooleanEditor(p, vi, "IsDataTextSelectionEnabled", "Property.IsTextSelectionEnabled");
                    if(metadata != null && metadata.Type == MobileObjectType.Binary)
                        AppendBooleanEditor(p, vi, "IsDownloadingAllowed", "Property.ViewItem.IsDownloadingAllowed");
                }, (p) => {
                    AppendDesignerSettings_StylePanel(p, vi.DataStyle);
                });

                // Aggregate parameters apply only to items that are not settings items, whose
                // calculation has an aggregate path resolving to a navigation path.
                if(!vi.IsSettings && metadata != null) {
                    string lpn = metadata.CalculationDefinition?.AggregatePath;
                    if(lpn != null) {
                        var ns = MobileObject.GetNavigationPath(lpn);
                        if(ns != null)
                            AddParametersPropertySection(dsvf, metadata.CalculationDefinition, ns.GetParameters(), false, dataObject.Name);
                    }
                }

                // A reference property offers how its records are looked up and shown, and the
                // reference view of each object it can refer to.
                if(metadata != null && metadata.ReferenceInfo != null)
                    dsvf.AddPropertySection("Reference", (p) => {
                        AppendNumericIntegerEditor(p, vi, "FastLookupItemsCountLimit", "Property.ViewItem.FastLookupItemsCountLimit");
                        AppendBooleanEditor(p, vi, "ShowReferencesInFastLookup", "Property.ViewItemData.ShowReferencesInFastLookup");
                        AppendEnumEditor<MobileObjectViewOrientation>(p, vi, "ReferenceListOrientation", "Property.ViewItemData.ReferenceListOrientation", "MobileObjectViewOrientation.");
                        foreach(var ro in metadata.ReferenceInfo.ReferencedObjects) {
                            var rObj = DesignedApplication.GetObject(ro.ObjectName, false);
                            if(rObj != null)
                                AppendReferencedObjectStyle(p, vi, rObj);
                        }
                    }, (p) => {
                        AppendBooleanEditor(p, vi, "IsReferenceNavigable", "Property.ViewItemData.IsReferenceNavigable");
                        AppendBooleanEditor(p, vi, "IsReferenceDeletable", "Property.ViewItemData.IsReferenceDeletable");
                        AppendBooleanEditor(p, vi, "IsReferenceInlineEditing", "Property.ViewItemData.IsReferenceInlineEditing");
                        AppendTidEditor(p, vi, "tidReferenceHorizontalListSeparator", "Property.ViewItemData.tidReferenceHorizontalListSeparator");
                    });

                dsvf.AddLayoutPropertySection(vi, dei.Preview);

                // Events
                await AppendDesignerSettings_EventsAsync(dsvf, vi);

                ShowDesignerSettings(dsvf, dei);
            } catch(Exception exc) {
                MobileHost.Task.ShowException(exc);
            }
        }

        /// <summary>
        /// The settings of a view section after its appearance: caption and name, whether it hides
        /// when empty and aligns its items' headers, and its size and margins.
        /// </summary>
        internal void AppendDesignerSettings(DesignerSettingsViewFragment dsvf, ViewSection vs) {
            dsvf.AddPropertySection("!DesignerSettings.Properties.Miscellaneous", (p) => {
                AppendTidEditor(p, vs, nameof(ViewSection.tidDisplayName), "Property.ViewItem.tidDisplayName");
                AppendTextEditor(p, vs, nameof(ViewSection.Name), "Property.ViewItem.Name");
                AppendBooleanEditor(p, vs, nameof(ViewSection.AreItemHeadersAligned), "ViewSection.AreItemHeadersAligned");
                AppendBooleanEditor(p, vs, nameof(ViewSection.IsHiddenWhenEmpty), "Property.ViewItem.IsHiddenWhenEmpty");
            });
            dsvf.AddPropertySection("!DesignerSettings.Properties.Layout", (p) => AppendStyleLayoutEditor(p, vs.Style));
        }
        #endregion
      }
}
