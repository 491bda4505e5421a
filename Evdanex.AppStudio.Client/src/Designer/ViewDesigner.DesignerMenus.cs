using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Xamarin.Forms;
using Xamarin.Essentials;
using Evdanex.AppStudio.Client.Layouts;

namespace Evdanex.AppStudio.Client.Designer
{
    public partial class ViewDesigner : CommonDesigner
    {
#if REPEATED_MEMBER // Parent is built from ViewDesigner.PaymentGateway.cs
        public ViewDesigner Parent { get; set; }
#endif

        private void AppendDesignerSettings_ParametersDialog(Layout<View> p, MobileParametersSettings currentParameters, String pn, IViewItemParameters baseItem)
        {
            string objectName = null;
            // A navigation path uses the designed object's name. A list view uses the object of
            // its query, or null when it has no query.
            if (baseItem is ViewItemNavigationPath) objectName = MobileObject.Name;
            var viewList = baseItem as MobileObjectListView;
            if (viewList != null)
                objectName = viewList.Query != null ? viewList.Query.ObjectName : null;

            // The leading null entry stands for "no parameter view". The default string comparer
            // sorts null first, and the getter shows it as an empty string.
            var viewNames = new List<string> { null };

            var objSettings = GetDesignedSettingsObject();
            foreach (var v in objSettings.Views)
            {
                // Only views that GetValidViewName accepts for this item and object are offered.
                var pn1 = MobileParametersSettings.GetValidViewName(v, baseItem, objectName);
                if (pn1 != null)
                    viewNames.Add(pn1);
            }
            viewNames.Sort();
            Func<String, String> _getter = val => val ?? "";

            Func<String, bool> _setter = sn => true;
            // Opens the editor for the parameter views of this item and object, whichever name is
            // currently chosen.
            Action<String> _action = async sn =>
            {
                var diAction = await objSettings.CreateDataItemAsync(false, DesignedHost);
                var vn = MobileParametersSettings.GetParametersFullViewName(baseItem, objectName, null);
                diAction.Command["EditParametersView"].Execute(vn);
            };

            AppendDesignerSettings_ComboBoxEditAdd(p, currentParameters, pn, "Property.ViewItem.ParameterViewName", viewNames,
                _getter, true, _setter, _action,
                async () =>
                {
                    try
                    {

                        var diAction = await objSettings.CreateDataItemAsync(false, DesignedHost);

                        var fn1 = await MobileHost.Task.InputDialogAsync(MobileHost.Translator["Dialog.NewParametersView"],
                        MobileHost.Translator["!Menu.Add"], null, false, MobileObjectType.Text);
                        // A cancelled or empty name aborts without changes.
                        if (String.IsNullOrEmpty(fn1))
                            return;
                        var vs = await diAction.GetViewAsync(MobileObjectViewType.Edit, MobileParametersSettings.GetParametersFullViewName(baseItem, objectName, fn1), null);

                        // The view is created only when no parameters view with that full name
                        // exists. Otherwise the user is told it already exists.
                        if (vs == null)
                        {
                            // ViewName is set before the create command runs, so the setting
                            // already points to the new view.
                            currentParameters.ViewName = fn1;
                            diAction.Command["CreateParametersView"].Execute(MobileParametersSettings.GetParametersFullViewName(baseItem, objectName, null));
                        }
                        else
                            await MobileHost.Task.ShowMessageAsync(MobileHost.Translator["ParametersViewAlreadyExists{1}", fn1]).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        MobileHost.Task.ShowException(ex);
                    }
                }, null,
                 false
                 );
        }


        /// <summary>
        /// The designed view's tabs come first, followed by every view of every object, so the
        /// lookups below also find elements that belong to other views.
        /// </summary>
        private IEnumerable<List<ViewTab>> GetAllTabContainers()
        {
            yield return MobileObjectView.ViewTabs;
            foreach (var o in DesignedApplication.Objects)
                foreach (var v in o.Views)
                    yield return v.ViewTabs;
        }

