/*
 * Finds a script stored in a designed mobile application model and either returns a short preview
 * of its text or builds an editor view for it. The script can live in the application's actions,
 * an object's actions or interactive actions, a menu item, a slot on an object property, or a
 * template item reached by path. GetScriptTextPreview and BuildDesignScriptViewAsync apply similar
 * rules to the same flags to find that location. The builder keeps the location it found in local
 * variables and hands a matching save callback to BuildDesignScriptView_EditorAsync. That method
 * shows one editor box (client), or two boxes (client and server) in tabs, and calls the callback
 * on every content change; the callback writes into the model and calls SaveChanges.
 */
using Evdanex.AppStudio.Client.Designer.Views;
using Evdanex.AppStudio.Client.Views;
using static Evdanex.AppStudio.Client.Views.Common.LayoutSettings;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Forms;
using static Evdanex.AppStudio.Runtime.DataItem;

namespace Evdanex.AppStudio.Client.Designer
{
    internal class ActionDesigner : CommonDesigner
    {
        #region Constructors

        public ActionDesigner(Runtime.MobileHost mh) : base(mh) { }

        #endregion

        #region Properties

        /// <summary>
        /// Script names that select a slot on an object property rather than a dictionary entry.
        /// Both methods switch on these values only when a property name is given; any other name
        /// falls through to the property's interactive action dictionary.
        /// </summary>
        public const string PropertyScript_ValueChangedScript = "System.Property.ValueChangedScript";
        public const string PropertyScript_ValueChangedInteractiveScript = "System.Property.ValueChangedInteractiveScript";
        public const string PropertyScript_CalculationDefinition_ValueFunction = "System.Property.CalculationDefinition.ValueFunction";
        public const string PropertyScript_Sequence_PrefixScript = "System.Property.Sequence.PrefixScript";
        public const string PropertyScript_Sequence_SuffixScript = "System.Property.Sequence.SuffixScript";
        public const string PropertyScript_DefaultValueFunction = "System.Property.DefaultValueFunction";
        public const string PropertyScript_IsReadAllowedAction = "System.Property.IsReadAllowedAction";
        public const string PropertyScript_IsWriteAllowedAction = "System.Property.IsWriteAllowedAction";

        #endregion

        #region Methods

