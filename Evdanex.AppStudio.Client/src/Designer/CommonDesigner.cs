using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Forms;
using CheckBox = Evdanex.AppStudio.Client.Views.CheckBox;
using Picker = Evdanex.AppStudio.Client.Views.Picker;
using Entry = Evdanex.AppStudio.Client.Views.Entry;
using Label = Evdanex.AppStudio.Client.Views.Label;
using MobileButton = Evdanex.AppStudio.Client.Views.MobileButton;
using Border = Evdanex.AppStudio.Client.Views.Border;
using Evdanex.AppStudio.Extensions;

namespace Evdanex.AppStudio.Client.Designer
{
    /// <summary>
    /// Base of the designers: gives them the designer host, the designed application and host,
    /// and the editors that bind one view to one property of a definition object. Every edit is
    /// written into the object at once and marks the definition for saving.
    /// </summary>
    public class CommonDesigner
    {
        #region Constructors

        public CommonDesigner(MobileHost mh)
        {
            MobileHost = mh;
        }

        #endregion

        #region Properties

        /// <summary>The host the designer runs in (its service is the DesignerService).</summary>
        public MobileHost MobileHost { get; }

        public DesignerService DesignerService => MobileHost?.ApplicationService as DesignerService;

        public MobileApplication DesignedApplication => GetDesignedApplication(MobileHost);

        public MobileHost DesignedHost => GetDesignedHost(MobileHost);

        /// <summary>A definition opened read-only keeps every editor disabled.</summary>
        public bool IsReadOnly => DesignerService?.IsReadOnly != false;

        /// <summary>Raised after an editor has written a value into the definition.</summary>
        public event Action MetaChanged;

        #endregion

        #region Static helpers

        public static DesignerService GetDesignerService(MobileHost mh)
        {
            if (mh is DesignedHost dh)
                return dh.ApplicationService as DesignerService;
            return mh?.ApplicationService as DesignerService ?? DesignerService.Current;
        }

        public static MobileHost GetDesignedHost(MobileHost mh)
        {
            if (mh is DesignedHost)
                return mh;
            return GetDesignerService(mh)?.DesignedHost;
        }

        public static MobileApplication GetDesignedApplication(MobileHost mh) => GetDesignerService(mh)?.DesignedApplication;

        /// <summary>Marks the definition of the host's designer service for saving.</summary>
        public static void SaveChanges(MobileHost mh) => GetDesignerService(mh)?.MarkSaveChanges();

        public static void SetFocus(VisualElement ve)
        {
            if (ve == null)
                return;
            Device.BeginInvokeOnMainThread(() => ve.Focus());
        }

        /// <summary>Wraps a view in a left-indented container, used for settings that belong to the one above.</summary>
        public static View CreateViewIndent(View v)
        {
            return new ContentView { Padding = new Thickness(20, 0, 0, 0), Content = v };
        }

        public static Label AppendHeader(Layout<View> parent, string text, string style = "Header")
        {
            var l = new Label { Text = text, TextStyle = style };
            parent?.Children.Add(l);
            return l;
        }

        #endregion

        #region Saving

        public void SaveChanges() => SaveChanges(MobileHost);

        public void FireMetaChanged() => MetaChanged?.Invoke();

        #endregion

        #region Editors

        /// <summary>
        /// Prepares an editor: a read-only definition disables it. <paramref name="keepEnabled"/>
        /// leaves an editor that only reads (a filter, a search box) enabled.
        /// </summary>
        public void RegisterEditor(View editor, bool keepEnabled = false)
        {
            if (editor != null && !keepEnabled && IsReadOnly)
                editor.IsEnabled = false;
        }

        string Label(string tid) => string.IsNullOrEmpty(tid) ? null : MobileHost.Translator[tid];

        static PropertyInfo GetPropertyInfo(object target, string propertyName)
        {
            var pi = target?.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (pi == null && target != null)
                throw new ArgumentException($"{target.GetType().Name} has no property {propertyName}", nameof(propertyName));
            return pi;
        }

        static object ConvertTo(object value, Type t)
        {
            if (value == null)
                return null;
            var u = Nullable.GetUnderlyingType(t) ?? t;
            if (u.IsInstanceOfType(value))
                return value;
            if (u.IsEnum)
                return value is string s ? Enum.Parse(u, s) : Enum.ToObject(u, value);
            return Convert.ChangeType(value, u, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Writes a value into the bound property and marks the definition for saving when it changed.</summary>
        protected bool SetPropertyValue(object target, string propertyName, object value)
        {
            var pi = GetPropertyInfo(target, propertyName);
            var v = ConvertTo(value, pi.PropertyType);
            if (Equals(pi.GetValue(target), v))
                return false;
            pi.SetValue(target, v);
            SaveChanges();
            return true;
        }

        /// <summary>Adds the editor under its label (or alone, without a label).</summary>
        protected View NewPropertyEditor(string tid, View editor)
        {
            var text = Label(tid);
            if (text == null)
                return editor;
            var sl = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Vertical, Spacing = 0 };
            sl.Children.Add(new Label { Text = text });
            sl.Children.Add(editor);
            return sl;
        }

        View Append(Layout<View> parent, string tid, View editor)
        {
            RegisterEditor(editor);
            var v = NewPropertyEditor(tid, editor);
            parent?.Children.Add(v);
            return v;
        }

        public CheckBox AppendBooleanEditor(Layout<View> parent, object target, string propertyName, string tid = null, bool designTime = true)
            => AppendBooleanEditor(parent, target, propertyName, tid, null, null, designTime);

        public CheckBox AppendBooleanEditor(Layout<View> parent, object target, string propertyName, Action<bool?> actionChanged)
            => AppendBooleanEditor(parent, target, propertyName, null, actionChanged, null, true);

        /// <summary>
        /// A check box bound to a bool (or bool?) property. A nullable property gets a three-state
        /// box. <paramref name="actionChanged"/> gets each new state, <paramref name="changed"/>
        /// runs after each change.
        /// </summary>
        public CheckBox AppendBooleanEditor(Layout<View> parent, object target, string propertyName, string tid, Action<bool?> actionChanged, Action changed, bool designTime)
        {
            var pi = GetPropertyInfo(target, propertyName);
            var cb = new CheckBox
            {
                Text = Label(tid ?? propertyName),
                IsThreeState = pi.PropertyType == typeof(bool?),
                IsChecked = (bool?)pi.GetValue(target),
            };
            RegisterEditor(cb);
            cb.WhenStateChanged.Subscribe(v =>
            {
                SetPropertyValue(target, propertyName, pi.PropertyType == typeof(bool) ? (object)(v == true) : v);
                actionChanged?.Invoke(v);
                changed?.Invoke();
            });
            parent?.Children.Add(cb);
            return cb;
        }

