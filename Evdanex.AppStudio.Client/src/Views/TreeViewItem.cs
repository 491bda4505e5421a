/*
 * Builds one node of an expandable tree: a header row with a toggle button and header content,
 * above an indented stack holding child nodes. Children are kept both in a list and in the stack's
 * children, and Add, Insert, Remove and MoveByOffset update both before calling SetVisibility.
 * Expanding a node builds the deferred headers of its direct children and refreshes their
 * visibility. An optional vertical line can be drawn down the left side of the expanded children.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;
using System.Threading.Tasks;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Views
{
    public class TreeViewItem : ContentView
    {
        private readonly MobileButton _image;
        private readonly SmartGrid _headerContent;
        private readonly StackLayout _spItems; // this holds items.
        /// <summary>
        /// Mirrors _spItems.Children in the same order; every mutator changes both.
        /// </summary>
        private readonly ObservableCollection<TreeViewItem> _items =
            new ObservableCollection<TreeViewItem>();

        private bool _isExpanded = false;

        // helper stuff
        public static double DefaultControlSize => 32;

        public View Header
        {
            get => _headerContent.Content;
            set => _headerContent.Content = value;
        }

        /// <summary>
        /// Header factories run at most once, because BuildHeader clears them before calling; the
        /// parent calls BuildHeader when it expands.
        /// </summary>
        public Func<View> OnBuildHeader { get; set; }
        public Func<Task<View>> OnBuildHeaderAsync { get; set; }

        /// <summary>
        /// async void with an empty catch: a throwing factory leaves the header as it was, and
        /// nothing is rethrown to the caller. If both factories are set, the sync one runs first
        /// and the awaited async result replaces it.
        /// </summary>
        private async void BuildHeader()
        {
            try
            {
                var ph = OnBuildHeader;
                var pha = OnBuildHeaderAsync;

                // Cleared before invoking, so a later expand does not build the header a second
                // time.
                OnBuildHeader = null;
                OnBuildHeaderAsync = null;
                if (ph != null)
                    Header = ph();

                if (pha != null)
                    Header = await pha();
            }
            catch { }
        }

        // all about IsExpanded
        public bool IsExpanded
        {
            get => _isExpanded;
            // Every set reruns SetVisibility, even when the value does not change.
            set
            {
                _isExpanded = value;
                SetVisibility();
            }
        }

        public bool IsLeafImageVisible
        {
            get; set;
        }

        /// <summary>
        /// Recomputes everything that depends on expansion and child count. Only direct children
        /// get their headers built here; grandchildren are reached only through children that are
        /// already expanded.
        /// </summary>
        private void SetVisibility()
        {
            // make all lower levels header views visible
            if (_isExpanded)
            {
                foreach (var item in _items)
                {
                    item.BuildHeader();
                    item.SetVisibility();
                }
            }

            // set last item exp/coll visibility
            var n = _items.Count > 0;
            _spItems.IsVisible = _isExpanded && n;

            // The line shows only when this node is expanded, has children and is not the last
            // child of its parent; e.g. the last child of a parent never shows its line.
            if (_mesh != null)
                _mesh.IsVisible = _isExpanded && n
                    && ParentItem != null && ParentItem.Items.LastOrDefault() != this;

            // Arrow up when expanded, arrow down when collapsed; a node with no children gets the
            // warning image, which is visible only if IsLeafImageVisible is set.
            _image.SystemImage = n
                ? _isExpanded ? SystemImage.ArrowDropUp : SystemImage.ArrowDropDown
                : SystemImage.Warning;
            _image.IsVisible = n || IsLeafImageVisible;
            _image.ImageSize = 24;
            _image.ItemSize = DefaultControlSize;
        }

        // Items will store all items assocated to this item
        public IReadOnlyList<TreeViewItem> Items => _items;

        public object DataContext
        {
            get; set;
        }


        private View _mesh;
        private bool _isMeshVisible;
        private readonly SmartGrid _mainGrid;

        /// <summary>
        /// Turning this on creates the separator once and places it first in the grid, spanning
        /// both rows, half a control size in and one control size down. Turning it off removes and
        /// discards it.
        /// </summary>
        public bool IsMeshVisible
        {
            get => _isMeshVisible;
            set
            {
                if (_isMeshVisible == value)
                    return;
                _isMeshVisible = value;

                if (value)
                {
                    if (_mesh == null)
                    {
                        _mesh = ViewBuilder.CreateVerticalSeparator();
                        _mesh.HorizontalOptions = LayoutOptions.Start;
                        _mesh.Margin = new Thickness(DefaultControlSize / 2, DefaultControlSize, 0, 0);
                        Grid.SetRowSpan(_mesh, 2);
                        _mainGrid.Children.Insert(0, _mesh);
                    }

                    _mesh.IsVisible = _isExpanded;
                }
                else
                {
                    if (_mesh != null)
                    {
                        _mainGrid.Children.Remove(_mesh);
                        _mesh = null;
                    }
                }
            }
        }



        /// <summary>
        /// Row 0 holds the button in an auto-width column and the header in the star column. Row 1
        /// holds the child stack, indented by one control size and hidden until expanded.
        /// </summary>
        public TreeViewItem()
        {
            // left image
            var gridImage = new SmartGrid();
            gridImage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            gridImage.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            gridImage.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            _image = new MobileButton
            {
                IsSquare = true,
                Command = DelegateCommand.CreateWeak(_ => IsExpanded = !IsExpanded)
            };

            gridImage.Children.Add(_image);

            _headerContent = new SmartGrid();
            Grid.SetColumn(_headerContent, 1);
            gridImage.Children.Add(_headerContent);
            _spItems = new StackLayout { IsVisible = false }; // when not expanded
            _spItems.Margin = new Thickness(DefaultControlSize, 0, 0, 0);

            _mainGrid = new SmartGrid();
            _mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            _mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _mainGrid.Children.Add(gridImage);
            Grid.SetRow(_spItems, 1);
            _mainGrid.Children.Add(_spItems);

            SetVisibility();

            Content = _mainGrid;
        }

        /// <summary>
        /// Throws if the item already has a parent, so a node sits under at most one parent; the
        /// new child is appended to both collections.
        /// </summary>
        public void Add(TreeViewItem tvi)
        {
            if (tvi.ParentItem != null)
                throw new InvalidOperationException("Item already attached");

            tvi.ParentItem = this;
            _items.Add(tvi);
            _spItems.Children.Add(tvi);
            SetVisibility();
        }

        /// <summary>
        /// Gets the parent item if any. Is null when at root level.
        /// </summary>
        public TreeViewItem ParentItem { get; private set; }

        /// <summary>
        /// Same rule as Add; poz indexes both collections, which stay in step.
        /// </summary>
        public void Insert(int poz, TreeViewItem tvi)
        {
            if (tvi.ParentItem != null)
                throw new InvalidOperationException("Item already attached");
            
            tvi.ParentItem = this;
            _items.Insert(poz, tvi);
            _spItems.Children.Insert(poz, tvi);
            SetVisibility();
        }

        /// <summary>
        /// ParentItem is cleared only if the item was a child here; the stack removal and
        /// SetVisibility run either way.
        /// </summary>
        public void Remove(TreeViewItem tvi)
        {
            if (_items.Remove(tvi))
                tvi.ParentItem = null;
            _spItems.Children.Remove(tvi);
            SetVisibility();
        }

        public void RemoveAll()
        {
            // Iterates over a copy because Remove changes the list being walked.
            foreach (var item in new List<TreeViewItem>(Items))
                Remove(item);
        }

        public int IndexOf(TreeViewItem tvi) => _items.IndexOf(tvi);

        /// <summary>
        /// Move given item to a new location.
        /// </summary>
        public bool MoveByOffset(TreeViewItem tvi, int offset)
        {
            // The stack is moved only when the list move succeeds, which keeps both orders equal.
            var result = _items.MoveByOffset(tvi, offset);
            if (result)
            {
                _spItems.Children.MoveByOffset(tvi, offset);
                SetVisibility();
            }

            return result;
        }

        /// <summary>
        /// Expand recursivly all items below this node
        /// </summary>
        public void ExpandAll()
        {
            IsExpanded = true;
            foreach (var item in Items)
                item.ExpandAll();
        }

        /// <summary>
        /// Works top-down and stops at any node for which predicate is false; that node and its
        /// subtree keep their current state.
        /// </summary>
        public void ExpandAllWhen(Func<TreeViewItem, bool> predicate)
        {
            if (!predicate(this))
                return;
            IsExpanded = true;
            foreach (var item in Items)
                item.ExpandAllWhen(predicate);
        }

        /// <summary>
        /// Collapse recursivly all items below this node
        /// </summary>
        public void CollapseAll()
        {
            // Children are collapsed too, so expanding this node again shows them collapsed.
            IsExpanded = false;
            foreach (var item in Items)
                item.CollapseAll();
        }
    }
}
