/*
 * A Xamarin.Forms picker whose rows are PickerItem wrappers around typed values. The static
 * helpers build item lists that skip duplicates, sort by display text and can put a blank row
 * first. Create binds the picker to a property on a binding context by reflection: it selects the
 * property's current value and writes the chosen row's Value back on every selection change.
 * SetSelectedValue, SelectedValue and the GetSelected methods convert between plain values and the
 * picker's selection.
 */
#region Imports

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

using Xamarin.Forms;

using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Model;
using static Evdanex.AppStudio.Model.MobileStyleText;
#endregion

namespace Evdanex.AppStudio.Client.Views
{
    using static Evdanex.AppStudio.Client.Builders.ViewBuilder;

    public class Picker : global::Xamarin.Forms.Picker
    {
        private FontWeightEnum _fontWeight = FontWeightEnum.Normal;

        public Picker()
        {
            ConfigureEditorSize(this);
            ConfigureTheme(this);
        }

        public FontWeightEnum FontWeight
        {
            get { return _fontWeight; }
            // Raises PropertyChanged only when the weight actually changes, so assigning the same
            // value twice sends no notification.
            set
            {
                if (_fontWeight == value)
                    return;
                _fontWeight = value;
                OnPropertyChanged(nameof(FontWeight));
            }
        }

        /// <summary>
        /// Items from validTexts are marked valid. Sorting happens before the blank row is added,
        /// and InsertEmpty puts that row at index 0, so an optional list reads [blank, a, b, c]
        /// whether or not isAutoSort is set.
        /// </summary>
        public static List<PickerItem<T>> CreateList<T>(IEnumerable<T> validTexts, bool isRequired = false, Func<T, string> displayText = null, bool isAutoSort = true)
        {
            var list = new List<PickerItem<T>>();
            AppendToList(list, validTexts, true, displayText, isAutoSort);
            if (!isRequired)
                InsertEmpty(list);
            return list;
        }

        public static void InsertEmpty<T>(List<PickerItem<T>> list)
        {
            var pickerItem = new PickerItem<T> { DisplayText = "", IsEmpty = true };
            // If an item already has the same Value as this new blank row, nothing is inserted, so
            // repeated calls don't add several blank rows.
            if (list.Any(i => Equals(i.Value, pickerItem.Value))) return;
            list.Insert(0, pickerItem);
        }

        public static void AppendToList<T>(List<PickerItem<T>> list, T text, bool isValid = false, Func<T, string> displayText = null)
        {
            AppendToList(list, new List<T> { text }, isValid, displayText, true);
        }

        /// <summary>
        /// Null entries and values already present (compared with Equals) are skipped, so appending
        /// [b, a, b, null] to [a] adds only b. DisplayText is set only when a formatter is passed.
        /// When isAutoSort is true the whole list is re-sorted, including earlier items.
        /// </summary>
        public static void AppendToList<T>(List<PickerItem<T>> list, IEnumerable<T> texts, bool isValid = false, Func<T, string> displayText = null, bool isAutoSort = true)
        {
            if (texts == null) return;
            foreach (var text in texts)
                if (text != null && !list.Any(i => Equals(i.Value, text)))
                {
                    var item = new PickerItem<T> { Value = text, IsValid = isValid };
                    if (displayText != null)
                        item.DisplayText = displayText(text);
                    list.Add(item);
                }
            if (isAutoSort)
                Sort(list);
        }

        /// <summary>
        /// Empty items are taken out, the rest are sorted by DisplayText in the current culture,
        /// and the empty items go back at the front. Reversing first keeps their order: [E1, E2]
        /// becomes [E2, E1], and inserting each at 0 gives [E1, E2, ...]. With emptyFirst false
        /// nothing is taken out and empty items sort like the others.
        /// </summary>
        private static void Sort<T>(List<PickerItem<T>> list, bool emptyFirst = true)
        {
            var emptyItems = list.Where(i => emptyFirst && i.IsEmpty).ToList();
            foreach (var emptyItem in emptyItems)
                list.Remove(emptyItem);
            list.Sort((i1, i2) => string.Compare(i1.DisplayText, i2.DisplayText, StringComparison.CurrentCulture));
            emptyItems.Reverse();
            foreach (var emptyItem in emptyItems)
                list.Insert(0, emptyItem);
        }

        public static Picker Create<T>(List<PickerItem<T>> items, Func<T, string> displayText = null)
        {
            return CreateGeneric(items, null, null, displayText);
        }

        public static Picker Create<T>(ObservableCollection<PickerItem<T>> items, Func<T, string> displayText = null)
        {
            return CreateGeneric(items, null, null, displayText);
        }

        public static Picker Create<T>(List<PickerItem<T>> items, object bindingContext, string bindingPath, Func<T, string> displayText = null)
        {
            return CreateGeneric(items, bindingContext, bindingPath, displayText);
        }

