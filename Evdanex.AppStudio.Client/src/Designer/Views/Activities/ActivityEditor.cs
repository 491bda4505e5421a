/*
 * Edits an activity tree as a tree view. Each ActivityEditor wraps one Activity, and its child
 * items are ActivityPropertyEditor nodes, one per ActivityBinding; their children are again
 * ActivityEditors for the steps held in that binding. Create parses the action JSON into a root
 * Sequence and BuildView recursively builds headers and property nodes. GetAction serializes the
 * model back. Every edit changes the Activity model and the tree together, then redraws headers
 * and validation markers from the root down and raises SaveChanges on the root. All editors in one
 * tree share the root's ViewDesigner, button registry and SaveChanges subscribers, and each step's
 * variable scope is computed by walking its preceding siblings and then its parents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Threading;
using Xamarin.Forms;
using Constant = Evdanex.AppStudio.Model.Activities.Constant;
using Label = Evdanex.AppStudio.Client.Views.Label;
using CheckBox = Evdanex.AppStudio.Client.Views.CheckBox;
using Picker = Evdanex.AppStudio.Client.Views.Picker;
using Editor = Evdanex.AppStudio.Client.Views.Editor;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;
using Clipboard = Xamarin.Essentials.Clipboard;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
	/// <summary>
	/// Base editor for one activity node and fallback for activity kinds without their own editor.
	/// Subclasses named after an activity type are picked by CreateEditor and override the virtual
	/// hooks: header text, sub-header, editor panel, validation, local variables, result info and
	/// allowed prefixed property names.
	/// </summary>
	public class ActivityEditor : TreeViewItem
	{
		#region Logger
		
		/// <summary>
		/// Writes info lines when a view is built, when children are rebuilt and when a property's
		/// visibility flips, which helps trace rebuild loops.
		/// </summary>
		private static readonly NLog.Logger Log = NLog.LogManager.GetLogger("ActivityEditor");
		
		#endregion
		
		/// <summary>
		/// Static, so switching validation applies to every editor in the process.
		/// </summary>
		private static bool IsValidationEnabled = true;

		/// <summary>
		/// Set in CreateEditor; child editors receive the parent's host, so the whole tree uses one
		/// host for translation, images and dialogs.
		/// </summary>
		public MobileHost MobileHost { get; private set; }

		/// <summary>
		/// When true, SetActivityButtonContent puts the Result property in front of the header
		/// text; a subclass can set it false to leave Result out of its header.
		/// </summary>
		protected bool ShowResultInHeader { get; set; } = true;

		/// <summary>
		/// When true, ShowActivityEditor places the Result editor in the main panel instead of the
		/// hidden advanced panel.
		/// </summary>
		protected bool ShowResultAsSimple { get; set; } = false;

		/// <summary>
		/// When false, BuildViewActivityBindings adds no property nodes, so the step shows as a
		/// leaf: its nested steps are neither shown, validated through Items, nor scanned by
		/// FillGlobalVariables for Results.
		/// </summary>
		protected bool IsActivityBindingsVisible { get; set; } = true;

		/// <summary>
		/// Set once in CreateEditor and never replaced; ActivityEditor&lt;T&gt; hides it with a
		/// typed cast.
		/// </summary>
		protected Activity Activity { get; private set; }

		/// <summary>
		/// The binding of the parent activity whose Activities list holds this step. It is set only
		/// by CreateActivityTreeViewItem, so it stays null on the root, which is why the root
		/// offers neither delete nor add-after.
		/// </summary>
		private ActivityBinding _activityBinding;

		/// <summary>
		/// The activity's CLR type name, or the declared Type of a dynamic activity; it keys the
		/// editor lookup and the "Activity.Type." translation of the default header.
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// The header button of this step; its Content is replaced on every header redraw, and
		/// SetButton uses it to mark this step as selected.
		/// </summary>
		private ActionBox _activityButton;

		/// <summary>
		/// Filled only on the root, because RegisterDesignerButton always adds to the root's list;
		/// it holds the header buttons of steps and property nodes across the whole tree.
		/// </summary>
		private readonly List<ActionBox> _registeredButtons = new List<ActionBox>();

		/// <summary>
		/// Raised only on the root by OnSaveChanges, with the editor that caused the change as
		/// sender.
		/// </summary>
		internal event EventHandler SaveChanges;

		protected void OnSaveChanges()
		{
			// Every editor raises the event on the root, so subscribers only need to listen there.
			RootActivityEditor.SaveChanges?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Property names whose node header shows "name = value" through
		/// BuildActivityPropertyHeaderWithValue; Expand All leaves such nodes collapsed below the
		/// first level. Subclasses fill it.
		/// </summary>
		protected List<string> ValuePropertyNames { get; } = new List<string>();
		/// <summary>
		/// Property nodes that were built but kept out of Items because their name is hidden; they
		/// are cleared with the other nodes on rebuild and still returned by
		/// GetChildrenActivityEditors.
		/// </summary>
		private List<TreeViewItem> _hiddenPropertyTreeViewItems = new List<TreeViewItem>();
		/// <summary>
		/// Names of properties kept out of the visible tree. GetPropertyHeaderText adds a name when
		/// its value is simple, shows it again when complex, and OnPropertyAdd removes it;
		/// AddPropertyTreeNode and MoveUpDown consult it.
		/// </summary>
		private readonly List<string> _hiddenPropertyNames = new List<string>();

		/// <summary>
		/// CreateEditor sets each editor as its own root; CreateActivityTreeViewItem then replaces
		/// it with the parent's root, so only the top editor is its own root.
		/// </summary>
		protected bool IsRoot => RootActivityEditor == this;

		/// <summary>
		/// Every editor of one tree points at the same root, which owns the shared ViewDesigner,
		/// button list and SaveChanges subscribers.
		/// </summary>
		protected ActivityEditor RootActivityEditor { get; private set; }

		/// <summary>
		/// Null only on the root; the scope walk in GetAllVariables and add-after insertion both go
		/// through it.
		/// </summary>
		protected ActivityEditor ParentActivityEditor { get; private set; }

		/// <summary>
		/// Set only on the root by Create; when present, OnCreateHeaderText shows it instead of the
		/// translated type name.
		/// </summary>
		private string _actionName;

		/// <summary>
		/// Set only on the root by Create; used as the header description when the activity itself
		/// has no Description.
		/// </summary>
		private string _actionDescription;

		/// <summary>
		/// Starting scope handed to Create for the root; other editors leave it empty and inherit
		/// through ParentActivityEditor.GetAllVariables.
		/// </summary>
		public List<ActivityVariableInfo> Variables { get; } = new List<ActivityVariableInfo>();

		/// <summary>
		/// Returns the serialized root action; ClipboardCopy uses ToJson(true) while this uses
		/// ToJson(false).
		/// </summary>
		public string GetAction()
		{
			// An empty root sequence is saved as null rather than as an empty JSON object.
			if (Activity is Sequence sequence && sequence.IsEmpty)
				return null;
			return Activity.ToJson(false);
		}

		#region Init by Action

		/// <summary>
		/// Every editor shows the leaf image and the tree's mesh lines; instances come only from
		/// CreateEditor, by reflection or as a plain ActivityEditor.
		/// </summary>
		protected ActivityEditor()
		{
			IsLeafImageVisible = true;
			IsMeshVisible = true;
		}

		/// <summary>
		/// Builds and returns a fully built root editor. Example: an action holding one
		/// non-sequence step becomes a Sequence with that one step; when Activity.Create yields
		/// null the Sequence starts empty. Variables and the two action fields are set before
		/// BuildView, because the header and scope read them while building.
		/// </summary>
		public static ActivityEditor Create(MobileHost mh,
			string action,
			List<ActivityVariableInfo> variables,
			string actionName,
			string actionDescription)
		{
			// A non-sequence action, or none at all, is wrapped in a Sequence so the root always
			// has an Activities list to hold steps.
			Activity activity = Activity.Create(action);
			if (!(activity is Sequence))
			{
				var activities = new List<Activity>();
				if (activity != null)
					activities.Add(activity);
				activity = Activity.CreateSequence(activities);
			}
			// CreateEditor leaves the root as its own RootActivityEditor, which is what makes
			// IsRoot true for it.
			ActivityEditor tviRoot = CreateEditor(mh, activity);
			tviRoot.Variables.AddRange(variables);
			tviRoot.IsExpanded = true;
			
			tviRoot._actionName = actionName;
			tviRoot._actionDescription = actionDescription;

			// BuildView comes last so header text, description and scope already see the values
			// set above.
			tviRoot.BuildView();
			return tviRoot;
		}

		/// <summary>
		/// Creates the editor for a nested step and links it to its binding, parent and root, but
		/// neither adds it to the tree nor builds it; callers do both. The root is replaced before
		/// any BuildView, so buttons register on the real root.
		/// </summary>
		private static ActivityEditor CreateActivityTreeViewItem(Activity activity, ActivityEditor parent,
			ActivityBinding activityBinding)
		{
			ActivityEditor ae = CreateEditor(parent.MobileHost, activity);
			ae._activityBinding = activityBinding;
			ae.ParentActivityEditor = parent;
			ae.RootActivityEditor = parent.RootActivityEditor;
			return ae;
		}

		/// <summary>
		/// Maps an activity name to its editor class; filled once by the static constructor.
		/// </summary>
		private static readonly Dictionary<string, Type> ActivityEditorTypes;

		static ActivityEditor()
		{
			Type tActivity = typeof(ActivityEditor);
			const string suffix = "ActivityEditor";
			// Editor types are found by name: a subclass named "XActivityEditor" handles
			// activities whose type name is "X". Each subclass needs a public parameterless
			// constructor, and two classes with the same name would make ToDictionary throw.
			ActivityEditorTypes = tActivity.Assembly.GetTypes()
				.Where(t => t.Name.EndsWith(suffix) && tActivity.IsAssignableFrom(t) && t != tActivity)
				.ToDictionary(t => t.Name.Substring(0, t.Name.Length - suffix.Length));
		}

		/// <summary>
		/// Creates an unbuilt editor for an activity. Example: an activity whose CLR type name is
		/// "Sequence" looks up the key "Sequence" and uses SequenceActivityEditor when that class
		/// exists; an unmatched name falls back to a plain ActivityEditor, which adds no editors or
		/// checks of its own.
		/// </summary>
		private static ActivityEditor CreateEditor(MobileHost mh, Activity activity)
		{
			String name = activity.GetType().Name;
			// Dynamic activities are looked up by their declared Type string, not by the CLR class
			// name.
			if (activity is DynamicActivity da)
			{
				name = da.Type;
			}

			ActivityEditor result;
			if (ActivityEditorTypes.TryGetValue(name, out Type tEditor))
			{
				result = (ActivityEditor) tEditor.GetConstructor(Type.EmptyTypes).Invoke(null);
			}
			else
			{
				result = new ActivityEditor();
			}

			result.Activity = activity;
			result.Name = name;
			result.MobileHost = mh;
			// Each new editor starts as its own root; CreateActivityTreeViewItem overwrites this
			// for nested steps.
			result.RootActivityEditor = result;
			return result;
		}

		/// <summary>
		/// Builds this step and, through BuildViewActivityBindings, its whole subtree. The header
		/// is built before the property nodes because GetPropertyHeaderText marks simple properties
		/// hidden, and AddPropertyTreeNode then keeps those out of the tree. Validation runs after
		/// children exist, since Validate walks the nested editors.
		/// </summary>
		private void BuildView()
		{
			_activityButton = CreateActivityButton();
			Header = _activityButton;
			SetActivityButtonContent();
			Log.Info("BuildView: " + this.Name);
			BuildViewActivityBindings();
			ValidateView();
			// Set last so SetPropertyVisibility calls made while the header is first built do not
			// trigger a rebuild of bindings still being created.
			_wasBuildView = true;
		}

		/// <summary>
		/// The warning marker of the latest header; each header redraw creates a new one and stores
		/// it here.
		/// </summary>
		private View _errorView;

		/// <summary>
		/// Created lazily and only on the root; see the ViewDesigner property.
		/// </summary>
		private ViewDesigner _viewDesigner;

		private bool _wasBuildView;

		/// <summary>
		/// Shows the warning marker when this step, one of its properties or any visible nested
		/// step fails Validate.
		/// </summary>
		private void ValidateView()
		{
			// The error marker only exists after SetActivityButtonContent has run; before that
			// there is nothing to show.
			View ev = _errorView;
			if (ev == null)
				return;
			ev.IsVisible = !Validate();
		}

		/// <summary>
		/// Rebuilds the whole header content of this step: optional description, title row with the
		/// hidden warning marker, the subclass sub-header, then optional progress, delay and server
		/// lines. Each GetPropertyHeaderText call also updates which properties are hidden in the
		/// tree.
		/// </summary>
		private void SetActivityButtonContent()
		{
			var stack = new StackLayout();
			string description = this.Activity.Description ?? _actionDescription;
			if (!string.IsNullOrWhiteSpace(description))
			{
				var l = new Label { Text = description };
				l.TextColor = Color.Green;
				l.FontWeight = (MobileStyleText.FontWeightEnum) 300;
				l.FontSize = 16.4;
				stack.Children.Add(l);
			}

			// OnCreateHeaderText may return null; the title then starts empty.
			string text = this.OnCreateHeaderText() ?? "";
			if (this.ShowResultInHeader)
			{
				// For a complex Result GetPropertyHeaderText returns the "…" text, which is not
				// empty, so the Result marker is still shown.
				string result = GetPropertyHeaderText("Result");
				if (!string.IsNullOrEmpty(result))
				{
					// The result name and header text are passed as arguments to the translation,
					// so their order within the phrase follows the translation string.
					text = "📌 " + this.MobileHost.Translator["Activity.Property.Result{name,value}", result, text];
				}
			}

			var panelHeader = new StackLayout {Orientation = StackOrientation.Horizontal};
			panelHeader.Children.Add(new Label { TextStyle = "BoldData", Text = text });
			var lblError = new Label { Text = "⚠", Margin = new Thickness(20, 0, 0, 0), IsVisible = false };
			panelHeader.Children.Add(lblError);
			_errorView = lblError;
			stack.Children.Add(panelHeader);

			this.OnAppendSubHeader(stack);

			// Progress parts are joined with three spaces; example: Value "5" and Span "100" with
			// no Status give "5   [100]" after the marker.
			var values = new List<string>();
			string sValue = GetPropertyHeaderText("Host.Progress.Value");
			if (!string.IsNullOrEmpty(sValue))
			{
				values.Add(sValue);
			}

			string sValueSpan = GetPropertyHeaderText("Host.Progress.Value.Span");
			if (!string.IsNullOrEmpty(sValueSpan))
			{
				values.Add($"[{sValueSpan}]");
			}

			string sStatus = GetPropertyHeaderText("Host.Progress.Status");
			if (!string.IsNullOrEmpty(sStatus))
			{
				values.Add(sStatus);
			}

			if (values.Count > 0)
			{
				stack.Children.Add(new Label { TextStyle = "Data", Text = "⏳ " + string.Join("   ", values) });
			}

			// Delay, detached flag and aggregator id are joined the same way into one line;
			// example: Delay "1000" with a set detached flag gives "1000" followed by the
			// translated detached text.
			var valuesDelay = new List<string>();
			string sDelay = GetPropertyHeaderText("Host.Delay");
			if (!string.IsNullOrEmpty(sDelay))
			{
				valuesDelay.Add(sDelay);
			}

			string sIsDetachedTask = GetPropertyHeaderText("Host.IsDetachedTask");
			// "0" is the serialized false of a Boolean property, so only a set true value adds the
			// detached-task label.
			if (!string.IsNullOrEmpty(sIsDetachedTask) && sIsDetachedTask != "0")
			{
				valuesDelay.Add(MobileHost.Translator["Activity.Property.Host.IsDetachedTask"]);
			}

			string sDelayedTaskAggregatorId = GetPropertyHeaderText("Host.DelayedTaskAggregatorId");
			if (!string.IsNullOrEmpty(sDelayedTaskAggregatorId))
			{
				valuesDelay.Add($"[{sDelayedTaskAggregatorId}]");
			}

			if (valuesDelay.Count > 0)
			{
				stack.Children.Add(new Label { TextStyle = "Data", Text = "🕒 " + string.Join("   ", valuesDelay) });
			}
			
			// Only the exact value Server adds the line; a complex Host yields the "…" text and
			// adds nothing.
			string sHost = GetPropertyHeaderText("Host");
			if (!string.IsNullOrEmpty(sHost) && sHost == "Server")
			{
				stack.Children.Add(new Label { TextStyle = "Data", Text = "☁ " + MobileHost.Translator["ServerSideExecution"] });
			}

			_activityButton.Content = stack;
		}

		#endregion

		protected ViewDesigner ViewDesigner
		{
			get
			{
				// Only the root creates the designer; every other editor delegates, so the whole
				// tree shares one instance.
				if (IsRoot)
					return _viewDesigner ?? (_viewDesigner = new ViewDesigner(MobileHost));
				return RootActivityEditor.ViewDesigner;
			}
		}

		#region Build Editor View Methods

		/// <summary>
		/// Redraws this item first, then the root header and every descendant, because a change
		/// here can alter validation markers and variable scope anywhere in the tree.
		/// </summary>
		protected void OnItemChanged(bool rebuildChildren = false)
		{
			// With rebuildChildren this editor's property nodes and nested editors are recreated,
			// which is needed after steps or properties were added, removed, merged or pasted;
			// otherwise only its header and marker are redrawn.
			BuildItemView(rebuildChildren);

			// SaveChanges is raised before the root-wide redraw, so subscribers see the changed
			// model while the tree headers are still being refreshed.
			OnSaveChanges();

			// событие изменения затрагивает только активность локальную или вложенную,
			// поэтому корневая активность перерисует только себя,
			// но обновит все дочерние элементы, включая изменённый
			RootActivityEditor.BuildItemView(false);
			RootActivityEditor.RebuildChildrenViews();
		}
		
		/// <summary>
		/// Обновить содержимое со всеми дочерними элементами
		/// </summary>
		private void RebuildChildrenViews()
		{
			// Only property nodes in Items are walked; nested steps under hidden properties are
			// not redrawn here.
			foreach (ActivityPropertyEditor propItem in Items.OfType<ActivityPropertyEditor>())
			{
				propItem.UpdateHeader();
				foreach (ActivityEditor item in propItem.Items.OfType<ActivityEditor>())
				{
					item.BuildItemView(false);
					item.RebuildChildrenViews();
				}
			}
		}

		/// <summary>
		/// Redraws header and warning marker; with rebuildChildren it also discards and recreates
		/// all property nodes, so nested editors are new objects afterwards.
		/// </summary>
		private void BuildItemView(bool rebuildChildren)
		{
			SetActivityButtonContent();
			if (rebuildChildren)
			{
				Log.Info("rebuildChildren: " + this.Name);
				this.RefreshViewActivityBindings();
			}
			ValidateView();
		}

		/// <summary>
		/// Clearing first means nodes are never duplicated; SetPropertyVisibility also calls this
		/// when the hidden set changes after the first build.
		/// </summary>
		protected void RefreshViewActivityBindings()
		{
			ClearViewActivityBindings();
			BuildViewActivityBindings();
		}

		/// <summary>
		/// Walks upward: refreshes the header of the property node holding this step, then each
		/// ancestor's header and marker up to the root.
		/// </summary>
		private void RebuildParentView()
		{
			if (this.ParentItem is ActivityPropertyEditor propEditor)
			{
				propEditor.UpdateHeader();
			}

			ActivityEditor parent = this.ParentActivityEditor;
			if (parent == null)
				return;
			parent.BuildItemView(false);
			parent.RebuildParentView();
		}

		/// <summary>
		/// Hook for subclasses to add their own editors: p is the main panel, pAdvanced the
		/// initially hidden advanced panel. The property panel also calls it with one layout for
		/// both when a prefixed property holds a single step.
		/// </summary>
		protected virtual void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
		{
		}

		#endregion Build Editor View Methods

		#region Button Context Menu

		/// <summary>
		/// The button tap opens this step's settings panel; the context menu is built anew on each
		/// open, so it reflects current children and the read-only state.
		/// </summary>
		private ActionBox CreateActivityButton()
		{
			var ab = new ActionBox(null)
			{
				Command = DelegateCommand.CreateWeak(_ => { ShowActivityEditor(); }, false, MobileHost),
			};
			ab.ContextCommand = DelegateCommand.CreateWeak(_ =>
			{
				var lstMenu = new List<ActionItem>();
				lstMenu.AddRange(CreateActionItemsTree(this, (ActivityBinding) null));
				lstMenu.AddRange(CreateActionItemsClipboard(this, (ActivityBinding) null));
				ActionItem aiDelete = CreateActionItemDeleteActivity();
				if (aiDelete != null)
				{
					lstMenu.Add(aiDelete);
				}
				PageState.Current.RootFrame.ShowMenu(lstMenu, true);
			});
			ConfigureButton(ab);
			return ab;
		}

		/// <summary>
		/// Returns null for the root, which has no binding to be removed from, and in read-only
		/// mode.
		/// </summary>
		private ActionItem CreateActionItemDeleteActivity()
		{
			if (this.IsRoot)
			{
				return null;
			}

			if (this.ViewDesigner.IsReadOnly)
			{
				return null;
			}

			return new ActionItem
				{
					Image = this.MobileHost.GetSystemImage(SystemImage.Delete),
					Text = this.MobileHost.Translator["!Menu.Delete"],
					Command = DelegateCommand.CreateWeak(_2 => { OnActivityDelete(); }, false, MobileHost)
				};
		}

		/// <summary>
		/// Builds the settings panel of this step: header, description, a separator, the subclass
		/// editors, Result and the Host.* settings in the advanced panel, then add, move,
		/// clipboard, delete and validation controls. The panel is wrapped in a scroll view and
		/// shown by the shared ViewDesigner.
		/// </summary>
		private void ShowActivityEditor()
		{
			var stackProps = new StackLayout { Orientation = StackOrientation.Vertical };
			
			CommonDesigner.AppendHeader(stackProps, OnCreateHeaderText(), "BoldData");
			
			// Editing the description calls OnItemChanged, so the header shows the new text at
			// once.
			ViewDesigner.AppendTextEditor(stackProps, Activity,
				"Description", "Description", true, () => OnItemChanged(), false, false, true);

			AppendEditorSeparator(stackProps);
			// The advanced panel starts hidden and is handed with the main panel to
			// ViewDesigner.AppendAdvancedSettings below.
			var panelPropAdvanced = new StackLayout {IsVisible = false};
			OnAppendEditor(stackProps, panelPropAdvanced);
			
			// Each AppendSimpleProperty*Editor adds nothing when the property holds nested steps,
			// so complex values are edited through the tree instead.
			AppendSimplePropertyTextEditor(ShowResultAsSimple ? stackProps : panelPropAdvanced, "Result");
			
			AppendSimplePropertyNumberEditor(panelPropAdvanced, "Host.Progress.Value");
			AppendSimplePropertyNumberEditor(panelPropAdvanced, "Host.Progress.Value.Span");
			AppendSimplePropertyTextEditor(panelPropAdvanced, "Host.Progress.Status");
			AppendSimplePropertyNumberEditor(panelPropAdvanced, "Host.Delay");
			AppendSimplePropertyBooleanEditor(panelPropAdvanced, "Host.IsDetachedTask");
			AppendSimplePropertyTextEditor(panelPropAdvanced, "Host.DelayedTaskAggregatorId");
			// The Host editor offers the single value Server from a picker, and changing it does
			// not reopen the panel.
			AppendSimplePropertyEditor(panelPropAdvanced, new ActivityEditorSettings("Host", null, MobileObjectType.Text)
			{
				InvalidateEditorOnChange = false,
				ValidValues = new[] { "Server" },
			});

			ViewDesigner.AppendAdvancedSettings(MobileHost, stackProps, panelPropAdvanced);
			
			if (!this.ViewDesigner.IsReadOnly)
			{
				AppendEditorSeparator(stackProps);
				// Add buttons for prefixed properties appear only when a subclass sets the
				// matching prefix; the allowed names come from the subclass hooks.
				if (this.ObjectPropertyPrefix != null)
				{
					string header = this.MobileHost.Translator["Object.Property"];
					stackProps.Children.Add(MobileButton.Create(new ActionItem
					{
						Image = MobileHost.GetSystemImage(SystemImage.Add),
						Text = header,
						Command = DelegateCommand.CreateWeak(_2 => OnPropertyAdd(OnGetAllowedObjectPropertyNames(), this.ObjectPropertyPrefix, true, header), false, MobileHost)
					}));
				}
				
				if (this.QueryParameterPrefix != null)
				{
					string header = this.MobileHost.Translator["Activity.QueryParameter"];
					stackProps.Children.Add(MobileButton.Create(new ActionItem
					{
						Image = MobileHost.GetSystemImage(SystemImage.Add),
						Text = header,
						Command = DelegateCommand.CreateWeak(_2 => OnPropertyAdd(OnGetAllowedQueryParameterNames(), this.QueryParameterPrefix, true, header), false, MobileHost)
					}));
				}
				
				// Offers the activity's allowed property names; when that list is null or empty
				// OnPropertyAdd falls back to a free text input.
				stackProps.Children.Add(MobileButton.Create(new ActionItem
				{
					Image = MobileHost.GetSystemImage(SystemImage.Add),
					Text = MobileHost.Translator["Activity.AddProperty"],
					Command = DelegateCommand.CreateWeak(_2 => OnPropertyAdd(Activity.GetAllowedPropertyNames()), false, MobileHost)
				}));

				// The root has no binding to insert a sibling into, so add-after is offered only
				// for nested steps.
				if (!this.IsRoot)
					stackProps.Children.Add(MobileButton.Create(new ActionItem
					{
						Image = MobileHost.GetSystemImage(SystemImage.Add),
						Text = MobileHost.Translator["Activity.Add"],
						Command = DelegateCommand.CreateWeak(_2 => OnActivityAdd(), false, MobileHost)
					}));
			}

			AppendEditorButtons(stackProps, this);
			
			ActionItem aiDelete = CreateActionItemDeleteActivity();
			if (aiDelete != null)
			{
				AppendEditorSeparator(stackProps);
				stackProps.Children.Add(MobileButton.Create(aiDelete));
			}
			
			AppendEditorSeparator(stackProps);
			
			var cbValidate = new CheckBox
			{
				IsThreeState = false,
				Text = this.MobileHost.Translator["Validation"],
				IsChecked = IsValidationEnabled,
			};
			// Only the static flag changes; markers follow on the next redraw, since no redraw is
			// triggered here. An unset state counts as unchecked.
			cbValidate.WhenStateChanged.Subscribe(s => IsValidationEnabled = s ?? false).Stick(stackProps);
			stackProps.Children.Add(cbValidate);
			
			var scrollView = new ScrollView {Content = stackProps, Orientation = ScrollOrientation.Vertical};

			// Marks this step's button as selected before the panel opens, clearing the border of
			// every other registered button.
			SetButton(_activityButton);
			ViewDesigner.ShowSettings(MobileHost.Translator["Activity"], scrollView, () => { }, this, null);
		}
		
		/// <summary>
		/// Null when the activity has no properties; callers check before looping.
		/// </summary>
		private List<ActivityBinding> ActivityBindings
		{
			get { return Activity.ActivityBindings; }
		}

		/// <summary>
		/// The sibling list this step lives in; valid only for nested editors, since the root has
		/// no _activityBinding.
		/// </summary>
		private List<Activity> Activities
		{
			get { return _activityBinding.Activities; }
		}

		private static void AppendEditorSeparator(StackLayout p)
		{
			View sep = ViewBuilder.CreateHorizontalSeparator(Color.Black);
			sep.Margin = new Thickness(0, 10);
			p.Children.Add(sep);
		}

		/// <summary>
		/// Gives the button the selected border colour and width and registers it on the root, so
		/// SetButton can later clear its border.
		/// </summary>
		private void ConfigureButton(ActionBox ab)
		{
			ab.BorderColor = ViewDesigner.SelectedItemBorderColor;
			ab.BorderWidth = ViewDesigner.SelectedItemBorderWidth;
			RegisterDesignerButton(ab);
		}

		private void RegisterDesignerButton(ActionBox ab)
		{
			// Buttons are collected on the root so selecting any item can clear the border of
			// every other one.
			RootActivityEditor._registeredButtons.Add(ab);
		}

		private void SetButton(ActionBox ab)
		{
			foreach (ActionBox button in RootActivityEditor._registeredButtons)
			{
				// The chosen button keeps the selected border width and every other one is set to
				// 0, so at most one item looks selected.
				button.BorderWidth = ab == button ? ViewDesigner.SelectedItemBorderWidth : 0d;
			}
		}

		/// <summary>
		/// tvi is either this step or one of its property nodes; ab is null to act on the step
		/// itself and non-null to act on that property. Move buttons appear only when editable,
		/// clipboard buttons always.
		/// </summary>
		private void AppendEditorButtons(StackLayout p, TreeViewItem tvi, ActivityBinding ab = null)
		{
			List<ActionItem> lstAiTree = CreateActionItemsTree(tvi, ab);
			if (lstAiTree.Count > 0)
			{
				AppendEditorSeparator(p);

				foreach (ActionItem ai in lstAiTree)
				{
					p.Children.Add(MobileButton.Create(ai));
				}
			}

			if (!this.ViewDesigner.IsReadOnly)
			{
				AppendEditorSeparator(p);
				p.Children.Add(MobileButton.Create(new ActionItem
				{
					Image = MobileHost.GetSystemImage(SystemImage.CaretUp),
					Text = MobileHost.Translator["!Menu.MoveUp"],
					Command = DelegateCommand.CreateWeak(_2 => MoveUpDown(-1, tvi, ab), false, MobileHost),
				}));
				p.Children.Add(MobileButton.Create(new ActionItem
				{
					Image = MobileHost.GetSystemImage(SystemImage.CaretDown),
					Text = MobileHost.Translator["!Menu.MoveDown"],
					Command = DelegateCommand.CreateWeak(_2 => MoveUpDown(1, tvi, ab), false, MobileHost),
				}));
			}

			// Clipboard

			AppendEditorSeparator(p);
			
			foreach (ActionItem ai in CreateActionItemsClipboard(tvi, ab))
			{
				p.Children.Add(MobileButton.Create(ai));
			}
		}

		/// <summary>
		/// Returns an empty list when tvi has no children, so leaf items get no expand or collapse
		/// items.
		/// </summary>
		private List<ActionItem> CreateActionItemsTree(TreeViewItem tvi, ActivityBinding ab = null)
		{
			var lstAi = new List<ActionItem>();
			if (tvi.Items.Count == 0)
			{
				return lstAi;
			}

			// Expand All opens tvi and its direct children; deeper property nodes that are
			// prefixed or listed in their owner's ValuePropertyNames stay collapsed, since their
			// header already shows the value.
			lstAi.Add(new ActionItem
			{
				Image = MobileHost.GetSystemImage(SystemImage.ExpandAll),
				Text = MobileHost.Translator["!Menu.ExpandAll"],
				Command = DelegateCommand.CreateWeak(_2 =>
				{
					// раскрыть все + snippets
					tvi.ExpandAllWhen(testItem =>
					{
						// пройти по всем без свойств (привязок), так как там ещё будут вложенные элементы (их номинальный родитель != текущему)
						if (testItem != tvi && testItem.ParentItem != tvi)
							if (testItem.ParentItem is ActivityEditor aeParent)
								if (testItem is ActivityPropertyEditor propEditor)
									if (aeParent.GetIsPrefixedProperty(propEditor.ActivityBinding.Name)
									 || aeParent.ValuePropertyNames.Contains(propEditor.ActivityBinding.Name))
										return false;
						return true;
					});
				}, false, MobileHost),
			});
			lstAi.Add(new ActionItem
			{
				Image = MobileHost.GetSystemImage(SystemImage.CollapseAll),
				Text = MobileHost.Translator["!Menu.CollapseAll"],
				Command = DelegateCommand.CreateWeak(_2 => tvi.CollapseAll(), false, MobileHost),
			});

			return lstAi;
		}

		/// <summary>
		/// Copy is always offered; Paste only when the designer is editable.
		/// </summary>
		private List<ActionItem> CreateActionItemsClipboard(TreeViewItem tvi, ActivityBinding ab = null)
		{
			var lstAi = new List<ActionItem>()
			{
				new ActionItem
				{
					Image = MobileHost.GetSystemImage(SystemImage.Copy),
					Text = MobileHost.Translator["!Menu.Copy"],
					Command = DelegateCommand.CreateWeak(_2 => ClipboardCopy(ab), false, MobileHost),
				},
			};
			
			if (!this.ViewDesigner.IsReadOnly)
			{
				lstAi.Add(new ActionItem
				{
					Image = MobileHost.GetSystemImage(SystemImage.Paste),
					Text = MobileHost.Translator["!Menu.Paste"],
					Command = DelegateCommand.CreateWeak(_2 => ClipboardPaste(ab), false, MobileHost),
				});
			}

			return lstAi;
		}

		/// <summary>
		/// Parses the clipboard text as an activity and inserts it by target. Any exception while
		/// parsing or inserting is caught and ignored, so unreadable text pastes nothing.
		/// </summary>
		private async void ClipboardPaste(ActivityBinding ab = null)
		{
			if (!Clipboard.HasText)
			{
				return;
			}

			var s = await Clipboard.GetTextAsync();
			if (string.IsNullOrWhiteSpace(s))
			{
				return;
			}

			try
			{
				Activity actNew = Activity.Create(s);
				if (actNew == null)
				{
					return;
				}

				// A copied property group arrives as a dynamic activity typed "ActivityBinding",
				// and its step lists are merged instead of inserting the wrapper itself.
				bool isBinding = actNew is DynamicActivity da && da.Type == "ActivityBinding";
				// Four cases: a property group into a property merges its step lists; a step into
				// a property is appended; a group onto a step merges by property name; a step onto
				// a step is inserted after it, or into the root's Activities.
				if (ab != null)
				{
					// вставка в Binding-группу
					if (isBinding)
					{
						if (actNew.ActivityBindings != null && actNew.ActivityBindings.Count > 0)
						{
							foreach (var activityBinding in actNew.ActivityBindings)
							{
								ab.Activities.AddRange(activityBinding.Activities);
							}

							OnItemChanged(true);
						}
					}
					else
					{
						ab.Activities.Add(actNew);
						OnItemChanged(true);
					}
				}
				else
				{
					if (isBinding)
					{
						if (actNew.ActivityBindings != null && actNew.ActivityBindings.Count > 0)
						{
							foreach (var activityBinding in actNew.ActivityBindings)
							{
								// Pasting groups onto a step merges each into the property of the
								// same name, creating it when missing.
								ActivityBinding ab2 = Activity.GetActivityBinding(activityBinding.Name, true);
								ab2.Activities.AddRange(activityBinding.Activities);
							}

							OnItemChanged(true);
						}
					}
					else
					{
						// A nested step has a tree parent, so the pasted step is inserted right
						// after it through the add-after path.
						if (this.ParentItem != null)
						{
							OnActivityAdd(_activityBinding, this.ParentItem, true, actNew);
						}
						else
						{
							// корневая, вставка в её Activities
							ActivityBinding ab2 = Activity.GetActivityBinding("Activities", true);
							// Pasting a Sequence into the root merges its steps, so sequences are
							// not nested; a Sequence without Activities pastes nothing.
							if (actNew is Sequence)
							{
								// конвертировать внутрь себя
								var ab3 = actNew.GetActivityBinding("Activities", false);
								if (ab3 != null)
								{
									ab2.Activities.AddRange(ab3.Activities);
									OnItemChanged(true);
								}
							}
							else
							{
								ab2.Activities.Add(actNew);
								OnItemChanged(true);
							}
						}
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// A property node copies through ab.ToClipboard; a step copies its whole activity as JSON.
		/// </summary>
		private async void ClipboardCopy(ActivityBinding ab = null)
		{
			await Clipboard.SetTextAsync(ab?.ToClipboard() ?? Activity.ToJson(true));
		}

		private void MoveUpDown(int offset, TreeViewItem tvi, ActivityBinding ab = null)
		{
			// The tree is moved first; if it cannot move (already first or last) the model is left
			// untouched, so both orders stay in step.
			if (!tvi.ParentItem.MoveByOffset(tvi, offset))
			{
				return;
			}

			// With ab the property's position in ActivityBindings is moved; without ab the step
			// moves within its sibling list. Only SaveChanges follows, no redraw.
			if (ab != null)
			{
				// PropertyItem
				int indexCur = ActivityBindings.IndexOf(ab);
				if (indexCur >= 0)
				{
					// нельзя менять абстрактный порядок .Activities через TreeItem-свойства, т.к. их порядок фиксирован,

					// перемещать пока видимый UI не наткнулся на первое видимое свойство или уже видимое
					int indexSwap = indexCur + offset;
					// Tree moves skip hidden properties, but ActivityBindings still holds them;
					// keep stepping past hidden names so the model moves the same distance as the
					// visible tree. Example: bindings [A, h, B] with h hidden and offset +1 on A
					// gives indexSwap 2, so A moves two places.
					while (indexSwap >= 0 && indexSwap < ActivityBindings.Count && this._hiddenPropertyNames.Contains(this.ActivityBindings[indexSwap].Name))
					{
						indexSwap += offset;
					}

					// MoveByOffset takes a distance, so the index difference is passed; the loop
					// stops at the list bounds when only hidden names lie ahead.
					ActivityBindings.MoveByOffset(ab, indexSwap - indexCur);
				}
			}
			else
			{
				// внутри свойства
				Activities.MoveByOffset(this.Activity, offset);
			}
			OnSaveChanges();
		}
		
		#endregion

		#region Advanced Editor

		/// <summary>
		/// Builds the code editor flyout content with a snippet menu for expressions or string
		/// interpolation. BuildMenu is local and captures type, which SetNewMenuContent reassigns,
		/// so the check item always validates with the currently chosen syntax.
		/// </summary>
		private AdvancedEditor BuildAdvancedEditor(AdvancedEditorType type, List<ActivityVariableInfo> variables, Action onItemChanged)
		{
			var sep = new AdvancedEditor(this);
			void BuildMenu()
			{
				switch (type)
				{
					case AdvancedEditorType.Expression:
						AdvancedEditorAppendExpressionMenu(sep, variables);
						break;

					case AdvancedEditorType.StringInterpolation:
						ActivityVariableInfo sourceInfo = this.GetActivityPropertyVariableInfo("Source");
						AdvancedEditorAppendStringInterpolationMenu(sep, variables, sourceInfo);
						break;
				}
				
				// The check item runs the matching validator on the current text and shows "OK",
				// or the exception message when validation throws.
				sep.AddMenuItem("Script.Check").Command = DelegateCommand.CreateWeak(_ =>
				{
					try
					{
						switch (type)
						{
							case AdvancedEditorType.Expression:
								Expression.Validate(sep.Content);
								break;
							case AdvancedEditorType.StringInterpolation:
								StringInterpolation.Validate(sep.Content);
								break;
							default:
								throw new ArgumentOutOfRangeException(nameof(type), type, null);
						}
						MobileHost.Task.ShowMessageAsync("OK");
					}
					catch (Exception e)
					{
						MobileHost.Task.ShowMessageAsync(e.Message);
					}
				});

				// Every menu item is rendered as an image-less button in MenuPanel; a rebuild
				// clears both first, so items are not duplicated.
				foreach (ActionItem ai in sep.Menu.Items)
				{
					MobileButton mb = MobileButton.Create(ai);
					mb.IsImageVisible = false;
					sep.MenuPanel.Children.Add(mb);
				}
			}

			switch (type)
			{
				case AdvancedEditorType.Expression:
					BuildMenu();
					break;

				case AdvancedEditorType.StringInterpolation:
					// Lets the user switch a StringInterpolation between expression and
					// interpolation syntax; the labels come from translations.
					var li = Picker.CreateList(new[] {"Expression", "Interpolation"}, true,
						s => MobileHost.Translator[$"Activity.Type.StringInterpolation.Property.ContentType.{s}"]);
					var picker = Picker.Create(li);
					// The StringInterpolation editor assumes this activity is a
					// StringInterpolation; any other type throws on the cast.
					string contentType = ((StringInterpolation) this.Activity).ContentType;
					picker.SetSelectedValue<string>(contentType);

					// Clears the menu and its buttons, puts the picker back on top, picks the
					// syntax from contentType and rebuilds the snippets.
					void SetNewMenuContent()
					{
						sep.Menu.Items.Clear();
						sep.MenuPanel.Children.Clear();

						sep.MenuPanel.Children.Add(picker);

						// An unknown content type falls back to the expression menu.
						switch (contentType)
						{
							case "Expression":
								type = AdvancedEditorType.Expression;
								break;
							
							case "Interpolation":
								type = AdvancedEditorType.StringInterpolation;
								break;

							default:
								type = AdvancedEditorType.Expression;
								break;
						}

						BuildMenu();
					}

					// A new choice is written to the activity and reported through onItemChanged
					// before the menu is rebuilt for it.
					picker.SelectedIndexChanged += (s, e) =>
					{
						contentType = picker.GetSelectedValue<string>();
						((StringInterpolation) this.Activity).ContentType = contentType;
						onItemChanged();
						SetNewMenuContent();
					};

					SetNewMenuContent();
					break;
				
				default:
					throw new ArgumentOutOfRangeException(nameof(type), type, null);
			}

			return sep;
		}

		/// <summary>
		/// Attaches the same validation item that BuildMenu adds inline, checking the editor
		/// content with the given syntax.
		/// </summary>
		private void AddMenuCheck(AdvancedEditor advancedEditor, AdvancedEditorType type)
		{
			advancedEditor.AddMenuItem("Script.Check").Command = DelegateCommand.CreateWeak(_ =>
			{
				try
				{
					switch (type)
					{
						case AdvancedEditorType.Expression:
							Expression.Validate(advancedEditor.Content);
							break;
						case AdvancedEditorType.StringInterpolation:
							StringInterpolation.Validate(advancedEditor.Content);
							break;
						default:
							throw new ArgumentOutOfRangeException(nameof(type), type, null);
					}
					MobileHost.Task.ShowMessageAsync("OK");
				}
				catch (Exception e)
				{
					MobileHost.Task.ShowMessageAsync(e.Message);
				}
			});
		}

		/// <summary>
		/// Interpolation snippets are wrapped in braces. Example: a plain variable escaped to x
		/// inserts "{x}", and a data item's property Amount inserts "{x['Amount']}".
		/// </summary>
		private static void AdvancedEditorAppendStringInterpolationMenu(AdvancedEditor sep, List<ActivityVariableInfo> variables, ActivityVariableInfo sourceInfo)
		{
			if (sourceInfo != null)
			{
				// When Source names a known variable, its object's properties can be inserted as
				// [Name].
				sep.AddMenuItemForProperty(sep.Menu, "Snippet.Parameters", sourceInfo,
					prop => $"[{prop.Name}]");
			}
			
			if (variables.Count > 0)
			{
				ActionItem mi = sep.AddMenuItem("Snippet.Variables");

				foreach (ActivityVariableInfo vi in variables)
				{
					ActionItem miVariableX = AddVariableMenuItem(sep, mi, vi);

					string vName = Expression.EscapeIdentifier(vi.Name);
					
					if (vi.IsDataItem)
					{
						sep.AddMenuItemForProperty(miVariableX, "Snippet.DataItem.Value", vi,
							prop => $"{{{vName}['{prop.Name}']}}");
						sep.AddMenuItemForProperty(miVariableX, "Snippet.DataItem.Original", vi,
							prop => $"{{{vName}.Original['{prop.Name}']}}");
						
						sep.AddMenuItem(miVariableX, "Snippet.DataItem.IsPersistent", $"{{{vName}.IsPersistent}}");
					}
					else
					{
						miVariableX.Command = DelegateCommand.CreateWeak(_ => sep.InsertCode($"{{{vName}}}"));
					}
				}
			}
			
			ActionItem miFunctions = sep.AddMenuItem("Snippet.Function");
			
			ActionItem miCurrentUser = sep.AddMenuItem(miFunctions, "Snippet.Function.CurrentUser");
			sep.AddMenuItem(miCurrentUser, "Snippet.SimpleFunction.CurrentUser.Name", $"{{CurrentUser.Name}}");
			sep.AddMenuItem(miCurrentUser, "Snippet.SimpleFunction.CurrentUser.FullName", $"{{CurrentUser.FullName}}");
			sep.AddMenuItem(miCurrentUser, "Snippet.SimpleFunction.CurrentUser.ExternalName", $"{{CurrentUser.ExternalName}}");
			sep.AddMenuItem(miCurrentUser, "Snippet.SimpleFunction.CurrentUser.IsDemo", $"{{CurrentUser.IsDemo}}");
			
			// Each date-time function name is inserted inside braces.
			foreach (string name in StringInterpolation.DateTimeFunctions)
				sep.AddMenuItem(miFunctions, $"Snippet.SimpleFunction.{name}", $"{{{name}}}");
		}

		/// <summary>
		/// Builds the menu label of a variable and adds it under miVariables without a command, so
		/// callers add sub-items or a command. Example: name "order" with ObjectName "Order" and
		/// IsCollection gives "order [Order[]]".
		/// </summary>
		private static ActionItem AddVariableMenuItem(AdvancedEditor sep, ActionItem miVariables, ActivityVariableInfo vi)
		{
			var strName = sep.ActivityEditor.TranslateVariable(vi.Name, false);
			var extName = vi.IsCollection ? "[]" : "";
			if (vi.ObjectName != null) { strName += $" [{vi.ObjectName}{extName}]"; }
			if (vi.Type.HasValue) { strName += $" [{sep.ActivityEditor.MobileHost.Translator[$"Property.Type.{vi.Type}"]}{extName}]"; }
			if (vi.SystemType != null) { strName += $" [{vi.SystemType}{extName}]"; }

			ActionItem miVariableX = new ActionItem {Text = strName};
			miVariables.Items.Add(miVariableX);
			return miVariableX;
		}

		/// <summary>
		/// Builds the expression snippet menu: one entry per variable in scope, shaped by its kind,
		/// then a fixed tree of function snippets.
		/// </summary>
		private static void AdvancedEditorAppendExpressionMenu(AdvancedEditor sep, List<ActivityVariableInfo> variables)
		{
			if (variables.Count > 0)
			{
				ActionItem mi = sep.AddMenuItem("Snippet.Variables");

				foreach (ActivityVariableInfo vi in variables)
				{
					ActionItem miVariableX = AddVariableMenuItem(sep, mi, vi);

					// These two names are already dotted member paths and are inserted unescaped.
					string vName = vi.Name == "mh.Settings" || vi.Name == "mh.CurrentDataItem"
						? vi.Name
						: Expression.EscapeIdentifier(vi.Name);

					// The host variable gets a fixed member list and none of the per-kind entries
					// below.
					if (vi.Name == "mh")
					{
						sep.AddMenuItem(miVariableX, "=DeviceId [Text]", "mh.DeviceId");
						sep.AddMenuItem(miVariableX, "=Settings [DataItem]", "mh.Settings");
						sep.AddMenuItem(miVariableX, "=CurrentDataItem [DataItem]", "mh.CurrentDataItem");
						sep.AddMenuItem(miVariableX, "=Version [Version]", "mh.Version");
						sep.AddMenuItem(miVariableX, "=ControllerAddress [Text]", "mh.ControllerAddress");

						sep.AddMenuItem(miVariableX, "=LogOff()", "mh.LogOff()");
						sep.AddMenuItem(miVariableX, "=PrintCurrentDataItem()", "mh.PrintCurrentDataItem()");
						continue;
					}
					
					// Collections offer only Count and the whole value.
					if (vi.IsCollection)
					{
						sep.AddMenuItem(miVariableX, "=Count", $"{vName}.Count");
						sep.AddMenuItem(miVariableX, "Snippet.DataItem", $"{vName}");
						continue;
					}

					// For the variable "di" the value snippet omits the name. Example: property
					// Name inserts "['Name']" for di and "x['Name']" for a data item x.
					if (vi.IsDataItem)
					{
						sep.AddMenuItemForProperty(miVariableX, "Snippet.DataItem.Value", vi,
							prop => $"{(vName == "di" ? "" : vName)}['{prop.Name}']");
						sep.AddMenuItemForProperty(miVariableX, "Snippet.DataItem.Original", vi,
							prop => $"{vName}.Original['{prop.Name}']");
						
						sep.AddMenuItem(miVariableX, "Snippet.DataItem.IsPersistent", $"{vName}.IsPersistent");
						sep.AddMenuItem(miVariableX, "Snippet.DataItem.IsEditing", $"{vName}.IsEditing");
						sep.AddMenuItem(miVariableX, "Property.ObjectName", $"{vName}.ObjectName");
						sep.AddMenuItem(miVariableX, "Snippet.DataItem", $"{vName}");
						continue;
					}

					// Known system types get member sub-menus and skip the fallback below.
					switch (vi.SystemType)
					{
						case "Filter":
							foreach (string s in new[] {"<", "<=", "=", ">=", ">"})
								sep.AddMenuItem(miVariableX, $"=ExtractConditionValue('', '{s}')", $"{vName}.ExtractConditionValue('', '{s}')");
							sep.AddMenuItem(miVariableX, "=ExtractConditionValue: ScheduleStartTime", $"{vName}.ExtractConditionValue('EndTime', '>')");
							sep.AddMenuItem(miVariableX, "=ExtractConditionValue: ScheduleEndTime", $"{vName}.ExtractConditionValue('StartTime', '<')");
							sep.AddMenuItem(miVariableX, "Snippet.DataItem.Value", $"{vName}");
							continue;
							
						case "Location":
							sep.AddMenuItem(miVariableX, "=Latitude", $"{vName}.Latitude");
							sep.AddMenuItem(miVariableX, "=Longitude", $"{vName}.Longitude");
							sep.AddMenuItem(miVariableX, "=Altitude", $"{vName}.Altitude");
							sep.AddMenuItem(miVariableX, "=Accuracy", $"{vName}.Accuracy");
							sep.AddMenuItem(miVariableX, "Snippet.DataItem.Value", $"{vName}");
							continue;
						
						case "SmartFile":
							sep.AddMenuItem(miVariableX, "=Name", $"{vName}.Name");
							sep.AddMenuItem(miVariableX, "=Path", $"{vName}.Path");
							sep.AddMenuItem(miVariableX, "=Extension", $"{vName}.Extension");
							sep.AddMenuItem(miVariableX, "=Length (-1 if unknown)", $"{vName}.Length");
							sep.AddMenuItem(miVariableX, "=ReadText()", $"{vName}.ReadText()");
							sep.AddMenuItem(miVariableX, "=ReadBytes()", $"{vName}.ReadBytes()");
							sep.AddMenuItem(miVariableX, "=Close", $"{vName}.Close()");
							sep.AddMenuItem(miVariableX, "Snippet.DataItem.Value", $"{vName}");
							continue;
							
						case "Barcode":
							sep.AddMenuItem(miVariableX, "=Text", $"{vName}.Text");
							sep.AddMenuItem(miVariableX, "=Format", $"{vName}.Format");
							sep.AddMenuItem(miVariableX, "=ContentType", $"{vName}.ContentType");
							
							ActionItem miWiFi = sep.AddMenuItem(miVariableX, "=WiFi…");
							sep.AddMenuItem(miWiFi, "=IsWiFi", $"{vName}.IsWiFi");
							sep.AddMenuItem(miWiFi, "=WiFi_SSID", $"{vName}.WiFi_SSID");
							sep.AddMenuItem(miWiFi, "=WiFi_Password", $"{vName}.WiFi_Password");
							sep.AddMenuItem(miWiFi, "=WiFi_NetworkType", $"{vName}.WiFi_NetworkType");
							sep.AddMenuItem(miWiFi, "=WiFi_Hidden", $"{vName}.WiFi_Hidden");
							
							ActionItem miCalendarEvent = sep.AddMenuItem(miVariableX, "=CalendarEvent…");
							sep.AddMenuItem(miCalendarEvent, "=IsCalendarEvent", $"{vName}.IsCalendarEvent");
							sep.AddMenuItem(miCalendarEvent, "=CalendarEvent_Title", $"{vName}.CalendarEvent_Title");
							sep.AddMenuItem(miCalendarEvent, "=CalendarEvent_IsAllDay", $"{vName}.CalendarEvent_IsAllDay");
							sep.AddMenuItem(miCalendarEvent, "=CalendarEvent_Start", $"{vName}.CalendarEvent_Start");
							sep.AddMenuItem(miCalendarEvent, "=CalendarEvent_End", $"{vName}.CalendarEvent_End");
							sep.AddMenuItem(miCalendarEvent, "=CalendarEvent_Location", $"{vName}.CalendarEvent_Location");
							sep.AddMenuItem(miCalendarEvent, "=CalendarEvent_Description", $"{vName}.CalendarEvent_Description");
							
							ActionItem miContact = sep.AddMenuItem(miVariableX, "=Contact…");
							sep.AddMenuItem(miContact, "=IsContact", $"{vName}.IsContact");
							sep.AddMenuItem(miContact, "=Contact_Name", $"{vName}.Contact_Name");
							sep.AddMenuItem(miContact, "=Contact_Company", $"{vName}.Contact_Company");
							sep.AddMenuItem(miContact, "=Contact_Title", $"{vName}.Contact_Title");
							sep.AddMenuItem(miContact, "=Contact_PhoneNumber", $"{vName}.Contact_PhoneNumber");
							sep.AddMenuItem(miContact, "=Contact_Email", $"{vName}.Contact_Email");
							sep.AddMenuItem(miContact, "=Contact_Address", $"{vName}.Contact_Address");
							sep.AddMenuItem(miContact, "=Contact_Website", $"{vName}.Contact_Website");
							sep.AddMenuItem(miContact, "=Contact_Note", $"{vName}.Contact_Note");
							
							ActionItem miUrl = sep.AddMenuItem(miVariableX, "=URL…");
							sep.AddMenuItem(miUrl, "=IsUrl", $"{vName}.IsUrl");
							sep.AddMenuItem(miUrl, "=Url_Address", $"{vName}.Url_Address");
							
							ActionItem miEmail = sep.AddMenuItem(miVariableX, "=Email…");
							sep.AddMenuItem(miEmail, "=IsEmail", $"{vName}.IsEmail");
							sep.AddMenuItem(miEmail, "=Email_Address", $"{vName}.Email_Address");
							
							ActionItem miPhone = sep.AddMenuItem(miVariableX, "=Phone…");
							sep.AddMenuItem(miPhone, "=IsPhone", $"{vName}.IsPhone");
							sep.AddMenuItem(miPhone, "=Phone_Number", $"{vName}.Phone_Number");
							
							ActionItem miSms = sep.AddMenuItem(miVariableX, "=SMS…");
							sep.AddMenuItem(miSms, "=IsSms", $"{vName}.IsSms");
							sep.AddMenuItem(miSms, "=Sms_PhoneNumber", $"{vName}.Sms_PhoneNumber");
							sep.AddMenuItem(miSms, "=Sms_Message", $"{vName}.Sms_Message");
							
							ActionItem miGeolocation = sep.AddMenuItem(miVariableX, "=Geolocation…");
							sep.AddMenuItem(miGeolocation, "=IsEmail", $"{vName}.IsGeolocation");
							sep.AddMenuItem(miGeolocation, "=Geolocation_Latitude", $"{vName}.Geolocation_Latitude");
							sep.AddMenuItem(miGeolocation, "=Geolocation_Longitude", $"{vName}.Geolocation_Longitude");
							sep.AddMenuItem(miGeolocation, "=Geolocation_Query", $"{vName}.Geolocation_Query");
							continue;
						
						case "DeviceInfo":
							sep.AddMenuItem(miVariableX, "=Type", $"{vName}.Type");
							sep.AddMenuItem(miVariableX, "=Name", $"{vName}.Name");
							sep.AddMenuItem(miVariableX, "=Address", $"{vName}.Address");
							sep.AddMenuItem(miVariableX, "=Id", $"{vName}.Id");
							sep.AddMenuItem(miVariableX, "Snippet.DataItem.Value", $"{vName}");
							continue;
						
						case "MediaPlayer":
							sep.AddMenuItem(miVariableX, "=Name", $"{vName}.Name");
							sep.AddMenuItem(miVariableX, "=Source.Name", $"{vName}.Source.Name");
							sep.AddMenuItem(miVariableX, "=Source.Duration (Time)", $"{vName}.Source.Duration");
							sep.AddMenuItem(miVariableX, "=Source.Position (Time)", $"{vName}.Source.Position");
							sep.AddMenuItem(miVariableX, "=SetEventListener(DataItem)", $"{vName}.SetEventListener()");
							continue;
						
						case "ParseTemplateItem":
							sep.AddMenuItem(miVariableX, "=Name", $"{vName}.Name");
							sep.AddMenuItem(miVariableX, "=Value", $"{vName}.Value");
							continue;
						
						case "IViewItem":
							sep.AddMenuItem(miVariableX, "=Section [IViewSection]", $"{vName}.Section");
							sep.AddMenuItem(miVariableX, "=View [IView]", $"{vName}.View");
							sep.AddMenuItem(miVariableX, "=MainView [IView]", $"{vName}.MainView");
							sep.AddMenuItem(miVariableX, "=ParentDataItem [DataItem]", $"{vName}.ParentDataItem");
							continue;
					}

					// Any other variable inserts its own name when tapped.
					miVariableX.Command = DelegateCommand.CreateWeak(_ => sep.InsertCode($"{vName}"));
				}
			}

			// Function snippets insert literal code; entries starting with "." insert a member
			// access meant to follow an expression already typed.
			ActionItem miFunctions = sep.AddMenuItem("Snippet.Function");

			ActionItem miCurrentUser = sep.AddMenuItem(miFunctions, "Snippet.Function.CurrentUser");
			sep.AddMenuItem(miCurrentUser, "Snippet.SimpleFunction.CurrentUser.Name", "CurrentUser.Name");
			sep.AddMenuItem(miCurrentUser, "Snippet.SimpleFunction.CurrentUser.FullName", "CurrentUser.FullName");
			sep.AddMenuItem(miCurrentUser, "Snippet.SimpleFunction.CurrentUser.ExternalName", "CurrentUser.ExternalName");
			sep.AddMenuItem(miCurrentUser, "Snippet.SimpleFunction.CurrentUser.IsDemo", "CurrentUser.IsDemo");
			sep.AddMenuItem(miCurrentUser, "Snippet.SimpleFunction.CurrentUser.HasRole", "CurrentUser.HasRole('role name')");
			sep.AddMenuItem(miCurrentUser, "Snippet.SimpleFunction.CurrentUser.HasRoleInGroup", "CurrentUser.HasRole('role name', 'group name')");

			ActionItem miDateTime = sep.AddMenuItem(miFunctions, "Snippet.Function.DateTime");
			ActionItem miNow = sep.AddMenuItem(miDateTime, "Snippet.SimpleFunction.Now");
			sep.AddMenuItem(miNow, "=Local", $"DateTime.Now");
			sep.AddMenuItem(miNow, "=UTC", $"DateTime.UtcNow");
			ActionItem miToday = sep.AddMenuItem(miDateTime, "Snippet.SimpleFunction.Now.Date");
			sep.AddMenuItem(miToday, "=Local", $"DateTime.Today");
			sep.AddMenuItem(miToday, "=UTC", $"DateTime.UtcToday");
			ActionItem miCreate = sep.AddMenuItem(miDateTime, "=Create …");
			sep.AddMenuItem(miCreate, "=Create(year) [DateTime]", "DateTime.Create(2020)");
			sep.AddMenuItem(miCreate, "=Create(year, month) [DateTime]", "DateTime.Create(2020, 1)");
			sep.AddMenuItem(miCreate, "=Create(year, month, day) [DateTime]", "DateTime.Create(2020, 1, 1)");
			sep.AddMenuItem(miCreate, "=Create(year, month, day, hour, minute, second) [DateTime]", "DateTime.Create(2020, 1, 1, 12, 0, 0)");
			sep.AddMenuItem(miCreate, "=Create(year, month, day, hour, minute, second, millisecond) [DateTime]", "DateTime.Create(2020, 1, 1, 12, 0, 0, 0)");
			sep.AddMenuItem(miCreate, "=CreateFromWeek(year, weekOfYear) [DateTime]", "DateTime.CreateFromWeek(2020, 1)");
			sep.AddMenuItem(miCreate, "=CreateFromTicks(ticks) [DateTime]", "DateTime.CreateFromTicks(0)");
			sep.AddMenuItem(miCreate, "=Parse(value) [DateTime]", "DateTime.Parse('2020-01-21 12:11:10')");
			sep.AddMenuItem(miDateTime, "=.Ticks [LongInteger]", $".Ticks");
			sep.AddMenuItem(miDateTime, "=.Year [Integer]", $".Year");
			sep.AddMenuItem(miDateTime, "=.Month [Integer]", $".Month");
			sep.AddMenuItem(miDateTime, "=.Day [Integer]", $".Day");
			sep.AddMenuItem(miDateTime, "=.DayOfWeek [Integer] 0=Sunday", $".DayOfWeek");
			sep.AddMenuItem(miDateTime, "=.DayOfYear [Integer]", $".DayOfYear");
			sep.AddMenuItem(miDateTime, "=.Hour [Integer]", $".Hour");
			sep.AddMenuItem(miDateTime, "=.Minute [Integer]", $".Minute");
			sep.AddMenuItem(miDateTime, "=.Second [Integer]", $".Second");
			sep.AddMenuItem(miDateTime, "=.Millisecond [Integer]", $".Millisecond");
			sep.AddMenuItem(miDateTime, "=.Date [DateTime]", $".Date");
			sep.AddMenuItem(miDateTime, "=.TimeOfDay [Time]", $".TimeOfDay");
			sep.AddMenuItem(miDateTime, "Snippet.Function.DateTime.AddYears", $".AddYears(1)");
			sep.AddMenuItem(miDateTime, "Snippet.Function.DateTime.AddMonths", $".AddMonths(1)");
			sep.AddMenuItem(miDateTime, "Snippet.Function.DateTime.AddDays", $".AddDays(1)");
			sep.AddMenuItem(miDateTime, "Snippet.Function.DateTime.AddHours", $".AddHours(1)");
			sep.AddMenuItem(miDateTime, "Snippet.Function.DateTime.AddMinutes", $".AddMinutes(1)");
			sep.AddMenuItem(miDateTime, "Snippet.Function.DateTime.AddSeconds", $".AddSeconds(1)");
			sep.AddMenuItem(miDateTime, "Snippet.Function.DateTime.AddMilliseconds", $".AddMilliseconds(1)");
			ActionItem miAge = sep.AddMenuItem(miDateTime, "=Age …");
			sep.AddMenuItem(miAge, "=.ToAge().Years [Integer]", $".ToAge().Years");
			sep.AddMenuItem(miAge, "=.ToAge().Months [Integer]", $".ToAge().Months");
			sep.AddMenuItem(miAge, "=.ToAge().Days [Integer]", $".ToAge().Days");
			sep.AddMenuItem(miAge, "=.ToAge().TotalMonths [Integer]", $".ToAge().TotalMonths");
			sep.AddMenuItem(miAge, "=.ToAge().TotalWeeks [Integer]", $".ToAge().TotalWeeks");

			ActionItem miTime = sep.AddMenuItem(miFunctions, "=Time");
			ActionItem miTimeCreate = sep.AddMenuItem(miTime, "=Create …");
			sep.AddMenuItem(miTimeCreate, "=FromTicks(value) [Time]", "TimeSpan.FromTicks(0)");
			sep.AddMenuItem(miTimeCreate, "=FromMilliseconds(value) [Time]", "TimeSpan.FromMilliseconds(0)");
			sep.AddMenuItem(miTimeCreate, "=FromSeconds(value) [Time]", "TimeSpan.FromSeconds(0)");
			sep.AddMenuItem(miTimeCreate, "=FromMinutes(value) [Time]", "TimeSpan.FromMinutes(0)");
			sep.AddMenuItem(miTimeCreate, "=FromHours(value) [Time]", "TimeSpan.FromHours(0)");
			sep.AddMenuItem(miTimeCreate, "=FromDays(value) [Time]", "TimeSpan.FromDays(0)");
			sep.AddMenuItem(miTimeCreate, "=Parse(value) [Time]", "DateTime.Parse('2020-01-21 12:11:10')");
			sep.AddMenuItem(miTime, "=.Ticks [LongInteger]", $".Ticks");
			sep.AddMenuItem(miTime, "=.Days [Integer]", $".Days");
			sep.AddMenuItem(miTime, "=.Hours [Integer]", $".Hours");
			sep.AddMenuItem(miTime, "=.Minutes [Integer]", $".Minutes");
			sep.AddMenuItem(miTime, "=.Seconds [Integer]", $".Seconds");
			sep.AddMenuItem(miTime, "=.Milliseconds [Integer]", $".Milliseconds");
			sep.AddMenuItem(miTime, "=.TotalDays [Double]", $".TotalDays");
			sep.AddMenuItem(miTime, "=.TotalHours [Double]", $".TotalHours");
			sep.AddMenuItem(miTime, "=.TotalMinutes [Double]", $".TotalMinutes");
			sep.AddMenuItem(miTime, "=.TotalSeconds [Double]", $".TotalSeconds");
			sep.AddMenuItem(miTime, "=.TotalMilliseconds [Double]", $".TotalMilliseconds");

			ActionItem miText = sep.AddMenuItem(miFunctions, "=Text");
			sep.AddMenuItem(miText, "=Translate(tid) [Text]", "string.Translate('')");
			sep.AddMenuItem(miText, "=IsNullOrEmpty(value) [bool]", "string.IsNullOrEmpty('')");
			sep.AddMenuItem(miText, "=JoinKeyParts([objectName,] keys) [Text]", "string.JoinKeyParts('objectName/key0', 'key1', 'key2', 'key3')");
			sep.AddMenuItem(miText, "=Format(format, value) [Text]", "string.Format('{0}', value)");
			sep.AddMenuItem(miText, "=Format(formatEx, value) [Text]", "string.Format('{0:yyyyMMddHHmmss}', DateTime.UtcNow)");
			sep.AddMenuItem(miText, "=.Length [Integer]", $".Length");
			sep.AddMenuItem(miText, "=.Trim() [Text]", $".Trim()");
			sep.AddMenuItem(miText, "=.ToLower() [Text]", $".ToLower()");
			sep.AddMenuItem(miText, "=.ToUpper() [Text]", $".ToUpper()");
			sep.AddMenuItem(miText, "=.Substring(start) [Text]", $".Substring(0)");
			sep.AddMenuItem(miText, "=.Substring(start, length) [Text]", $".Substring(0, 1)");
			sep.AddMenuItem(miText, "=.Contains(value) [Boolean]", $".Contains('')");
			sep.AddMenuItem(miText, "=.Replace(old, new) [Text]", $".Replace('', '')");
			sep.AddMenuItem(miText, "=.StartsWith(value) [Boolean]", $".StartsWith('')");
			sep.AddMenuItem(miText, "=.EndsWith(value) [Boolean]", $".EndsWith('')");
			sep.AddMenuItem(miText, "=.Split(value) [Text[]]", $".Split('')");

			ActionItem miPassword = sep.AddMenuItem(miFunctions, "=Password");
			sep.AddMenuItem(miPassword, "=GeneratePassword() [Text]", "Password.GeneratePassword()");
			sep.AddMenuItem(miPassword, "=ComputeHash(password) [Text]", "Password.ComputeHash('')");
			sep.AddMenuItem(miPassword, "=VerifyHash(password, hash) [Boolean]", "Password.VerifyHash('password', 'hash')");
			
			ActionItem miGuid = sep.AddMenuItem(miFunctions, "=Guid");
			sep.AddMenuItem(miGuid, "=NewGuid() [Guid]", "Guid.NewGuid()");
			sep.AddMenuItem(miGuid, "=Empty [Guid]", "Guid.Empty");
			
			ActionItem miLocation = sep.AddMenuItem(miFunctions, "=Location");
			sep.AddMenuItem(miLocation, "=Create(latitude, longitude) [Location]", "Location.Create(latitude, longitude)");
			
			ActionItem miFile = sep.AddMenuItem(miFunctions, "=File");
			sep.AddMenuItem(miFile, "=AddFiles(objectName)", "mh.Data.File.AddFiles('')");
			sep.AddMenuItem(miFile, "=AddFiles(objectName, bindingName)", "mh.Data.File.AddFiles('', 'Default')");
			
			sep.AddMenuItem(miTime, "=.Name [Text]", $".Name");
			sep.AddMenuItem(miTime, "=.Path [Text]", $".Path");

			ActionItem miRegex = sep.AddMenuItem(miFunctions, "=Regex");
			sep.AddMenuItem(miRegex, "=IsMatch(input, pattern) [Boolean]", "Regex.IsMatch('input', 'pattern')");
			ActionItem miMatch = sep.AddMenuItem(miRegex, "=Match");
			sep.AddMenuItem(miMatch, "=Match(input, pattern) [Match]", "Regex.Match('input', 'pattern')");
			sep.AddMenuItem(miMatch, "=.Value [Text]", $".Value");
			sep.AddMenuItem(miMatch, "=.Index [Integer]", $".Index");
			sep.AddMenuItem(miMatch, "=.Length [Integer]", $".Length");
			sep.AddMenuItem(miMatch, "=.Success [Boolean]", $".Success");

			ActionItem miValidator = sep.AddMenuItem(miFunctions, $"=Validator");
			ActionItem miValidatorCreate = sep.AddMenuItem(miValidator, $"=Create …");
			// One create snippet per validator type except None, sorted by name.
			foreach (string name in Enum.GetValues(typeof(ValidatorType)).OfType<ValidatorType>()
				.Where(vt => vt != ValidatorType.None)
				.Select(vt => vt.ToString())
				.OrderBy(s => s))
				sep.AddMenuItem(miValidatorCreate, $"={name}", $"Validator.Create('{name}')");
			sep.AddMenuItem(miValidator, $"=.Validate(value) [Boolean]", $".Validate('')");
			sep.AddMenuItem(miValidator, $"=.GetDateOfBirth(value) [DateTime?]", $".GetDateOfBirth('')");
			sep.AddMenuItem(miValidator, $"=.GetIsFemale(value) [Boolean?]", $".GetIsFemale('')");
			
			ActionItem miCertificate = sep.AddMenuItem(miFunctions, "=X509Certificate");
			ActionItem miCertificateCreate = sep.AddMenuItem(miCertificate, $"=Create …");
			sep.AddMenuItem(miCertificateCreate, $"=Create(rowData)", "X509Certificate.Create(rawData)");
			sep.AddMenuItem(miCertificateCreate, $"=Create(rowData, password)", "X509Certificate.Create(rawData, '')");
			sep.AddMenuItem(miCertificate, $"=.Thumbprint [Text]", $".Thumbprint");
			sep.AddMenuItem(miCertificate, $"=.FriendlyName [Text]", $".FriendlyName");
			sep.AddMenuItem(miCertificate, $"=.Subject [Text]", $".Subject");
			sep.AddMenuItem(miCertificate, $"=.Issuer [Text]", $".Issuer");
			sep.AddMenuItem(miCertificate, $"=.NotBefore [DateTime]", $".NotBefore");
			sep.AddMenuItem(miCertificate, $"=.NotAfter [DateTime]", $".NotAfter");

			ActionItem miMath = sep.AddMenuItem(miFunctions, $"=Math");
			sep.AddMenuItem(miMath, "=Min(number1, number2)", "Math.Min(0, 0)");
			sep.AddMenuItem(miMath, "=Max(number1, number2)", "Math.Max(0, 0)");
			sep.AddMenuItem(miMath, "=Round(number)", "Math.Round(0)");
			sep.AddMenuItem(miMath, "=Round(number, digits)", "Math.Round(0, 0)");
			sep.AddMenuItem(miMath, "=Ceiling(number)", "Math.Ceiling(0)");
			sep.AddMenuItem(miMath, "=Floor(number)", "Math.Floor(0)");
			sep.AddMenuItem(miMath, $"=Pow(number, power)", $"Math.Pow(1, 1)");
			
			ActionItem miUri = sep.AddMenuItem(miFunctions, $"=Uri");
			sep.AddMenuItem(miUri, $"=EscapeDataString(value) [Text]", $"Uri.EscapeDataString('')");

			ActionItem miViewFunc = sep.AddMenuItem(miFunctions, $"Object.View");
			sep.AddMenuItem(miViewFunc, $"=HasPreviousItem() [Boolean]", $"mh.View.HasPreviousItem()");
			sep.AddMenuItem(miViewFunc, $"=HasNextItem() [Boolean]", $"mh.View.HasNextItem()");
			sep.AddMenuItem(miViewFunc, $"=PreviousItem()", $"mh.View.PreviousItem()");
			sep.AddMenuItem(miViewFunc, $"=NextItem()", $"mh.View.NextItem()");
			ActionItem miViewItem = sep.AddMenuItem(miViewFunc, $"=IViewItem …");
			sep.AddMenuItem(miViewItem, $"=.Section [IViewSection]", $".Section");
			sep.AddMenuItem(miViewItem, $"=.View [IView]", $".View");
			sep.AddMenuItem(miViewItem, $"=.MainView [IView]", $".MainView");
			sep.AddMenuItem(miViewItem, $"=.ParentDataItem [DataItem]", $".ParentDataItem");
			ActionItem miViewSection = sep.AddMenuItem(miViewFunc, $"=IViewSection …");
			sep.AddMenuItem(miViewSection, $"=.Tab [IViewTab]", $".Tab");
			ActionItem miViewTab = sep.AddMenuItem(miViewFunc, $"=IViewTab …");
			sep.AddMenuItem(miViewTab, $"=.View [IView]", $".View");
			ActionItem miView = sep.AddMenuItem(miViewFunc, $"=IView …");
			sep.AddMenuItem(miView, $"=.DataItem [DataItem]", $".DataItem");
			sep.AddMenuItem(miView, $"=.ParentViewItem [IViewItem]", $".ParentViewItem");
		}

		#endregion

		#region Activity Methods

		/// <summary>
		/// Adds a new step right after this one in the same property.
		/// </summary>
		private void OnActivityAdd()
		{
			OnActivityAdd(_activityBinding, ParentItem, true);
		}

		/// <summary>
		/// Opens the add-step menu with one submenu per category. With startWithSimpleList the
		/// first level lists the None category's types and a More item holding all categories.
		/// </summary>
		private void OnActivityAdd(ActivityBinding ab, TreeViewItem tviBinding, bool afterCurrentActivity,
			bool startWithSimpleList = false)
		{
			var lstMenu = new List<ActionItem>();

			foreach (var category in new[]
			{
				ActivityCategory.Operator, ActivityCategory.Constant, ActivityCategory.Collection,
				ActivityCategory.Dialog, ActivityCategory.Device
			})
			{
				// Each category becomes a submenu of its own types, sorted by translated name.
				List<ActionItem> lstMi = CreateMenu(category, ab, tviBinding, afterCurrentActivity);
				var miCategory = new ActionItem {Text = MobileHost.Translator[$"ActivityCategory.{category}"]};
				miCategory.Items.AddRange(lstMi);
				lstMenu.Add(miCategory);
			}

			if (startWithSimpleList)
			{
				// если добавляем в начало свойства, то может быть полезным отобразить короткий список
				var lstSimpleMenu = CreateMenu(ActivityCategory.None, ab, tviBinding, afterCurrentActivity);
				var miMore = new ActionItem {Text = MobileHost.Translator["!Menu.More"]};
				miMore.Items.AddRange(lstMenu);
				lstSimpleMenu.Add(miMore);
				lstMenu = lstSimpleMenu;
			}
			
			PageState.Current.RootFrame.ShowMenu(lstMenu);
		}

		/// <summary>
		/// Builds sorted items for a category's public activity types, each carrying its type name
		/// as command parameter; the sort is culture-aware and includes the reload preset for
		/// Collection.
		/// </summary>
		private List<ActionItem> CreateMenu(ActivityCategory category, ActivityBinding ab, TreeViewItem tviBinding, bool afterCurrentActivity)
		{
			var lstMi = Activity.GetPublicTypes(category).Select(a => new ActionItem
			{
				Text = MobileHost.Translator["Activity.Type." + a],
				CommandParameter = a,
				Command = DelegateCommand.CreateWeak(activityName =>
					OnActivityAdd(((string) activityName), ab, tviBinding, afterCurrentActivity), false, MobileHost),
			}).ToList();
			
			if (category == ActivityCategory.Collection)
			{
				// дополнительный элемент для Collection
				lstMi.Add(new ActionItem
				{
					Text = MobileHost.Translator["Activity.Type.Collection.Reload"],
					Command = DelegateCommand.CreateWeak(_ =>
					{
						// This preset reloads in the background after a 1000 delay, marked
						// detached.
						var a = new Collection {Action = "Reload", Name = ""};
						// Configures the preset with Host.Delay 1000 (Integer) and a set
						// Host.IsDetachedTask flag (Boolean "1").
						a.SetSimpleProperty("Host.Delay", "1000", MobileObjectType.Integer);
						a.SetSimpleProperty("Host.IsDetachedTask", "1", MobileObjectType.Boolean);
						OnActivityAdd(ab, tviBinding, afterCurrentActivity, a);
					}, false, MobileHost),
				});
			}

			lstMi.Sort((m1, m2) => String.Compare(m1.Text, m2.Text, StringComparison.CurrentCulture));
			return lstMi;
		}

		/// <summary>
		/// Creates a step of the chosen type with defaults, then inserts it. A new
		/// StringInterpolation starts in Expression syntax and a new Iterator gets a progress span
		/// constant of 100.
		/// </summary>
		private void OnActivityAdd(string name, ActivityBinding ab, TreeViewItem tviParent, bool afterCurrentActivity)
		{
			var ai = Activity.CreateFromType(name);
			foreach (ActivityBinding ab2 in ai.GetDefaultActivityBindings())
			{
				if (ab2.IsRequired || ab2.IsPrompted)
				{
					if (ai.ActivityBindings == null)
					{
						ai.ActivityBindings = new List<ActivityBinding>();
					}

					// Required and prompted bindings start empty but present, so their property
					// nodes appear for a new step.
					ai.ActivityBindings.Add(new ActivityBinding(ab2.Name, 0, Int32.MaxValue, false, false, false, false));
				}
			}

			if (ai is StringInterpolation si)
			{
				si.ContentType = "Expression";
			}
			
			if (ai is Iterator it)
			{
				it.AddItem("Host.Progress.Value.Span", Constant.CreateFromValue(100));
			}
			
			OnActivityAdd(ab, tviParent, afterCurrentActivity, ai);
		}

		/// <summary>
		/// Inserts activityNew into the model and the tree, builds its view and saves. With
		/// afterCurrentActivity it becomes a sibling of this step; otherwise it is appended to the
		/// end of the property shown by tviParent and becomes this step's child.
		/// </summary>
		private void OnActivityAdd(ActivityBinding ab, TreeViewItem tviParent, bool afterCurrentActivity, Activity activityNew)
		{
			ActivityEditor ae;
			if (afterCurrentActivity)
			{
				ae = CreateActivityTreeViewItem(activityNew, this.ParentActivityEditor, ab);
				// The new step goes right after the current one both in the model and in the tree,
				// so both orders stay equal; if the current step is missing, IndexOf gives -1 and
				// insertion falls to index 0.
				int iInsert = ab.Activities.IndexOf(Activity) + 1;

				ab.Activities.Insert(iInsert, activityNew);
				
				iInsert = tviParent.IndexOf(this) + 1;
				tviParent.Insert(iInsert, ae);
			}
			else
			{
				// The new step's parent editor is this one, since tviParent is one of this step's
				// property nodes.
				ae = CreateActivityTreeViewItem(activityNew, this, ab);

				ab.Activities.Add(activityNew);
			
				tviParent.Add(ae);
				IsExpanded = true;
				tviParent.IsExpanded = true;
			}
			
			// Built after insertion so its root and scope lookups find it in place; ExpandAll then
			// opens its property nodes. Other headers are not redrawn, only SaveChanges is raised.
			ae.BuildView();
			ae.ExpandAll();

			OnSaveChanges();
		}
		
		/// <summary>
		/// After confirmation removes the step from its binding and from the tree, hides the
		/// developer panel and saves; declining changes nothing.
		/// </summary>
		private async void OnActivityDelete()
		{
			if (await MobileHost.Task.ConfirmAsync(MobileHost.Translator["!Confirm.Delete"], MobileHost.Translator["!Menu.Delete"]))
			{
				_activityBinding.Activities.Remove(Activity);
				ParentItem.Remove(this);

				PageState.Current.RootFrame.HideDeveloperPanel();

				OnSaveChanges();
			}
		}

		/// <summary>
		/// Yields nested step editors of visible property nodes first, then those of hidden ones;
		/// the scope walk in GetAllVariables relies on this order.
		/// </summary>
		public IEnumerable<ActivityEditor> GetChildrenActivityEditors()
		{
			return Items.Union(_hiddenPropertyTreeViewItems).SelectMany(tviProperty => tviProperty.Items.OfType<ActivityEditor>());
		}

		#endregion

		#region Property Extensions

		/// <summary>
		/// Only the root has _actionName, so nested steps always show the translated type name.
		/// </summary>
		protected virtual string OnCreateHeaderText()
		{
			return this._actionName ?? MobileHost.Translator["Activity.Type." + this.Name];
		}

		protected virtual void OnAppendSubHeader(Layout<View> p)
		{
		}

		/// <summary>
		/// Helper for subclass sub-headers: adds a label in the given style, or Data by default,
		/// and skips null or empty text.
		/// </summary>
		protected void AppendSubHeader(Layout<View> p, string text, string style = null)
		{
			if (!string.IsNullOrEmpty(text))
			{
				p.Children.Add(new Label {Text = text, TextStyle = style ?? "Data"});
			}
		}

		/// <summary>
		/// Replaces known built-in names with their translations and keeps other names unchanged.
		/// Example: "di" bound to a data item of object Order, with appendTypeForDefault, becomes
		/// the translated label plus " [Order]"; this lookup walks the full scope through
		/// GetAllVariables.
		/// </summary>
		protected string TranslateVariable(string name, bool appendTypeForDefault = true)
		{
			string result = name;
			switch (name)
			{
				case "mh":
				case "mh.Settings":
				case "mh.CurrentDataItem":
				case "di":
				case "selectedItems":
					result = this.MobileHost.Translator["Activity.Variable." + name];
					break;
			}

			if (appendTypeForDefault && name == "di")
			{
				ActivityVariableInfo vi = this.GetAllVariables().FirstOrDefault(v => v.Name == name);
				if (vi != null && vi.IsDataItem)
				{
					result += " [" + vi.ObjectName + "]";
				}
			}

			return result;
		}

		/// <summary>
		/// Translates a stored path for display; the second argument tells ActivityPathProperty
		/// whether a source variable is missing, and the source is shown with its translated name.
		/// </summary>
		protected string TranslatePath(string path, string source)
		{
			return new ActivityPathProperty(path, source == null).Translate(this.MobileHost.Translator, this.ViewDesigner.DesignedApplication, this.TranslateVariable(source));
		}

		/// <summary>
		/// Turns a property name into header text. A prefixed name drops its prefix; example:
		/// prefix "Filter." and name "Filter.Date" give "Date". A query parameter gets a translated
		/// marker in front, known names are translated with an icon for three of them,
		/// MessageCommit shares MessageDefault's text, and unknown names are returned as they are.
		/// </summary>
		protected virtual string OnCreatePropertyHeaderText(string name)
		{
			if (name != null)
			{
				if (this.ObjectPropertyPrefix != null && name.StartsWith(this.ObjectPropertyPrefix))
				{
					return name.Substring(this.ObjectPropertyPrefix.Length);
				}

				if (this.QueryParameterPrefix != null && name.StartsWith(this.QueryParameterPrefix))
				{
					return this.MobileHost.Translator["Activity.QueryParameter"] + " - " + name.Substring(this.QueryParameterPrefix.Length);
				}
			}

			if (name == "MessageCommit") name = "MessageDefault";
			switch (name)
			{
				case "Result":
				case "Action":
				case "MessageDefault":
				case "MessageCancel":
				case "Activity":
				case "Activities":
				case "Message":
				case "Content":
				case "Condition":
				case "Host.Progress.Status":
				case "Host.Progress.Value":
				case "Host.Progress.Value.Span":
				case "Host.DelayedTaskAggregatorId":
				case "Host.Delay":
				case "Host.IsDetachedTask":
				
				// Iterator
				case "OfType":
				case "Path":
				case "Source":
				case "SourceText":
				case "Then":
				case "Else":
				case "Add":

				case "OnDefault":
				case "OnCancel":
				case "AutoConfirmCondition":
				case "FileBinding":
				case "Options":
				case "tid":
					string sIcon = null;
					switch (name)
					{
						case "Result":
							sIcon = "📌 ";
							break;
						case "MessageDefault":
							sIcon = "✅ ";
							break;
						case "MessageCancel":
							sIcon = "❌ ";
							break;
					}
					string text = this.MobileHost.Translator["Activity.Property." + name];
					return sIcon + text;
				
				case "Name":
					return this.MobileHost.Translator["Name"];

				default:
					return name;
			}
		}

		/// <summary>
		/// Adds the warning suffix when the property fails Validate, and shows prefixed or value
		/// properties as "name = value".
		/// </summary>
		protected virtual View OnCreatePropertyHeader(ActivityBinding ab)
		{
			string text = this.OnCreatePropertyHeaderText(ab.Name);

			// Validation
			if (!Validate(ab))
				text += " ⚠";
			
			// простые скалярные свойства, опционально: префикс, value
			if (this.GetIsPrefixedProperty(ab.Name) || this.ValuePropertyNames.Contains(ab.Name))
			{
				return BuildActivityPropertyHeaderWithValue(ab, text);
			}

			return new Label { Text = text ?? "", TextStyle = "Data" };
		}

		/// <summary>
		/// Returns header text for a property and, as a side effect, updates its visibility in the
		/// tree. Example: a simple value "5" with tid "X" gives the translation of X followed by ":
		/// 5"; with tid "X{value}" the value is passed into the translation; a complex value yields
		/// complexPropertyText.
		/// </summary>
		protected string GetPropertyHeaderText(string propertyName, string tid = null, Func<string, string> converter = null, string complexPropertyText = "…", bool skipIfEmpty = false)
		{
			// Поиск первого попавшегося простого свойства
			string result;
			if (this.Activity.IsSimpleProperty(propertyName))
			{
				result = this.Activity.GetSimpleProperty(propertyName)?.SerializedValue;
				// Reading a header also decides visibility: a simple value is shown in the header,
				// so its property node is hidden; a complex value keeps the node visible.
				this.SetPropertyVisibility(propertyName, false);
				if (converter!=null)
					result = converter(result);
			}
			else
			{
				result = complexPropertyText;
				this.SetPropertyVisibility(propertyName, true);
			}

			// skipIfEmpty returns null only before the translation is applied, so a tid never
			// wraps an empty value.
			if (skipIfEmpty && string.IsNullOrEmpty(result))
				return null;
			
			if (tid == null)
			{
				return result;
			}

			// A tid ending in "}" takes the value as a parameter; otherwise the value is appended
			// after a colon.
			if (tid.EndsWith("}"))
				return this.MobileHost.Translator[tid, result];

			return this.MobileHost.Translator[tid] + ": " + result;
		}

		#endregion

		#region ActivityBindings

		/// <summary>
		/// Drops every tree child and the hidden node list, so the next build starts from scratch.
		/// </summary>
		private void ClearViewActivityBindings()
		{
			this.RemoveAll();
			this._hiddenPropertyTreeViewItems.Clear();
		}

		/// <summary>
		/// Adds one property node per binding in model order, which keeps the tree order equal to
		/// ActivityBindings.
		/// </summary>
		private void BuildViewActivityBindings()
		{
			if (this.IsActivityBindingsVisible && this.Activity.ActivityBindings != null)
			{
				foreach (ActivityBinding ab in this.Activity.ActivityBindings)
				{
					// "Meta." bindings are never shown in the tree and always pass validation.
					if (ab.Name.StartsWith("Meta."))
						continue;
					this.AddPropertyTreeNode(ab);
				}
			}
		}

		/// <summary>
		/// Creates a property node with one editor per step, then attaches it visibly or stores it
		/// as hidden; child editors are built only after the node is placed, so their parent links
		/// are complete.
		/// </summary>
		private TreeViewItem AddPropertyTreeNode(ActivityBinding ab)
		{
			TreeViewItem tviBinding = this.CreateActivityPropertyButton(ab);
			foreach (Activity act in ab.Activities)
			{
				tviBinding.Add(CreateActivityTreeViewItem(act, this, ab));
			}

			// Keeps the main step list of a Sequence open by default.
			if (this.Activity is Sequence && ab.Name == "Activities")
			{
				// Свойство "Activities" в последовательности делаем помять раскрытым
				tviBinding.IsExpanded = true;
			}

			// Hidden properties are still built and tracked so their steps keep counting for scope
			// and validation.
			if (_hiddenPropertyNames.Contains(ab.Name))
			{
				this._hiddenPropertyTreeViewItems.Add(tviBinding);
				this.BuildChildrenViews(tviBinding);
				return tviBinding;
			}

			this.Add(tviBinding);
			this.BuildChildrenViews(tviBinding);
			return tviBinding;
		}

		private void BuildChildrenViews(TreeViewItem tviBinding)
		{
			foreach (ActivityEditor ae in tviBinding.Items.OfType<ActivityEditor>())
			{
				ae.BuildView();
			}
		}

		/// <summary>
		/// Creates a property node whose header button opens a property panel: name and rename for
		/// prefixed properties, the inline editor of a single step, add-step, move, clipboard and
		/// delete. UpdateHeader is stored as a delegate so redraws refresh the header without
		/// rebuilding the node.
		/// </summary>
		private TreeViewItem CreateActivityPropertyButton(ActivityBinding ab)
		{
			var tviBinding = new ActivityPropertyEditor {ActivityBinding = ab, IsExpanded = false};

			var abMain = new ActionBox(null);
			ConfigureButton(abMain);
			abMain.ContextCommand = DelegateCommand.CreateWeak(_ =>
			{
				var lstMenu1 = new List<ActionItem>();
				lstMenu1.AddRange(this.CreateActionItemsTree(tviBinding, ab));
				lstMenu1.AddRange(this.CreateActionItemsClipboard(tviBinding, ab));
				ActionItem aiDelete1 = this.CreateActionItemDeleteActivityProperty(tviBinding);
				if (aiDelete1 != null)
				{
					lstMenu1.Add(aiDelete1);
				}
				PageState.Current.RootFrame.ShowMenu(lstMenu1);
			});
			
			abMain.Command = DelegateCommand.CreateWeak(_ =>
			{
				// свойство, внутри сразу должны быть активности... или дополнительные префиксные свойства
				// Object.Filter.PropertyName
				// QueryParameter.Filter.PropertyName

				// редактор свойства
				var stackPropParent = new StackLayout {Orientation = StackOrientation.Vertical};

				string propertyName = ab.Name;
				string header = this.OnCreatePropertyHeaderText(propertyName);
				// When both prefixes match, the query parameter settings win because they are
				// checked second; the rename button appears only when allowedNames is non-null.
				if (this.GetIsPrefixedProperty(propertyName))
				{
					// свойство-объект меню изменения имени
					string prefixHeader = null;
					string[] allowedNames = null;
					string prefix = null;
					if (this.ObjectPropertyPrefix != null && propertyName.StartsWith(this.ObjectPropertyPrefix))
					{
						prefix = this.ObjectPropertyPrefix;
						prefixHeader = this.MobileHost.Translator["Object.Property"];
						allowedNames = this.OnGetAllowedObjectPropertyNames();
					}
					
					if (this.QueryParameterPrefix != null && propertyName.StartsWith(this.QueryParameterPrefix))
					{
						prefix = this.QueryParameterPrefix;
						prefixHeader = this.MobileHost.Translator["Activity.QueryParameter"];
						allowedNames = this.OnGetAllowedQueryParameterNames();
					}

					if (prefixHeader != null)
					{
						CommonDesigner.AppendHeader(stackPropParent, prefixHeader, "Header");

						var grid = new SmartGrid();
						stackPropParent.Children.Add(grid);
						grid.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});
						grid.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Star});
						grid.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Auto});

						grid.Children.Add(new Label {Text = header, TextStyle = "BoldData"});

						if (allowedNames != null)
						{
							var b = new MobileButton
							{
								SystemImage = SystemImage.FillDrip,
								IsSquare = true,
								Command = DelegateCommand.CreateWeak(_2 => OnPropertyRename(propertyName, allowedNames, prefix, prefixHeader), false, MobileHost)
							};
							Grid.SetColumn(b, 1);
							grid.Children.Add(b);
						}
					}
				}
				else
				{
					CommonDesigner.AppendHeader(stackPropParent, header, "BoldData");
				}
				
				// Простое свойство с префиксом
				if (this.GetIsPrefixedProperty(propertyName) && tviBinding.Items.Count == 1)
				{
					if (tviBinding.Items[0] is ActivityEditor ae)
					{
						AppendEditorSeparator(stackPropParent);

						ae.OnAppendEditor(stackPropParent, stackPropParent);
					}
				}
				
				AppendEditorSeparator(stackPropParent);

				// Adds a step at the end of this property rather than after the current step.
				stackPropParent.Children.Add(MobileButton.Create(new ActionItem
				{
					Image = MobileHost.GetSystemImage(SystemImage.Add), Text = this.MobileHost.Translator["Activity.Add"],
					Command = DelegateCommand.CreateWeak(_2 => OnActivityAdd(ab, tviBinding, false), false, MobileHost)
				}));

				AppendEditorButtons(stackPropParent, tviBinding, ab);

				ActionItem aiDelete = CreateActionItemDeleteActivityProperty(tviBinding);
				if (aiDelete != null)
				{
					AppendEditorSeparator(stackPropParent);
					stackPropParent.Children.Add(MobileButton.Create(aiDelete));
				}

				var scrollView = new ScrollView {Content = stackPropParent, Orientation = ScrollOrientation.Vertical};

				SetButton(abMain);
				ViewDesigner.ShowSettings(this.MobileHost.Translator["Activity.Property"], scrollView, () => { }, this, null);
			}, false, MobileHost);
			// The header is computed now and on each later UpdateHeader call, so warning markers
			// and values follow model changes.
			tviBinding.UpdateHeader = () => abMain.Content = this.OnCreatePropertyHeader(ab);
			tviBinding.UpdateHeader();
			tviBinding.Header = abMain;

			return tviBinding;
		}
		
		/// <summary>
		/// Returns null in read-only mode and for properties the activity's defaults mark as
		/// required.
		/// </summary>
		private ActionItem CreateActionItemDeleteActivityProperty(ActivityPropertyEditor tviBinding)
		{
			if (this.ViewDesigner.IsReadOnly)
			{
				return null;
			}

			// Required properties cannot be deleted.
			if (this.Activity.GetDefaultActivityBindings().Any(i => i.IsRequired && i.Name == tviBinding.ActivityBinding.Name))
			{
				return null;
			}

			return new ActionItem
				{
					Image = this.MobileHost.GetSystemImage(SystemImage.Delete),
					Text = this.MobileHost.Translator["!Menu.Delete"],
					Command = DelegateCommand.CreateWeak(_2 => { this.OnActivityPropertyDelete(tviBinding); }, false, MobileHost)
				};
		}
		
		/// <summary>
		/// &amp;&amp; binds tighter than ||, so each prefix is tested only when that prefix is set.
		/// </summary>
		private bool GetIsPrefixedProperty(string propertyName) 
			=> propertyName != null
				&& (this.ObjectPropertyPrefix != null && propertyName.StartsWith(this.ObjectPropertyPrefix)
					|| this.QueryParameterPrefix != null && propertyName.StartsWith(this.QueryParameterPrefix));

		/// <summary>
		/// After confirmation removes the binding and its node, hides the developer panel and
		/// redraws without rebuilding, since the node is already gone.
		/// </summary>
		private async void OnActivityPropertyDelete(ActivityPropertyEditor tviBinding)
		{
			if (await this.MobileHost.Task.ConfirmAsync(this.MobileHost.Translator["!Confirm.Delete"], this.MobileHost.Translator["!Menu.Delete"]))
			{
				this.Activity.ActivityBindings?.Remove(tviBinding.ActivityBinding);
				tviBinding.ParentItem.Remove(tviBinding);

				PageState.Current.RootFrame.HideDeveloperPanel();

				this.OnItemChanged();
			}
		}

		#endregion

		#region Property
		
		/// <summary>
		/// Префикс свойства (<see cref="Object" />)
		/// </summary>
		protected string ObjectPropertyPrefix { get; set; }

		/// <summary>
		/// Представляемые объекты
		/// </summary>
		/// <returns>На основе ответа построите меню, или если null, то InputDialogAsync (или как-нибудь ошибку другую, если нужно так ограничить)</returns>
		protected virtual string[] OnGetAllowedObjectPropertyNames()
		{
			// Null makes the add and rename paths ask for free text, and Validate marks prefixed
			// object properties as invalid.
			return null;
		}
		
		/// <summary>
		/// Префикс свойства (<see cref="Query" />)
		/// </summary>
		protected string QueryParameterPrefix { get; set; }
		
		/// <summary>
		/// Фильтры
		/// </summary>
		protected virtual string[] OnGetAllowedQueryParameterNames()
		{
			return null;
		}
		
		/// <summary>
		/// Lets the user pick or type a property name and then add a step to it. With no allowed
		/// names a text input is shown, and example: prefix "Filter." and input "Date" add
		/// "Filter.Date"; otherwise a menu sorted by header text offers the allowed names with the
		/// prefix.
		/// </summary>
		private async void OnPropertyAdd(string[] allowedNames, string namePrefix = null, bool startWithSimpleList = false, string header = null)
		{
			if (allowedNames == null || allowedNames.Length == 0)
			{
				var newName = await MobileHost.Task.InputDialogAsync(header ?? "", MobileHost.Translator["!Menu.Add"], null, false, MobileObjectType.Text);
				if (newName != null)
				{
					OnPropertyAdd(namePrefix + newName, startWithSimpleList);
				}
			}
			else
			{
				var lstMenu = allowedNames.Select(a => new ActionItem
				{
					Text = this.OnCreatePropertyHeaderText(namePrefix + a),
					CommandParameter = namePrefix + a,
					Command = DelegateCommand.CreateWeak(propName => OnPropertyAdd(((string) propName), startWithSimpleList), false, MobileHost),
				}).ToList();
				lstMenu.Sort((m1, m2) => String.Compare(m1.Text, m2.Text, StringComparison.CurrentCulture)); 
				PageState.Current.RootFrame.ShowMenu(lstMenu);
			}
		}

		private async void OnPropertyRename(string oldName, string[] allowedNames, string namePrefix = null, string header = null)
		{
			// OnPropertyRename is reached only with a non-null allowedNames; an empty array falls
			// back to free text input.
			if (allowedNames.Length == 0)
			{
				var newName = await MobileHost.Task.InputDialogAsync(header ?? "", MobileHost.Translator["!Menu.Add"], null, false, MobileObjectType.Text);
				if (newName != null)
				{
					OnPropertyRename(oldName, namePrefix + newName);
				}
			}
			else
			{
				var lstMenu = allowedNames.Select(a => new ActionItem
				{
					Text = this.OnCreatePropertyHeaderText(namePrefix + a),
					CommandParameter = namePrefix + a,
					Command = DelegateCommand.CreateWeak(propName => OnPropertyRename(oldName, ((string) propName)), false, MobileHost),
				}).ToList();
				lstMenu.Sort((m1, m2) => String.Compare(m1.Text, m2.Text, StringComparison.CurrentCulture)); 
				PageState.Current.RootFrame.ShowMenu(lstMenu);
			}
		}

		/// <summary>
		/// Renaming onto an existing property merges steps into it and removes the old one;
		/// renaming to the same name or to null does nothing.
		/// </summary>
		private void OnPropertyRename(string oldName, string newName)
		{
			// переименование есть слияние
			if (newName == null || newName == oldName)
				return;
			
			// Nothing happens when the old property no longer exists.
			ActivityBinding abOld = Activity.GetActivityBinding(oldName, false);

			if (abOld == null)
				return;
			
			// A free name renames the binding in place; an existing name receives the old steps
			// after its own, example: new [a] and old [b, c] give [a, b, c], and the old binding
			// is removed.
			ActivityBinding abNew = Activity.GetActivityBinding(newName, false);
			if (abNew == null)
			{
				// новое значение абсолютно новое, переименуем существующее свойство, сохраняя все его подчинённые элементы
				abOld.Name = newName;
			}
			else
			{
				// значения старое и новое совпадают, они подчинённые, но не одинаковые -- слить
				abNew.Activities.AddRange(abOld.Activities);
				Activity.ActivityBindings.Remove(abOld);
			}

			// Rebuilds nodes because binding names or counts changed, then closes the open panel.
			OnItemChanged(true);
			PageState.Current.RootFrame.HideDeveloperPanel();
		}

		/// <summary>
		/// Reuses an existing binding of that name or appends a new empty one, makes it visible,
		/// finds or creates its node, then opens the add-step menu for it.
		/// </summary>
		private void OnPropertyAdd(string propertyName, bool startWithSimpleList = false)
		{
			if (Activity.ActivityBindings == null)
			{
				Activity.ActivityBindings = new List<ActivityBinding>();
			}

			ActivityBinding ab = Activity.ActivityBindings
				.FirstOrDefault(i => i.Name == propertyName);
			if (ab == null)
			{
				ab = new ActivityBinding(propertyName, 0, Int32.MaxValue, false, false, false, false);
				Activity.ActivityBindings.Add(ab);
			}

			_hiddenPropertyNames.Remove(propertyName);

			TreeViewItem ti = Items.OfType<ActivityPropertyEditor>().FirstOrDefault(i => i.ActivityBinding == ab) ?? this.AddPropertyTreeNode(ab);

			// предложить добавить активность

			OnActivityAdd(ab, ti, false, startWithSimpleList);
		}

		protected void SetPropertyVisibility(string name, bool isVisible)
		{
			if (name == null)
				return;

			bool hasChange = false;

			if (isVisible)
			{
				// List.Remove reports whether the name was present, so showing counts as a change
				// only when the name was hidden.
				hasChange = this._hiddenPropertyNames.Remove(name);
			}
			else
			{
				if (!this._hiddenPropertyNames.Contains(name))
				{
					this._hiddenPropertyNames.Add(name);
					hasChange = true;
				}
			}

			// Visibility changes only rebuild the bindings once the view exists and something
			// actually changed, so reading headers repeatedly does not loop.
			if (this._wasBuildView && hasChange)
			{
				Log.Info($"SetPropertyVisibility: {this.Name}.{name}={isVisible}");
				this.RefreshViewActivityBindings();
			}
		}

		#endregion

		#region Simple Property

		/// <summary>
		/// Adds the editor of one simple value held in the Constant c and calls onItemChanged after
		/// each edit. Required or Boolean values get a fixed editor; other values are wrapped as an
		/// optional item that can be set or removed. The inner editor depends on the settings'
		/// valid types and AdvancedEditorType.
		/// </summary>
		protected void AppendPropertyEditor(Layout<View> p, Constant c, ActivityEditorSettings settings, Action onItemChanged)
		{
			string oldValue = c.SerializedValue;

			string propText = settings?.PropertyName != null
				? OnCreatePropertyHeaderText(settings.PropertyName) ?? ""
				: MobileHost.Translator["Placeholder.SetValue"];

			// The view model reads and writes c directly; the caller's onItemChanged decides
			// whether c is copied to the activity.
			var tvm = new TextViewModel
			{
				GetDataContextValue = () => c.SerializedValue,
				SetDataContextValue = v => c.SerializedValue = v
			};

			MobileObjectType[] validTypes = settings?.GetValidTypes();
			// Boolean mode applies only when exactly one valid type is given and it is Boolean.
			var isBoolean = validTypes != null && validTypes.Length == 1 && validTypes[0] == MobileObjectType.Boolean;

			// default required
			var isRequired = false;
			if (settings != null)
			{
				// A property is required when the settings say so or when the activity's default
				// binding of that name is required.
				isRequired = settings.IsRequired || (Activity.GetDefaultActivityBindings().FirstOrDefault(ab => ab.Name == settings.PropertyName)?.IsRequired ?? false);
			}

			if (isRequired || isBoolean)
			{
				if (isRequired && tvm.Value == null)
				{
					// A required value gets a default at once; for Text with no value this keeps
					// it null, meaning "not set".
					AssignSimpleValue(""); // также определит тип
				}

				if (!isBoolean)
				{
					// Boolean editors skip the label because the checkbox shows the property text
					// itself.
					p.Children.Add(new Label { Text = propText, TextStyle = "Header" });
				}
				
				View viewEditor = CreateEditorTypeAdvanced();

				// settings is non-null here, since isRequired or isBoolean both need settings to
				// be set.
				if (settings.AdvancedEditorType == AdvancedEditorType.NavigatePath ||
					settings.AdvancedEditorType == AdvancedEditorType.SelectPath)
				{
					viewEditor = CommonDesigner.CreateViewIndent(viewEditor);
				}

				p.Children.Add(viewEditor);
			}
			else
			{
				// The optional-item callbacks restore oldValue when the value is set again and, on
				// removal, keep the current value in oldValue before clearing it.
				this.ViewDesigner.ShowDesignerSettings_AppendOptionalItem(
					p, tvm.Value, propText,
					() => oldValue ?? "",
					v => AssignSimpleValue(oldValue ?? v),
					item =>
					{
						oldValue = tvm.Value;
						tvm.Value = null;

						onItemChanged();
					},
					pv => CreateEditorTypeAdvanced());
			}

			// Stores s as the value and notifies. Example: "" with type Boolean becomes "0"; ""
			// with type Text and no current value returns without change, leaving the property
			// unset.
			void AssignSimpleValue(string s)
			{
				// A single valid type is forced, so the value is stored with that type.
				if (validTypes != null && validTypes.Length == 1)
					c.Type = validTypes[0];

				if (s == "")
				{
					if (c.Type == MobileObjectType.Boolean)
					{
						// An empty Boolean is stored as "0" (false).
						s = "0";
					}

					if (c.Type == MobileObjectType.Text && tvm.Value == null)
					{
						return; // разрешаем NULL = {{не определён}}
					}
				}

				tvm.Value = s;
				onItemChanged();
			}

			// Builds the inner editor: a type picker when several or unknown types are allowed,
			// then one editor chosen by AdvancedEditorType. Those cases return early; the
			// remaining values get a valid-values picker, a checkbox or a text field.
			View CreateEditorTypeAdvanced()
			{
				var sl = new Xamarin.Forms.StackLayout {Orientation = StackOrientation.Vertical};
				if (validTypes == null || validTypes.Length > 1)
				{
					ViewDesigner.AppendEnumEditor(
						sl,
						c, "Type", null, "Property.Type.",
						t => validTypes == null || validTypes.Contains((MobileObjectType)t),
						() => onItemChanged(), true,
						null, true);
				}

				switch (settings?.AdvancedEditorType)
				{
					case AdvancedEditorType.Expression:
					case AdvancedEditorType.StringInterpolation:
						var b = new MobileButton
						{
							SystemImage = SystemImage.FillDrip,
							Text = this.MobileHost.Translator["Activity.Property.AdvancedEditor"],
							Command = DelegateCommand.CreateWeak(_ =>
							{
								// The code editor opens in a flyout; however the flyout closes,
								// its text is written back and onItemChanged runs.
								AdvancedEditor sep = BuildAdvancedEditor(settings.AdvancedEditorType.Value, this.GetAllVariables(), onItemChanged);
								sep.Content = tvm.Value;

								var grid = new SmartGrid { Content = sep.Element };
								grid.BackgroundColor = MobileView.SystemBackgroundColor.GetColor();
								
								var fo = PageState.Current.RootFrame.CreateFlyout(true);
								fo.WhenClosed.Subscribe(res =>
								{
									tvm.Value = sep.Content;
									onItemChanged();
								}).Stick(grid);
								
								fo.Show(grid, true, true);
							}, false, MobileHost)
						};
						sl.Children.Add(b);
						return sl;

					case AdvancedEditorType.ObjectName:
						// Object names of the designed application, sorted, for picking a name.
						List<string> li1 = ViewDesigner.DesignedApplication.Objects.Select(obj => obj.Name).OrderBy(i => i).ToList();
						ViewDesigner.AppendPickerEditor(
							sl, tvm, "Value", li1, null, false,
							_ => onItemChanged(), null, true);
						return sl;

					case AdvancedEditorType.Variable:
						// Variables in scope filtered by the settings, sorted by name, with
						// translated labels.
						var li2 = Picker.CreateList(
							this.GetAllVariables().Where(vi => settings == null || settings.GetIsVariableAllowed(vi)).Select(obj => obj.Name).OrderBy(i => i).ToList(),
							false, n => this.TranslateVariable(n), true);
						ViewDesigner.AppendPickerEditor(
							sl, tvm, "Value",
							li2, null,
							_ => onItemChanged(), null);
						return sl;

					case AdvancedEditorType.NavigatePath:
					case AdvancedEditorType.SelectPath:
						// The path is parsed once from the current value; each change writes
						// p2.Path back and re-runs buildPathEditor, which clears and redraws the
						// panel. The delegate is declared before assignment so it can call itself.
						var p2 = new ActivityPathProperty(tvm.Value, settings.SourceInfo == null);
						var editorType = settings.AdvancedEditorType.Value;

						var panelPath = new StackLayout();
						sl.Children.Add(panelPath);
						Action buildPathEditor = null;
						buildPathEditor = () =>
						{
							panelPath.Children.Clear();
							foreach (ActivityPathProperty.PathPart pp in p2.Parts)
							{
								panelPath.Children.Add(new Label
								{
									Text = pp.Translate(this.MobileHost.Translator, this.ViewDesigner.DesignedApplication),
									TextStyle = "Data",
								});
							}

							if (p2.Parts.Count > 0 && !this.ViewDesigner.IsReadOnly)
							{
								panelPath.Children.Add(new MobileButton
								{
									SystemImage = SystemImage.Delete, Text = this.MobileHost.Translator["Activity.PathPart.Delete"],
									Command = DelegateCommand.CreateWeak(_ =>
									{
										// Deleting removes only the last part of the path.
										p2.Parts.RemoveAt(p2.Parts.Count - 1);
										tvm.Value = p2.Path;
										onItemChanged();
										buildPathEditor();
									})
								});
							}

							// The add button appears only when the path can still take a child
							// part.
							if (p2.GetAllowedChildTypes(editorType == AdvancedEditorType.NavigatePath).Length > 0 && !this.ViewDesigner.IsReadOnly)
							{
								// можно добавить очередной элемент
								panelPath.Children.Add(new MobileButton
								{
									SystemImage = SystemImage.Add,
									Text = this.MobileHost.Translator[editorType == AdvancedEditorType.NavigatePath ? "Activity.PathPart.Add.Navigate" : "Activity.PathPart.Add"],
									Command = DelegateCommand.CreateWeak(_ =>
									{
										this.ShowAddPartType(p2, editorType, settings.SourceInfo, () =>
										{
											tvm.Value = p2.Path;
											onItemChanged();
											buildPathEditor();
										});
									}),
								});
							}

							// The count option appears only for a select path whose last part is a
							// collection.
							if (settings.AdvancedEditorType == AdvancedEditorType.SelectPath &&
								p2.Parts.Count > 0 && p2.Parts.Last().IsCollection)
							{
								var cb = new CheckBox
								{
									Text = this.MobileHost.Translator["Activity.Path.Count"],
									IsChecked = p2.IsCount,
								};
								ViewDesigner.RegisterEditor(cb);

								if (!ViewDesigner.IsReadOnly)
									cb.WhenStateChanged.Subscribe(state =>
									{
										// Deferred so the change runs after the checkbox finishes
										// its own state update.
										SmartDispatcher.BeginInvoke(() =>
										{
											p2.IsCount = state ?? false;
											tvm.Value = p2.Path;
											onItemChanged();
										});
									}).Stick(cb);

								panelPath.Children.Add(cb);
							}
						};

						buildPathEditor();
						return sl;
				}

				// A settings list of valid values takes precedence over the Boolean and text
				// editors.
				if (settings?.ValidValues != null)
				{
					var li = Picker.CreateList(settings.ValidValues, false, settings.TranslateValue);
					ViewDesigner.AppendPickerEditor(
						sl, tvm, "Value",
						li, null,
						_ => onItemChanged(), null);
				}
				else if (isBoolean)
				{
					// Optional booleans allow a third, unset state; choosing it clears the value
					// and remembers the old one.
					var cb = new CheckBox {IsThreeState = !isRequired, Text = propText};

					switch (tvm.Value)
					{
						case "1":
							cb.IsChecked = true;
							break;
						case "0":
							cb.IsChecked = false;
							break;
					}
					
					ViewDesigner.RegisterEditor(cb);

					if (!ViewDesigner.IsReadOnly)
						cb.WhenStateChanged.Subscribe(state =>
						{
							// A definite state stores "1" or "0" and applies the single valid
							// type; the unset state keeps the old value and clears it.
							if (state != null)
							{
								tvm.Value = state == true ? "1" : "0";
								AssignSimpleValue(tvm.Value);
							}
							else
							{
								oldValue = tvm.Value;
								tvm.Value = null;
							}
							onItemChanged();
						}).Stick(cb);

					sl.Children.Add(cb);
				}
				else
				{
					// An empty string is written only into the local Constant; the activity sees
					// it after an edit runs onItemChanged.
					if (tvm.Value == null)
						tvm.Value = string.Empty;
					ViewDesigner.AppendTextEditor(sl, tvm, "Value", "", true, onItemChanged, true, false, false);
				}

				return sl;
			}
		}

		/// <summary>
		/// Shows a menu of the part types allowed after the current path. When the chosen type has
		/// names, a flyout with a name picker and a dependent second picker adds the part on OK;
		/// otherwise the part is added at once without a name.
		/// </summary>
		private void ShowAddPartType(ActivityPathProperty activityPathProperty, AdvancedEditorType editorType, ActivityVariableInfo sourceInfo, Action buildPathEditor)
		{
			ActivityPathProperty.PartType[] types = activityPathProperty.GetAllowedChildTypes(editorType == AdvancedEditorType.NavigatePath);
			var lstMi = new List<ActionItem>();
			foreach (var type in types)
			{
				var menuText = new ActivityPathProperty.PathPart {Type = type}.Translate(this.MobileHost.Translator, ViewDesigner.DesignedApplication);
				lstMi.Add(new ActionItem
				{
					Text = menuText,
					CommandParameter = type,
					Command = DelegateCommand.CreateWeak(oType =>
					{
						var ppCurrent = new ActivityPathProperty.PathPart {Type = (ActivityPathProperty.PartType) oType};
						string[] names = activityPathProperty.GetAllowedChildNames(ppCurrent.Type, this.ViewDesigner.DesignedApplication, sourceInfo);
						if (names != null)
						{
							var panelPropParent = new StackLayout();
							var panelPropName2 = new StackLayout();
							ViewDesigner.AppendPickerEditor(panelPropParent, ppCurrent, "Name", names.OrderBy(p => p), ppCurrent.GetNameTidHeader(), false,
								_ =>
								{
									panelPropName2.Children.Clear();
									List<PickerItem<string>> li = activityPathProperty.GetAllowedChildNames2(ppCurrent.Type, ppCurrent.Name,
										this.ViewDesigner.DesignedApplication, sourceInfo, ViewDesigner.DesignedHost);
									if (li == null)
									{
										return;
									}

									Picker.InsertEmpty(li);
									ViewDesigner.AppendPickerEditor(panelPropName2, ppCurrent, "Name2", li, "Property.ViewItem.ViewName", null);
								}, null, true);
							panelPropParent.Children.Add(panelPropName2);

							var f = PageState.Current.RootFrame.CreateFlyout(true);
							
							var ss = new StackLayout
							{
								Margin = new Thickness(10),
								Children =
								{
									new Label { Text = menuText, TextStyle = "SemiBoldData" },
									panelPropParent,
									new MobileButton
									{
										SystemImage = SystemImage.Ok,
										Command = DelegateCommand.CreateWeak(_2 =>
										{
											activityPathProperty.Parts.Add(ppCurrent);
											buildPathEditor();
											f.Close(true);
										})
									},
								},
							};

							var grid = new SmartGrid()
							{
								Content = ss
							};
							grid.BackgroundColor = MobileView.SystemBackgroundColor.GetColor();
							
							f.Show(grid, true, false);
						}
						else
						{
							activityPathProperty.Parts.Add(ppCurrent);
							buildPathEditor();
						}
					}),
				});
			}

			PageState.Current.RootFrame.ShowMenu(lstMi);
		}
		
		/// <summary>
		/// Добавить редактор простого свойства типа Boolean
		/// </summary>
		protected void AppendSimplePropertyBooleanEditor(Layout<View> p, string name)
		{
			// A Boolean editor with no advanced editor type.
			this.AppendSimplePropertyEditor(p, new ActivityEditorSettings(name, null, MobileObjectType.Boolean));
		}
		
		/// <summary>
		/// Добавить редактор простого текстового свойства
		/// </summary>
		protected void AppendSimplePropertyTextEditor(Layout<View> p, string name, AdvancedEditorType? advancedEditorType = null, bool invalidateEditorOnChange = false, bool required = false)
		{
			// A Text editor; invalidateEditorOnChange reopens the panel after each change and
			// required forces the fixed, non-optional editor.
			this.AppendSimplePropertyEditor(p, new ActivityEditorSettings(name, advancedEditorType, MobileObjectType.Text) { InvalidateEditorOnChange = invalidateEditorOnChange, IsRequired = required });
		}
		
		/// <summary>
		/// Добавить редактор простого числового свойства
		/// </summary>
		protected void AppendSimplePropertyNumberEditor(Layout<View> p, string name)
		{
			// An Integer editor that also passes LongInteger, Number and Unknown to the settings
			// for the type choice.
			this.AppendSimplePropertyEditor(p, new ActivityEditorSettings(name, null, MobileObjectType.Integer,
				new[] { MobileObjectType.Unknown, MobileObjectType.LongInteger, MobileObjectType.Number }));
		}
		
		/// <summary>
		/// Добавить редактор простого свойства
		/// </summary>
		protected void AppendSimplePropertyEditor(Layout<View> p, ActivityEditorSettings settings)
		{
			// Nothing is added when the property holds nested steps.
			if (!this.Activity.IsSimpleProperty(settings.PropertyName))
			{
				return;
			}

			// The editor works on a copy when no value exists; the change handler writes it back
			// only when value or type differ, and a null value clears the property.
			Constant c = this.Activity.GetSimpleProperty(settings.PropertyName) ?? new Constant {Type = settings.Type};
			this.AppendPropertyEditor(p, c, settings, () =>
			{
				Constant constant = this.Activity.GetSimpleProperty(settings.PropertyName);
				if (c.SerializedValue == null)
				{
					if (constant != null)
					{
						this.Activity.ClearProperty(settings.PropertyName);
					}
				}
				else
				{
					if (constant == null || c.SerializedValue != constant.SerializedValue || c.Type != constant.Type)
					{
						this.Activity.SetSimpleProperty(settings.PropertyName, c.SerializedValue, c.Type);
					}
				}

				this.OnItemChanged();
				
				if (settings.InvalidateEditorOnChange)
				{
					// Deferred so the editor panel is rebuilt after the current change completes.
					SmartDispatcher.CallLaterAsync(() => this.ShowActivityEditor());
				}
			});
		}

		/// <summary>
		/// Биндинг DataField или параметр Query (AddFilter или AddOperator)
		/// </summary>
		protected View BuildActivityPropertyHeaderWithValue(ActivityBinding ab, string header)
		{
			// Shows the header text of the property's single step, or "…" when there is none.
			string valueText = this.Activity.GetSingleProperty<Activity>(ab.Name)?.GetHeaderText(this.MobileHost, true) ?? "…";
			return new Label { Text = header + " = " + valueText, TextStyle = "Data" };
		}

		/// <summary>
		/// Вернёт {DataItem}, {SelectedItems}, {InstanceDataItem}
		/// </summary>
		/// <param name="name">Имя свойства в Activity</param>
		protected ActivityVariableInfo GetActivityPropertyVariableInfo(string name)
		{
			// Example: Source set to "order" returns the info of the variable named order in
			// scope, or null when no such variable exists or Source is unset.
			string source = this.Activity.GetSimpleProperty(name)?.SerializedValue;
			if (source == null)
			{
				return null;
			}

			return this.GetAllVariables().FirstOrDefault(v => v.Name == source);
		}

		/// <summary>
		/// Вернёт {DataItem}, {SelectedItems}, {InstanceDataItem}
		/// </summary>
		/// <param name="name">Имя свойства в Activity</param>
		protected bool GetIsActivityPropertyText(string name)
		{
			// True only for a Text constant with a value, so validators skip nested steps, other
			// types and unset values.
			Constant c = this.Activity.GetSimpleProperty(name);
			if (c == null)
				return false;
			return c.Type == MobileObjectType.Text && c.SerializedValue != null;
		}

		/// <summary>
		/// Добавить редактор простого свойства, выбирающего переменные типа DataItem, SelectedItems и InstanceDataItem
		/// </summary>
		/// <remarks>funcIsValid можно добавить, когда нужна расширенная фильтрация типов переменных</remarks>
		protected void AppendSimplePropertyEditorVariableDataItem(Layout<View> p, string name, bool invalidateEditorOnChange = false)
			=> this.AppendSimplePropertyEditorVariable(p, name, invalidateEditorOnChange, GetIsDataItem);

		/// <summary>
		/// Unknown variables are always accepted; known ones must be a non-collection data item or
		/// have the CalendarItem system type.
		/// </summary>
		private static bool GetIsDataItem(ActivityVariableInfo vi)
			=> vi.IsUnknown || !vi.IsCollection && (vi.IsDataItem || vi.SystemType == "CalendarItem");

		/// <summary>
		/// Добавить редактор простого свойства, выбирающего переменные типа DataItem, SelectedItems и InstanceDataItem
		/// </summary>
		/// <remarks>funcIsValid можно добавить, когда нужна расширенная фильтрация типов переменных</remarks>
		protected void AppendSimplePropertyEditorVariable(Layout<View> p, string name, bool invalidateEditorOnChange = false, Func<ActivityVariableInfo, bool> funcIsValid = null, bool required = false)
			=> this.AppendSimplePropertyEditor(p, new ActivityEditorSettings(name, AdvancedEditorType.Variable, MobileObjectType.Text) { InvalidateEditorOnChange = invalidateEditorOnChange, IsRequired = required, OnGetIsVariableAllowed = vi => funcIsValid == null || funcIsValid(vi) });

		/// <summary>
		/// Проверить, что переменная активности по имени name всегда есть для {DataItem}, {SelectedItems}, {InstanceDataItem}
		/// </summary>
		/// <param name="name">Имя свойства в Activity</param>
		protected bool ValidateActivityPropertyVariable(string name, Func<ActivityVariableInfo, bool> funcIsValid = null)
		{
			// A text value must name a variable in scope that also passes funcIsValid; other
			// values pass.
			if (this.GetIsActivityPropertyText(name))
			{
				ActivityVariableInfo vs = this.GetActivityPropertyVariableInfo(name);
				return vs != null && (funcIsValid == null || funcIsValid(vs));
			}

			return true;
		}

		/// <summary>
		/// Проверить, что переменная активности по имени name всегда есть для {DataItem}, {SelectedItems}, {InstanceDataItem}
		/// </summary>
		/// <param name="name">Имя свойства в Activity</param>
		protected bool ValidateActivityPropertyVariableDataItem(string name) 
			=> this.ValidateActivityPropertyVariable(name, GetIsDataItem);

		/// <summary>
		/// Проверить, что выражение заполнено правильно
		/// </summary>
		protected bool ValidateActivityPropertyExpression(string name)
		{
			// A text value must parse as an expression; any exception from Validate makes it
			// invalid.
			if (this.GetIsActivityPropertyText(name))
			{
				string source = this.Activity.GetSimpleProperty(name)?.SerializedValue;
				if (source == null)
					return false;

				try
				{
					Expression.Validate(source);
					return true;
				}
				catch
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Проверить, что интерполяция заполнена правильно
		/// </summary>
		protected bool ValidateActivityPropertyInterpolation(string name)
		{
			// A text value must parse as a string interpolation; any exception makes it invalid.
			if (this.GetIsActivityPropertyText(name))
			{
				string source = this.Activity.GetSimpleProperty(name)?.SerializedValue;
				if (source == null)
					return false;

				try
				{
					StringInterpolation.Validate(source);
					return true;
				}
				catch
				{
					return false;
				}
			}

			return true;
		}

		protected bool ValidateActivityPropertyPath(string source, string path, bool isNavigate)
		{
			ActivityVariableInfo sourceInfo = GetActivityPropertyVariableInfo(source);
			string path1 = this.Activity.GetSimpleProperty(path)?.SerializedValue;
			// An absent path is valid; otherwise the path is checked against the designed
			// application starting from the source variable's info.
			return path1 == null || new ActivityPathProperty(path1, sourceInfo == null).Validate(this.ViewDesigner.DesignedApplication, sourceInfo, isNavigate);
		}

		protected bool ValidateActivityPropertyObjectName(string name)
		{
			// A text value must name an object of the designed application.
			if (this.GetIsActivityPropertyText(name))
			{
				string source = this.Activity.GetSimpleProperty(name)?.SerializedValue;
				return this.ViewDesigner.DesignedApplication.GetObject(source, false) != null;
			}

			return true;
		}
		
		/// <summary>
		/// Проверить, что простое свойство полностью заполнено
		/// </summary>
		protected bool ValidateActivityProperty(string source, string propertyName, Func<ActivityVariableInfo, string[]> funcValidValues)
		{
			// funcValidValues gets the source variable's info and may return null to accept any
			// name; otherwise the text value must be in the list.
			if (this.GetIsActivityPropertyText(propertyName))
			{
				ActivityVariableInfo sourceInfo = this.GetActivityPropertyVariableInfo(source);
				string[] validValues = funcValidValues(sourceInfo);
				if (validValues != null)
				{
					string sName = this.Activity.GetSimpleProperty(propertyName)?.SerializedValue;
					return validValues.Contains(sName);
				}
			}
			
			return true;
		}

		/// <summary>
		/// Returns the type info of a property's value. Example: an Integer constant "5" gives info
		/// with Type Integer; a Text value with allowVariableName returns the variable of that name
		/// from scope without locals.
		/// </summary>
		protected ActivityVariableInfo GetActivityPropertyResultInfo(string activityPropertyName, bool allowVariableName)
		{
			Constant c = this.Activity.GetSimpleProperty(activityPropertyName);
			if (c != null)
			{
				// значение, берём тип значения

				if (allowVariableName && c.Type == MobileObjectType.Text)
				{
					string v = c.SerializedValue;
					// When a text value names a variable, its info comes from the scope without
					// locals, so this step's own locals are not used.
					if (v != null)
						return this.GetAllVariables(false).FirstOrDefault(vv => vv.Name == v);
					return null;
				}
				return new ActivityVariableInfo { Type = c.Type };
			}

			// выражение, полезно настоящий тип не установлен, просто Variable
			// если результат запроса, то конкретный её тип (какой объект запрашивали)

			ActivityPropertyEditor ti = Items.OfType<ActivityPropertyEditor>().FirstOrDefault(e => e.ActivityBinding.Name == activityPropertyName);

			// For a complex property, the result type is taken from the last step in it, as that
			// step produces the value.
			return ti?.Items.OfType<ActivityEditor>().LastOrDefault()?.GetResultInfo();
		}

		#endregion

		#region Validation

		/// <summary>
		/// Subclass hook for checks on one property; returns true by default.
		/// </summary>
		protected virtual bool OnValidate(ActivityBinding ab)
		{
			return true;
		}

		/// <summary>
		/// Subclass hook for checks on the whole step; runs last in Validate.
		/// </summary>
		protected virtual bool OnValidate()
		{
			return true;
		}

		/// <summary>
		/// Checks one property in order: global switch, name, Meta prefix, the binding's own
		/// IsValid, prefixed names against the subclass lists, membership among the defaults, then
		/// the subclass hook.
		/// </summary>
		private bool Validate(ActivityBinding ab)
		{
			if (!IsValidationEnabled)
			{
				return true;
			}

			string propertyName = ab.Name;
			if (propertyName == null)
			{
				return false;
			}

			if (propertyName.StartsWith("Meta."))
			{
				return true;
			}

			if (!ab.IsValid)
			{
				return false;
			}

			if (this.ObjectPropertyPrefix != null && propertyName.StartsWith(this.ObjectPropertyPrefix))
			{
				// A prefixed property is invalid when allowed names are unknown (null); an empty
				// list accepts any name.
				string[] names = this.OnGetAllowedObjectPropertyNames();
				if (names == null)
				{
					return false;
				}

				if (names.Length > 0 && !names.Contains(propertyName.Substring(this.ObjectPropertyPrefix.Length)))
				{
					return false;
				}

				return true;
			}

			if (this.QueryParameterPrefix != null && propertyName.StartsWith(this.QueryParameterPrefix))
			{
				string[] names = this.OnGetAllowedQueryParameterNames();
				if (names == null)
				{
					return false;
				}

				if (names.Length > 0 && !names.Contains(propertyName.Substring(this.QueryParameterPrefix.Length)))
				{
					return false;
				}

				return true;
			}

			// Properties not among the activity's defaults are invalid, unless prefixed.
			if (this.Activity.GetDefaultActivityBindings().All(a => a.Name != propertyName))
			{
				return false;
			}

			if (!OnValidate(ab))
			{
				return false;
			}

			return true;
		}

		private bool Validate()
		{
			if (!IsValidationEnabled)
			{
				return true;
			}

			// The activity's own validity is checked before its properties and nested steps.
			if (!this.Activity.IsValid)
			{
				return false;
			}

			if (this.ActivityBindings != null)
			{
				foreach (ActivityBinding ab in this.ActivityBindings)
				{
					if (!this.Validate(ab))
					{
						return false;
					}
				}
			}

			// Validation stops at the first failure and includes every visible nested step; steps
			// under hidden properties are not checked here.
			foreach (ActivityPropertyEditor pte in this.Items.OfType<ActivityPropertyEditor>())
			{
				foreach (ActivityEditor ae in pte.Items.OfType<ActivityEditor>())
				{
					if (!ae.Validate())
					{
						return false;
					}
				}
			}

			return OnValidate();
		}

		#endregion

		#region Variables

		/// <summary>
		/// Describes the value this step produces; null by default, which FillGlobalVariables still
		/// records under the Result name.
		/// </summary>
		public virtual ActivityVariableInfo GetResultInfo()
		{
			return null;
		}

		/// <summary>
		/// Переопределить для получения списка внутренних локальных переменных
		/// </summary>
		protected virtual ActivityVariableInfo[] GetLocalVariables()
		{
			// Subclass hook for variables a step declares for its own nested steps; none by
			// default.
			return new ActivityVariableInfo[0];
		}

		/// <summary>
		/// Вернуть список переменных по текущей активности и в целом области видимости: то, что сверху (инициализировано/объявлено) и снизу (использование)
		/// </summary>
		public List<ActivityVariableInfo> GetAllVariables(bool includeLocal = true)
		{
			// The list is a copy, so callers can change it without touching Variables. Example:
			// the root holds [di]; a step B after a step A whose Result is "x" sees x from A and
			// di from the root.
			var variables = new List<ActivityVariableInfo>(this.Variables);
			List<string> hostVariables = null;
			if (this.Activity.IsHostServer)
			{
				hostVariables = new List<string>();
				string[] hv = this.Activity.GetHostVariables();
				if (hv != null)
					hostVariables.AddRange(hv);
			}

			if (includeLocal)
			{
				// Locals replace any inherited variable of the same name, so a local always wins
				// over what came from Variables; on a server host every local name is also added
				// to the allowed host list so the final filter keeps it.
				ActivityVariableInfo[] localVariables = this.GetLocalVariables();
				foreach (var localVariable in localVariables)
				{
					if (hostVariables != null && !hostVariables.Contains(localVariable.Name))
					{
						hostVariables.Add(localVariable.Name);
					}
					
					// Переменная может иметь приоритет выше или такая же как родительская,
					// поэтому просто перезапишем её.
					variables.RemoveAll(v => v.Name == localVariable.Name);
					variables.Add(localVariable);
				}
			}
			
			// Walk the siblings that come before this editor in the parent's property order and
			// stop at this one, so only Results declared above are visible; editors after it never
			// contribute.
			if (this.ParentActivityEditor != null)
			{
				// GetChildrenActivityEditors also includes hidden property items, so steps under a
				// hidden property still declare their Results.
				foreach (ActivityEditor ae in this.ParentActivityEditor.GetChildrenActivityEditors())
				{
					if (ae == this)
						break;
					
					ae.FillGlobalVariables(variables);
				}
				
				// Parent scope is merged last and only for names not already present, so local and
				// sibling Results shadow the parent's variables of the same name.
				foreach (var parentVariable in this.ParentActivityEditor.GetAllVariables())
				{
					if (!variables.Any(v => v.Name == parentVariable.Name))
					{
						variables.Add(parentVariable);
					}
				}
			}

			// For server-side activities only the host variables survive; a null list from
			// GetHostVariables leaves just the locals, so every inherited variable is dropped.
			if (hostVariables != null)
			{
				variables.RemoveAll(v => !hostVariables.Contains(v.Name));
			}
			
			return variables;
		}

		/// <summary>
		/// Заполнить переменные, которые находятся выше текущей локальной в дереве активностей
		/// </summary>
		/// <remarks>Oct.24 Новый механизм - получить рекурсивный список Result, ибо он фактически совпадает с тем, что должно быть локальными переменными</remarks>
		private void FillGlobalVariables(List<ActivityVariableInfo> vs)
		{
			// Children are visited before this activity's own Result, so a Result set here
			// replaces any same-named Result produced deeper inside it.
			foreach (ActivityPropertyEditor tvProp in Items.OfType<ActivityPropertyEditor>())
			{
				foreach (ActivityEditor ae in tvProp.Items.OfType<ActivityEditor>())
				{
					ae.FillGlobalVariables(vs);
				}
			}

			string resultName = this.Activity.GetSimpleProperty("Result")?.SerializedValue;
			if (resultName == null)
			{
				return;
			}

			// Remove then add keeps exactly one entry per name, and the newest declaration wins.
			var infoResultNew = ActivityVariableInfo.Create(this.GetResultInfo(), resultName);
			// Removing then adding keeps exactly one entry per name, and the declaration met
			// latest wins.
			vs.RemoveAll(v => v.Name == resultName);
			vs.Add(infoResultNew);
		}

		#endregion Variables

		#region AdvancedEditor

		/// <summary>
		/// Kinds of inner editor chosen by ActivityEditorSettings; BuildAdvancedEditor accepts only
		/// Expression and StringInterpolation and throws for the others, which
		/// CreateEditorTypeAdvanced handles.
		/// </summary>
		public enum AdvancedEditorType
		{
			Expression,
			StringInterpolation,
			Variable,
			ObjectName,
			NavigatePath,
			SelectPath,
		}

		/// <summary>
		/// Code editor for expressions and interpolations: a snippet button column on the left and
		/// a monospace editor filling the rest.
		/// </summary>
		public class AdvancedEditor
		{
			public AdvancedEditor(ActivityEditor activityEditor)
			{
				// Must be set first, because the MobileHost property below reads it.
				this.ActivityEditor = activityEditor;

				// A fresh ViewDesigner is used here only to read the designed application for
				// property lookups.
				var viewDesigner = new ViewDesigner(MobileHost);
				DesignedApplication = viewDesigner.DesignedApplication;

				var sgTop = new SmartGrid {InputTransparent = false};
				sgTop.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Auto});
				sgTop.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1.0, GridUnitType.Star)});
				sgTop.RowDefinitions.Add(new RowDefinition {Height = new GridLength(1.0, GridUnitType.Star)});

				MenuPanel = new StackLayout {Orientation = StackOrientation.Vertical};
				sgTop.Children.Add(MenuPanel);

				// Monospace text with spell checking off suits code.
				_editor = new Editor {FontFamily = "Courier New", IsSpellCheckEnabled = false};
				Grid.SetColumn(_editor, 1);
				sgTop.Children.Add(_editor);

				Element = sgTop;
			}
			
			/// <summary>
			/// Root of the snippet menu; BuildAdvancedEditor renders its direct items as buttons in
			/// MenuPanel.
			/// </summary>
			public ActionItem Menu { get; } = new ActionItem();

			public ActivityEditor ActivityEditor { get; }
			
			private MobileHost MobileHost => this.ActivityEditor.MobileHost;

			public MobileApplication DesignedApplication { get; }

			private Editor _editor;

			public StackLayout MenuPanel { get; private set; }

			public View Element { get; private set; }

			/// <summary>
			/// Read and written by the caller to load the value before showing and to store it when
			/// the flyout closes.
			/// </summary>
			public string Content
			{
				get => _editor.Text;
				// Null is stored as an empty string, so Content never returns null.
				set => _editor.Text = value ?? "";
			}

			internal ActionItem AddMenuItem(string tid, string script = null)
			{
				return AddMenuItem(this.Menu, tid, script);
			}

			/// <summary>
			/// Adds a translated item under miParent; without a script it gets no command and
			/// serves as a submenu parent.
			/// </summary>
			internal ActionItem AddMenuItem(ActionItem miParent, string tid, string script = null)
			{
				var ai = new ActionItem {Text = this.ActivityEditor.MobileHost.Translator[tid]};
				if (script != null)
				{
					ai.Command = DelegateCommand.CreateWeak(_ => InsertCode(script));
				}

				miParent.Items.Add(ai);
				return ai;
			}

			internal void InsertCode(string script)
			{
				// Inserts at the cursor when the platform supports it; otherwise appends at the
				// end.
				if (_editor.InputViewActions.InsertTextToSelection != null)
					_editor.InputViewActions.InsertTextToSelection(script);
				else
					_editor.Text += script;
			}

			/// <summary>
			/// Adds an item that, when tapped, lists the properties of the variable's object sorted
			/// by name and inserts the chosen one through funcToInsert. The object is looked up at
			/// tap time; when it is missing nothing is shown.
			/// </summary>
			internal ActionItem AddMenuItemForProperty(ActionItem miParent, string tid, ActivityVariableInfo vi, Func<MobileObjectProperty, string> funcToInsert)
			{
				var miAdvanced = new ActionItem
				{
					Text = this.ActivityEditor.MobileHost.Translator[tid],
					Command = DelegateCommand.CreateWeak(_ =>
					{
						MobileObject obj = this.DesignedApplication.GetObject(vi.ObjectName, false);
						if (obj != null)
						{
							// Filter items list the object's filter properties, others its
							// ordinary properties.
							List<MobileObjectProperty> lp = vi.IsFilterDataItem ? obj.FilterProperties : obj.Properties;
							var lstProp = new List<ActionItem>();
							foreach (MobileObjectProperty prop in lp.OrderBy(p => p.Name))
							{
								var locProp = prop;
								lstProp.Add(new ActionItem
								{
									Text = prop.Name,
									Command = DelegateCommand.CreateWeak(p2 => InsertCode(funcToInsert(locProp)))
								});
							}

							this.ActivityEditor.MobileHost.Task.ShowMenu(lstProp);
						}
					})
				};
				miParent.Items.Add(miAdvanced);
				return miAdvanced;
			}
		}

		#endregion
	}
}
