/*
 * Builds Xamarin.Forms editors for a DataItemProperty backed by a picklist. A single-select
 * property gets a Picker whose items and two-way selected-item binding are set later on the
 * dispatcher, once the bindable picklist has been created asynchronously. A multi-select property
 * gets either a checkbox panel directly, or a label inside a caret-down lookup box that opens that
 * panel in a flyout. Each checkbox and its picklist item are kept in sync by two subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.ViewModels
{
    using Evdanex.AppStudio.Extensions;
    using Evdanex.AppStudio.Runtime;
    using Evdanex.AppStudio.Threading;
    using Evdanex.AppStudio.Client.Builders;
    using Evdanex.AppStudio.Client.Converters;
    using Evdanex.AppStudio.Client.Extensions;
    using Evdanex.AppStudio.Client.Pages.Common;

    internal static class PicklistViewModel
    {
        static PropertyConverter bindingPropertyConverter = new PropertyConverter { IsTextBlock = true };

        /// <summary>
        /// Returns the view immediately, and its content may be filled in later. isAlwaysExpanded
        /// and setStyleElement matter only for multi-select properties, and setStyleElement styles
        /// only the collapsed label. whenExtended is invoked only for single-select properties
        /// whose picklist reports IsExtended.
        /// </summary>
        internal static View BuildElement(DataItemProperty di_prop, Action<object> onChange = null, bool isAlwaysExpanded = false, Action<View> setStyleElement = null, Action whenExtended = null)
        {
            var mhost = di_prop.DataItem.MobileHost;

            if (di_prop.Metadata.PicklistInfo.IsMultiSelect)
            {
                if (isAlwaysExpanded) return BuildMultiSelectPanel(di_prop, onChange);

                // The star column gives the label the remaining width, and the auto column sizes
                // to the lookup box.
                var grid = new Layouts.SmartGrid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var tb = new Label();
                // A null value is shown as an empty label rather than null text.
                ViewBuilder.SetBinding<string>(di_prop, tb, v => tb.Text = v ?? string.Empty);
                setStyleElement?.Invoke(tb);
                var ib = ViewBuilder.BuildLookupActionBox(tb, SystemImage.CaretDown);
                // Every tap builds a new panel from a freshly created picklist, so the flyout
                // always shows the current selection.
                ib.Command = Runtime.DelegateCommand.CreateWeak(_ =>
                {
                    var flyout = PageState.Current.RootFrame.CreateFlyout(nearCurrentView: false);
                    flyout.Show(BuildMultiSelectPanel(di_prop, onChange), true, false);
                }, false, mhost);
                return ib;
            }
                 
            {
                // Single-select path: the picker is returned empty and is populated after the
                // picklist has been awaited.
                var picker = new Views.Picker();
                picker.ApplyStyle(mhost.ApplicationService, "Data");
                SmartDispatcher.CallLaterAsync(async () =>
                {
                    var bpl = await di_prop.CreateBindablePicklistAsync();
                    if (bpl.IsExtended)
                    {
                        whenExtended?.Invoke();
                    }
                    picker.ItemsSource = bpl.ItemsSource;
                    // With a two-way binding, a user's choice is written back to SelectedItem, and
                    // changes to SelectedItem update the picker.
                    picker.SetBinding(Picker.SelectedItemProperty, new Binding { Source = bpl, Path = nameof(bpl.SelectedItem), Mode = BindingMode.TwoWay });
                    if (onChange != null) di_prop.SubscribeToValueChanged(onChange).Stick(picker);
                });

                return picker;
            }
        }
        #region MULTI select internals

        public class PicklistViewElement
        {
            public View View { get; set; }

            public bool IsExtended { get; set; }
        }

        /// <summary>
        /// Keeps the checkbox and the item in sync in both directions. A null (indeterminate)
        /// checkbox state is stored as not selected through GetValueOrDefault.
        /// </summary>
        static View BuildCheckBox(DataItemProperty.BindablePicklist.Item item)
        {
            var cb = new Views.CheckBox
            {
                Text = item.Name,
                IsChecked = item.IsSelected
            };
            cb.WhenStateChanged.Subscribe(state => item.IsSelected = state.GetValueOrDefault()).Stick(cb);
            // Selection changes made elsewhere on the item, such as by the same item shown in
            // another panel, update this checkbox.
            item.SubscribeToPropertyChanged(nameof(item.IsSelected), () => cb.IsChecked = item.IsSelected).Stick(cb);

            return cb;
        }

        static View BuildMultiSelectPanel(DataItemProperty dip, Action<object> onChange)
        {
            var sp = new Layouts.StackLayout
            {
                Orientation = StackOrientation.Vertical,
                BackgroundColor = MobileView.SystemBackgroundColor.GetColor(),
                Padding = new Thickness(4)
            };

            // The panel is returned empty, and one checkbox per picklist item is added in
            // ItemsSource order after the picklist has been created.
            SmartDispatcher.CallLaterAsync(async () =>
            {
                var bpl = await dip.CreateBindablePicklistAsync();
                foreach (var item in bpl.ItemsSource)
                {
                    sp.Children.Add(BuildCheckBox(item));
                }
                if (onChange != null) dip.SubscribeToValueChanged(onChange).Stick(sp);
                bpl.Stick(sp);
            });

            return sp;
        }
        #endregion
    }
}
