/*
 * Builds the designer view for editing a named style's conditional styles. The DataItem's Name is
 * resolved to a MobileStyle and to a base MobileObject, and each MobileConditionalStyle in the
 * style's list becomes one tab. A tab puts a style panel beside a criteria editor, a
 * required-property switch and role permissions. The tab control's save callback and the Add
 * button both call SaveChanges. The view is built only when both lookups succeed; otherwise the
 * caller gets null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Client.Builders;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer
{
    internal class ConditionalStyleDesigner: CommonDesigner
    {
        public ConditionalStyleDesigner(MobileHost mh) : base(mh) { }

        internal async Task<View> BuildDesignConditionalStyleViewAsync(DataItem diStyle)
        {
            string name = await diStyle.GetStringAsync("Name");
            // The style is looked up with int.MaxValue as the second argument, and the cast leaves
            // ms null for any other kind of item.
            object templateStyle = DesignedApplication.GetTemplateItem(name, int.MaxValue);
            MobileStyle ms = templateStyle as MobileStyle;
            if (ms != null)
            {
                // Get base view
                object templateBaseView = DesignedApplication.GetTemplateItem(name, 1);
                // The same name looked up with 1 must yield a MobileObject, and its Name is what
                // the criteria editor builds filters against.
                MobileObject mo = templateBaseView as MobileObject;
                if (mo != null)
                {
                    // A missing list is created here so the tab control and the Add command below
                    // always have a collection to read and extend.
                    if (ms.ConditionalStyles == null)
                    {
                        ms.ConditionalStyles = new List<MobileConditionalStyle>();
                    }

                    // Captured by the label lambda, which reads and then increments it on each
                    // call, so tabs get the translated style word followed by 1, 2, 3 in the order
                    // labels are requested.
                    int licznik = 1;

                    // Tab container
                    return ViewBuilder.CreateTabControlForCollection<MobileConditionalStyle>(MobileHost, ms.ConditionalStyles, true,
                        cs => $"{MobileHost.Translator["Object.Style"]} {licznik++}",    // Tab label
                        cs => // Tab control
                        {
                            // Tab
                            SmartGrid sg = new SmartGrid();

                            // There are three columns with a fixed 40-unit gap in the middle.
                            // Column 0 holds the style header and panel, and column 2 holds the
                            // criteria header and editors. Row 0 carries the headers and row 1 the
                            // content.
                            sg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                            sg.ColumnDefinitions.Add(new ColumnDefinition { Width = 40 });
                            sg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                            sg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                            sg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                            // Title
                            Evdanex.AppStudio.Client.Views.Label labelTitle = new Evdanex.AppStudio.Client.Views.Label { Text = MobileHost.Translator["Object.Style"], TextStyle = "SectionHeader" };
                            sg.Children.Add(labelTitle);

                            // Title - criteria
                            Evdanex.AppStudio.Client.Views.Label labelCriteria = new Evdanex.AppStudio.Client.Views.Label { Text = MobileHost.Translator["!Criteria"], TextStyle = "SectionHeader" };
                            SmartGrid.SetColumn(labelCriteria, 2);
                            sg.Children.Add(labelCriteria);

                            //Style
                            Evdanex.AppStudio.Client.Layouts.StackLayout slStyle = new Evdanex.AppStudio.Client.Layouts.StackLayout { Orientation = StackOrientation.Vertical };
                            SmartGrid.SetRow(slStyle, 1);
                            sg.Children.Add(slStyle);
                            // Edits cs.Style in place inside the left stack.
                            new ViewDesigner(MobileHost).AppendDesignerSettings_StylePanel(slStyle, cs.Style, false, true);

                            // Criteria
                            Evdanex.AppStudio.Client.Layouts.StackLayout slCriteria = new Evdanex.AppStudio.Client.Layouts.StackLayout { Orientation = StackOrientation.Vertical };
                            SmartGrid.SetColumn(slCriteria, 2);
                            SmartGrid.SetRow(slCriteria, 1);
                            sg.Children.Add(slCriteria);
                            AppendBooleanEditor(slCriteria, cs, "IsPropertyRequired", "Property.ViewItem.IsRequired", true);
                            // The getter and setter lambdas let the filter editor read and replace
                            // cs.Criteria directly on this conditional style.
                            slCriteria.Children.Add(new FilterDesigner(MobileHost, false, null, null).BuildDesignCriteriaView(mo.Name, null, () => cs.Criteria, f => cs.Criteria = f, false));

                            // Role settings go straight under the criteria. When cs has no role
                            // permission, they get their own stack, which is handed to
                            // AppendAdvancedSettings together with slCriteria.
                            Evdanex.AppStudio.Client.Layouts.StackLayout slRoles = slCriteria;
                            if (!cs.GetHasRolePermission())
                            {
                                slRoles = new Evdanex.AppStudio.Client.Layouts.StackLayout { Orientation = StackOrientation.Vertical };
                                ViewDesigner.AppendAdvancedSettings(MobileHost, slCriteria, slRoles);
                            }
                            AppendHeader(slRoles, MobileHost.Translator["Collection.Roles"], "Header");
                            PermissionsDesigner.AppendRolePermissionConfiguration(slRoles, DesignedApplication, cs, this);

                            // Scrolls both ways because the auto-sized columns can grow past the
                            // tab's bounds.
                            return new ScrollView { Content = sg, Orientation = ScrollOrientation.Both };
                        },
                        () => SaveChanges(),
                        a =>
                        {
                            // Add button
                            return new MobileButton
                            {
                                Text = MobileHost.Translator["!Menu.Add"],
                                MinimumWidthRequest = 200,
                                MinimumHeightRequest = 100,
                                Command = DelegateCommand.CreateWeak(_ =>
                                {
                                    // The new entry is added to the model and saved before a is
                                    // invoked with it, so the list already holds the item when a
                                    // runs.
                                    MobileConditionalStyle newMobileConditionalStyle = new MobileConditionalStyle();
                                    ms.ConditionalStyles.Add(newMobileConditionalStyle);
                                    SaveChanges();
                                    a(newMobileConditionalStyle);
                                })
                            };
                        },
                        false);
                }
            }
            // Reached when the name does not resolve to a MobileStyle or the base item is not a
            // MobileObject.
            return null;
        }
    }
}
