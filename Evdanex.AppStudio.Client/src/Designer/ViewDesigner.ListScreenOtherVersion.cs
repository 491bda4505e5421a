/*
 * Builds the designer's preview blocks for a mobile object's list screen. Most
 * BuildDesignTemplateListAsync_* methods follow one pattern: look up one view of the object by
 * view type (and sometimes by name), render a preview of it, and wrap the preview in a design
 * element. That element carries a translated caption, a color, a state flag and a tap action that
 * opens the view for editing. The list variant changes the caption and background for schedule
 * view names, and the tile variants set margins and sizes so they stack together.
 * BuildCollectionDesignerForObject builds a header and settings panel that edit the object's
 * HeaderStyle, while the quick-find builder returns a search bar tied to the quick-find property
 * list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Views.Internal;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Threading;
using SkiaSharp;
using Xamarin.Forms;
using Label = Evdanex.AppStudio.Client.Views.Label;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Designer
{
    public partial class ViewDesigner : CommonDesigner
    {
        /// <summary>
        /// Looks up the View-type view by ViewName and previews it. Tapping the element opens that
        /// same named view.
        /// </summary>
        protected override async Task<View> BuildDesignTemplateListAsync_view(MobileObject moDesigner, string ViewName)
        {
            View vdeView = null;
            var mov = moDesigner.GetView(MobileObjectViewType.View, ViewName);
            vdeView = await BuildDesignPreviewAsync(mov, moDesigner);

            // A missing view is flagged NotConfigured; when the view exists, 0 is passed as the
            // state, which sets no designer state.
            return BuildViewDesignElement(MobileHost.Translator["MobileObjectViewType.View"], Color.LightSteelBlue, mov== null ? DesignerState.NotConfigured : 0, vdeView, () =>
            {
                NavigateToDesignedObjectView(moDesigner, MobileObjectViewType.View, ViewName);
            });
        }

        /// <summary>
        /// The filter view is looked up without a name. When it is missing it is flagged Optional,
        /// not NotConfigured as the other blocks are.
        /// </summary>
        protected override async Task<View> BuildDesignTemplateListAsync_filter(MobileObject moDesigner)
        {
            View vdeView = null;
            var mov = moDesigner.GetView(MobileObjectViewType.Filter, null);
            vdeView = await BuildDesignPreviewAsync(mov, moDesigner);

            return BuildViewDesignElement(MobileHost.Translator["MobileObjectViewType.Filter"], Color.WhiteSmoke, mov==null? DesignerState.Optional : 0, vdeView, () =>
            {
                NavigateToDesignedObjectView(moDesigner, MobileObjectViewType.Filter);

            });
        }

        protected override async Task<View> BuildDesignTemplateListAsync_list(string viewName, MobileObject moDesigner)
        {
            View vdeView = null;
            var mov = moDesigner.GetView(MobileObjectViewType.List, viewName);
            vdeView = await BuildDesignPreviewAsync(mov, moDesigner);


            // Starts from the generic list caption, and the switch replaces it only for the six
            // schedule view names. For example, ScheduleAppointmentWeekView becomes "<appointment
            // caption> (<Week caption>)", while ScheduleAppointment gets the bare appointment
            // caption. Any other name keeps the list caption.
            string stid = MobileHost.Translator["MobileObjectViewType.List"];
            switch (viewName)
            {
                case MobileConstants.ScheduleAppointment:
                    stid = AddMonthView(null);
                    break;
                case MobileConstants.ScheduleAppointmentDayView:
                    stid = AddMonthView("!Menu.View.Day");
                    break;
                case MobileConstants.ScheduleAppointmentWeekView:
                    stid = AddMonthView("!Menu.View.Week");
                    break;
                case MobileConstants.ScheduleAppointmentMonthView:
                    stid = AddMonthView("!Menu.View.Month");
                    break;
                case MobileConstants.ScheduleAppointmentDayHeader:
                    stid = MobileHost.Translator["MobileObjectViewType.List.Appointment.DayHeader"];
                    break;
                case MobileConstants.ScheduleAppointmentGantt:
                    stid = MobileHost.Translator["MobileObjectViewType.List.GanttChart"];
                    break;
            }

            
            var element = BuildViewDesignElement(stid, Color.LightSteelBlue, mov == null ? DesignerState.NotConfigured : 0, vdeView, () =>
            {
                NavigateToDesignedObjectView(moDesigner, MobileObjectViewType.List, viewName);


            });

            // The same six schedule names override the LightSteelBlue passed above with the system
            // background color, so they render with that color instead.
            switch (viewName)
            {
                case MobileConstants.ScheduleAppointment:
                case MobileConstants.ScheduleAppointmentDayView:
                case MobileConstants.ScheduleAppointmentWeekView:
                case MobileConstants.ScheduleAppointmentMonthView:
                case MobileConstants.ScheduleAppointmentDayHeader:
                case MobileConstants.ScheduleAppointmentGantt:




                    {
                        element.BackgroundColor = MobileView.SystemBackgroundColor.GetColor(null);
                        break;
                    }
            }



            // List blocks get a fixed height of 100 and a minimum width of 100, and are anchored
            // to the top so they do not stretch vertically.
            element.HeightRequest = 100;
            element.MinimumWidthRequest = 100;
            element.VerticalOptions = LayoutOptions.Start;

            return element;

            // Local helper for the four appointment captions. With a null tidComment it returns
            // only the translated appointment text; otherwise it appends the translated qualifier
            // in parentheses, e.g. "!Menu.View.Day" adds " (<Day caption>)".
            string AddMonthView(string tidComment)
            {
                string ss = MobileHost.Translator["MobileObjectViewType.List.Appointment"];
                if (tidComment != null)
                    ss += " (" + MobileHost.Translator[tidComment] + ")";
                return ss;
            }
        }

        protected override async Task<View> BuildDesignTemplateListAsync_tile_header(MobileObject moDesigner)
        {
            View vdeView = null;
            var mov = moDesigner.GetView(MobileObjectViewType.TileHeader, null);
            vdeView = await BuildDesignPreviewAsync(mov, moDesigner);

            // Uses the header is LightGray, and its margin has no bottom edge. The tiles below use
            // Thickness(5,0,5,5) with no top edge, so the header and tiles meet without a gap.
            var element = BuildViewDesignElement(MobileHost.Translator["MobileObjectViewType.TileHeader"], Color.LightGray, mov == null? DesignerState.NotConfigured : 0, vdeView, () =>
            {
                NavigateToDesignedObjectView(moDesigner, MobileObjectViewType.TileHeader);

            });
            element.Margin = new Thickness(5, 5, 5, 0);
            return element;
        }

        /// <summary>
        /// vt starts as TileMaximized and ends up holding the type of the view actually previewed,
        /// so a tap opens what was shown.
        /// </summary>
        protected override async Task<View> BuildDesignTemplateListAsync_tile_maximized(MobileObject moDesigner)
        {
            MobileObjectViewType vt = MobileObjectViewType.TileMaximized;
            View vdeView = null;
            var mov = moDesigner.GetView(MobileObjectViewType.TileMaximized, null);

            // When no TileMaximized view exists, the object's View-type view is previewed in its
            // place.
            if (mov == null)
                mov = moDesigner.GetView(MobileObjectViewType.View, null);


            // In the fallback case vt becomes the View type. If neither view exists, vt stays
            // TileMaximized and the block is flagged NotConfigured.
            if (mov != null)
                vt = mov.ViewType;


            vdeView = await BuildDesignPreviewAsync(mov, moDesigner);

            var element = BuildViewDesignElement(MobileHost.Translator["MobileObjectViewType.TileMaximized"], Color.LightSteelBlue, mov == null? DesignerState.NotConfigured : 0, vdeView, () =>
            {
                NavigateToDesignedObjectView(moDesigner, vt);

            });
            element.Margin = new Thickness(5, 0, 5, 5);
            return element;
        }

        protected override async Task<View> BuildDesignTemplateListAsync_tile(MobileObject moDesigner)
        {
            View vdeView = null;
            var mov = moDesigner.GetView(MobileObjectViewType.Tile, null);


            vdeView = await BuildDesignPreviewAsync(mov, moDesigner);

            var element = BuildViewDesignElement(MobileHost.Translator["MobileObjectViewType.Tile"], Color.LightSteelBlue, mov == null? DesignerState.NotConfigured : 0, vdeView, () =>
            {
                NavigateToDesignedObjectView(moDesigner, MobileObjectViewType.Tile);
            });
            element.Margin = new Thickness(5, 0, 5, 5);
            return element;
        }

        protected override async Task<View> BuildDesignTemplateListAsync_tile_minimized(MobileObject moDesigner)
        {
            View vdeView = null;
            var mov = moDesigner.GetView(MobileObjectViewType.TileMinimized, null);
            vdeView = await BuildDesignPreviewAsync(mov, moDesigner);

            var element = BuildViewDesignElement(MobileHost.Translator["MobileObjectViewType.TileMinimized"], Color.LightSteelBlue, mov == null? DesignerState.NotConfigured : 0, vdeView, () =>
            {
                NavigateToDesignedObjectView(moDesigner, MobileObjectViewType.TileMinimized);
            });
            element.Margin = new Thickness(5, 0, 5, 5);
            // The minimized tile has a fixed size of 200 by 80, unlike the other tiles, which only
            // set margins.
            element.WidthRequest = 200;
            element.HeightRequest = 80;
            return element;
        }

        protected override void BuildCollectionDesignerForObject(ViewModels.DesignerHeaderCollection dhc, MobileObject moDesigner, string header)
        {
            Label tbName;
            Label tbSub;


            // The header builder returns the layout and fills tbName and tbSub through out
            // parameters. objUpdate later rewrites these two labels.
            StackLayout gObject = BuildDesignerForObject_ListHeader(moDesigner, out tbName, out tbSub);

            // Sets the translated collection name, the sub-object count and the header style on
            // the labels. For example, three sub-objects gives "Sub-objects: 3".
            var objUpdate = new Action(() =>
            {
                tbName.Text = DesignedHost.Translator[moDesigner.tidDisplayCollectionName];
                tbSub.Text = string.Format("Sub-objects: {0}", moDesigner.SubObjects.Count);

                tbName.ApplyStyle(moDesigner.HeaderStyle.WithDesigner(this, DesignedHost, "CollectionHeader"), DesignedHost, gObject);

            });

            // objUpdate runs only when DesignerPropertyChanged fires. It is not called here, so
            // the labels show what BuildDesignerForObject_ListHeader set until the first change.
            moDesigner.DesignerPropertyChanged += (s, e) => objUpdate();

            DesignerSettingsViewFragment DesignerSettingsViewFragment = GetDesignerSettingsViewFragment();

            // The Appearance section takes two builders (content and style panels) plus a true
            // flag. The Layout section has one builder and null for the second.
            DesignerSettingsViewFragment.AddPropertySection("!DesignerSettings.Properties.Appearance", (p) => BuildObjectDesigner_AppearancePanel(p), (p) => BuildDesignerSettings_StylePanel(p), true);
            DesignerSettingsViewFragment.AddPropertySection("!DesignerSettings.Properties.Layout", (p) => BuildDesignerSettings_LayoutPanel(p), null);
            // The fragment's element is shown inside dhc under the given header.
            BuildDesignerForObject_ShowSettings(dhc, DesignerSettingsViewFragment.Element, header, true);

            void BuildObjectDesigner_AppearancePanel(StackLayout p)
            {
                // Shows the object's name as a read-only data label above the editors, with 20
                // units of space below it.
                p.Children.Add(new Label() { Text = moDesigner.Name, TextStyle = "Data", Margin = new Thickness(0, 0, 0, 20) });

                // Editors are bound by property name through nameof, so renaming a property on
                // MobileObject updates these bindings.
                AppendTidEditor(p, moDesigner, nameof(MobileObject.tidDisplayCollectionName), "Obj.Object.tidDisplayCollectionName");
                AppendTidEditor(p, moDesigner, nameof(MobileObject.tidDisplayName), "Property.ViewItem.tidDisplayName");


                AppendBooleanEditor(p, moDesigner, nameof(MobileObject.IsRecordCountVisible), "Obj.Object.IsRecordCountVisible");
                AppendBooleanEditor(p, moDesigner, nameof(MobileObject.IsOrderVisible), "Obj.Object.IsOrderVisible");
            }

            void BuildDesignerSettings_StylePanel(StackLayout p)
            {
                // The style and layout panels both edit moDesigner.HeaderStyle, the same style
                // objUpdate applies to tbName.
                AppendDesignerSettings_StylePanel(p, moDesigner.HeaderStyle, true, true);
            }

            void BuildDesignerSettings_LayoutPanel(StackLayout p)
            {
                AppendStyleLayoutEditor(p, moDesigner.HeaderStyle);
            }


        }

        protected override async Task<View> BuildDesignTemplateListAsync_tile_empty(MobileObject moDesigner)
        {
            View vdeView = null;
            var mov = moDesigner.GetView(MobileObjectViewType.TileEmpty, null);
            vdeView = await BuildDesignPreviewAsync(mov, moDesigner);

            // The empty tile uses the same 5,0,5,5 margin as the other tiles. Here it is applied
            // through Set on the returned element.
            return BuildViewDesignElement(MobileHost.Translator["MobileObjectViewType.TileEmpty"], Color.LightSteelBlue, mov == null? DesignerState.NotConfigured : 0, vdeView, () =>
            {
                NavigateToDesignedObjectView(moDesigner, MobileObjectViewType.TileEmpty);
            }).Set((a) =>
            {
                a.Margin = new Thickness(5, 0, 5, 5);
            });
        }

        protected override async Task<View> BuildDesignTemplateListAsync_quickfind(MobileObject moDesigner)
        {
            await Task.Delay(0);

            // One error collection is shared by every form command below and by the property
            // panel, and is refreshed after the section is added.
            MobileCompilerErrors mce = new MobileCompilerErrors(null);

            // The initial placeholder is each quick-find property's translated header, joined with
            // ", ". An empty list gives an empty string, which becomes a null placeholder.
            var mp = moDesigner.QuickFindPropertyNames.Select((pn) => MobileHost.Translator[moDesigner.GetProperty(pn, false).GetPropertyTidHeader()]).ToJoinedString(", ");
            var sb = new LasSearchBar() { HorizontalOptions = LayoutOptions.Fill, Text = null, Placeholder = mp.Length > 0 ? mp : null };
            // Each time the bar gains focus, the QuickFind view's preview is rebuilt and swapped
            // into the settings fragment's editor area.
            sb.Focused += async (s, e) =>
            {
                View qf_data = null;
                qf_data = await BuildDesignPreviewAsync(moDesigner.GetView(MobileObjectViewType.QuickFind, null), moDesigner);
                GetDesignerSettingsViewFragment().ReplaceEditor(qf_data);
            };
            sb.Text = null;

            void fnUpdate()
            {
                // The placeholder is recomputed through SmartDispatcher. This version uses
                // DesignedHost's translator and the "!*" header lookup, unlike the initial value
                // set above.
                SmartDispatcher.BeginInvoke(() =>
                {
                    var placeholder = string.Join(", ", moDesigner.QuickFindPropertyNames.Select((pn) => DesignedHost.Translator[ViewItemData.GetPropertyTidHeader("!*", moDesigner.GetProperty(pn, false))]));
                    sb.Placeholder = placeholder.Length > 0 ? placeholder : null;
                });
            }
            // Adding, removing or reordering quick-find properties re-runs fnUpdate. The direct
            // call after the subscription sets the placeholder once at build time.
            moDesigner.QuickFindPropertyNames.CollectionChanged += (s, e) => fnUpdate();
            fnUpdate();


            // Builds the quick-find property section with its command list. The array order, with
            // separators between groups, is the order the commands are handed to the panel
            // builder.
            void fnRefresh()
            {
                ICommand[] icall;
                // The same trash command instance goes both into the array and into its own
                // argument of BuildDesignerForPropertyByPanel.
                var tbc = new LasTrashButtonCommand(this, moDesigner);
                icall = new ICommand[]
                    {
                        new LasDesignerFormCommand(this, moDesigner, mce),
                        new LasDesignerFormDeleteHandler(moDesigner, () =>
                        {
                            // After deletion the designer moves to the object's View-type view.
                            NavigateToDesignedObjectView(moDesigner, MobileObjectViewType.View);
                        }, null),
                        new LasDesignerFormSeparatorCommand(this, moDesigner, mce),
                        new LasDesignerFormFocusCommand(this, moDesigner, mce),
                        new LasDesignerFormSeparatorCommand(this, moDesigner, mce),
                        new LasDesignerFormChangeIdentityPropertyCommand(this, moDesigner, mce),
                        new LasDesignerFormSeparatorCommand(this, moDesigner, mce),
                        new LasDesignerFormMoveCommand(this, moDesigner, mce, LasDesignerFormMoveCommand.MoveType.Up),
                        new LasDesignerFormMoveCommand(this, moDesigner, mce, LasDesignerFormMoveCommand.MoveType.Down),
                        new LasDesignerFormSeparatorCommand(this, moDesigner, mce),
                        new LasDesignerFormHideCommand(this, moDesigner, mce),
                        new LasDesignerFormSeparatorCommand(this, moDesigner, mce),
                        tbc,
                    };




                // The panel list has a single entry: the object's QuickFind property panel.
                List<MobileObjectPropertyPanel> l = new List<MobileObjectPropertyPanel>()
                {
                    (moDesigner.GetProperty(MobileObjectPropertyPanel.QuickFind)),
                };

                View vde = BuildDesignerForPropertyByPanel(mce, moDesigner, l, tbc, icall, null, false);

                GetDesignerSettingsViewFragment().AddPropertySection(vde);

                // The UI is refreshed after the section is added, so errors gathered while
                // building the panel are shown with it.
                mce.RefreshUI();

            }


            // fnRefresh runs once here and is not attached to any event in this method.
            fnRefresh();
            // The search bar itself is the design template returned for quick-find.
            return sb;
        }
    }
}
