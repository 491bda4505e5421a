/*
 * Describes how a mobile UI element looks and behaves: brushes, visibility, read-only state,
 * opacity, border, text and layout sub-styles, plus a dictionary that binds style names to data
 * item property names. Conditional entries hold nested styles with criteria, and the recursive
 * predicates walk them to tell whether an element stays hidden or read-only whatever the criteria.
 * ApplyStyle overlays another style's set values, ApplyStyleNew only fills unset ones, and Merge
 * folds several styles into one through conditional entries. Compilation goes through a
 * per-instance MobileStyleProcessor: Prepare first, then CompileAsync returns a static style or
 * compiles a dynamic one in the background. The nested ConditionalEventSummary gathers the
 * property names that bindings and criteria depend on, so callers can wait for calculations and
 * subscribe to changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class MobileStyle
    {
        /// <summary>
        /// Backing field for BasedOn; kept separate so the setter can invalidate the resolved base
        /// style.
        /// </summary>
        string _basedOn;

        [DataMember]
        public string BasedOn
        {
            get { return _basedOn; }
            set
            {
                // Assigning the same name keeps the cached base style; a different name clears it
                // so GetBaseStyle looks the new name up in the theme.
                if (_basedOn == value) return;
                _basedOn = value;
                BaseStyleCache = null;
            }
        }

        [DataMember]
        public List<MobileConditionalStyle> ConditionalStyles { get; set; }

        [DataMember]
        public bool? IsVisible { get; set; }

        /// <summary>
        /// True means unset, so only false is treated as a real value by ApplyStyle, ApplyStyleNew
        /// and IsEmpty.
        /// </summary>
        [DataMember]
        [System.ComponentModel.DefaultValue(true)]
        public bool IsFrameEnabled { get; set; } = true;

        /// <summary>
        /// NaN marks an unset width; it is tested with double.IsNaN because NaN never compares
        /// equal to itself.
        /// </summary>
        [DataMember]
        [System.ComponentModel.DefaultValue(double.NaN)]
        public double BorderWidth { get; set; } = double.NaN;

        /// <summary>
        /// True when this style's IsVisible is null or equals v and every nested conditional style
        /// passes the same test, so no conditional branch sets visibility to the other value;
        /// criteria are not consulted, and a null or empty list counts as passing.
        /// </summary>
        bool GetIsHiddenNotChanging(bool v)
        {
            if (IsVisible != null && IsVisible != v)
                return false;
            if (ConditionalStyles?.Count > 0)
                return ConditionalStyles.All(cs => cs.Style.GetIsHiddenNotChanging(v));
            return true;
        }

        /// <summary>
        /// With IsVisible false and one conditional entry setting IsVisible true, the nested check
        /// fails and the result is false, which is the pattern AddConditionalVisibilityStyle
        /// builds.
        /// </summary>
        public bool GetIsAlwaysHidden() => IsVisible == false && GetIsHiddenNotChanging(false);

        /// <summary>
        /// Same walk as the visibility check, but each level also requires that no IsReadOnly
        /// binding exists, because a bound value can change the state at run time through
        /// GetIsReadOnly.
        /// </summary>
        bool GetIsReadOnlyNotChanging(bool v)
        {
            if (IsReadOnly != null && IsReadOnly != v)
                return false;
            // A nested style that sets IsReadOnly to the other value, or has its own IsReadOnly
            // binding, makes the whole check false.
            if (ConditionalStyles == null || ConditionalStyles.Count == 0 || ConditionalStyles.All(cs => cs.Style.GetIsReadOnlyNotChanging(v)))
                return BindingIsReadOnly == null;
            return false;
        }

        public bool GetIsAlwaysReadOnly() => IsReadOnly == true && GetIsReadOnlyNotChanging(true);

        [DataMember]
        public bool? IsReadOnly { get; set; }

        [DataMember]
        public Dictionary<string, string> Binding { get; set; }

        /// <summary>
        /// A null propertyName removes the entry and drops the dictionary to null once it is empty,
        /// so IsEmpty can become true; otherwise the dictionary is created on demand and the entry
        /// is added or overwritten.
        /// </summary>
        public void SetBinding(string name, string propertyName = null)
        {
            var cb = Binding;
            if (propertyName == null)
            {
                if (cb == null) return;
                cb.Remove(name);
                if (cb.Count == 0)
                    Binding = null;
            }
            else
            {
                if (cb == null)
                    cb = new Dictionary<string, string>();
                cb[name] = propertyName;
                // Reassigning is needed when a new dictionary was created above.
                Binding = cb;
            }
        }

        /// <summary>
        /// Resolves the bound property name and reads its BindableValue from the data item; the
        /// result is null when di is null or the property lookup returns null.
        /// </summary>
        public object GetBindingValue(string name, DataItem di = null)
        {
            var prop = GetBinding(name);
            return di?.GetProperty(prop, false)?.BindableValue;
        }

        /// <summary>
        /// Yields null when there is no dictionary or no entry for the name.
        /// </summary>
        string GetBinding(string name)
        {
            string val = null;
            Binding?.TryGetValue(name, out val);
            return val;
        }

        /// <summary>
        /// A bound value is turned into a string and passed to MobileSolidColorBrush; a null or
        /// empty value falls back to the static Foreground.
        /// </summary>
        public MobileBrush GetForeground(DataItem di)
        {
            var v = GetBindingValue("Foreground", di)?.ToString();
            if (string.IsNullOrEmpty(v))
                return Foreground;
            return new MobileSolidColorBrush(v);
        }

        /// <summary>
        /// Same fallback rule as GetForeground, applied to Background.
        /// </summary>
        public MobileBrush GetBackground(DataItem di)
        {
            var v = GetBindingValue("Background", di)?.ToString();
            if (string.IsNullOrEmpty(v))
                return Background;
            return new MobileSolidColorBrush(v);
        }

        /// <summary>
        /// Only a boxed bool counts as a bound value; any other type, such as the string "true",
        /// falls back to the static IsReadOnly.
        /// </summary>
        public bool? GetIsReadOnly(DataItem di)
        {
            if (GetBindingValue("IsReadOnly", di) is bool value)
                return value;
            return IsReadOnly;
        }

        /// <summary>
        /// A style that resolves to read-only wins. Otherwise, when the property is not always
        /// editable, the item is not a settings item and the view type is not an editing type, the
        /// element is read-only except for Navigator objects and for Edit views whose object
        /// reports CanGetData as false.
        /// </summary>
        public bool GetIsReadOnlyOnView(DataItem di, MobileObjectProperty prop, ViewItemData vid, MobileObjectViewType vt)
        {
            var isReadOnly = (GetIsReadOnly(di) == true);
            if (isReadOnly)
                return true;
            if (!prop.IsAlwaysEditable && !vid.IsSettings && !vt.IsEditingType())
            {
                if (di.MobileObject?.SystemName == MobileSystemObjectName.Navigator)
                    return false;
                if (vt == MobileObjectViewType.Edit)
                {
                    if (di.MobileObject?.CanGetData == false)
                        return false;
                }
                return true;
            }
            // isReadOnly is always false here, so every other case is editable.
            return isReadOnly;
        }
        /// <summary>
        /// Dictionary key used when binding the layout width.
        /// </summary>
        public const string BindingNameLayoutWidth = "Layout.Width";
        /// <summary>
        /// Shared by the nested summary class for its error logging.
        /// </summary>
        static readonly NLog.Logger Log = NLog.LogManager.GetLogger("MobileStyle");
// special binding names
        public static string[] BindingNames = { "Foreground", "Background", "IsReadOnly", BindingNameLayoutWidth };
        // special binding properties
        public string BindingForeground
        {
            // These properties wrap single Binding entries; assigning null removes the entry
            // through SetBinding.
            get { return GetBinding("Foreground"); }
            set { SetBinding("Foreground", value); }
        }
        public string BindingLayoutWidth
        {
            get { return GetBinding(BindingNameLayoutWidth); }
            set { SetBinding(BindingNameLayoutWidth, value); }
        }
        public string BindingBackground
        {
            get { return GetBinding("Background"); }
            set { SetBinding("Background", value); }
        }
        public string BindingIsReadOnly
        {
            get { return GetBinding("IsReadOnly"); }
            set { SetBinding("IsReadOnly", value); }
        }
// element properties
        [DataMember]
        public MobileBrush Foreground { get; set; }

        [DataMember]
        public MobileBrush Background { get; set; }

        [DataMember]
        public MobileBrush BorderColor { get; set; }

        [DataMember]
        public double? Opacity { get; set; }

        [DataMember]
        public MobileStyleLayout Layout { get; set; }

        [DataMember]
        public MobileStyleText Text { get; set; }

        /// <summary>
        /// List views pick by grid row: no grid hint or row 0 gives "Data", and any other row, such
        /// as row 1, gives "SubData"; every other view type gives "Data".
        /// </summary>
        public static string GetDefaultBasedOn(MobileObjectViewType viewType, ViewItem vi)
        {
            switch (viewType)
            {
                case MobileObjectViewType.List:
                    var glh = vi.GetViewHint<GridLayoutHint>(false);
                    return glh == null ? "Data" : glh.Row == 0 ? "Data" : "SubData";
                default:
                    return "Data";
            }
        }
        // cache
        public MobileStyle BaseStyleCache { get; set; }

        /// <summary>
        /// Overlay: each value set in style replaces this one, while unset values (null, NaN width,
        /// IsFrameEnabled true) leave this unchanged. Text and Layout are created on demand and
        /// merged by their own ApplyStyle, and bindings are copied key by key, overwriting matching
        /// keys. BasedOn and ConditionalStyles are not copied.
        /// </summary>
        public void ApplyStyle(MobileStyle style)
        {
            if (style.Background != null)
                Background = style.Background;
            if (style.Foreground != null)
                Foreground = style.Foreground;
            if (style.IsVisible != null)
                IsVisible = style.IsVisible;
            if (style.IsReadOnly != null)
                IsReadOnly = style.IsReadOnly;
            if (style.Opacity != null)
                Opacity = style.Opacity;
            if (style.BorderColor != null)
                BorderColor = style.BorderColor;
            if (!double.IsNaN(style.BorderWidth))
                BorderWidth = style.BorderWidth;
            // Only false is carried over, because true is also the unset default.
            if (!style.IsFrameEnabled)
                IsFrameEnabled = style.IsFrameEnabled;
            if (style.Text != null)
            {
                if (Text == null) Text = new MobileStyleText();
                Text.ApplyStyle(style.Text);
            }
            if (style.Layout != null)
            {
                if (Layout == null) Layout = new MobileStyleLayout();
                Layout.ApplyStyle(style.Layout);
            }
            if (style.Binding != null)
            {
                var source = style.Binding;
                foreach (var propName in source.Keys)
                    SetBinding(propName, source[propName]);
            }
        }

        /// <summary>
        /// Fills gaps only: each value is taken from style just where this one is unset. If this
        /// has Background red and style has Background blue and Foreground white, this keeps red
        /// and gains white.
        /// </summary>
        public void ApplyStyleNew(MobileStyle style)
        {
            if ((style.Background != null) && (Background == null))
                Background = style.Background;
            if ((style.Foreground != null) && (Foreground == null))
                Foreground = style.Foreground;
            if (style.IsVisible != null)
                if (IsVisible == null)
                    IsVisible = style.IsVisible;
            if (style.IsReadOnly != null)
                if (IsReadOnly == null)
                    IsReadOnly = style.IsReadOnly;
            if (style.Opacity != null)
                if (Opacity == null)
                    Opacity = style.Opacity;
            if ((style.BorderColor != null) && (BorderColor == null))
                BorderColor = style.BorderColor;
            if (!double.IsNaN(style.BorderWidth) && double.IsNaN(BorderWidth))
                BorderWidth = style.BorderWidth;
            // A false frame flag still wins, as in ApplyStyle, because true is the unset default.
            if (!style.IsFrameEnabled && IsFrameEnabled)
                IsFrameEnabled = style.IsFrameEnabled;
            if (style.Text != null)
            {
                if (Text == null) Text = new MobileStyleText();
                Text.ApplyStyleNew(style.Text);
            }
            if (style.Layout != null)
            {
                if (Layout == null) Layout = new MobileStyleLayout();
                Layout.ApplyStyleNew(style.Layout);
            }
            // Existing binding keys are kept; only keys missing here are added.
            if (style.Binding != null)
            {
                var source = style.Binding;
                foreach (var propName in source.Keys)
                    if (!(Binding?.ContainsKey(propName) ?? false))
                        SetBinding(propName, source[propName]);
            }
        }

        /// <summary>
        /// Removes empty sub-objects: Text and Layout become null when empty, and each conditional
        /// style is cleaned before its IsEmpty test, so its entry is dropped even if it has
        /// criteria.
        /// </summary>
        public void CleanEmptyItems()
        {
            if (Text != null)
            {
                if (Text.IsEmpty)
                    Text = null;
            }
            if (Layout != null)
            {
                if (Layout.IsEmpty)
                    Layout = null;
            }

            if (ConditionalStyles != null)
            {
                // Walks backwards so RemoveAt does not shift entries that have not been visited
                // yet.
                for (int i = ConditionalStyles.Count - 1; i >= 0; i--)
                {
                    var cs = ConditionalStyles[i];
                    var style = cs.Style;
                    style.CleanEmptyItems();
                    if (style.IsEmpty)
                        ConditionalStyles.RemoveAt(i);
                }
                // A null list lets this style's IsEmpty become true.
                if (ConditionalStyles.Count == 0)
                    ConditionalStyles = null;
            }
        }

        /// <summary>
        /// True only when every serialized member holds its unset value; the processor and
        /// BaseStyleCache are not considered.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return ((ConditionalStyles == null) && (BasedOn == null) && (Background == null) && (Foreground == null) &&
                        (BorderColor == null) && double.IsNaN(BorderWidth) && IsFrameEnabled &&
                        (IsVisible == null) && (IsReadOnly == null) && (Opacity == null) && (Text == null) && (Layout == null) &&
                        (Binding == null));
            }
        }

        /// <summary>
        /// Each instance owns its processor; ShallowClone gives the copy a fresh one so prepared
        /// state is not shared.
        /// </summary>
        MobileStyleProcessor _processor = new MobileStyleProcessor();

        /// <summary>
        /// Nulls are dropped; no styles gives null and a single style is returned as is, not
        /// copied. Otherwise a copy of the first style is the base, and each later style is
        /// appended as a conditional entry with no criteria and without its own conditional list,
        /// followed by copies of its conditional entries. Merge(a, b), with b holding two entries,
        /// yields a's entries, then b itself, then b's two.
        /// </summary>
        public static MobileStyle Merge(params MobileStyle[] styles)
        {
            styles = styles.Where(s => s != null).ToArray();
            if (styles.Length == 0)
                return null;
            if (styles.Length == 1)
                return styles[0];
            var result = styles[0].ShallowClone();
            // The clone owns its list, so adding to it leaves styles[0] unchanged.
            if (result.ConditionalStyles == null)
                result.ConditionalStyles = new List<MobileConditionalStyle>();
            for (int i = 1; i < styles.Length; i++)
            {
                var style = styles[i];
                var newStyle = style.ShallowClone();
                newStyle.ConditionalStyles = null;
                result.ConditionalStyles.Add(new MobileConditionalStyle { Style = newStyle });

                if (style.ConditionalStyles != null)
                {
                    for (int j = 0; j < style.ConditionalStyles.Count; j++)
                    {
                        // Entries are copied through their ShallowClone before being added.
                        result.ConditionalStyles.Add(style.ConditionalStyles[j].ShallowClone());
                    }
                }
            }
            result.PrepareMerge(styles);
            return result;
        }

        /// <summary>
        /// MemberwiseClone copies references; only the ConditionalStyles list is copied, so the
        /// entries, brushes, Text, Layout, Binding dictionary and BaseStyleCache remain shared with
        /// the original.
        /// </summary>
        public MobileStyle ShallowClone()
        {
            var result = (MobileStyle)MemberwiseClone();
            result._processor = new MobileStyleProcessor();
            if (result.ConditionalStyles != null)
                result.ConditionalStyles = new List<MobileConditionalStyle>(result.ConditionalStyles); 
            return result;
        }

        public void SetCredentialsChangeVisibilityStyle()
        {
            // Hides the element unless the data item's "System.IsChange" value matches true.
            AddConditionalVisibilityStyle(new FilterCondition("System.IsChange", MobileObjectProperty.SerializeValueAutomatic(true)).ToFilter());
        }

        /// <summary>
        /// Overwrites IsVisible with false and adds an entry that turns visibility on when the
        /// criteria match; after this GetIsAlwaysHidden returns false.
        /// </summary>
        public void AddConditionalVisibilityStyle(Filter visibilityCriteria)
        {
            IsVisible = false;
            if (ConditionalStyles == null)
                ConditionalStyles = new List<MobileConditionalStyle>();
            ConditionalStyles.Add(new MobileConditionalStyle { Style = new MobileStyle { IsVisible = true }, Criteria = visibilityCriteria });
        }

        /// <summary>
        /// Returns the cached base style if present; otherwise, with a host and a BasedOn name,
        /// looks it up in the current theme and caches it. A failed lookup caches nothing, so later
        /// calls with a host try again, and without a host only the cache is used.
        /// </summary>
        public MobileStyle GetBaseStyle(MobileHost mh = null)
        {
            MobileStyle result = null;
            if (BaseStyleCache != null)
            {
                result = BaseStyleCache;
            }
            else if (BasedOn != null && mh != null)
            {
                mh.CurrentTheme.Styles.TryGetValue(BasedOn, out result);
                BaseStyleCache = result;
            }
            return result;
        }

        public MobileStyleProcessor Processor => _processor;

        /// <summary>
        /// Static styles are returned without a thread switch; dynamic ones are compiled for the
        /// given item and property on a background task through SmartDispatcher, and
        /// ConfigureAwait(false) keeps the continuation off the caller's context.
        /// </summary>
        public async Task<MobileStyle> CompileAsync(DataItemProperty dip, DataItem di, MobileHost mh, bool isInput = false)
        {
            var styleCode = Prepare(mh, isInput);
            if (styleCode.IsStatic)
                return styleCode.StaticStyle;
            return await SmartDispatcher.RunBackgroundAsync<MobileStyle>(async () =>
                await styleCode.CompileDynamicAsync(di, dip).ConfigureAwait(false)).ConfigureAwait(false);
        }

        public MobileStyleCode Prepare(MobileHost mh, bool isInput = false)
        {
            return _processor.Prepare(this, mh, isInput);
        }

        /// <summary>
        /// Prepares both the normal and the input variant ahead of time, and returns the normal one.
        /// </summary>
        public MobileStyleCode Prepare(MobileHost mh)
        {
            // The input variant is prepared first but only the normal variant is returned.
            Prepare(mh, true);
            return Prepare(mh, false);
        }

        public void PrepareMerge(MobileStyle[] styles)
        {
            _processor.PrepareMerge(styles);
        }

        public MobileStyle GetWithBase(MobileHost mh, string baseStyleName)
        {
            return _processor.GetWithBase(this, mh, baseStyleName);
        }

        /// <summary>
        /// Adds a non-error Missing result when BasedOn names a style absent from availableStyles;
        /// the check is skipped when the list is null or BasedOn is empty. Each conditional entry's
        /// criteria are then validated, and every result is tagged with this object, the root
        /// object, the entry index and the context.
        /// </summary>
        public void Validate(MobileApplicationValidation mav, object obj, string context, List<string> availableStyles = null)
        {
            if (availableStyles != null && !string.IsNullOrEmpty(BasedOn) && !availableStyles.Contains(BasedOn))
            {
                mav.Items.Add(new MobileApplicationValidationResultItem
                {
                    Code = MobileApplicationValidationCode.Missing,
                    Message = mav.Host.Translator["!Application.Validation.Missing.Style"],
                    Details = context,
                    Object = obj,
                    ObjectRoot = mav.MobileObject,
                    IsError = false
                });
            }
            if (ConditionalStyles != null)
            {
                for (int i = 0; i < ConditionalStyles.Count; i++)
                {
                    var cs = ConditionalStyles[i];
                    // A per-iteration copy, so each callback reports its own entry index even if
                    // it runs after the loop moves on.
                    int index = i;
                    cs.Criteria?.Validate(mav.Application, Array.Empty<ObjectAlias>(), mav.MobileObject.Name, vr =>
                    {
                        vr.ObjectRoot = mav.MobileObject;
                        vr.Object = obj;
                        // Trim removes the leading space when the existing Details is null or
                        // empty.
                        vr.Details = $"{vr.Details} ConditionalStyle: {index}, {context}".Trim();
                        mav.Items.Add(vr);
                    });
                }
            }
        }

        /// <summary>
        /// Collects the names conditions depend on: Properties for data item properties and
        /// SettingsProperties for properties read from the host's settings item.
        /// </summary>
        public class ConditionalEventSummary
        {
            public List<string> Properties { get; } = new List<string>();
            public List<string> SettingsProperties { get; } = new List<string>();

            public bool IsEmpty => Properties.Count == 0 && SettingsProperties.Count == 0;

            public ConditionalEventSummary() { }

            /// <summary>
            /// Copy constructor; a null source gives empty lists.
            /// </summary>
            public ConditionalEventSummary(ConditionalEventSummary ces)
            {
                if (ces != null)
                {
                    Properties.AddRange(ces.Properties);
                    SettingsProperties.AddRange(ces.SettingsProperties);
                }
            }

            /// <summary>
            /// Waits up to the timeout for the data item to finish calculating the listed
            /// properties; any exception, including the timeout's cancellation, is logged and
            /// swallowed so the caller goes on. Nothing is awaited when Properties is empty.
            /// </summary>
            public async Task WaitForCalculationsAsync(DataItem di, TimeSpan timeout)
            {
                if (Properties.Count > 0)
                {
                    var cts = new System.Threading.CancellationTokenSource(timeout);
                    try
                    {
                        await di.WaitForCalculationsAsync(cts.Token, Properties).ConfigureAwait(false);
                    }
                    catch
                    {
                        Log.Error($"CompileAsync - waited to long. Timeout={timeout}, ObjectName='{di?.ObjectName}', Properties={string.Join(",", Properties)}");
                    }
                }
            }

            /// <summary>
            /// Subscribes action to each listed property that exists on the item, skipping missing
            /// names, with each subscription tied to sticker; settings subscriptions follow, and
            /// that call returns before the settings item has loaded.
            /// </summary>
            public void SubscribeToConditionChanged(DataItem di, Action action, object sticker)
            {
                foreach (string condPropName in Properties)
                {
                    var condProp = di.GetProperty(condPropName, false);
                    if (condProp == null)
                        continue;
                    condProp.SubscribeToValueChanged(action).Stick(sticker);
                }
                SubscribeToConditionChanged(di.MobileHost, action, sticker);
            }

            /// <summary>
            /// async void gives the caller no task to observe, so exceptions are caught and logged
            /// here. The settings item is fetched at most once, and only when at least one settings
            /// name is listed.
            /// </summary>
            public async void SubscribeToConditionChanged(MobileHost mh, Action action, object sticker)
            {
                try
                {
                    DataItem diSettings = null;
                    foreach (string condPropName in SettingsProperties)
                    {
                        if (diSettings == null)
                            diSettings = await mh.GetSettingsAsync().ConfigureAwait(false);
                        var di = diSettings.GetProperty(condPropName, false);
                        if (di == null)
                            continue;
                        di.SubscribeToValueChanged(action).Stick(sticker);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "SubscribeToConditionChanged");
                }

            }

            /// <summary>
            /// Binding values are property names, so each one is recorded once as a dependency.
            /// </summary>
            public void AppendBindingInfo(MobileStyle style)
            {
                var bind = style.Binding;
                if (bind != null)
                    foreach (var bi in bind.Values)
                        Properties.AddIfNew(bi);
            }

            /// <summary>
            /// Conditions without an alias go to Properties and those with alias "s" go to
            /// SettingsProperties; any other alias is ignored. Self conditions compare two
            /// properties, so both sides are recorded.
            /// </summary>
            public void AppendCriteriaInfo(Filter criteria)
            {
                foreach (var condition in criteria.GetAllConditions())
                {
                    List<string> l = null;
                    switch (condition.Alias)
                    {
                        case null:
                            l = Properties;
                            break;
                        case "s":
                            l = SettingsProperties;
                            break;
                    }
                    if (l != null)
                        l.AddIfNew(condition.PropertyName);
                }
                foreach (var condition in criteria.GetAllSelfConditions())
                {
                    Properties.AddIfNew(condition.LeftPropertyName);
                    Properties.AddIfNew(condition.RightPropertyName);
                }
            }

        }
    }
}