        /// <summary>
        /// Returns null when the item is in none of the containers. Callers that dereference the
        /// result require the item to be placed somewhere.
        /// </summary>
        private Tuple<ViewTab, ViewSection> GetContainer(ViewItem vi)
        {
            foreach (var li in GetAllTabContainers())
                foreach (var vt in li)
                    foreach (var vs in vt.ViewSections)
                        foreach (var vi1 in vs.ViewItems)
                            if (vi1 == vi)
                                return Tuple.Create(vt, vs);
            return null;
        }

        private ViewTab GetContainer(ViewSection vs)
        {
            foreach (var li in GetAllTabContainers())
                foreach (var vt in li)
                    foreach (var vs1 in vt.ViewSections)
                        if (vs1 == vs)
                            return vt;
            return null;
        }

        private List<ViewTab> GetContainer(ViewTab vt_)
        {
            foreach (var li in GetAllTabContainers())
                if (li.Contains(vt_))
                    return li;
            return null;
        }

        /// <param name="o">ViewTab, ViewSection or ViewItem</param>
        private IList GetNonGenericContainer(object o)
        {
            var vt = o as ViewTab;
            if (vt != null)
                return GetContainer(vt);
            var vs = o as ViewSection;
            if (vs != null)
                return GetContainer(vs).ViewSections;
            var vi = o as ViewItem;
            if (vi != null)
                return GetContainer(vi).Item2.ViewItems;
            return null;
        }


        internal List<ActionItem> CreateDesignerMenu(ViewSection vs)
        {
            var _list = new List<ActionItem>();
            AddMenuCutCopyPaste(_list, vs);

            if (!IsReadOnly)
            {
                var actionItem = MobileMenuItem.GetDefaultActionItemPart(MobileHost, "@System.Delete");
                actionItem.Command = DelegateCommand.CreateWeak(async _ =>
                {
                    if (await MobileHost.Task.ConfirmAsync(
                        MobileHost.Translator["Confirm.Delete.ViewSection"]))
                    {
                        // A tab must never be left without sections, so removing the last section
                        // adds a default one.
                        var vt_ = GetContainer(vs);
                        vt_.ViewSections.Remove(vs);
                        // nie może być pusto
                        if (vt_.ViewSections.Count == 0)
                        {
                            vs = MobileObjectView.CreateDefaultViewSection();
                            vt_.ViewSections.Add(vs);
                        }
                        OnDesignViewChanged();
                    }
                });
                _list.Add(actionItem);
            }
            return _list;
        }

        internal List<ActionItem> CreateDesignerMenu(ViewTab vt)
        {
            var _list = new List<ActionItem>();
            AddMenuCutCopyPaste(_list, vt);

            if (!IsReadOnly)
            {
                var actionItem = MobileMenuItem.GetDefaultActionItemPart(MobileHost, "@System.Delete");
                actionItem.Command = DelegateCommand.CreateWeak(async _ =>
                {
                    if (await MobileHost.Task.ConfirmAsync(
                        MobileHost.Translator["Confirm.Delete.ViewTab"]))
                    {
                        // The tab is removed from the designed view's tabs, and if none remain, a
                        // default tab is added so the view is never empty.
                        MobileObjectView.ViewTabs.Remove(vt);
                        // nie może być pusto
                        if (MobileObjectView.ViewTabs.Count == 0)
                            MobileObjectView.CreateAndAddDefaultViewTab();
                        OnDesignViewChanged();
                    }
                });
                _list.Add(actionItem);
            }
            return _list;
        }