        /// <summary>A text box bound to a string property; <paramref name="changed"/> runs after each stored change.</summary>
        public View AppendTextEditor(Layout<View> parent, object target, string propertyName, string tid, bool isMultiline = false, Action changed = null, bool keepEnabled = false, bool isPassword = false, bool emptyIsNull = false)
        {
            var pi = GetPropertyInfo(target, propertyName);
            InputView tb = isMultiline
                ? new Xamarin.Forms.Editor { AutoSize = EditorAutoSizeOption.TextChanges }
                : new Entry { IsPassword = isPassword };
            tb.SetValue(InputView.TextProperty, pi.GetValue(target)?.ToString());
            tb.TextChanged += (s, e) =>
            {
                var text = e.NewTextValue;
                if (emptyIsNull && string.IsNullOrEmpty(text))
                    text = null;
                if (SetPropertyValue(target, propertyName, text))
                    changed?.Invoke();
            };
            RegisterEditor(tb, keepEnabled);
            var v = NewPropertyEditor(tid, tb);
            parent?.Children.Add(v);
            return v;
        }

        /// <summary>
        /// A text box for a translated text: shows the text of the property's translation id in
        /// the designed application's current language and stores edits under that id, creating
        /// the id on the first edit. <paramref name="placeholder"/> shows the text used while none is set.
        /// </summary>
        public View AppendTidEditor(Layout<View> parent, object target, string propertyName, string tid, string placeholder = null)
        {
            var pi = GetPropertyInfo(target, propertyName);
            var host = DesignedHost ?? MobileHost;
            var current = (string)pi.GetValue(target);
            var tb = new Entry { Text = current == null ? null : host.Translator[current], Placeholder = placeholder };
            tb.TextChanged += (s, e) => SetTranslatedText(target, propertyName, e.NewTextValue);
            return Append(parent, tid, tb);
        }

        /// <summary>Stores <paramref name="text"/> as the translation of the object's translation id property.</summary>
        public void SetTranslatedText(object target, string propertyName, string text)
        {
            var app = DesignedApplication;
            var pi = GetPropertyInfo(target, propertyName);
            var tid = (string)pi.GetValue(target);
            if (tid == null)
            {
                if (string.IsNullOrEmpty(text))
                    return;
                tid = app.CreateTranslationId();
                pi.SetValue(target, tid);
            }
            var language = (DesignedHost ?? MobileHost).Translator.Language;
            app.Localization.AddTranslation(language, tid, text ?? string.Empty);
            SaveChanges();
        }

        /// <summary>
        /// A picker over <paramref name="values"/> bound to a property; a value missing from the
        /// list stays shown (marked invalid). <paramref name="path"/> labels it when no tid is
        /// given. A required or mandatory picker offers no empty entry.
        /// </summary>
        public View AppendPickerEditor(Layout<View> parent, object target, string propertyName, IEnumerable<string> values, string tid = null, bool designTime = true, Action<object> onChange = null, string path = null, bool required = false, bool isBinding = false, bool isMandatory = false)
            => AppendPickerEditor(parent, target, propertyName, Picker.CreateList(values ?? Enumerable.Empty<string>(), required || isMandatory), tid, onChange, path);

        /// <summary>A picker bound to no property: choosing a value passes it to <paramref name="onSelected"/> (e.g. to add it to a list).</summary>
        public View AppendPickerEditor(Layout<View> parent, IEnumerable<string> values, Action<object> onSelected, bool isBinding = false)
        {
            var list = Picker.CreateList(values ?? Enumerable.Empty<string>(), false);
            var cb = Picker.Create(list);
            cb.SelectedIndexChanged += (s, e) =>
            {
                var v = cb.SelectedIndex >= 0 ? list[cb.SelectedIndex].Value : null;
                if (!string.IsNullOrEmpty(v))
                    onSelected(v);
            };
            return Append(parent, null, cb);
        }

        /// <summary>A picker over prepared items (their own display texts) bound to a string property.</summary>
        public View AppendPickerEditor(Layout<View> parent, object target, string propertyName, List<Runtime.Model.PickerItem<string>> list, string tid, Action<object> onChange, string path = null)
        {
            var pi = GetPropertyInfo(target, propertyName);
            var cb = Picker.Create(list);
            cb.SetSelectedValue<string>(pi.GetValue(target)?.ToString(), true);
            cb.SelectedIndexChanged += (s, e) =>
            {
                var v = cb.SelectedIndex >= 0 ? list[cb.SelectedIndex].Value : null;
                if (SetPropertyValue(target, propertyName, string.IsNullOrEmpty(v) ? null : v))
                    onChange?.Invoke(v);
            };
            return Append(parent, tid ?? path, cb);
        }

        /// <summary>A picker over the values of an enum property; names are translated with <paramref name="tidPrefix"/>.</summary>
        public View AppendEnumEditor(Layout<View> parent, object target, string propertyName, string tid = null, string tidPrefix = null, Func<dynamic, bool> isVisible = null, Action actionChanged = null, bool designTime = true, Func<dynamic, string> displaySuffix = null, bool keepEnabled = false)
            => AppendEnumEditor((Type)null, parent, target, propertyName, tid, tidPrefix, isVisible == null ? null : v => isVisible(v), actionChanged, displaySuffix == null ? null : v => displaySuffix(v), keepEnabled);

        /// <summary>
        /// A picker over the values of <typeparamref name="T"/> for a property of that enum or of its
        /// name (a string property). <paramref name="isVisible"/> filters the values offered,
        /// <paramref name="displaySuffix"/> adds to each translated name.
        /// </summary>
        public View AppendEnumEditor<T>(Layout<View> parent, object target, string propertyName, string tid = null, string tidPrefix = null, Func<T, bool> isVisible = null, Action actionChanged = null, bool designTime = true, Func<T, string> displaySuffix = null, bool keepEnabled = false) where T : struct, Enum
            => AppendEnumEditor(typeof(T), parent, target, propertyName, tid, tidPrefix, isVisible == null ? null : v => isVisible((T)v), actionChanged, displaySuffix == null ? null : v => displaySuffix((T)v), keepEnabled);

