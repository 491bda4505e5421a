using Evdanex.AppStudio.Model;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Designer.ViewModels
{
    /// <summary>
    /// The settings panel of one designed element: titled sections of editors, each with an
    /// optional advanced part shown on demand, an events section, and an editor slot that can be
    /// replaced (e.g. a preview).
    /// </summary>
    public class DesignerSettingsViewFragment
    {
        readonly ViewDesigner _designer;
        readonly StackLayout _element = new StackLayout { Orientation = StackOrientation.Vertical };
        readonly ContentView _editor = new ContentView();

        public DesignerSettingsViewFragment(ViewDesigner designer)
        {
            _designer = designer;
            _element.Children.Add(_editor);
        }

        /// <summary>The panel holding all sections.</summary>
        public View Element => _element;

        /// <summary>Shows <paramref name="editor"/> in the editor slot at the top of the panel.</summary>
        public void ReplaceEditor(View editor) => _editor.Content = editor;

        /// <summary>Adds a ready view as a section.</summary>
        public void AddPropertySection(View section)
        {
            if (section != null)
                _element.Children.Add(section);
        }

        /// <summary>
        /// Adds a section titled by <paramref name="tid"/>: <paramref name="build"/> fills it,
        /// <paramref name="buildAdvanced"/> fills a part shown by the "advanced" toggle
        /// (<paramref name="isAdvancedExpanded"/> shows it at once).
        /// </summary>
        public StackLayout AddPropertySection(string tid, Action<StackLayout> build, Action<StackLayout> buildAdvanced = null, bool isAdvancedExpanded = false)
        {
            var section = new StackLayout { Orientation = StackOrientation.Vertical };
            if (tid != null)
                CommonDesigner.AppendHeader(section, _designer.MobileHost.Translator[tid], "Header");
            var content = new StackLayout { Orientation = StackOrientation.Vertical };
            section.Children.Add(content);
            build?.Invoke(content);
            if (buildAdvanced != null)
            {
                var advanced = new StackLayout { Orientation = StackOrientation.Vertical, IsVisible = isAdvancedExpanded };
                var toggle = new Button { Text = _designer.MobileHost.Translator["!DesignerSettings.Advanced"] };
                var built = false;
                void show(bool visible)
                {
                    if (visible && !built)
                    {
                        built = true;
                        buildAdvanced(advanced);
                    }
                    advanced.IsVisible = visible;
                }
                toggle.Clicked += (s, e) => show(!advanced.IsVisible);
                section.Children.Add(toggle);
                section.Children.Add(advanced);
                show(isAdvancedExpanded);
            }
            _element.Children.Add(section);
            return section;
        }

        /// <summary>The layout section of a view item: its place and size in the grid of its section.</summary>
        public StackLayout AddLayoutPropertySection(ViewItem vi, View preview)
            => AddPropertySection("!DesignerSettings.Properties.Layout", p => _designer.AppendGridLayout(p, vi, preview));

        /// <summary>The events section: the object's events and, when given, the data events.</summary>
        public async Task AddEventsAsync(Func<StackLayout, Task> buildEvents, Func<StackLayout, Task> buildDataEvents = null)
        {
            var section = AddPropertySection("!DesignerSettings.Properties.Events", null);
            var content = (StackLayout)section.Children[section.Children.Count - 1];
            if (buildEvents != null)
                await buildEvents(content);
            if (buildDataEvents != null)
                await buildDataEvents(content);
        }
    }
}