        private void AddMenuCutCopyPaste(List<ActionItem> list, Object vi)
        {
            if (!IsReadOnly)
            {
                var ai_cut = MobileMenuItem.GetDefaultActionItemPart(MobileHost, "@System.Cut");
                ai_cut.Command = DelegateCommand.CreateWeak(_ =>
                {
                    // Cut stores the live object, not a clone, because the paste removes it from
                    // its old container by reference.
                    MobileHost.ApplicationService.PrivateClipboardContent = vi;
                    MobileHost.ApplicationService.PrivateClipboardMoveOperation = true;
                });
                list.Add(ai_cut);
            }

            var ai_copy = MobileMenuItem.GetDefaultActionItemPart(MobileHost, "@System.Copy");
            ai_copy.Command = DelegateCommand.CreateWeak(_ =>
            {
                // Copy clones at copy time, so later edits to the original do not change what gets
                // pasted.
                MobileHost.ApplicationService.PrivateClipboardContent = vi.CloneUsingSerialization();
                MobileHost.ApplicationService.PrivateClipboardMoveOperation = false;
            });
            list.Add(ai_copy);

            if (!IsReadOnly)
            {
                // The clipboard is read when the menu is built, so the Paste entry appears only if
                // it already holds a tab, section or item at that moment.
                var viSource = MobileHost.ApplicationService.PrivateClipboardContent;
                if (viSource is ViewItem || viSource is ViewSection || viSource is ViewTab)
                {
                    var ai_paste = MobileMenuItem.GetDefaultActionItemPart(MobileHost, "@System.Paste");
                    ai_paste.Command = DelegateCommand.CreateWeak(_ =>
                    {
                        var viDest = vi;
                        int position = -1;
                        IList target = null;

                        GridLayoutHint glh = null;
                        if (viSource is ViewItem)
                        {
                            // An item pasted onto a tab goes into that tab's first section.
                            var vt = viDest as ViewTab;
                            if (vt != null)
                                viDest = vt.ViewSections.First();
                            var vs = viDest as ViewSection;
                            if (vs != null)
                            {
                                target = vs.ViewItems;
                                var row = -1;
                                foreach (ViewItem vi1 in target)
                                {
                                    if (vi1 != null)
                                    {
                                        var glh1 = vi1.GetViewHint<GridLayoutHint>();
                                        if (glh1 != null && row < glh1.Row)
                                            row = glh1.Row;
                                    }
                                }
                                // Pasting onto a section puts the item on a new row after the
                                // highest existing one. An empty section, or one with no grid
                                // hints, gives Row 0.
                                glh = new GridLayoutHint() { Row = row + 1 };
                            }
                            var viTarget = viDest as ViewItem;
                            if (viTarget != null)
                            {
                                target = GetNonGenericContainer(viTarget);
                                position = target.IndexOf(viTarget) + 1;
                                glh = viTarget.GetViewHint<GridLayoutHint>();
                                if (glh != null)
                                {
                                    // The target's hint is cloned so that changing Row does not
                                    // move the target item itself.
                                    glh = glh.CloneUsingSerialization();
                                    // The pasted item goes on the first row below the target,
                                    // skipping the rows it spans. For example, Row 2 with RowSpan
                                    // 3 gives Row 5, and Row 2 with RowSpan 1 gives Row 3.
                                    glh.Row += glh.RowSpan >= 2 ? glh.RowSpan : 1;
                                }
                            }
                        }

                        if (viSource is ViewSection)
                        {
                            // Pozycja docelowa ViewSection zależy typu docelowego:
                            // - ViewItem
                            // - ViewSection
                            // - ViewTab

                            var viTarget = viDest as ViewItem;
                            if (viTarget != null)
                                viDest = GetContainer(viTarget).Item2; // ViewSection

                            if (viDest is ViewSection)
                            {
                                target = GetNonGenericContainer(viDest);
                                position = target.IndexOf(viDest) + 1;
                            }

                            var vt = viDest as ViewTab;
                            if (vt != null)
                                target = vt.ViewSections;
                        }

                        if (viSource is ViewTab)
                        { // dowolne viDest nie ma znaczenia
                            // Whatever the target, a pasted tab climbs up to the enclosing tab and
                            // is inserted right after it.
                            if (viDest is ViewItem)
                                viDest = GetContainer(viDest as ViewItem).Item2; // ViewSection
                            if (viDest is ViewSection)
                                viDest = GetContainer(viDest as ViewSection); // ViewTab
                            if (viDest is ViewTab)
                            {
                                target = GetNonGenericContainer(viDest);
                                position = target.IndexOf(viDest) + 1;
                            }
                        }

                        // Nothing changes when no destination list was resolved.
                        if (target != null)
                        { // jest miejsce docelowe
                            if (MobileHost.ApplicationService.PrivateClipboardMoveOperation)
                            {
                                // wyrzuć
                                var sourceContainer = GetNonGenericContainer(viSource);
                                if (sourceContainer != null)
                                {
                                    // When moving inside the same list and the source sits before
                                    // the insert point, removing it shifts later entries down by
                                    // one, so the insert position is lowered to match.
                                    if (sourceContainer == target)
                                        if (target.IndexOf(viSource) < position)
                                            position--;
                                    sourceContainer.Remove(viSource);
                                }
                                // After a move the clipboard is cleared, so the same cut object
                                // cannot be inserted a second time.
                                MobileHost.ApplicationService.PrivateClipboardContent = null;
                            }
                            else
                            {
                                // A copy is cloned again at each paste, so repeated pastes insert
                                // separate instances rather than one shared object.
                                viSource = viSource.CloneUsingSerialization();
                            }

                            // A position of -1 means no anchor element was chosen (pasting onto a
                            // tab or section), so the element is appended at the end.
                            if (position >= 0 && position <= target.Count)
                                target.Insert(position, viSource);
                            else
                                target.Add(viSource);

                            if (glh != null)
                            {
                                var vi_ = viSource as ViewItem;
                                // Any grid hint the item brought from its source is replaced, so
                                // it keeps exactly one GridLayoutHint.
                                vi_.ViewHints.RemoveAll(h => h is GridLayoutHint);
                                vi_.ViewHints.Add(glh);
                                // Obsłuż sytuację, gdy wstawia się do pola zajętego
                                var isrow = false;
                                foreach (ViewItem vi1 in target)
                                {
                                    if (vi1 != null && vi1 != vi_)
                                    {
                                        var glh1 = vi1.GetViewHint<GridLayoutHint>();
                                        if (glh1 != null && glh1.Row == glh.Row && glh1.Column == glh.Column)
                                            isrow = true;
                                    }
                                }
                                if (isrow)
                                {
                                    foreach (ViewItem vi1 in target)
                                    {
                                        if (vi1 != null && vi1 != vi_)
                                        {
                                            var glh1 = vi1.GetViewHint<GridLayoutHint>();
                                            if (glh1 != null && glh1.Row >= glh.Row)
                                                glh1.Row++;
                                        }
                                    }
                                }
                            }

                            OnDesignViewChanged();
                        }
                    });
                    list.Add(ai_paste);
                }

            }
        }