        View AppendEnumEditor(Type enumType, Layout<View> parent, object target, string propertyName, string tid, string tidPrefix, Func<object, bool> isVisible, Action actionChanged, Func<object, string> displaySuffix, bool keepEnabled)
        {
            var pi = GetPropertyInfo(target, propertyName);
            var propertyType = Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType;
            enumType = enumType ?? propertyType;
            // A string property holds the value's name; it (like a nullable enum) may stay empty.
            var isName = propertyType == typeof(string);
            var values = Enum.GetValues(enumType).Cast<object>().Where(v => isVisible == null || isVisible(v)).ToList();
            string text(object v) => (tidPrefix == null ? v.ToString() : MobileHost.Translator[tidPrefix + v]) + displaySuffix?.Invoke(v);
            var list = Picker.CreateList(values, !isName && Nullable.GetUnderlyingType(pi.PropertyType) == null, text, false);
            var cb = Picker.Create(list, text);
            var current = pi.GetValue(target);
            cb.SetSelectedValue<object>(isName && current is string name ? (Enum.TryParse(enumType, name, out var e) ? e : null) : current, true);
            cb.SelectedIndexChanged += (s, e) =>
            {
                var v = cb.SelectedIndex >= 0 ? list[cb.SelectedIndex].Value : null;
                if (SetPropertyValue(target, propertyName, v))
                    actionChanged?.Invoke();
            };
            RegisterEditor(cb, keepEnabled);
            var view = NewPropertyEditor(tid, cb);
            parent?.Children.Add(view);
            return view;
        }

