/*
 * Works out grid sizing and scroll direction for a view. LayoutSettings turns auto-width and
 * auto-height flags into Auto or Star grid lengths. GetDefaultScrollOrientation combines these
 * with a style's layout alignment into a ScrollSettings holding a preferred orientation.
 * ScrollSettings.GetScrollOrientation then turns off scrolling on any axis where a view tab's grid
 * layouts use star-sized columns or rows. GetPadding reserves room for scrollbars except on
 * Android and iOS. Equality and hashing depend only on the two flags.
 */
using System.Linq;
using Xamarin.Forms;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Client.Views.Common
{
    public class LayoutSettings
    {
        public class ScrollSettings
        {
            public ScrollOrientation? DefaultScrollOrientation { get; set; }
            public GridLength ColumnWidth { get; set; }
            public GridLength RowHeight { get; set; }

            /// <summary>
            /// Returns null when no default orientation is set. Only sections whose first layout is
            /// a GridLayout are examined, and scanning stops once both a star column and a star row
            /// have been found.
            /// </summary>
            public ScrollOrientation? GetScrollOrientation(ViewTab vt)
            {
                var so = DefaultScrollOrientation;
                if (!so.HasValue)
                {
                    return null;
                }
                bool hasStarColumn = false;
                bool hasStarRow = false;

                foreach (var vs in vt.ViewSections)
                {
                    if (hasStarColumn && hasStarRow)
                    {
                        break;
                    }
                    var gl = vs.Layouts.FirstOrDefault() as GridLayout;
                    if (gl == null)
                    {
                        continue;
                    }
                    int maxColumns = 0;
                    int maxRows = 0;
                    foreach (var vi in vs.ViewItems)
                    {
                        var h = vi.GetViewHint<GridLayoutHint>();
                        if (h != null)
                        {
                            // The extent reached by items decides how many tracks are checked.
                            // Example: Column 1 with ColumnSpan 2 gives maxColumns 3, so columns 0
                            // to 2 are tested.
                            int i = h.Column + h.ColumnSpan;
                            if (maxColumns < i)
                            {
                                maxColumns = i;
                            }
                            int j = h.Row + h.RowSpan;
                            if (maxRows < j)
                            {
                                maxRows = j;
                            }
                        }
                    }
                    if (!hasStarColumn)
                    {
                        for (int i = 0; i < maxColumns; i++)
                        {
                            if (gl.GetColumnDefinition(i).IsStar)
                            {
                                hasStarColumn = true;
                                break;
                            }
                        }
                    }
                    if (!hasStarRow)
                    {
                        for (int j = 0; j < maxRows; j++)
                        {
                            if (gl.GetRowDefinition(j).IsStar)
                            {
                                hasStarRow = true;
                                break;
                            }
                        }
                    }
                }

                // A star track along an axis turns off scrolling on that axis. Horizontal with a
                // star column becomes Neither, and Both keeps only the axis without star tracks.
                // Neither passes through unchanged.
                switch (so)
                {
                    case ScrollOrientation.Horizontal:
                        if (hasStarColumn)
                        {
                            so = ScrollOrientation.Neither;
                        }
                        break;
                    case ScrollOrientation.Vertical:
                        if (hasStarRow)
                        {
                            so = ScrollOrientation.Neither;
                        }
                        break;
                    case ScrollOrientation.Both:
                        if (hasStarColumn && hasStarRow)
                        {
                            so = ScrollOrientation.Neither;
                        }
                        else if (hasStarColumn)
                        {
                            so = ScrollOrientation.Vertical;
                        }
                        else if (hasStarRow)
                        {
                            so = ScrollOrientation.Horizontal;
                        }
                        break;
                }

                return so;
            }

            /// <summary>
            /// Returns zero on Android and iOS. Elsewhere it adds 16 units on the right for
            /// Vertical, at the bottom for Horizontal, and on both sides for Both. Neither gives
            /// zero.
            /// </summary>
            public Thickness GetPadding(ScrollOrientation so)
            {
                var thickness = new Thickness(0);
                if (Device.RuntimePlatform == Device.Android
                    || Device.RuntimePlatform == Device.iOS)
                {
                    return thickness;
                }
                switch (so)
                {
                    case ScrollOrientation.Vertical:
                        thickness = new Thickness(0, 0, 16, 0) ;
                        break;
                    case ScrollOrientation.Horizontal:
                        thickness = new Thickness(0, 0, 0, 16);
                        break;
                    case ScrollOrientation.Both:
                        thickness = new Thickness(0, 0, 16, 16);
                        break;
                }
                return thickness;
            }
        }

        /// <summary>
        /// Shared instance with both flags false, so it yields Star for both lengths.
        /// </summary>
        public static LayoutSettings Default { get; } = new LayoutSettings();
        public bool IsAutoWidth { get; set; }
        public bool IsAutoHeight { get; set; }

        /// <summary>
        /// Star unless IsAutoWidth is set.
        /// </summary>
        public GridLength ColumnWidth
        {
            get
            {
                return (IsAutoWidth) ? GridLength.Auto : GridLength.Star;
            }
        }

        /// <summary>
        /// Star unless IsAutoHeight is set.
        /// </summary>
        public GridLength RowHeight
        {
            get
            {
                return (IsAutoHeight) ? GridLength.Auto : GridLength.Star;
            }
        }

        /// <summary>
        /// An explicit style layout alignment overrides the Auto flags. Stretch gives star
        /// sizing, anything else gives Auto. A star row height gives Vertical, a star column width
        /// gives Horizontal, both give Both, and neither leaves the orientation null.
        /// </summary>
        public ScrollSettings GetDefaultScrollOrientation(MobileStyle viewStyle)
        {
            var ss = new ScrollSettings
            {
                RowHeight = RowHeight,
                ColumnWidth = ColumnWidth
            };

            // viewStyle must not be null. A null Layout keeps the lengths derived from the flags.
            var layout = viewStyle.Layout;
            if (layout != null)
            {
                switch (layout.VerticalAlignment)
                {
                    case MobileStyleLayout.VerticalAlignmentEnum.Stretch:
                        ss.RowHeight = GridLength.Star;
                        break;
                    default:
                        ss.RowHeight = GridLength.Auto;
                        break;
                }
                switch (layout.HorizontalAlignment)
                {
                    case MobileStyleLayout.HorizontalAlignmentEnum.Stretch:
                        ss.ColumnWidth = GridLength.Star;
                        break;
                    default:
                        ss.ColumnWidth = GridLength.Auto;
                        break;
                }
            }

            // Example: IsAutoWidth true, IsAutoHeight false and no style layout give Auto columns
            // and Star rows, so the orientation is Vertical. Two Auto lengths leave
            // DefaultScrollOrientation null.
            if (ss.RowHeight.IsStar || ss.ColumnWidth.IsStar)
            {
                if (ss.RowHeight.IsStar)
                {
                    if (ss.ColumnWidth.IsStar)
                    {
                        ss.DefaultScrollOrientation = ScrollOrientation.Both;
                    }
                    else
                    {
                        ss.DefaultScrollOrientation = ScrollOrientation.Vertical;
                    }
                }
                else if (ss.ColumnWidth.IsStar)
                {
                    ss.DefaultScrollOrientation = ScrollOrientation.Horizontal;
                }
            }

            return ss;
        }

        /// <summary>
        /// Instances with the same two flags are equal whatever their identity.
        /// </summary>
        public override bool Equals(object obj)
        {
            var obj2 = obj as LayoutSettings;
            return obj2 != null
                && obj2.IsAutoHeight == IsAutoHeight
                && obj2.IsAutoWidth == IsAutoWidth;
        }

        public override int GetHashCode()
        {
            // Since true hashes to 1 and false to 0, the results range from 0 to 3. For example,
            // width true and height true give 3.
            return IsAutoWidth.GetHashCode() | (IsAutoHeight.GetHashCode() << 1);
        }
    }
}