        /// <summary>
        /// Flag precedence: isPath wins, then a non-null objectName, and otherwise the
        /// application's Actions dictionary. Under objectName, a non-null propertyName wins, then
        /// isInteractive, then isMenu, and otherwise the object's Actions. Nothing found yields a
        /// preview of the empty string rather than null.
        /// </summary>
        internal static string GetScriptTextPreview(MobileApplication app, string name, string objectName = null, string propertyName = null, bool isInteractive = false, bool isFilterProperty = false, bool isMenu = false, bool isPath = false)
        {
            // At most one of the two dictionaries is assigned. The text s, once set, takes
            // precedence over the MobileAction ms in the fallback step below.
            var colScript = default(Dictionary<string, string>);
            var colMobileScript = default(Dictionary<string, MobileAction>);
            var prop = default(MobileObjectProperty);
            var ms = default(MobileAction);
            var s = default(string);
            if (isPath)
            {
                // Parameters and permissions are recognised by type before propertyName is
                // considered. An item of another type with no propertyName leaves s null, which
                // gives an empty preview.
                var item = app.GetTemplateItem(name);
                if (item is MobileParameter mp)
                    s = mp.Action;
                else if (item is MobilePermission mPerm)
                    s = mPerm.IsEnabledAction;
                else if (propertyName != null)
                {
                    if (item == null)
                        throw new ArgumentNullException("GetTemplateItem('" + name + "')");

                    // Reads the named property by reflection. A missing property, or one whose
                    // value is not a string, gives null and therefore an empty preview.
                    s = item.GetType().GetProperty(propertyName)?.GetValue(item) as string;
                }
            }
            else if (objectName != null)
            {
                // objectName is expected to resolve to an object, because obj is dereferenced
                // below without a null check.
                var obj = app.GetObject(objectName);
                if (propertyName != null)
                {
                    // Filter properties and regular properties are looked up separately, so the
                    // same property name can resolve differently depending on isFilterProperty.
                    prop = isFilterProperty ? obj.GetFilterProperty(propertyName) : obj.GetProperty(propertyName);
                    if (prop != null)
                        switch (name)
                        {
                            // Cases that hold a MobileAction set ms. The interactive, prefix and
                            // suffix cases hold plain text and set s instead.
                            case PropertyScript_ValueChangedScript:
                                ms = prop.ValueChangedAction;
                                break;

                            case PropertyScript_IsReadAllowedAction:
                                ms = prop.IsReadAllowedAction;
                                break;

                            case PropertyScript_IsWriteAllowedAction:
                                ms = prop.IsWriteAllowedAction;
                                break;

                            case PropertyScript_ValueChangedInteractiveScript:
                                s = prop.ValueChangedInteractiveAction;
                                break;

                            case PropertyScript_CalculationDefinition_ValueFunction:
                                // Without a CalculationDefinition, ms stays null and the preview
                                // is empty.
                                if (prop.CalculationDefinition == null)
                                    break;

                                ms = prop.CalculationDefinition.ValueFunction;
                                break;

                            case PropertyScript_Sequence_PrefixScript:
                                if (prop.DefaultValueSequence?.Sequence == null)
                                    break;

                                s = prop.DefaultValueSequence.Sequence.PrefixAction;
                                break;

                            case PropertyScript_Sequence_SuffixScript:
                                if (prop.DefaultValueSequence?.Sequence == null)
                                    break;

                                s = prop.DefaultValueSequence.Sequence.SuffixAction;
                                break;

                            case PropertyScript_DefaultValueFunction:
                                ms = prop.DefaultValueFunction;
                                break;

                            // An unrecognised name is looked up, keyed by name, in the property's
                            // interactive actions only when isInteractive is set. Otherwise
                            // nothing is found.
                            default:
                                if (isInteractive)
                                    colScript = prop.InteractiveActions;
                                break;
                        }
                }
                else if (isInteractive)
                    colScript = obj.InteractiveActions;
                else if (isMenu)
                    s = obj.MenuItems.Where(mi => mi.Name == name).Select(mi => mi.Action).FirstOrDefault();
                else
                    colMobileScript = obj.Actions;
            }
            else
                colMobileScript = app.Actions;
            // TryGetValue sets ms to null when the key is absent. colScript is consulted only when
            // no MobileAction dictionary was chosen.
            if (colMobileScript != null)
                colMobileScript.TryGetValue(name, out ms);
            else
                colScript?.TryGetValue(name, out s);
            // Plain text that was already found is used as is. Otherwise a non-empty action
            // supplies its server text when IsServer is true and its client text when it is false.
            if (s == null)
            {
                s = "";
                if (ms != null && !ms.IsEmpty)
                    if (ms.IsServer)
                        s = ms.ServerAction;
                    else
                        s = ms.ClientAction;
            }
            // The result is shortened through MobileAction.GetPreview, with 20 passed as its limit
            // argument.
            return MobileAction.GetPreview(s, 20);
        }

