/*
 * Builds the designer's permission editors as grids of checkboxes bound to permission lists on
 * MobileObjectPermissionsViewModel rows. One BuildPermissions overload takes an object and shows
 * one row per role, split into a permissions section and a refusals section. The other takes a
 * role and shows one row per non-system object. Both paths fill their rows, add a Name column in
 * front and hand the result to BuildDesignPermissionsGrid, which maps each column name to a
 * checkbox that writes back through the row's indexer. AppendRolePermissionConfiguration
 * separately adds one three-state checkbox per role to a given layout.
 */
namespace Evdanex.AppStudio.Client.Designer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Runtime;
    using Client.Layouts;
    using Client.Views;
    using Model;
    using Xamarin.Forms;
    using static Client.Views.Common.DataGrid;

    using ViewModels;
    using Extensions;
    using AppStudio.Extensions;

    using Label = Client.Views.Label;
    using CheckBox = Client.Views.CheckBox;
    using StackLayout = Client.Layouts.StackLayout;

    /// <summary>
    /// Role & objects persmissions editor
    /// </summary>
    class PermissionsDesigner : CommonDesigner
    {
        public PermissionsDesigner(MobileHost mh) : base(mh)
        {
        }

        /// <summary>
        /// Builds the role-per-row grid for one object. With refusals true it takes roles with
        /// IsEverythingPermitted set and edits their Refusals list; otherwise it takes the other
        /// roles and edits their Permissions list.
        /// </summary>
        internal View BuildDesignPermissionsView(MobileObject moDesigner, bool refusals, bool showCRUD = true)
        {
            var permColumns = MobileObjectPermissionsViewModel.BuildColumns(moDesigner, MobileHost, showCRUD);
            // The Name column is placed at index 0 because BuildDesignPermissionsGrid renders
            // column 0 as the row's name label rather than as a checkbox.
            permColumns.Insert(0, new Column
            {
                MinWidth = 250.0,
                ColumnName = "Name",
            });

            var dane = new List<MobileObjectPermissionsViewModel>();

            foreach (var r in from r in DesignedApplication.Roles
                              where r.IsEverythingPermitted == refusals
                              orderby r.Name
                              select r)
                dane.Add(new MobileObjectPermissionsViewModel(this, moDesigner, r.Name, refusals ? r.Refusals : r.Permissions));

            return BuildDesignPermissionsGrid(permColumns, dane);
        }

        /// <summary>
        /// Used for building grid for permissions of MobilePermission list
        /// </summary>
        internal View BuildDesignPermissionsView(List<MobilePermission> permList)
        {
            // Builds the object-per-row grid for a single permission list, used for editing one
            // role. System objects are left out, and every row edits the same permList.
            var permColumns = MobileObjectPermissionsViewModel.BuildObjectColumns(MobileHost);
            permColumns.Insert(0, new Column
            {
                MinWidth = 250.0,
                ColumnName = "Name",
            });

            var dane = new List<MobileObjectPermissionsViewModel>();

            foreach (var o in from o in DesignedApplication.Objects
                              where o.IsSystem == false
                              orderby o.Name
                              select o)
                dane.Add(new MobileObjectPermissionsViewModel(this, o, o.Name, permList));

            return BuildDesignPermissionsGrid(permColumns, dane);
        }

        /// <summary>
        /// Lays out a header row plus one row per item. Column headers go in row 0, and data rows
        /// start at 1 in list order. Every checkbox is registered as an editor, and its changes are
        /// written straight into the item through its indexer.
        /// </summary>
        SmartGrid BuildDesignPermissionsGrid(List<Column> permColumns, List<MobileObjectPermissionsViewModel> dane)
        {
            var res = new SmartGrid();

            // Every column is sized to its content.
            for (int i = 0; i < permColumns.Count; i++)
                res.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            res.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            for (int c = 0; c < permColumns.Count; c++)
            {
                Column col = permColumns[c];
                var cell = BuildCellContainer(col, new Label
                {
                    Text = col.Header ?? "",
                    TextStyle = "Data",
                    LineBreakMode = LineBreakMode.NoWrap
                }, true, false, false);
                Grid.SetColumn(cell, c);
                res.Children.Add(cell);
            }

            int row = 1;
            foreach (var dataItem in dane)
            {
                res.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                for (int c = 0; c < permColumns.Count; c++)
                {
                    Column col = permColumns[c];
                    View child;
                    // Column 0 shows the item's name: the role name in the object grid or the
                    // object name in the role grid.
                    if (c == 0)
                    {
                        child = BuildCellContainer(col, new Label
                        {
                            Text = dataItem.Name,
                            TextStyle = "Data",
                            LineBreakMode = LineBreakMode.NoWrap
                        }, true, false, false);
                    }
                    else
                    {
                        var cell = new Border { Padding = DefaultCellPadding };

                        // Bracketed column names carry a permission index. For example, "[12]" has
                        // length 4, so Substring(1, 2) gives "12" and the cell binds to
                        // dataItem[12]. A bracketed name that is not an integer makes int.Parse
                        // throw a FormatException.
                        if (col.ColumnName.StartsWith("[") && col.ColumnName.EndsWith("]"))
                        {
                            var idx = int.Parse(col.ColumnName.Substring(1, col.ColumnName.Length - 2));
                            var cb = new CheckBox
                            {
                                IsChecked = dataItem[idx],
                            };
                            cb.WhenStateChanged.Subscribe(state =>
                            {
                                // Comparing with true turns any state other than true, including
                                // an indeterminate one, into false.
                                dataItem[idx] = state == true;
                            }).Stick(cb);
                            RegisterEditor(cb);
                            cell.Content = cb;
                        }
                        else if (col.ColumnName == "Special")
                        {
                            var sp = new StackLayout { Orientation = StackOrientation.Horizontal };
                            // The Special column holds one labelled checkbox per special
                            // permission of the item, laid out side by side. Each checkbox binds
                            // to the index that GetPermissionIdx returns for that special
                            // permission.
                            foreach (var specialPerm in dataItem.GetSpecialPermissions())
                            {
                                var idx = dataItem.GetPermissionIdx(MobilePermissionName.Special, specialPerm);
                                var cb = new CheckBox
                                {
                                    Text = specialPerm,
                                    IsChecked = dataItem[idx],
                                };
                                cb.WhenStateChanged.Subscribe(state =>
                                {
                                    dataItem[idx] = state == true;
                                }).Stick(cb);
                                RegisterEditor(cb);
                                sp.Children.Add(cb);
                            }

                            cell.Content = sp;
                        }
                        else
                        {
                            MobilePermissionName? pname = null;

                            // Only these four names map to a CRUD permission. Any other column
                            // name leaves pname null, so the cell stays an empty Border.
                            switch (col.ColumnName)
                            {
                                case "IsRead":
                                    pname = MobilePermissionName.Read;
                                    break;
                                case "IsCreate":
                                    pname = MobilePermissionName.Create;
                                    break;
                                case "IsDelete":
                                    pname = MobilePermissionName.Delete;
                                    break;
                                case "IsUpdate":
                                    pname = MobilePermissionName.Update;
                                    break;
                            }

                            if (pname.HasValue)
                            {
                                var idx = dataItem.GetPermissionIdx(pname.Value);
                                // A negative index also leaves the cell empty, with no checkbox.
                                if (idx >= 0)
                                {
                                    var cb = new CheckBox
                                    {
                                        IsChecked = dataItem[idx],
                                    };
                                    cb.WhenStateChanged.Subscribe(state =>
                                    {
                                        dataItem[idx] = state == true;
                                    }).Stick(cb);
                                    RegisterEditor(cb);
                                    cell.Content = cb;
                                }
                            }
                        }
                        child = cell;
                    }

                    Grid.SetColumn(child, c);
                    Grid.SetRow(child, row);
                    res.Children.Add(child);
                }
                row++;
            }

            return res;
        }

        /// <summary>
        /// Adds a section only when at least one role of that kind exists. If both exist, the
        /// permissions section comes first and a 20-unit spacer separates the two. With no roles,
        /// the result is an empty scrollable stack.
        /// </summary>
        public View BuildPermissions(MobileObject objPermissions, bool showCRUD)
        {
            var wnd = new StackLayout { Orientation = StackOrientation.Vertical };
            var empty = true;

            if (DesignedApplication.Roles.FirstOrDefault(x => x.IsEverythingPermitted == false) != null)
            {
                wnd.Children.Add(new Label
                {
                    Text = MobileHost.Translator["Obj.Role.Permissions"],
                    TextStyle = "SectionHeader",
                });

                wnd.Children.Add(BuildDesignPermissionsView(objPermissions, false, showCRUD));

                empty = false;
            }

            if (DesignedApplication.Roles.FirstOrDefault(x => x.IsEverythingPermitted == true) != null)
            {
                // The spacer is added only after a permissions section, so a refusals-only view
                // does not start with a gap.
                if (empty == false)
                    wnd.Children.Add(new SmartGrid
                    {
                        HeightRequest = 20.0,
                    });

                wnd.Children.Add(new Label
                {
                    Text = MobileHost.Translator["Obj.Role.Refusals"],
                    TextStyle = "SectionHeader",
                });

                wnd.Children.Add(BuildDesignPermissionsView(objPermissions, true, showCRUD));
            }

            return new ScrollView
            {
                Content = wnd,
                Orientation = ScrollOrientation.Both
            };
        }

        public View BuildPermissions(MobileUserRole objPermissions)
        {
            var wnd = new StackLayout { Orientation = StackOrientation.Vertical };
            // A role that permits everything is edited through its Refusals list, and any other
            // role through its Permissions list. The header text follows the same choice.
            var hdrText = objPermissions.IsEverythingPermitted ? "Obj.Role.Refusals" : "Obj.Role.Permissions";
            var permissions = objPermissions.IsEverythingPermitted ? objPermissions.Refusals : objPermissions.Permissions;
            wnd.Children.Add(new Label
            {
                Text = MobileHost.Translator[hdrText],
                TextStyle = "SectionHeader",
            });

            wnd.Children.Add(BuildDesignPermissionsView(permissions));

            return new ScrollView
            {
                Content = wnd,
                Orientation = ScrollOrientation.Both
            };
        }


        /// <summary>
        /// Adds one three-state checkbox per role to pRoles, ordered by role name. Each box starts
        /// with rpc.GetPermission for that role's name, and every state change, including the
        /// indeterminate one, goes to rpc.SetPermission with the role object. The box is also
        /// registered as an editor on cd.
        /// </summary>
        public static void AppendRolePermissionConfiguration(Layout<View> pRoles, MobileApplication app, IRolePermissionConfiguration rpc, CommonDesigner cd)
        {
            foreach (var role in app.Roles.OrderBy(r => r.Name).ToList())
            {
                var chb = new CheckBox
                {
                    Text = role.Name,
                    IsThreeState = true,
                };
                pRoles.Children.Add(chb);
                // The initial value is set before the subscription is made, so setting it is not a
                // user edit passed to the handler below.
                chb.IsChecked = rpc.GetPermission(role.Name);

                // copy loop variable
                var roleLocal = role;
                chb.WhenStateChanged.Subscribe(state =>
                {
                    rpc.SetPermission(roleLocal, state);
                }).Stick(chb);

                cd.RegisterEditor(chb);
            }
        }
    }
}