        internal List<ActionItem> CreateDesignerMenuForRulerItem(View fe)
        {

            var _list = new List<ActionItem>();

            var grid = fe.Parent;

            if (grid is SmartGrid smartGrid)
            {
                if (IsReadOnly) return _list;

                GetDesignGridPosition(fe, out var no, out var isRow);

                // The corner ruler (no < 0) gets no menu. The counts include the ruler row or
                // column, so with fewer than three, only one real definition is left, and it is
                // kept.
                if (no < 0 || (isRow ? smartGrid.RowDefinitions.Count : smartGrid.ColumnDefinitions.Count) < 3)
                    return _list; // nie można usunąć najmniejszego

                var actionItem = MobileMenuItem.GetDefaultActionItemPart(MobileHost, "@System.Delete");
                actionItem.Command = DelegateCommand.CreateWeak(_ =>
                {
                    (smartGrid.BindingContext as ViewBuilderForGridDesigner).RemoveRulerItem(no, isRow);
                    SaveChanges();
                });
                _list.Add(actionItem);
            }
            else
                throw new InvalidOperationException("Item not in grid");

            return _list;
        }

        /// <summary>
        /// Cells in column 0 are row rulers and cells in row 0 are column rulers, and their numbers
        /// are offset by one. For example, a cell at row 3, column 0 gives row definition 2. The
        /// corner cell (0,0) matches both checks, and the row-0 check wins, giving no = -1.
        /// </summary>
        private static void GetDesignGridPosition(View fe, out int no, out bool isRow)
        {
            var co = Grid.GetColumn(fe);
            var rw = Grid.GetRow(fe);
            isRow = false;
            no = -1;
            if (co == 0)
            {
                no = rw - 1;
                isRow = true;
            }
            if (rw == 0)
            {
                no = co - 1;
                isRow = false;
            }
        }

