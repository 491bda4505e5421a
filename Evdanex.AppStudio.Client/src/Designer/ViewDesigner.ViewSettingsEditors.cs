using System;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using System.Collections.Generic;
using Xamarin.Forms;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System.Linq;
using Evdanex.AppStudio.Client.Extensions;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Converters;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;
using Picker = Evdanex.AppStudio.Client.Views.Picker;

namespace Evdanex.AppStudio.Client.Designer
{
    public partial class ViewDesigner : CommonDesigner
    {

        public async void ConfigureQuickFind(MobileObject moDesigner)
        {
            var di = await MobileHost.Application.GetObject("Dialog.Lookup").CreateDataItemAsync(MobileHost);
            await di["ObjectName"].SetValueAsync(moDesigner.Name);
            var dpQuickFind = di.GetProperty("QuickFindProperties");

            // Only stored, non-virtual, non-filter properties of text or integer type are offered,
            // so the lookup never lists fields that cannot be matched by quick find.
            var r = await MobileHost.Data.GetDataAsync(new Model.Worker.GetDataRequest()
            {
                Query = new MobileQuery()
                {
                    ObjectName = "MADS:ObjectProperty",
                    Criteria = new Model.Filter()
                    {
                        Conditions = {
                            new FilterCondition("ObjectName", moDesigner.Name),
                            new FilterCondition("Type", FilterConditionOperator.In, new string[] { "Text","Integer","LongInteger" }),
                            new FilterCondition("IsFilter", MobileObjectProperty.SerializeValue(MobileObjectType.Boolean, (object)false)),
                            new FilterCondition("IsVirtual", MobileObjectProperty.SerializeValue(MobileObjectType.Boolean, (object)false)),
                            new FilterCondition("IsPersistent", MobileObjectProperty.SerializeValue(MobileObjectType.Boolean, (object)true))
                        }
                    }
                }
            }).ConfigureAwait(false);

            // ConfigureAwait(false) above means the rest of this method may continue off the UI
            // thread.
            var r1 = await r.ToListAsync();
            foreach (var qp in r1)
            {

                // Properties already named in QuickFindPropertyNames are preselected in the
                // lookup; any other result stays unselected but still listed.
                if (moDesigner.QuickFindPropertyNames.Contains((await qp.GetStringAsync("Name"))))
                    await dpQuickFind.AddReferenceToDataItemAsync(qp);
            }
            // The lookup's command writes the chosen names to the object (App's
            // SetQuickFindProperties handler) and then runs this action, which redraws the view.
            ActionSetQuickFindProperties = () =>
            {
                OnDesignViewChanged(false);
            };
            // The command action carries the object name so the system command can route the
            // result back to this object.
            MobileHost.Task.ShowLookup(dpQuickFind, MobileAction.BuildSystemCommandAction("SetQuickFindProperties", moDesigner.Name));
        }

#if OTHER_VERSION // opens a TableEdit view, a view type this model does not have; nothing calls it
        public void NavigateToDesignerEdit(MobileObject moDesigner)
        {
            NavigateToDesignedObjectView(moDesigner, MobileObjectViewType.TableEdit, null);
        }
#endif

        void PrepareDesignView(MobileObjectView mov, MobileObject obj, StackLayout p)
        {
            // Style names are shown translated through the "ViewStyle." key prefix while the raw
            // name is stored in StyleName.
            var picker = Picker.Create<string>(mov.GetAvailableStyles(), mov, "StyleName", false, sn => MobileHost.Translator["ViewStyle." + sn]);
            RegisterEditor(picker);
            picker.VerticalOptions = LayoutOptions.Center;
            p.Children.Add(Client.Views.HeaderedView.Create(picker, MobileHost.Translator["Property.ViewItem.Style"]));
            // Changing the style refreshes the designed view immediately.
            picker.SelectedIndexChanged += (s, e) => OnDesignViewChanged(false);

            // The filter limits tab panel placement to left, right or bottom; any other location
            // is not offered.
            AppendEnumEditor(p, mov, "TabPanelLocation", "TabPanelLocation", "Location.", new Func<ItemLocation, bool>(
                l => l == ItemLocation.Left || l == ItemLocation.Right || l == ItemLocation.Bottom
            ));
            // Tab panel alignment is restricted to centered or stretched.
            AppendEnumEditor(p, mov, "TabPanelAlignment", "TabPanelAlignment", "TextAlignment.", new Func<MobileStyleText.TextAlignmentEnum, bool>(
                l => l == MobileStyleText.TextAlignmentEnum.Center || l == MobileStyleText.TextAlignmentEnum.Justify
            ));
        }