        /// <summary>
        /// Reads the script descriptor from diScript and finds the script with the same precedence
        /// as GetScriptTextPreview. It also covers ViewItem and TypeMetadata targets and replaces
        /// missing values with "" or a new MobileAction, so the editor can open on a script that
        /// does not exist yet. The locals set during this search tell the two save callbacks where
        /// to write. If neither ms nor s is resolved, for example because the property is not
        /// found, it returns null.
        /// </summary>
        internal async Task<View> BuildDesignScriptViewAsync(DataItem diScript)
        {
            var name = await diScript.GetStringAsync("Name");
            var objectName = await diScript.GetStringAsync("ObjectName");
            var propertyName = await diScript.GetStringAsync("PropertyName");
            var isInteractive = await diScript.GetBooleanAsync("IsInteractive");
            var isFilter = await diScript.GetBooleanAsync("IsFilterProperty");
            var isMenu = await diScript.GetBooleanAsync("IsMenu");
            var isPath = await diScript.GetBooleanAsync("IsPath");
            Dictionary<string, string> colScript = null;
            Dictionary<string, MobileAction> colMobileScript = null;
            MobileObjectProperty prop = null;
            MobileMenuItem mi = null;
            MobileAction ms = null;
            string s = null;
            MobileParameter mp = null;
            MobilePermission mPerm = null;
            ViewItem vi = null;
            MobileObjectProperty.TypeMetadata tm = null;
            object objReflection = null;
            PropertyInfo propReflection = null;
            // Fetched before branching because the variables list and the editor's property list
            // both use it, including for path scripts. It is null when objectName is null.
            var obj = DesignedApplication.GetObject(objectName);
            if (isPath)
            {
                var item = DesignedApplication.GetTemplateItem(name);
                if ((mp = item as MobileParameter) != null)
                    s = mp.Action ?? "";
                else if ((mPerm = item as MobilePermission) != null)
                    s = mPerm.IsEnabledAction ?? "";
                else if ((vi = item as ViewItem) != null)
                {
                    // The property name selects which event script to edit. The `as` casts turn a
                    // view item of a different subtype into "" instead of failing.
                    switch (propertyName)
                    {
                        case nameof(ViewItem.TapAction):
                            s = vi.TapAction;
                            break;

                        case nameof(ViewItem.RightTapAction):
                            s = vi.RightTapAction;
                            break;

                        case nameof(HeaderedViewItem.HeaderTapAction):
                            s = (vi as HeaderedViewItem)?.HeaderTapAction;
                            break;

                        case nameof(ViewItemData.FocusAction):
                            s = (vi as ViewItemData)?.FocusAction;
                            break;

                        case nameof(ViewItemData.LostFocusAction):
                            s = (vi as ViewItemData)?.LostFocusAction;
                            break;
                    }
                    if (s == null)
                        s = "";
                }
                else if ((tm = item as MobileObjectProperty.TypeMetadata) != null)
                {
                    // ValidationAction is the only script recognised on type metadata. Any other
                    // property name opens an empty editor.
                    if (propertyName == nameof(tm.ValidationAction))
                        s = tm.ValidationAction;
                    if (s == null)
                        s = "";
                }
                else if ((propReflection = item.GetType().GetProperty(propertyName)) != null)
                    s = (propReflection.GetValue(objReflection = item) as string) ?? "";
            }
            else if (objectName != null)
            {
                if (propertyName != null)
                {
                    // If the property is not found, prop stays null and no other variable is set,
                    // so the method returns null.
                    prop = isFilter ? obj.GetFilterProperty(propertyName) : obj.GetProperty(propertyName);
                    if (prop != null)
                        switch (name)
                        {
                            case PropertyScript_ValueChangedScript:
                                // A new empty MobileAction lets the editor open when no script
                                // exists yet. The model is changed only when onSave runs.
                                ms = prop.ValueChangedAction ?? new MobileAction();
                                break;

                            case PropertyScript_IsReadAllowedAction:
                                ms = prop.IsReadAllowedAction ?? new MobileAction();
                                break;

                            case PropertyScript_IsWriteAllowedAction:
                                ms = prop.IsWriteAllowedAction ?? new MobileAction();
                                break;

                            case PropertyScript_ValueChangedInteractiveScript:
                                if (prop.ValueChangedInteractiveAction != null)
                                    s = prop.ValueChangedInteractiveAction;
                                if (s == null)
                                    s = "";
                                isInteractive = true;
                                break;

                            case PropertyScript_CalculationDefinition_ValueFunction:
                                if (prop.CalculationDefinition == null)
                                    break;

                                ms = prop.CalculationDefinition.ValueFunction ?? new MobileAction();
                                break;

                            case PropertyScript_Sequence_PrefixScript:
                                if ((prop.DefaultValueSequence != null) && (prop.DefaultValueSequence.Sequence != null))
                                    s = prop.DefaultValueSequence.Sequence.PrefixAction;
                                if (s == null)
                                    s = "";
                                break;

                            case PropertyScript_Sequence_SuffixScript:
                                if ((prop.DefaultValueSequence != null) && (prop.DefaultValueSequence.Sequence != null))
                                    s = prop.DefaultValueSequence.Sequence.SuffixAction;
                                if (s == null)
                                    s = "";
                                break;

                            case PropertyScript_DefaultValueFunction:
                                ms = prop.DefaultValueFunction ?? new MobileAction();
                                break;

                            default:
                                if (isInteractive)
                                    colScript = prop.InteractiveActions;
                                break;
                        }
                }
                else if (isInteractive)
                    colScript = obj.InteractiveActions;
                else if (isMenu)
                {
                    // Unlike the preview method, First throws InvalidOperationException when no
                    // menu item has the given name.
                    mi = obj.MenuItems.First(item => item.Name == name);
                    s = mi.Action ?? "";
                }
                else
                    colMobileScript = obj.Actions;
            }
            else
                colMobileScript = DesignedApplication.Actions;
            if (colMobileScript != null)
            {
                // A missing key gives a new empty action. That action is not added to the
                // dictionary until onSave stores it.
                colMobileScript.TryGetValue(name, out ms);
                if (ms == null)
                    ms = new MobileAction();
            }
            else if (colScript != null)
            {
                colScript.TryGetValue(name, out s);
                if (s == null)
                    s = "";
            }
            // Save callback for MobileAction-based scripts. It also assigns the captured ms, so
            // later reads see the latest value. For a dictionary target, null removes the entry
            // and any other value replaces it. For a property target, the slot chosen by name is
            // written. SaveChanges runs in every case, even when no slot matched.
            void onSave(MobileAction newAction)
            {
                ms = newAction;
                if (colMobileScript != null)
                    if (ms == null)
                        colMobileScript.Remove(name);
                    else
                        colMobileScript[name] = ms;
                else if (prop != null)
                    switch (name)
                    {
                        // Only names whose slot holds a MobileAction are handled here. Plain-text
                        // slots are saved through onSaveS.
                        case PropertyScript_ValueChangedScript:
                            prop.ValueChangedAction = ms;
                            break;

                        case PropertyScript_IsReadAllowedAction:
                            prop.IsReadAllowedAction = ms;
                            break;

                        case PropertyScript_IsWriteAllowedAction:
                            prop.IsWriteAllowedAction = ms;
                            break;

                        case PropertyScript_CalculationDefinition_ValueFunction:
                            // Without a CalculationDefinition, the new action is dropped, but
                            // SaveChanges still runs.
                            if (prop.CalculationDefinition == null)
                                break;

                            prop.CalculationDefinition.ValueFunction = ms;
                            break;

                        case PropertyScript_DefaultValueFunction:
                            prop.DefaultValueFunction = ms;
                            break;
                    }
                SaveChanges();
            };
            // Save callback for plain-text scripts. It keeps only the client half of the edited
            // action, and whitespace-only text becomes null so that the slot is cleared or the
            // dictionary entry removed. The checks run in an order where colScript comes before
            // prop. That matters for the interactive default case, which sets both, so the
            // dictionary entry is written rather than a property slot.
            void onSaveS(MobileAction newAction)
            {
                s = newAction.ClientAction;
                if (string.IsNullOrWhiteSpace(s))
                    s = null;
                if (mp != null)
                    mp.Action = s;
                else if (mPerm != null)
                    mPerm.IsEnabledAction = s;
                else if (colScript != null)
                    if (s == null)
                        colScript.Remove(name);
                    else
                        colScript[name] = s;
                else if (mi != null)
                    mi.Action = s;
                else if (prop != null)
                {
                    // When the property has no sequence, the text is not stored, but SaveChanges
                    // still runs.
                    if (name == PropertyScript_Sequence_PrefixScript)
                    {
                        if (prop.DefaultValueSequence?.Sequence != null)
                            prop.DefaultValueSequence.Sequence.PrefixAction = s;
                    }
                    else if (name == PropertyScript_Sequence_SuffixScript)
                    {
                        if (prop.DefaultValueSequence?.Sequence != null)
                            prop.DefaultValueSequence.Sequence.SuffixAction = s;
                    }
                    else if (name == PropertyScript_ValueChangedInteractiveScript)
                        prop.ValueChangedInteractiveAction = s;
                }
                else if (vi != null)
                {
                    switch (propertyName)
                    {
                        case nameof(ViewItem.TapAction):
                            vi.TapAction = s;
                            break;

                        case nameof(ViewItem.RightTapAction):
                            vi.RightTapAction = s;
                            break;

                        case nameof(HeaderedViewItem.HeaderTapAction):
                            ((HeaderedViewItem)vi).HeaderTapAction = s;
                            break;

                        case nameof(ViewItemData.FocusAction):
                            ((ViewItemData)vi).FocusAction = s;
                            break;

                        case nameof(ViewItemData.LostFocusAction):
                            ((ViewItemData)vi).LostFocusAction = s;
                            break;
                    }
                }
                else if (tm != null)
                {
                    if (propertyName == nameof(tm.ValidationAction))
                        tm.ValidationAction = s;
                }
                else if (propReflection != null)
                    propReflection.SetValue(objReflection, s);
                SaveChanges();
            }

            #region Find variables for the intellisense including required properties

            // Host, settings and current data item variables are offered in every context. The
            // entries below add or replace variables according to where the script lives. "?" is
            // kept as the object name wherever a specific object is not given.
            var variables = new List<ActivityVariableInfo>()
            {
                new ActivityVariableInfo() { Name = "mh" },
                new ActivityVariableInfo() { Name = "mh.Settings", ObjectName = "System.Settings" },
                new ActivityVariableInfo() { Name = "mh.CurrentDataItem", ObjectName = "?" }
            };
            if (obj != null)
            {
                // The current data item is typed by the edited object and marked as a filter item
                // when a filter property is being edited.
                variables.Add(new ActivityVariableInfo() { Name = "di", ObjectName = obj.Name, IsFilterDataItem = isFilter });
                // mi is set only for menu scripts. Multi-selection adds selectedItems, and
                // JavaScript notification adds jsArgs as JSON.
                if (mi != null)
                {
                    if (mi.MultipleMode == MobileMenuItem.MultipleModeEnum.EnabledForAll)
                        variables.Add(new ActivityVariableInfo() { Name = "selectedItems", ObjectName = obj.Name, IsCollection = true });
                    if (mi.IsJavaScriptNotifyEnabled)
                        variables.Add(new ActivityVariableInfo() { Name = "jsArgs", Type = MobileObjectType.JSON });
                }
            }
            if (vi != null)
                variables.Add(new ActivityVariableInfo() { Name = "vi", SystemType = "IViewItem" });
            // The create-permission script has no current item, so di is replaced by diParent and
            // a navigation path np.
            if ((mPerm != null) && (mPerm.Name == MobilePermissionName.Create))
            {
                variables.RemoveAll(v => v.Name == "di");
                variables.Add(new ActivityVariableInfo() { Name = "diParent", ObjectName = "?" });
                variables.Add(new ActivityVariableInfo() { Name = "np", SystemType = "NavigationPath" });
            }
            else if ((obj != null) && (propertyName == null))
            {
                if (isInteractive)
                    switch (name)
                    {
                        case "System.Creating":
                            variables.RemoveAll(v => v.Name == "di");
                            variables.Add(new ActivityVariableInfo() { Name = "diParent", ObjectName = "?" });
                            variables.Add(new ActivityVariableInfo() { Name = "np", SystemType = "NavigationPath" });
                            variables.Add(new ActivityVariableInfo() { Name = "objectName", Type = MobileObjectType.JSON });
                            break;

                        case "System.Creating.Finalize":
                            variables.Add(new ActivityVariableInfo() { Name = "filter", ObjectName = obj.Name, IsFilterDataItem = true });
                            break;

                        case "System.Selected":
                            variables.Add(new ActivityVariableInfo() { Name = "diParent", ObjectName = "?" });
                            variables.Add(new ActivityVariableInfo() { Name = "np", SystemType = "NavigationPath" });
                            variables.Add(new ActivityVariableInfo() { Name = "isSelected", Type = MobileObjectType.Boolean });
                            variables.Add(new ActivityVariableInfo() { Name = "isUserAction", Type = MobileObjectType.Boolean });
                            break;

                        case "System.MoveToDay":
                            variables.Add(new ActivityVariableInfo() { Name = "selectedItems", ObjectName = obj.Name, IsCollection = true });
                            variables.Add(new ActivityVariableInfo() { Name = "day", Type = MobileObjectType.DateTime });
                            break;

                        case "System.MediaPlayerChanged":
                            variables.Add(new ActivityVariableInfo() { Name = "mediaPlayer", SystemType = "MediaPlayer" });
                            break;
                    }
                else if ((!isMenu) && (name == "System.GetData"))
                {
                    variables.RemoveAll(v => v.Name == "di");
                    variables.Add(new ActivityVariableInfo() { Name = "filter", SystemType = "Filter" });
                }
            }
            #endregion Find variables for the intellisense including required properties

            // A resolved MobileAction opens the client/server editor saved through onSave. Plain
            // text is wrapped as a client-only action, always treated as interactive, and saved
            // through onSaveS. If neither is resolved, no view is returned.
            if (ms != null)
                return await BuildDesignScriptView_EditorAsync(diScript, ms, false, isInteractive, obj, isFilter, variables, onSave);

            else if (s != null)
            {
                ms = new MobileAction(s);
                return await BuildDesignScriptView_EditorAsync(diScript, ms, true, true, obj, isFilter, variables, onSaveS);
            }
            return null;
        }