        private void AppendDesignerSettings_PropertyNames(Layout<View> p, String[] orgPropertyNames, Action<String[]> setPropertyNames, List<String> availablePropertyNames, String excludedProperty = null)
        {
            // The exclusion is applied to a copy, so the caller's list of available names stays
            // unchanged.
            var pns2 = new List<String>(availablePropertyNames);
            if (excludedProperty != null)
                pns2.Remove(excludedProperty);
            AppendDesignerSettings_PropertyNames(p, pns2, orgPropertyNames, setPropertyNames);
        }
        public void AppendGridLayout(Layout<View> p, ViewItem vi, View fe)
        {
            var vh = vi.ViewHints;
            var vs_ = GetContainer(vi);
            // Items not found in any section get no grid settings. Grid hints are shown only when
            // the containing section uses a GridLayout.
            if (vs_ == null) return;

            var vs = vs_.Item2;
            if (vs.GetLayout<GridLayout>() != null)
                ShowDesignerSettings_ViewHintSettings<GridLayoutHint>(p, vh,
                    "ViewHint.GridLayoutHint", (sl, gl) => UpdateFrameContents(fe, vi), true, false);
        }


        /// <summary>
        /// Puts the frame of an item of the design grid in the cell and span its grid hint names;
        /// the design grid keeps its first row and column for the ruler.
        /// </summary>
        private static void UpdateFrameContents(View fe, ViewItem vi)
        {
            var glh = vi.GetViewHint<GridLayoutHint>(false);
            if (fe == null || glh == null)
                return;
            Grid.SetColumn(fe, glh.Column + 1);
            Grid.SetRow(fe, glh.Row + 1);
            Grid.SetColumnSpan(fe, Math.Max(1, glh.ColumnSpan));
            Grid.SetRowSpan(fe, Math.Max(1, glh.RowSpan));
        }

        internal void AppendHeader(Client.Designer.ViewModels.DesignerSettingsViewFragment dsvf, HeaderedViewItem hvi)
        {
            dsvf.AddPropertySection("!DesignerSettings.Properties.Header", p =>
            {
                AppendDesignerSettings_Style(p, hvi, null, null, null, hvi.HeaderStyle, null, false);
                base.AppendHeader(p, hvi);
            }, p =>
            {
                AppendDesignerSettings_StylePanel(p, hvi.HeaderStyle, true, true);
                AppendBooleanEditor(p, hvi, "IsHeaderTextSelectionEnabled", "Property.IsTextSelectionEnabled", false);
            });
        }

        public void AppendParametersEditor(Layout<View> p, MobileParametersSettings currentParameters,
                        List<MobileParameter> availableParameters, IViewItemParameters baseItem, bool viewSettings = true,
                        string objectName = null, string destinationObjectName = null)
        {
            // With no current parameter settings, nothing is shown.
            var ps = currentParameters?.Items;
            if (ps == null) return;

            bool changed = false;
            // 1. Dodaj brakujące dostępne
            foreach (var pSrc in availableParameters)
            {
                if (ps.FirstOrDefault(item => item.Name == pSrc.Name) == null)
                {
                    ps.Add(pSrc);
                    changed = true;
                }
            }
            // 2.Sortuj
            if (changed)
                ps.Sort((p1, p2) => p1.Name.CompareTo(p2.Name));

            for (int i = 0; i < ps.Count; i++)
            { // usuń, dodaj a później edytuj
                var par = ps[i];
                Func<Task<bool>> del = null;
                // A delete action is offered only for parameters that are no longer available.
                // Available ones cannot be removed here.
                if (availableParameters.FirstOrDefault(parTest => parTest.Name == par.Name) == null)
                    del = async () =>
                    {
                        if (await MobileHost.Task.ConfirmAsync(
                            MobileHost.Translator["!Confirm.Delete"], MobileHost.Translator["!Menu.Delete"]).ConfigureAwait(false))
                        {
                            ps.Remove(par);
                            return true;
                        }
                        return false;

                    };

                AppendParameterEditor(p, par, objectName, null, null, del, null, destinationObjectName);

                var hr = ViewBuilder.CreateHorizontalSeparator();
                hr.Margin = new Thickness(0, 2, 0, 2);
                p.Children.Add(hr);
            }

            // The parameter view picker is appended only when viewSettings is true.
            if (viewSettings)
                AppendDesignerSettings_ParametersDialog(p, currentParameters, "ViewName",
                    baseItem);
        }

