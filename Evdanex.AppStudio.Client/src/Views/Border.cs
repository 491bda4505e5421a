/*
 * Border draws a solid border around a child view by placing it in a grid whose outer rows and
 * columns have the border's thicknesses and filling those cells with BoxViews of the border color.
 * The setters do not rebuild directly: each calls Execute on a DelayedTaskAggregator that runs
 * BuildView with a 50 ms delay, and the constructor requests one initial build. BuildView compares
 * the current color, thickness and child with the values it last built and returns early if none
 * changed. When every side is zero, the child is shown directly without a grid.
 */
using System;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Threading;
using Xamarin.Forms;

// ReSharper disable SuggestVarOrType_SimpleTypes

namespace Evdanex.AppStudio.Client.Views
{
    public partial class Border : ContentView
    {
        /// <summary>
        /// The _last fields record what the most recent BuildView produced, so a repeated request
        /// with unchanged values does nothing.
        /// </summary>
        private Color _borderColor;
        private Color _lastBorderColor;
        private Thickness _borderThickness;
        private View _content;
        private readonly DelayedTaskAggregator _dtaInvalidateView;
        private Thickness _lastBorderThickness;        
        private View _lastChild;

        public Color BorderColor
        {
            get => _borderColor;
            set
            {
                if (_borderColor == value)
                {
                    return;
                }
                _borderColor = value;
                _dtaInvalidateView.Execute();
            }
        }

        public Thickness BorderThickness
        {
            get => _borderThickness;
            set
            {
                if (_borderThickness == value)
                {
                    return;
                }
                _borderThickness = value;
                _dtaInvalidateView.Execute();
            }
        }


        /// <summary>
        /// Content hides ContentView.Content. The assigned view becomes a child of the generated
        /// grid, or the base content itself when there is no border.
        /// </summary>
        public new View Content
        {
            get => _content;
            set
            {
                if (_content == value)
                {
                    return;
                }
                _content = value;
                _dtaInvalidateView.Execute();
            }
        }

        public Border()
        {
            // Setter changes are not applied immediately. BuildView runs through this aggregator,
            // so the visible border follows property changes only after its 50 ms delay.
            _dtaInvalidateView = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(50), () =>
            {
                BuildView();
            }, true);

            // The initial request builds the view even if no property is ever set. With the
            // default zero thickness and no child, the base content ends up null.
            _dtaInvalidateView.Execute();
        }
        private void BuildView()
        {

            var borderColor = BorderColor;
            var borderThickness = BorderThickness;
            var child = Content;
            if (_lastBorderColor == borderColor && _lastBorderThickness == borderThickness && _lastChild == child)
            {
                return;
            }

            _lastBorderColor = borderColor;
            _lastBorderThickness = borderThickness;
            _lastChild = child;

            // The old content is detached before the child may be added to a new grid.
            base.Content = null;

            // Each box requests zero size, so it takes exactly its grid cell. Its color is read
            // from BorderColor when it is built.
            View createBox(int row, int column)
            {
                var box = new BoxView
                {
                    WidthRequest = 0,
                    HeightRequest = 0,
                    Color = this.BorderColor
                };


                Grid.SetRow(box, row);
                Grid.SetColumn(box, column);
                return box;
            }


            View view;
            if (borderThickness.Left > 0 || borderThickness.Top > 0 || borderThickness.Right > 0 || borderThickness.Bottom > 0)
            {
                var viewContainer = new SmartGrid();

                if (borderThickness.Left > 0)
                {
                    // For example, Thickness(2,0,3,1) gives columns [2, *, 3] and rows [*, 1],
                    // with the star column and row holding the child.
                    viewContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = borderThickness.Left });
                }
                viewContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                if (borderThickness.Right > 0)
                {
                    viewContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = borderThickness.Right });
                }

                if (borderThickness.Top > 0)
                {
                    viewContainer.RowDefinitions.Add(new RowDefinition { Height = borderThickness.Top });
                }
                viewContainer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                if (borderThickness.Bottom > 0)
                {
                    viewContainer.RowDefinitions.Add(new RowDefinition { Height = borderThickness.Bottom });
                }

                // These are the indices of the star column and row. They are 1 when a left or top
                // border column or row exists, and 0 otherwise.
                var FirstColIndex = borderThickness.Left > 0 ? 1 : 0;
                var FirstRowIdx = borderThickness.Top > 0 ? 1 : 0;
                if (child != null)
                {
                    Grid.SetColumn(child, FirstColIndex);
                    Grid.SetRow(child, FirstRowIdx);
                    viewContainer.Children.Add(child);
                }


                // The top row gets a corner box for each existing side column plus a box over the
                // content column, so corners are filled too.
                if (borderThickness.Top > 0)
                {
                    if (borderThickness.Left > 0)
                    {
                        viewContainer.Children.Add(createBox(0, 0));
                    }
                    viewContainer.Children.Add(createBox(0, FirstColIndex));
                    if (borderThickness.Right > 0)
                    {
                        viewContainer.Children.Add(createBox(0, 1 + FirstColIndex));
                    }
                }


                // Side boxes span only the content row, because the corners are drawn by the top
                // and bottom rows. In the example, the left box is at (0,0) and the right box at
                // (0,2).
                if (borderThickness.Left > 0)
                {
                    viewContainer.Children.Add(createBox(FirstRowIdx, 0));
                }
                if (borderThickness.Right > 0)
                {
                    viewContainer.Children.Add(createBox(FirstRowIdx, 1 + FirstColIndex));
                }


                if (borderThickness.Bottom > 0)
                {
                    if (borderThickness.Left > 0)
                    {
                        viewContainer.Children.Add(createBox(1 + FirstRowIdx, 0));
                    }
                    // The bottom row is 1 + FirstRowIdx. In the example, this gives boxes at
                    // (1,0), (1,1) and (1,2).
                    viewContainer.Children.Add(createBox(1 + FirstRowIdx, FirstColIndex));

                    if (borderThickness.Right > 0)
                    {
                        viewContainer.Children.Add(createBox(1 + FirstRowIdx, 1 + FirstColIndex));
                    }
                }

                view = viewContainer;
            }
            else
            {
                // With no border on any side, the child, possibly null, becomes the content
                // directly.
                view = child;
            }

            base.Content = view;
        }

    }
}