        /// <summary>
        /// Builds a one-cell, star-sized grid that holds the editor. The tooltip is dropped when it
        /// only repeats the display name. The property list for the editor boxes is sorted by name
        /// and is null when no object is given.
        /// </summary>
        private async Task<View> BuildDesignScriptView_EditorAsync(DataItem diScript, MobileAction action, bool isClientOnly, bool isInteractive, MobileObject obj, bool isFilter, List<ActivityVariableInfo> variables, Action<MobileAction> onSave)
        {
            var displayName = await diScript.GetStringAsync("DisplayName");
            var toolTip = await diScript.GetStringAsync("ToolTip");
            if (toolTip == displayName)
                toolTip = null;
            var sg = new Client.Layouts.SmartGrid();
            sg.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            sg.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            var props = (isFilter ? obj?.FilterProperties : obj?.Properties)
                ?
                .OrderBy(p => p.Name)
                .ToList();
            // These hold the latest text of each half, so that a change in one box saves both
            // halves. For example, editing only the client box calls onSave with new
            // MobileAction(resultServer, newClient), and the server text stays as it was.
            var resultClient = action.ClientAction;
            var resultServer = action.ServerAction;

            // Both boxes share the same properties, variables, label and tooltip and differ only
            // in their initial content.
            ActionDesignBox sdbClient(string content) => new ActionDesignBox(MobileHost, props, isInteractive, content, variables, displayName, toolTip);
            var sdbClient1 = sdbClient(action.ClientAction);
            sdbClient1.OnContentChanged = () =>
            {
                // Exceptions thrown by onSave, including those from SaveChanges, are shown through
                // the host and are not passed to the box.
                try
                {
                    resultClient = sdbClient1.Action;
                    onSave(new MobileAction(resultServer, resultClient));
                }
                catch (Exception ex)
                {
                    MobileHost.Task.ShowException(ex);
                }
            };

            // A client-only script puts its box straight into the grid. Otherwise the boxes go
            // into top-aligned Client and Server tabs. The tab content lambdas return the boxes
            // already built here, so the same box instances and edit state are kept.
            if (isClientOnly)
                sg.Children.Add(sdbClient1);
            else
            {
                var sdbServer = sdbClient(action.ServerAction);
                sdbServer.OnContentChanged = () =>
                {
                    try
                    {
                        resultServer = sdbServer.Action;
                        onSave(new MobileAction(resultServer, resultClient));
                    }
                    catch (Exception ex)
                    {
                        MobileHost.Task.ShowException(ex);
                    }
                };
                var tc = new TabControl(MobileHost, new ScrollSettings() { ColumnWidth = GridLength.Star, RowHeight = GridLength.Star }, false, ItemLocation.Top, MobileStyleText.TextAlignmentEnum.Center);
                tc.Items.Add(new TabItem() { Header = MobileHost.Translator["!Client"], Content = () => sdbClient1 });
                tc.Items.Add(new TabItem() { Header = MobileHost.Translator["!Server"], Content = () => sdbServer });
                sg.Children.Add(tc);
            }
            return sg;
        }

        #endregion
    }
}