        private async Task AppendEditorsAsync(StackLayout p, MobileObject obj, MobileObjectView mov)
        {
            // The caption switches between creating criteria and editing the existing condition,
            // depending on whether criteria exist yet.
            var b = new MobileButton()
            {
                Text = MobileHost.Translator[mov.ItemSubTypeCriteria == null ? "Criteria.Create" : "!FilterCondition"],
                VerticalOptions = LayoutOptions.Center,
                Command = DelegateCommand.CreateWeak(async (d) =>
                {
                    // An empty filter is created on first use so the condition editor always has a
                    // filter to edit.
                    if (mov.ItemSubTypeCriteria == null) mov.ItemSubTypeCriteria = new Filter();
                    await NavigateToMADSAsync(mov, obj.Name, "Condition");
                })
            };
            ConfigureAddEditButton(b, mov.ItemSubTypeCriteria != null);
            p.Children.Add(b);

            // Conversion is offered only for editable grid-row views (the ones the model converts)
            // that are not already pivot tables, so the columns tab is never added twice from here.
            if (!IsReadOnly && mov.ViewType == MobileObjectViewType.GridRow && !mov.IsPivotTable)
            {
                var bConvertToPivotTable = new MobileButton()
                {
                    Text = MobileHost.Translator["ConvertToPivotTable"],
                    VerticalOptions = LayoutOptions.Center,
                    SystemImage = SystemImage.DynamicQuery
                };
                bConvertToPivotTable.Command = DelegateCommand.CreateWeak((d) =>
                {
                    mov.ConvertToPivotTable(); OnDesignViewChanged();
                });
                p.Children.Add(bConvertToPivotTable);
            }

            // Tailoring rules apply only to views with a sub name.
            if (mov.SubName != null)
            {
                // The rule editor gets its own panel, added before the async fill so its position
                // among the editors is fixed.
                var spTailoringRule = new StackLayout();
                p.Children.Add(spTailoringRule);
                await AppendTailoringRuleAsync(spTailoringRule, () => mov.TailoringRule, v => mov.TailoringRule = v);
            }

        }

        void AppendMenuEditor(StackLayout p, MobileObjectView mov, MobileObject obj)
        {
            // Navigation path names are sorted alphabetically for the picker.
            List<string> sl = new List<string>(); sl.AddRange(obj.NavigationPaths.Select(np => np.Name).OrderBy(s => s));
            var picker = Picker.Create(sl, mov, nameof(mov.TapActionNavigationPath), false);
            p.Children.Add(Client.Views.HeaderedView.Create(picker, MobileHost.Translator["Property.ViewItem.TapActionNavigationPath"]));
        }

        /// <summary>
        /// The edit view hints apply to edit and form views, and to list views only when no edit
        /// or form view shares their name, so that such a view's hints are not duplicated.
        /// </summary>
        void AppendDesignerSettings_PrepareDesignView(ViewItem vi, MobileObject obj, StackLayout p, MobileObjectView mov)
        {
            //edit and form views, and list views without an edit or form view of the same name, get the edit view hints
            if (mov.ViewType == MobileObjectViewType.Edit || mov.ViewType == MobileObjectViewType.Form
                || (mov.ViewType == MobileObjectViewType.List && obj.Views.FirstOrDefault(v => v.Name == mov.Name && (v.ViewType == MobileObjectViewType.Edit || v.ViewType == MobileObjectViewType.Form)) == null))
            {
                ShowDesignerSettings_ViewHintSettings<EditViewHint>(p, mov.ViewHints, "ViewHint.EditViewHint", (pvh, vh) =>
                  {
                      AppendBooleanEditor(pvh, vh, "GoBackAfterCreate", "EditViewHint.GoBackAfterCreate", false);
                  });
            }

            AppendDesignerSettings_StylePanel(p, mov.Style);
        }

        void AppendSelectedTabStyleEditor(StackLayout p, MobileObjectView mov)
        {
            AppendDesignerSettings_StylePanel(p, mov.SelectedTabStyle);
        }

        void AppendTabStyleEditor(StackLayout p, MobileObjectView mov)
        {
            AppendDesignerSettings_StylePanel(p, mov.TabStyle);
        }

        void AppendViewStyleLayoutEditor(StackLayout p, MobileObjectView mov)
        {
            AppendStyleLayoutEditor(p, mov.Style);
        }
    }
}
