/*
 * Wraps a search bar that pushes quick-find text into an ObjectListViewModel. A search runs when
 * the search button is pressed, when focus leaves with changed text, when the box is cleared, or
 * on every keystroke if the selected object's mobile object enables quick find on change. The view
 * model is captured when the binding context changes, and _lastText records the last text loaded
 * or searched so repeats are skipped.
 */
using System;
using System.Diagnostics;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Client.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Evdanex.AppStudio.Client.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ObjectListSearchBox : ContentView
    {
        /// <summary>
        /// Always non-null; null texts are stored as "".
        /// </summary>
        private string _lastText;
        private ObjectListViewModel _vm;

        public ObjectListSearchBox()
        {
            InitializeComponent();

            BindingContextChanged += OnBindingContextChanged;
            _lastText = searchBox.Text ?? "";
            searchBox.SearchButtonPressed += SearchBoxOnSearchButtonPressed;
            searchBox.WidthRequest = 200;

            searchBox.TextChanged += SearchBox_TextChanged;
            searchBox.Unfocused += SearchBox_Unfocused;
        }

        public void ForceFocus()
        {
            CommonDesigner.SetFocus(searchBox);
        }

        private void SearchBox_Unfocused(object sender, FocusEventArgs e)
        {
            var text = searchBox.Text ?? "";
            if (text != _lastText)
            {
                DoSearch(text);
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var text = e.NewTextValue ?? "";

            // Clearing searches at once: with _lastText "abc", changing to "" runs DoSearch("");
            // other typing waits for the button or unfocus.
            var must = text.Length == 0 && text != _lastText;

            if (!must)
            {
                if (_vm.SelectedObject?.MobileObject?.QuickFindOnChange == true)
                {
                    must = true;
                }
            }

            if (must)
            {
                DoSearch(text);
            }
            else
            {
                Debug.WriteLine("Skip search on text change because user may continue to type");
            }
        }

        private void SearchBoxOnSearchButtonPressed(object sender, EventArgs eventArgs)
        {
            DoSearch(searchBox.Text);
        }

        private void OnBindingContextChanged(object sender, EventArgs eventArgs)
        {
            if (BindingContext is ObjectListViewModel vm)
            {
                searchBox.Placeholder = vm.MobileHost.Translator["!Menu.Search"];
                _vm = vm;
                // Set before assigning Text, so the TextChanged raised by that assignment sees no
                // change and a cleared box does not search again.
                _lastText = vm.QuickFindCriteria ?? "";
                searchBox.Text = _lastText;
                searchBox.SearchHistoryContext = vm.SourceContext;
            }
        }

        private void DoSearch(string qfc)
        {
            var newString = qfc ?? "";
            // Only _lastText gets the "" fallback; the view model receives qfc as given, possibly
            // null.
            _lastText = newString;
            if (BindingContext is ObjectListViewModel vm)
            {
                vm.SetQuickFindCriteria(qfc);
            }
        }
    }
}