        /// <summary>
        /// The constraint admits collections that are both generic and non-generic lists, such as
        /// List and ObservableCollection. ItemsSource needs IList, while the handler indexes them
        /// as PickerItem&lt;T&gt;. Each row shows DisplayTextAndValidity.
        /// </summary>
        private static Picker CreateGeneric<T, TItems>(TItems items, object bindingContext, string bindingPath, Func<T, string> displayText = null) where TItems : IList<PickerItem<T>>, IList
        {
            var cb = new Picker { ItemsSource = (IList)items, ItemDisplayBinding = new Binding(nameof(IPickerItem.DisplayTextAndValidity)) };
            // Without a binding context there is no property, and the picker only shows items
            // without writing anything back.
            var pi = bindingContext?.GetType().GetProperty(bindingPath);
            if (pi != null)
            {
                var v = pi.GetValue(bindingContext);
                // Selects the property's current value, and appends it as an invalid row if the
                // list doesn't contain it.
                cb.SetSelectedValue(v, true, displayText);
            }
            cb.SelectedIndexChanged += (s, e) =>
            {
                var selectedIndex = cb.SelectedIndex;
                // Choosing the leading blank row clears the selection to -1, so the bound property
                // receives null instead of the blank row's Value.
                if (selectedIndex == 0)
                {
                    if ((cb.SelectedItem as PickerItem<T>)?.IsEmpty == true)
                        cb.SelectedIndex = selectedIndex = -1;
                }
                if (pi != null)
                {
                    object v = null;
                    if (selectedIndex >= 0)
                        v = ((IList<PickerItem<T>>)items)[selectedIndex].Value;
                    pi.SetValue(bindingContext, v);
                }
            };
            return cb;
        }

        public static Picker Create<T>(IEnumerable<T> validTexts, object bindingContext = null, string bindingPath = null, bool isRequired = false, Func<T, string> displayText = null, bool isAutoSort = true)
        {
            var list = CreateList(validTexts, isRequired, displayText, isAutoSort);
            return CreateGeneric(list, bindingContext, bindingPath, displayText);
        }

        /// <summary>
        /// ItemsSource must be exactly a List&lt;PickerItem&lt;T&gt;&gt; for the given T, otherwise
        /// this throws InvalidOperationException. A null value leaves nothing selected.
        /// </summary>
        public void SetSelectedValue<T>(object value, bool appendMissingValue = false, Func<T, string> displayText = null)
        {
            var items = ItemsSource as List<PickerItem<T>>;
            if (items == null)
                throw new InvalidOperationException($"Missing list: {typeof(T).FullName}");

            var selectedIndex = -1;
            if (value != null)
                selectedIndex = items.FindIndex(i => Equals(i.Value, value));
            // If value can't be cast to T, the exception is ignored and the selection falls back
            // to -1.
            try
            {
                if (appendMissingValue && selectedIndex == -1 && value != null)
                {
                    AppendToList(items, (T)value, false, displayText);
                    // The list was changed in place and re-sorted, so ItemsSource is cleared and
                    // set again to make the picker rebuild its rows. The index is looked up again
                    // because sorting may have moved the new row.
                    ItemsSource = null;
                    ItemsSource = items;
                    selectedIndex = items.FindIndex(i => Equals(i.Value, value));
                }
            }
            catch
            {
            }
            SelectedIndex = selectedIndex;
        }

        /// <summary>
        /// Only list views with a non-empty Name are offered, each labelled through translator with
        /// tidDisplayName. They are sorted first, then the blank row goes on top unless isRequired
        /// is set.
        /// </summary>
        internal static List<PickerItem<MobileObjectListView>> CreateList(List<MobileObjectListView> listViews, Runtime.Translator translator, bool isRequired = false)
        {
            var list = new List<PickerItem<MobileObjectListView>>();
            if (listViews != null)
                foreach (var listView in listViews)
                    if (!string.IsNullOrEmpty(listView.Name))
                        list.Add(new PickerItem<MobileObjectListView> { Value = listView, DisplayText = translator[listView.tidDisplayName] });
            Sort(list);
            if (!isRequired)
                InsertEmpty(list);
            return list;
        }

        /// <summary>
        /// Offers the names of obj's views whose type is vt and shows a null name as blank text.
        /// Duplicates are not filtered and no blank row is added.
        /// </summary>
        internal static List<PickerItem<string>> CreateList(MobileObject obj, MobileObjectViewType vt)
        {
            var list = new List<PickerItem<string>>();
            if (obj != null)
                foreach (var view in obj.Views)
                    if (view.ViewType == vt)
                        list.Add(new PickerItem<string> { Value = view.Name, DisplayText = view.Name ?? "" });
            Sort(list);
            return list;
        }

        /// <summary>
        /// Returns null when nothing is selected or the selected item is not a PickerItem of
        /// exactly T.
        /// </summary>
        public T GetSelectedValue<T>() where T : class
        {
            var pi = SelectedItem as PickerItem<T>;
            return pi?.Value;
        }

        public T? GetSelectedNullableValue<T>() where T : struct
        {
            var pi = SelectedItem as PickerItem<T>;
            return pi?.Value;
        }

        public object SelectedValue
        {
            get
            {
                var pi = SelectedItem as IPickerItem;
                return pi?.Value;
            }
            set
            {
                // Selects the first item whose Value equals value. When none matches, SelectedItem
                // becomes null and nothing is shown as selected.
                var item = ItemsSource.Cast<IPickerItem>().FirstOrDefault(pi => pi != null && Equals(pi.Value, value));
                SelectedItem = item;
            }
        }
    }
}