        View AppendNumericEditor<T>(Layout<View> parent, object target, string propertyName, string tid, bool isNullable, T defaultValue, Action<Layout<View>> appendMore, Func<string, (bool ok, object value)> parse)
        {
            var pi = GetPropertyInfo(target, propertyName);
            var value = pi.GetValue(target);
            // A nullable property is empty when null; a plain one marked nullable is empty while it
            // holds its default (the "not set" value, e.g. NaN).
            var isEmpty = value == null || isNullable && Nullable.GetUnderlyingType(pi.PropertyType) == null && Equals(value, defaultValue);
            var tb = new Entry { Keyboard = Keyboard.Numeric, Text = isEmpty ? null : Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) };
            tb.TextChanged += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(e.NewTextValue))
                {
                    SetPropertyValue(target, propertyName, Nullable.GetUnderlyingType(pi.PropertyType) != null ? null : (object)defaultValue);
                    return;
                }
                var r = parse(e.NewTextValue);
                if (r.ok)
                    SetPropertyValue(target, propertyName, r.value);
            };
            var v = Append(parent, tid, tb);
            if (appendMore != null && parent != null)
                appendMore(parent);
            return v;
        }

        public View AppendNumericDoubleEditor(Layout<View> parent, object target, string propertyName, string tid, bool isNullable = false, double defaultValue = 0, Action<Layout<View>> appendMore = null)
            => AppendNumericEditor(parent, target, propertyName, tid, isNullable, defaultValue, appendMore,
                s => (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var d), d));

        public View AppendNumericIntegerEditor(Layout<View> parent, object target, string propertyName, string tid, bool isNullable = false, int defaultValue = 0, Action<Layout<View>> appendMore = null)
            => AppendNumericEditor(parent, target, propertyName, tid, isNullable, defaultValue, appendMore,
                s => (int.TryParse(s, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out var i), i));

        /// <summary>A parameter editor whose property choices are limited to <paramref name="allowedTypes"/> (the configuration editors name the types so).</summary>
        public View AppendParameterEditor(Layout<View> parent, MobileParameter par, string objectName, string tid, MobileObjectType[] allowedTypes)
            => AppendParameterEditor(parent, par, objectName, tid, types: allowedTypes);

        /// <summary>
        /// Edits a parameter: its kind (a constant, a property of the object, a function) and the
        /// value for that kind. <paramref name="values"/> offers a list of constants.
        /// </summary>
        public View AppendParameterEditor(Layout<View> parent, MobileParameter par, string objectName, string tid, IEnumerable<string> values = null, Func<Task<bool>> delete = null, MobileObjectType[] types = null, string destinationObjectName = null, MobileObjectType[] parameterTypes = null, string currentObjectName = null, string tidMustBeValid = null, string tidIndirectQuestion = null)
        {
            var sl = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Vertical, Spacing = 0 };
            // Parameters listed without a label are headed by their name.
            var header = new Label { Text = Label(tid) ?? par?.Name };
            var editorView = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Vertical, Spacing = 0, Children = { header, sl } };
            parent?.Children.Add(editorView);
            if (par == null)
                return sl;
            var row = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Horizontal };
            sl.Children.Add(row);
            var kinds = new[] { MobileParameterType.Constant, MobileParameterType.DataItem, MobileParameterType.Function };
            var kindList = Picker.CreateList(kinds, true, k => MobileHost.Translator["MobileParameterType." + k], false);
            var cbKind = Picker.Create(kindList, k => MobileHost.Translator["MobileParameterType." + k]);
            cbKind.SetSelectedValue<MobileParameterType>(par.Type, true);
            RegisterEditor(cbKind);
            row.Children.Add(cbKind);
            var valueHost = new ContentView { HorizontalOptions = LayoutOptions.FillAndExpand };
            row.Children.Add(valueHost);
            if (delete != null)
            {
                var bDelete = new Button { Text = MobileHost.Translator["Delete"] };
                bDelete.Clicked += async (s, e) =>
                {
                    // The caller confirms and removes the parameter from its list.
                    if (!await delete())
                        return;
                    Device.BeginInvokeOnMainThread(() => parent?.Children.Remove(editorView));
                    SaveChanges();
                };
                RegisterEditor(bDelete);
                row.Children.Add(bDelete);
            }
            void buildValue()
            {
                var p = new Xamarin.Forms.StackLayout();
                switch (par.Type)
                {
                    case MobileParameterType.DataItem:
                        var obj = DesignedApplication?.GetObject(currentObjectName ?? objectName);
                        var allowed = types ?? parameterTypes;
                        var names = obj?.Properties.Where(mp => allowed == null || allowed.Contains(mp.Type)).Select(mp => mp.Name) ?? Enumerable.Empty<string>();
                        AppendPickerEditor(p, par, nameof(MobileParameter.PropertyName), names);
                        break;
                    case MobileParameterType.Function:
                        AppendTextEditor(p, par, nameof(MobileParameter.Action), null, true, null, false, false, true);
                        break;
                    default:
                        if (values != null)
                            AppendPickerEditor(p, par, nameof(MobileParameter.Value), values);
                        else
                            AppendTextEditor(p, par, nameof(MobileParameter.Value), null, false, null, false, false, true);
                        break;
                }
                valueHost.Content = p;
            }
            cbKind.SelectedIndexChanged += (s, e) =>
            {
                if (cbKind.SelectedIndex < 0)
                    return;
                par.Type = kindList[cbKind.SelectedIndex].Value;
                SaveChanges();
                buildValue();
            };
            buildValue();
            return sl;
        }

        #endregion
        #region Definition look-ups

        /// <summary>The text of a translation id in the designed application, in the designer's language.</summary>
        public string DesignedTranslate(string tid)
            => DesignedApplication.Localization.Translate(tid, MobileHost.Translator.Language, null);

        /// <summary>
        /// The parameter settings of an item that takes parameters; settings are created on the
        /// item when it has none and parameters are available. Null when there is nothing to set.
        /// </summary>
        public static MobileParametersSettings GetCurrentParametersFromAvailable(IViewItemParameters vip, List<MobileParameter> availableParameters)
        {
            if (vip == null)
                return null;
            if (vip.Parameters == null && availableParameters?.Count > 0)
                vip.Parameters = new MobileParametersSettings();
            return vip.Parameters;
        }

        #endregion

        #region Navigation

        /// <summary>Opens the designer page of a designed object.</summary>
        public static async void NavigateToDesignedObject(MobileHost mh, string objectName)
        {
            try
            {
                var ds = GetDesignerService(mh);
                var obj = ds?.DesignedApplication.GetObject(objectName, false);
                if (obj == null)
                    return;
                var di = await ds.Factory.ConvertToDataItemAsync(obj).ConfigureAwait(false);
                mh.Task.NavigateToDataItem(di, null);
            }
            catch (Exception e)
            {
                mh.Task.ShowException(e);
            }
        }

        /// <summary>Opens the designer page of a navigation path of a designed object.</summary>
        public static async void NavigateToDesignedNavigationPath(MobileHost mh, string objectName, string pathName)
        {
            try
            {
                var ds = GetDesignerService(mh);
                var np = ds?.DesignedApplication.GetObject(objectName, false)?.GetNavigationPath(pathName);
                if (np == null)
                    return;
                var di = await ds.Factory.ConvertToDataItemAsync(np).ConfigureAwait(false);
                mh.Task.NavigateToDataItem(di, null);
            }
            catch (Exception e)
            {
                mh.Task.ShowException(e);
            }
        }

        /// <summary>Opens the designer page of a view of a designed object.</summary>
        public async void NavigateToDesignedView(MobileObjectView mov)
        {
            try
            {
                var ds = DesignerService;
                var obj = ds?.DesignedApplication.Objects.FirstOrDefault(o => o.Views.Contains(mov));
                if (obj == null)
                    return;
                var di = await ds.Factory.ConvertToDataItemAsync(mov, obj).ConfigureAwait(false);
                MobileHost.Task.NavigateToDataItem(di, null);
            }
            catch (Exception e)
            {
                MobileHost.Task.ShowException(e);
            }
        }

        View CreateViewWithGoButton(View v, Action go)
        {
            var row = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Horizontal };
            row.Children.Add(v);
            row.Children.Add(new MobileButton
            {
                SystemImage = SystemImage.Forward,
                IsSquare = true,
                VerticalOptions = LayoutOptions.Center,
                Command = DelegateCommand.CreateWeak(_ => go()),
            });
            return row;
        }

        /// <summary>The view followed by a button that opens the designer of the named object.</summary>
        public View ShowDesignerSettings_CreateViewWithGoButtonToObject(View v, string objectName)
            => string.IsNullOrEmpty(objectName) ? v : CreateViewWithGoButton(v, () => NavigateToDesignedObject(MobileHost, objectName));

        public View ShowDesignerSettings_CreateViewWithGoButton(View v, MobileObject obj)
            => ShowDesignerSettings_CreateViewWithGoButtonToObject(v, obj?.Name);

        /// <summary>The view followed by a button that opens the designer of the object's navigation path.</summary>
        public View ShowDesignerSettings_CreateViewWithGoButtonToNavigationPath(View v, string objectName, string pathName)
            => string.IsNullOrEmpty(pathName) ? v : CreateViewWithGoButton(v, () => NavigateToDesignedNavigationPath(MobileHost, objectName, pathName));

        #endregion

        #region Lists

        /// <summary>
        /// Edits a list of the definition: each item is shown by <paramref name="createView"/>
        /// with buttons to delete it, to move it (when <paramref name="canMove"/>) and to edit it
        /// (when <paramref name="getEditSelector"/> gives an editor for the item); below the items
        /// the selector from <paramref name="getSelector"/> and a button that adds its model.
        /// <paramref name="onAdded"/> and <paramref name="onDeleted"/> run after each change.
        /// </summary>
        public void AppendGenericList<T>(Layout<View> parent, IList<T> list, string header, Func<T, View> createView, Func<ViewAndModel<T>> getSelector,
            bool canMove = true, Action<T> onAdded = null, Action<T> onDeleted = null, Func<T, ViewAndModel<T>> getEditSelector = null)
        {
            var panel = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Vertical };
            if (header != null)
                AppendHeader(panel, header, "Header");
            var items = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Vertical };
            panel.Children.Add(items);
            void changed()
            {
                SaveChanges();
                FireMetaChanged();
                fill();
            }
            MobileButton button(SystemImage image, Action action)
            {
                var b = new MobileButton { SystemImage = image, IsSquare = true, VerticalOptions = LayoutOptions.Center, Command = DelegateCommand.CreateWeak(_ => action()) };
                RegisterEditor(b);
                return b;
            }
            void fill()
            {
                items.Children.Clear();
                for (int i = 0; i < list.Count; i++)
                {
                    var idx = i;
                    var item = list[i];
                    var row = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Horizontal };
                    var content = new ContentView { Content = createView(item), HorizontalOptions = LayoutOptions.FillAndExpand };
                    row.Children.Add(content);
                    if (getEditSelector != null)
                        row.Children.Add(button(SystemImage.Edit, () =>
                        {
                            var editor = getEditSelector(item);
                            if (editor == null)
                                return;
                            var edit = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Horizontal };
                            edit.Children.Add(editor.View);
                            edit.Children.Add(button(SystemImage.Accept, () =>
                            {
                                var m = editor.GetModel();
                                if (m != null)
                                    list[idx] = m;
                                changed();
                            }));
                            edit.Children.Add(button(SystemImage.Cancel, fill));
                            content.Content = edit;
                        }));
                    if (canMove && idx > 0)
                        row.Children.Add(button(SystemImage.ArrowUp, () =>
                        {
                            list.RemoveAt(idx);
                            list.Insert(idx - 1, item);
                            changed();
                        }));
                    if (canMove && idx < list.Count - 1)
                        row.Children.Add(button(SystemImage.ArrowDown, () =>
                        {
                            list.RemoveAt(idx);
                            list.Insert(idx + 1, item);
                            changed();
                        }));
                    row.Children.Add(button(SystemImage.Delete, () =>
                    {
                        list.RemoveAt(idx);
                        onDeleted?.Invoke(item);
                        changed();
                    }));
                    items.Children.Add(row);
                }
                if (getSelector == null || IsReadOnly)
                    return;
                var selector = getSelector();
                var add = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Horizontal };
                add.Children.Add(selector.View);
                add.Children.Add(button(SystemImage.Add, () =>
                {
                    var m = selector.GetModel();
                    if (m == null)
                        return;
                    list.Add(m);
                    onAdded?.Invoke(m);
                    changed();
                }));
                items.Children.Add(add);
            }
            fill();
            parent?.Children.Add(panel);
        }
        #endregion

        #region More editors

        public Xamarin.Forms.StackLayout NewStackLayout() => new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Vertical };

        /// <summary>A numeric editor of a nullable property of type <typeparamref name="T"/>; clearing it sets null.</summary>
        public View ShowDesignerSettings_NullableNumeric<T>(Layout<View> parent, object target, string propertyName, string tid, Action<Layout<View>> appendMore = null) where T : struct
            => AppendNumericEditor(parent, target, propertyName, tid, true, default(T), appendMore, s =>
            {
                try
                {
                    return (true, Convert.ChangeType(s, typeof(T), System.Globalization.CultureInfo.CurrentCulture));
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    return (false, null);
                }
            });

        public CheckBox AppendDesignerSettings_Bool(Layout<View> parent, object target, string propertyName, string tid)
            => AppendBooleanEditor(parent, target, propertyName, tid);

        public View AppendIntegerEditor(Layout<View> parent, object target, string propertyName, string tid)
            => AppendNumericIntegerEditor(parent, target, propertyName, tid);

        /// <summary>A picker of the names of the object's views of one type.</summary>
        public View AppendViewNameEditor(Layout<View> parent, object target, string propertyName, MobileObject obj, MobileObjectViewType viewType, string tid, Action<object> onChange = null)
        {
            var names = obj?.Views.Where(v => v.ViewType == viewType).Select(v => v.Name) ?? Enumerable.Empty<string>();
            return AppendPickerEditor(parent, target, propertyName, names, tid, onChange: onChange);
        }

        /// <summary>A picker of the names of the designed application's images.</summary>
        public View AppendImageNameEditor(Layout<View> parent, object target, string propertyName, string tid, Action<object> onChange = null)
        {
            var names = DesignedApplication?.Images.Select(i => i.Name) ?? Enumerable.Empty<string>();
            return AppendPickerEditor(parent, target, propertyName, names, tid, onChange: onChange);
        }

        /// <summary>
        /// A row for one script of the designed application (an event, an action of a property,
        /// menu or template item): its name, a preview of its text, and a button that opens the
        /// script designer on the script's record.
        /// </summary>
        public async Task<View> AppendActionEditorAsync(Layout<View> parent, string name, string objectName = null, string propertyName = null, bool isInteractive = false, bool isFilterProperty = false, bool isMenu = false, bool isPath = false, bool showPreview = true)
        {
            var ds = DesignerService;
            var di = await ds.Factory.ConvertScriptToDataItemAsync(name, objectName, propertyName, isInteractive, isFilterProperty, isMenu, isPath).ConfigureAwait(false);
            var displayName = await di.GetStringAsync("DisplayName").ConfigureAwait(false);
            var row = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Vertical, Spacing = 0 };
            var button = new Button { Text = displayName ?? name };
            button.Clicked += (s, e) => MobileHost.Task.NavigateToDataItem(di, null);
            row.Children.Add(button);
            if (showPreview)
            {
                var preview = ActionDesigner.GetScriptTextPreview(DesignedApplication, name, objectName, propertyName, isInteractive, isFilterProperty, isMenu, isPath);
                if (!string.IsNullOrEmpty(preview))
                    row.Children.Add(new Label { Text = preview, LineBreakMode = LineBreakMode.TailTruncation });
            }
            await Device.InvokeOnMainThreadAsync(() => parent?.Children.Add(row)).ConfigureAwait(false);
            return row;
        }

        /// <summary>
        /// The row of a script bound by its path in the designed application (a configuration's
        /// action): a button that opens the script designer on the script's record, made when the
        /// button is tapped so the row can be built at once, and, with <paramref name="showOwn"/>,
        /// a preview of the script's own text. The other flags choose entries of a script menu
        /// (internal scripts, import, the XAML designer) this designer does not offer; they are
        /// taken so the callers stand as written.
        /// </summary>
        public View AppendActionEditor(Layout<View> parent, string path, string objectName, string propertyName, bool XamlDesigner = true, bool showInternalScript = true, bool showOwn = true, bool showImport = true)
        {
            var row = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Vertical, Spacing = 0 };
            var button = new Button { Text = MobileHost.Translator["Property." + propertyName] ?? propertyName };
            button.Clicked += async (s, e) =>
            {
                var di = await DesignerService.Factory.ConvertScriptToDataItemAsync(path, objectName, propertyName, isPath: true);
                MobileHost.Task.NavigateToDataItem(di, null);
            };
            row.Children.Add(button);
            if (showOwn)
            {
                var preview = ActionDesigner.GetScriptTextPreview(DesignedApplication, path, objectName, propertyName, isPath: true);
                if (!string.IsNullOrEmpty(preview))
                    row.Children.Add(new Label { Text = preview, LineBreakMode = LineBreakMode.TailTruncation });
            }
            parent?.Children.Add(row);
            return row;
        }

        /// <summary>
        /// A picker of the application's object names (system objects left out); choosing one
        /// passes its name to <paramref name="onSelected"/>.
        /// </summary>
        public View AppendDesignerSettings_ObjectName(Layout<View> parent, MobileApplication app, Action<string> onSelected)
        {
            var names = app.Objects.Where(o => !o.IsSystem).Select(o => o.Name);
            var list = Picker.CreateList(names, false);
            var cb = Picker.Create(list);
            cb.SelectedIndexChanged += (s, e) =>
            {
                var v = cb.SelectedIndex >= 0 ? list[cb.SelectedIndex].Value : null;
                if (!string.IsNullOrEmpty(v))
                    onSelected(v);
            };
            return Append(parent, null, cb);
        }

        #endregion

        #region Optional editors

        /// <summary>Whether a parameter holds a value, so its editor is shown even where the chosen option does not use it.</summary>
        protected static bool IsParameterSet(Layout<View> parent, MobileParameter parameter) => parameter != null && !parameter.IsEmpty;

        /// <summary>Whether a property-name setting holds a value, so its editor is shown even where the chosen option does not use it.</summary>
        protected static bool IsPropertySet(Layout<View> parent, string propertyName) => !string.IsNullOrEmpty(propertyName);

        #endregion

        #region History

        /// <summary>
        /// Pickers that bind the fields of a history event (time, user, reason, device) to
        /// properties of <paramref name="obj"/>, which the event fills when it is logged. Times take
        /// date-time properties, the others text ones; an empty choice leaves a field unbound.
        /// </summary>
        public void AppendHistoryEventEditor(Layout<View> parent, HistoryEventBinding binding, MobileObject obj, bool showReason = true, bool showDeviceName = true)
        {
            List<string> names(MobileObjectType type) => obj.Properties.Where(p => p.Type == type).Select(p => p.Name).ToList();
            var dates = names(MobileObjectType.DateTime);
            var texts = names(MobileObjectType.Text);
            AppendPickerEditor(parent, binding, nameof(HistoryEventBinding.DateTimeUtc), dates, "HistoryEventBinding." + nameof(HistoryEventBinding.DateTimeUtc));
            AppendPickerEditor(parent, binding, nameof(HistoryEventBinding.DateTime), dates, "HistoryEventBinding." + nameof(HistoryEventBinding.DateTime));
            AppendPickerEditor(parent, binding, nameof(HistoryEventBinding.UserName), texts, "HistoryEventBinding." + nameof(HistoryEventBinding.UserName));
            AppendPickerEditor(parent, binding, nameof(HistoryEventBinding.UserFullName), texts, "HistoryEventBinding." + nameof(HistoryEventBinding.UserFullName));
            AppendPickerEditor(parent, binding, nameof(HistoryEventBinding.UserExternalName), texts, "HistoryEventBinding." + nameof(HistoryEventBinding.UserExternalName));
            if (showReason)
                AppendPickerEditor(parent, binding, nameof(HistoryEventBinding.Reason), texts, "HistoryEventBinding." + nameof(HistoryEventBinding.Reason));
            if (showDeviceName)
                AppendPickerEditor(parent, binding, nameof(HistoryEventBinding.DeviceName), texts, "HistoryEventBinding." + nameof(HistoryEventBinding.DeviceName));
        }

        #endregion

        #region Property name sets

        /// <summary>
        /// A check box per name of <paramref name="names"/>, ticked for those in
        /// <paramref name="selected"/>; each change passes the ticked names, in the order of
        /// <paramref name="names"/>, to <paramref name="onChanged"/> and marks the definition for
        /// saving. A selected name no longer offered stays in the selection.
        /// </summary>
        public View AppendDesignerSettings_PropertyNames(Layout<View> parent, IEnumerable<string> names, string[] selected, Action<string[]> onChanged)
        {
            var offered = names.ToList();
            var chosen = new HashSet<string>(selected ?? Array.Empty<string>());
            var sl = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Vertical, Spacing = 0 };
            foreach (var name in offered)
            {
                var cb = new CheckBox { Text = name, IsChecked = chosen.Contains(name) };
                RegisterEditor(cb);
                cb.WhenStateChanged.Subscribe(v =>
                {
                    if (v == true ? !chosen.Add(name) : !chosen.Remove(name))
                        return;
                    onChanged(offered.Where(chosen.Contains).Concat(chosen.Where(n => !offered.Contains(n))).ToArray());
                    SaveChanges();
                });
                sl.Children.Add(cb);
            }
            parent?.Children.Add(sl);
            return sl;
        }

        #endregion

        #region Binding references

        /// <summary>
        /// One picker that binds <paramref name="reference"/> to a property of
        /// <paramref name="obj"/> (those <paramref name="isPropertyAllowed"/> lets through), to one
        /// of its navigation paths when <paramref name="allowRelation"/>, or to one of its file
        /// (binary) properties when <paramref name="allowFile"/>. Choosing one clears the other two kinds,
        /// so the reference holds a single binding; <paramref name="onChanged"/> runs after each change.
        /// </summary>
        public View AppendDesignerSettings_BindingReference(Layout<View> parent, MobileObject obj, BindingReference reference, bool allowRelation, bool allowFile, Action onChanged = null, Func<MobileObjectProperty, bool> isPropertyAllowed = null)
        {
            var options = obj.Properties.Where(p => isPropertyAllowed == null || isPropertyAllowed(p)).Select(p => (Kind: nameof(BindingReference.Property), Name: p.Name)).ToList();
            if (allowRelation)
                options.AddRange(obj.NavigationPaths.Select(np => (Kind: nameof(BindingReference.Relation), Name: np.Name)));
            if (allowFile)
                options.AddRange(obj.Properties.Where(p => p.Type == MobileObjectType.Binary).Select(p => (Kind: nameof(BindingReference.File), Name: p.Name)));
            string text((string Kind, string Name) o) => o.Kind == nameof(BindingReference.Property) ? o.Name : $"{MobileHost.Translator["BindingReference." + o.Kind]}: {o.Name}";
            var keys = options.Select(o => o.Kind + ":" + o.Name).ToList();
            var list = Picker.CreateList(keys, false, k => text(options[keys.IndexOf(k)]));
            var cb = Picker.Create(list, k => text(options[keys.IndexOf(k)]));
            var kind = reference.GetDataType();
            cb.SetSelectedValue<string>(kind == null ? null : kind + ":" + reference.GetDataValue(), true);
            cb.SelectedIndexChanged += (s, e) =>
            {
                var key = cb.SelectedIndex >= 0 ? list[cb.SelectedIndex].Value : null;
                var i = key == null ? -1 : keys.IndexOf(key);
                var chosen = i < 0 ? default : options[i];
                var property = chosen.Kind == nameof(BindingReference.Property) ? chosen.Name : null;
                var relation = chosen.Kind == nameof(BindingReference.Relation) ? chosen.Name : null;
                var file = chosen.Kind == nameof(BindingReference.File) ? chosen.Name : null;
                if (reference.Property == property && reference.Relation == relation && reference.File == file)
                    return;
                reference.Property = property;
                reference.Relation = relation;
                reference.File = file;
                SaveChanges();
                onChanged?.Invoke();
            };
            return Append(parent, null, cb);
        }

        #endregion

        #region Buttons

        /// <summary>Marks a button that opens an optional part (criteria, conditional styles): an add sign while the part is missing, an edit sign once it exists.</summary>
        public void ConfigureAddEditButton(MobileButton button, bool exists)
        {
            button.SystemImage = exists ? SystemImage.Edit : SystemImage.Add;
        }

        #endregion

        #region Design elements

        /// <summary>The frame colour of a design element in the given state; a plain element keeps the design border colour.</summary>
        protected static Color GetDesignerStateColor(DesignerState state)
        {
            switch (state)
            {
                case DesignerState.Error:
                    return Color.Red;
                case DesignerState.Warning:
                    return Color.Orange;
                case DesignerState.Highlight:
                case DesignerState.NotConfigured:
                    return ViewDesigner.SelectedItemBorderColor;
                default:
                    return ViewDesigner.DesignBorderColor;
            }
        }

        /// <summary>
        /// One element of an object's design view (menu, ribbon, filter, tile, ...): the header
        /// over the content, framed in the colour of its state. Tapping the frame runs
        /// <paramref name="showSettings"/>. A preview's content takes no input, so a tap anywhere
        /// on it reaches the frame; an interactive one (e.g. a menu of working buttons) keeps its own.
        /// An element whose view is missing (null content) shows the header alone.
        /// </summary>
        protected View BuildViewDesignElement(string header, Color backgroundColor, DesignerState state, View content, Action showSettings, bool isContentInteractive)
        {
            var sl = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Vertical, Spacing = 0 };
            if (!string.IsNullOrEmpty(header))
                sl.Children.Add(new Label { Text = header, TextStyle = "Header" });
            if (content != null)
            {
                content.InputTransparent = !isContentInteractive;
                sl.Children.Add(content);
            }
            var border = new Border
            {
                Content = sl,
                BackgroundColor = backgroundColor,
                BorderColor = GetDesignerStateColor(state),
                BorderThickness = ViewDesigner.DesignBorderThickness,
                Padding = ViewDesigner.DesignPadding,
            };
            if (showSettings != null)
            {
                var tap = new TapGestureRecognizer();
                tap.Tapped += (s, e) => showSettings();
                border.GestureRecognizers.Add(tap);
            }
            return border;
        }

        /// <summary>
        /// A view item (or grid row/column) as the designer shows it: the header and the bound
        /// name (e.g. the property) over the item, framed in the colour of its validation state.
        /// </summary>
        protected View BuildDesignerElement(View content, string header, string name, DesignerState state = DesignerState.None)
        {
            var sl = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Vertical, Spacing = 0 };
            var title = string.IsNullOrEmpty(name) ? header : string.IsNullOrEmpty(header) ? name : $"{header}: {name}";
            if (!string.IsNullOrEmpty(title))
                sl.Children.Add(new Label { Text = title, TextStyle = "Data" });
            if (content != null)
                sl.Children.Add(content);
            return new Border
            {
                Content = sl,
                BorderColor = GetDesignerStateColor(state),
                BorderThickness = ViewDesigner.DesignBorderThickness,
                Padding = ViewDesigner.DesignPadding,
            };
        }

        #endregion

        /// <summary>
        /// The editor of an item's header text (for a text item, of its text): the text of its
        /// translation id tidHeader in the designed application's language.
        /// </summary>
        public View AppendHeader(Layout<View> parent, ViewItem vi)
            => AppendTidEditor(parent, vi, nameof(ViewItem.tidHeader), "Property.ViewItem.tidHeader");

        #region MADS navigation

        /// <summary>
        /// Opens the designer record ("MADS:ObjectView") of a view of the designed object
        /// <paramref name="objectName"/>, in the designer view <paramref name="viewName"/> (e.g.
        /// "Condition"), or in its default view when null.
        /// </summary>
        public static async Task NavigateToMADSAsync(MobileHost mh, MobileObjectView mov, string objectName, string viewName = null)
        {
            try
            {
                var ds = GetDesignerService(mh);
                var obj = ds?.DesignedApplication.GetObject(objectName, false);
                if (obj == null || mov == null)
                    return;
                var di = await ds.Factory.ConvertToDataItemAsync(mov, obj).ConfigureAwait(false);
                mh.Task.NavigateToDataItem(di, viewName);
            }
            catch (Exception e)
            {
                mh.Task.ShowException(e);
            }
        }

        public Task NavigateToMADSAsync(MobileObjectView mov, string objectName, string viewName = null)
            => NavigateToMADSAsync(MobileHost, mov, objectName, viewName);

        /// <summary>
        /// Opens the designer record ("MADS:ObjectProperty") of a property (a filter property when
        /// <paramref name="isFilter"/>) of the designed object <paramref name="objectName"/>, in
        /// the designer view <paramref name="viewName"/> (e.g. "Dictionary", a "System.Dynamic:" view).
        /// </summary>
        public async Task NavigateToMADSAsync(string objectName, MobileObjectProperty property, bool isFilter, string viewName)
        {
            try
            {
                if (property == null)
                    return;
                var di = await DesignerService.Factory.ConvertToDataItemAsync(property, objectName, isFilter).ConfigureAwait(false);
                MobileHost.Task.NavigateToDataItem(di, viewName);
            }
            catch (Exception e)
            {
                MobileHost.Task.ShowException(e);
            }
        }

        #endregion

        /// <summary>
        /// The header text of an item shown with a header; while none is set, the placeholder
        /// shows the header the item takes by default (its caption or name).
        /// </summary>
        public View AppendHeader(Layout<View> parent, HeaderedViewItem hvi)
        {
            var tidDefault = string.IsNullOrEmpty(hvi.tidHeader) ? hvi.GetTidHeader() : null;
            return AppendTidEditor(parent, hvi, nameof(ViewItem.tidHeader), "Property.ViewItem.Header", tidDefault == null ? null : DesignedTranslate(tidDefault));
        }

        /// <summary>
        /// The scripts of the designed application (of the object <paramref name="objectName"/>
        /// when given) that are not system events, each as a script row, and a box that names a
        /// new script and adds its row; the script is stored once it is edited in its designer.
        /// </summary>
        public async Task AppendDesignerSettings_CustomScript(Layout<View> parent, string objectName = null)
        {
            var actions = objectName == null ? DesignedApplication.Actions : DesignedApplication.GetObject(objectName, false)?.Actions;
            if (actions == null)
                return;
            var sl = NewStackLayout();
            var row = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Horizontal };
            var tb = new Entry { Placeholder = MobileHost.Translator["Script.New"], HorizontalOptions = LayoutOptions.FillAndExpand };
            var bAdd = new MobileButton
            {
                SystemImage = SystemImage.Add,
                IsSquare = true,
                VerticalOptions = LayoutOptions.Center,
                Command = DelegateCommand.CreateWeak(async _ =>
                {
                    var name = tb.Text?.Trim();
                    if (string.IsNullOrEmpty(name))
                        return;
                    tb.Text = null;
                    await AppendActionEditorAsync(sl, name, objectName);
                }),
            };
            RegisterEditor(tb);
            RegisterEditor(bAdd);
            row.Children.Add(tb);
            row.Children.Add(bAdd);
            parent?.Children.Add(sl);
            parent?.Children.Add(row);
            foreach (var name in actions.Keys.Where(n => !n.StartsWith("System.")).OrderBy(n => n).ToList())
                await AppendActionEditorAsync(sl, name, objectName);
        }

        /// <summary>
        /// The list-view element of anything that holds list views (an object, a navigation path,
        /// a reference): a picker of its default list view among its own list views, highlighted
        /// while it has none. It is refilled whenever <paramref name="dhc"/> (may be null) is
        /// invalidated.
        /// </summary>
        public View BuildDesignerForObject_ViewList_ListView(IListViewsCollection lvc, Client.Designer.ViewModels.DesignerHeaderCollection dhc)
        {
            var sl = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Vertical };
            void refresh()
            {
                sl.Children.Clear();
                AppendPickerEditor(sl, lvc, nameof(IListViewsCollection.DefaultListViewName),
                    lvc.ListViews.Select(lv => lv.Name).Where(n => n != null), "Property.DefaultListViewName");
            }
            refresh();
            if (dhc != null)
                dhc.Invalidated += (s, e) => refresh();
            return BuildViewDesignElement(MobileHost.Translator["MobileObjectViewType.List"], Color.WhiteSmoke,
                lvc.ListViews.Count > 0 ? DesignerState.None : DesignerState.Highlight, sl, null, true);
        }

        /// <summary>
        /// The parameters of a binary property's files, scoped by <paramref name="objectName"/>:
        /// content type, file name (whole, without extension, extension) and image quality.
        /// </summary>
        public void AppendBinaryParametersEditor(Layout<View> parent, MobileObjectProperty.BinaryTypeMetadata binary, string objectName)
        {
            if (binary == null)
                return;
            AppendParameterEditor(parent, binary.ContentType, objectName, "ContentType", Evdanex.AppStudio.Net.ContentTypeInfo.KnownNames);
            AppendParameterEditor(parent, binary.FileName, objectName, "Property.FileName");
            AppendParameterEditor(parent, binary.FileNameWithoutExtension, objectName, "Property.FileNameWithoutExtension");
            AppendParameterEditor(parent, binary.FileExtension, objectName, "Property.FileExtension");
            AppendParameterEditor(parent, binary.Quality, objectName, "Property.Quality");
        }

        /// <summary>
        /// The attachments of a document (an e-mail, a document): what is attached (a property,
        /// navigation path or file of <paramref name="obj"/>), then one row per attachment
        /// configuration (its name, its object and the binding of its body in that object), with
        /// add and delete.
        /// </summary>
        public void AppendDesignerSettings_Attachments(Layout<View> parent, MobileObject obj, IDocumentWithAttachments document)
        {
            AppendHeader(parent, MobileHost.Translator["Email.Attachments"]);
            AppendDesignerSettings_BindingReference(parent, obj, document.Attachments, true, true);
            var sl = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Vertical };
            parent.Children.Add(sl);
            var objectNames = DesignedApplication.Objects.Select(o => o.Name).OrderBy(n => n).ToList();
            void fill()
            {
                sl.Children.Clear();
                foreach (var ac in document.AttachmentConfigurations.ToList())
                {
                    var row = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Horizontal };
                    sl.Children.Add(row);
                    AppendTextEditor(row, ac, nameof(AttachmentConfiguration.Name), "Name", false, null, false, false, true);
                    // The body is bound within the chosen object, so choosing another rebuilds the rows.
                    AppendPickerEditor(row, ac, nameof(AttachmentConfiguration.ObjectName), objectNames, "Object", true, _ => fill());
                    var acObj = DesignedApplication.GetObject(ac.ObjectName, false);
                    if (acObj != null)
                        AppendDesignerSettings_BindingReference(row, acObj, ac.Body, false, true);
                    var bDelete = new Button { Text = MobileHost.Translator["!Menu.Delete"] };
                    bDelete.Clicked += (s, e) =>
                    {
                        document.AttachmentConfigurations.Remove(ac);
                        SaveChanges();
                        fill();
                    };
                    RegisterEditor(bDelete);
                    row.Children.Add(bDelete);
                }
                var bAdd = new Button { Text = MobileHost.Translator["!Menu.Add"] };
                bAdd.Clicked += (s, e) =>
                {
                    document.AttachmentConfigurations.Add(new AttachmentConfiguration());
                    SaveChanges();
                    fill();
                };
                RegisterEditor(bAdd);
                sl.Children.Add(bAdd);
            }
            fill();
        }

        /// <summary>
        /// Opens the first record of a designer object (e.g. "MADS:DocumentServiceConfiguration")
        /// that matches the criteria; nothing happens when none matches.
        /// </summary>
        public static async void NavigateTo(MobileHost mh, string objectName, Filter criteria)
        {
            try
            {
                var di = await mh.Data.GetDataItemAsync(new MobileQuery { ObjectName = objectName, Criteria = criteria }).ConfigureAwait(false);
                if (di == null)
                    return;
                mh.Task.NavigateToDataItem(di, null);
            }
            catch (Exception e)
            {
                mh.Task.ShowException(e);
            }
        }
    }
}