        internal void AddParametersPropertySection(Client.Designer.ViewModels.DesignerSettingsViewFragment dsvf, IViewItemParameters vip, List<MobileParameter> availableParameters, bool viewSettings = true,
                        string objectName = null, string destinationObjectName = null)
        {
            // The section is added only when current parameters could be derived from the
            // available ones.
            var currentParameters = GetCurrentParametersFromAvailable(vip, availableParameters);
            if (currentParameters != null)
                dsvf.AddPropertySection("!DesignerSettings.Properties.Parameters", p =>
                {
                    AppendParametersEditor(p, currentParameters, availableParameters, vip, viewSettings, objectName, destinationObjectName);
                }
                );
        }

        internal void ShowDesignerSettings(GridLayout gl, DesignerItem dei)
        {
            GetDesignGridPosition(dei.Preview, out var no, out var isRow);

            var sl = new Layouts.StackLayout() { Orientation = StackOrientation.Vertical };

            var defs = isRow ? gl.RowDefinitions : gl.ColumnDefinitions;

            // When no override exists for this index, item stays at its default and the editor
            // offers to create one from a clone of the default definition.
            defs.TryGetValue(no, out var item);
            ShowDesignerSettings_AppendOptionalItem(sl, item, MobileHost.Translator["Grid.OverrideDefinition"],
                () => (isRow ? gl.DefaultRowDefinition : gl.DefaultColumnDefinition).CloneUsingSerialization(),
                _item => defs[no] = _item, _item => defs.Remove(no),
                _item => ShowDesignerSettings_GridLength(_item));

            ShowSettings(MobileHost.Translator[isRow ? "Grid.Row" : "Grid.Column"] + ": " + no,
                sl, () =>
                {
                    dei.RefreshContent();
                    var grid = dei.Preview.Parent;
                    if (grid is SmartGrid smartGrid)
                    {
                        if (isRow)
                        {
                            // The live grid's definitions sit one index ahead of the layout's
                            // because of the ruler, so layout definition no maps to index no + 1.
                            if (no + 1 < smartGrid.RowDefinitions.Count)
                            {
                                smartGrid.RowDefinitions[no + 1].Height =
                                    ViewBuilderForGridDesigner.PilnujMinimalnyRozmar(
                                        gl.GetRowDefinition(no).ToGridLength());
                            }
                        }
                        else
                        { 
                            if (no + 1 < smartGrid.ColumnDefinitions.Count)
                            {
                                smartGrid.ColumnDefinitions[no + 1].Width =
                                    ViewBuilderForGridDesigner.PilnujMinimalnyRozmar(
                                        gl.GetColumnDefinition(no).ToGridLength());
                            }
                        }

                    }
                    else if (grid != null)
                        throw new InvalidOperationException("Item not in grid");
                }, dei.Preview,
                () => CreateDesignerMenuForRulerItem(dei.Preview));
        }

        /// <summary>The designed application's settings object, whose properties the settings items of views edit.</summary>
        internal MobileObject GetDesignedSettingsObject() => DesignedApplication.GetObject(MobileSystemObjectName.Settings);

