/*
 * Wraps a field view with an optional header, action box and error view, laying them out in a
 * SmartGrid according to a HeaderLocation. CreateHeaderPart turns header text into a styled Label.
 * The string overload of Create builds that label, lets an action box wrap it and passes it to
 * registerHeader, then hands off to the View overload, which builds the grid. A local function
 * sets the header margin, starting from the section default when addDefaultMargin is set. When
 * there is nothing to add, the input view is returned as it is.
 */
using System;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
    class HeaderedView
    {        
        /// <summary>
        /// StyleHeader matches the default styleName of CreateHeaderPart and of the string Create
        /// overload; the other two names are alternatives a caller can pass as styleName.
        /// </summary>
        public const string StyleHeader = "Header";
        public const string StyleSectionHeader = "SectionHeader";
        public const string StyleTabHeader = "TabHeader";

        /// <summary>
        /// Returns null for a null or empty header, so callers must handle the case where there is
        /// no label. An explicit styleContext overrides the named theme style.
        /// </summary>
        public static View CreateHeaderPart(string header,
                                                   string styleName = "Header",
                                                   StyleContext styleContext = null,
                                                   bool isTextSelectionEnabled = true)
        {
            if (string.IsNullOrEmpty(header))
                return null;

            // Text selection is on unless the caller turns it off.
            var text = new Label()
            {
                Text = header,
                IsTextSelectionEnabled = isTextSelectionEnabled
            };

            if (styleContext != null)
            {
                text.ApplyStyle(styleContext);
            }
            else
            {
                // The style is looked up by name in the theme that is current when the header is
                // created, so a later theme switch does not restyle an existing header.
                text.ApplyStaticStyle(ApplicationService.Browser.CurrentTheme.Styles[styleName]);
            }

            return text;
        }

        public static View Create(View view,
                                         string header,
                                         HeaderLocation hl = HeaderLocation.Top,
                                         LayoutSettings ls = null,
                                         string styleName = "Header",
                                         StyleContext styleContext = null,
                                         Action<View> registerHeader = null,
                                         View viewError = null,
                                         ActionBox headerActionBox = null,
                                         bool isTextSelectionEnabled = true,
                                         bool addDefaultMargin = false)
        {
            // With nothing to add, the original view is returned unwrapped.
            if (string.IsNullOrEmpty(header) &&
                viewError == null &&
                headerActionBox == null)
                return view;

            // Header text can be empty here when only viewError or headerActionBox was given;
            // headerView is then null.
            View headerView = CreateHeaderPart(header, styleName, styleContext, isTextSelectionEnabled);

            if (headerActionBox != null)
            {
                // The action box wraps the label and replaces it as the header, even when the
                // label is null.
                headerActionBox.Content = headerView;
                headerView = headerActionBox;
            }

            // registerHeader receives the final header, which is the action box when one was
            // given, and is not called when there is no header at all.
            if (headerView != null && registerHeader != null)
                registerHeader(headerView);

            // styleName and styleContext have already been applied to the label, so only layout
            // arguments are passed on.
            return Create(view, headerView, hl, ls, viewError, addDefaultMargin);
        }

        public static View Create(View view,
                                         View header,
                                         HeaderLocation hl,
                                         LayoutSettings ls = null,
                                         View viewError = null,
                                         bool addDefaultMargin = false)
        {
            // Returns the view unchanged when there is no header and no error view; otherwise the
            // view is wrapped in a SmartGrid.
            if (header == null &&
                viewError == null)
                return view;

            // Removes the default margin on the side facing the field, then adds the side-specific
            // gap, e.g. 4 px between a left header and its field.
            void SetHeaderMargin(Thickness add)
            {
                if (header == null)
                    return;

                // Thickness is a struct, so changing m below leaves DefaultItemMargin itself
                // unchanged.
                Thickness m = addDefaultMargin ?
                    DynamicView.Section.DefaultItemMargin :
                    new Thickness();

                // Only Above, Left and Right clear a side; Top, None and any other location keep
                // the whole starting margin.
                switch (hl)
                {
                    case HeaderLocation.Above:
                        m.Bottom = 0;
                        break;
                    case HeaderLocation.Left:
                        m.Right = 0;
                        break;
                    case HeaderLocation.Right:
                        m.Left = 0;
                        break;
                }

                // Example: a Left header with addDefaultMargin has its Right set to 0 and then to
                // 0 + 4, so it sits 4 px from the field and keeps the default on its other sides.
                m.Left += add.Left;
                m.Top += add.Top;
                m.Right += add.Right;
                m.Bottom += add.Bottom;

                header.Margin = m;
            }

            // Editors and HTML boxes ignore the caller's layout settings.
            if (ls == null || view is Editor || view is HtmlBox)
                ls = LayoutSettings.Default;

            var grid = new SmartGrid();


            // Each case builds the row and column definitions first and then places the children.
            // Children that are not moved stay in row 0, column 0.
            switch (hl)
            {
                case HeaderLocation.None:
                    grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = ls.ColumnWidth });
                    grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                    // None keeps only the header; the field and error view are dropped from the
                    // result.
                    view = null;
                    viewError = null;
                    SetHeaderMargin(new Thickness());
                    break;
                case HeaderLocation.Left:
                    // One row sized by ls.RowHeight. The header column auto-sizes and the field
                    // column takes ls.ColumnWidth. If there is no header, column 0 stays empty and
                    // takes no width.
                    grid.RowDefinitions.Add(new RowDefinition() { Height = ls.RowHeight });
                    grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = ls.ColumnWidth });
                    // A left header stays in column 0 by default, so only the view is moved.
                    Grid.SetColumn(view, 1);
                    SetHeaderMargin(new Thickness(0.0, 0.0, 4.0, 0.0));
                    if (viewError != null)
                    {
                        grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                        Grid.SetColumn(viewError, 2);
                    }
                    break;
                // Mirror of Left: the field stays in column 0 and the header moves to column 1.
                // The null check is needed because Grid.SetColumn is called on the header here.
                case HeaderLocation.Right:
                    grid.RowDefinitions.Add(new RowDefinition() { Height = ls.RowHeight });
                    grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = ls.ColumnWidth });
                    grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                    if (header != null)
                    {
                        Grid.SetColumn(header, 1);
                        SetHeaderMargin(new Thickness(4.0, 0.0, 0.0, 0.0));
                    }
                    // The error view goes in a third auto-width column after the header.
                    if (viewError != null)
                    {
                        grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                        Grid.SetColumn(viewError, 2);
                    }
                    break;
                // Covers Top, Above and any other value. The header sits in an auto-height row 0
                // and the field in row 1 with ls.RowHeight. An error view goes beside the field in
                // an extra auto column.
                default:
                    grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = ls.ColumnWidth });
                    grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                    grid.RowDefinitions.Add(new RowDefinition() { Height = ls.RowHeight });
                    SetHeaderMargin(new Thickness());
                    Grid.SetRow(view, 1);
                    if (viewError != null)
                    {
                        grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                        Grid.SetColumn(viewError, 1);
                        Grid.SetRow(viewError, 1);
                    }
                    break;
            }

            // Null children are skipped, so the header can be missing and, for None, the field and
            // error view are left out.
            if (header != null)
                grid.Children.Add(header);
            if (view != null)
                grid.Children.Add(view);
            if (viewError != null)
                grid.Children.Add(viewError);


            return grid;
        }
    }
}