        /// <summary>
        /// A picker over <paramref name="values"/> (shown through <paramref name="displayText"/>)
        /// bound to a string property of <paramref name="instance"/>; with
        /// <paramref name="allowEditAdd"/>, followed by a button that edits the chosen value (enabled
        /// while <paramref name="getAllowEdit"/> allows it) and one that adds a new value.
        /// <paramref name="actionDependent"/> runs after each stored change; a required picker offers no empty entry.
        /// </summary>
        internal View AppendDesignerSettings_ComboBoxEditAdd(Layout<View> p, object instance, string propertyName, string tid, List<string> values,
            Func<string, string> displayText, bool allowEditAdd, Func<string, bool> getAllowEdit, Action<string> actionEdit, Action actionAdd,
            Action actionDependent, bool isRequired)
        {
            var row = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Horizontal };
            var list = Client.Views.Picker.CreateList(values, isRequired, displayText);
            var cb = Client.Views.Picker.Create(list, displayText);
            cb.HorizontalOptions = LayoutOptions.FillAndExpand;
            cb.SetSelectedValue<string>(instance.GetType().GetProperty(propertyName).GetValue(instance) as string, true, displayText);
            RegisterEditor(cb);
            row.Children.Add(cb);
            string selected() => cb.SelectedIndex >= 0 ? list[cb.SelectedIndex].Value : null;
            Client.Views.MobileButton bEdit = null;
            if (allowEditAdd)
            {
                bEdit = new Client.Views.MobileButton { SystemImage = SystemImage.Edit, IsSquare = true, VerticalOptions = LayoutOptions.Center, Command = DelegateCommand.CreateWeak(_ => actionEdit?.Invoke(selected())) };
                var bAdd = new Client.Views.MobileButton { SystemImage = SystemImage.Add, IsSquare = true, VerticalOptions = LayoutOptions.Center, Command = DelegateCommand.CreateWeak(_ => actionAdd?.Invoke()) };
                RegisterEditor(bEdit);
                RegisterEditor(bAdd);
                row.Children.Add(bEdit);
                row.Children.Add(bAdd);
            }
            void refreshEdit()
            {
                if (bEdit != null && !IsReadOnly)
                    bEdit.IsEnabled = getAllowEdit?.Invoke(selected()) ?? true;
            }
            refreshEdit();
            cb.SelectedIndexChanged += (s, e) =>
            {
                var v = selected();
                if (SetPropertyValue(instance, propertyName, string.IsNullOrEmpty(v) ? null : v))
                    actionDependent?.Invoke();
                refreshEdit();
            };
            var view = NewPropertyEditor(tid, row);
            p?.Children.Add(view);
            return view;
        }

        /// <summary>
        /// Edits a grid row height or column width: its kind (automatic, star share or given
        /// size), its value (the share or the size) and, for a given size, whether it is fixed.
        /// </summary>
        internal View ShowDesignerSettings_GridLength(MobileGridLength mgl)
        {
            var sl = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Vertical };
            var kinds = new[] { nameof(MobileGridLength.IsAuto), nameof(MobileGridLength.IsStar), nameof(MobileGridLength.IsSizeGiven) };
            string text(string k) => MobileHost.Translator["MobileGridLength." + k];
            var list = Client.Views.Picker.CreateList(kinds, true, text, false);
            var cbKind = Client.Views.Picker.Create(list, text);
            cbKind.SetSelectedValue<string>(mgl.IsAuto ? kinds[0] : mgl.IsStar ? kinds[1] : kinds[2], true, text);
            RegisterEditor(cbKind);
            sl.Children.Add(NewPropertyEditor("MobileGridLength", cbKind));
            var pValue = new Xamarin.Forms.StackLayout { Orientation = StackOrientation.Vertical };
            AppendNumericDoubleEditor(pValue, mgl, nameof(MobileGridLength.Value), "MobileGridLength." + nameof(MobileGridLength.Value));
            sl.Children.Add(pValue);
            var cbFixed = AppendBooleanEditor(sl, mgl, nameof(MobileGridLength.IsSizeFixed), "MobileGridLength." + nameof(MobileGridLength.IsSizeFixed));
            void showKind()
            {
                // An automatic length takes no value; only a given size can be fixed.
                pValue.IsVisible = !mgl.IsAuto;
                cbFixed.IsVisible = mgl.IsSizeGiven;
            }
            showKind();
            cbKind.SelectedIndexChanged += (s, e) =>
            {
                if (cbKind.SelectedIndex < 0)
                    return;
                var k = list[cbKind.SelectedIndex].Value;
                mgl.IsAuto = k == kinds[0];
                mgl.IsStar = k == kinds[1];
                SaveChanges();
                showKind();
            };
            return sl;
        }
    }
}
