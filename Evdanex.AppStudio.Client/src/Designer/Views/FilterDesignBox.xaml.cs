/*
 * Builds and edits a tree view of a Filter: each filter group becomes a TreeViewItem that holds
 * views for its conditions, self conditions and nested filters, built recursively. Every node asks
 * CreateDesignerMenu for its Cut, Copy, Paste and Delete actions, which share the application
 * service's private clipboard: a cut stores the tree node itself as a move, while a copy stores a
 * cloned model object. Each edit changes the Filter model and the tree together, then raises
 * SaveChanges. Deleting the root raises DeleteFilter instead. Without a writable DesignerService,
 * only Copy is offered.
 */
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Evdanex.AppStudio.Client.Designer.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public sealed partial class FilterDesignBox : ContentView
	{
		private readonly MobileHost _mh;
		private readonly string _objectName;
		private readonly string _filterObjectName;
		private readonly bool _showRelation;
		private readonly ObjectAlias[] _aliases;
		private readonly bool _limitToDataSource;

		/// <summary>
		/// All fields are set before RootFilter, because its setter builds the whole tree and reads
		/// them.
		/// </summary>
		public FilterDesignBox(MobileHost mh, string objectName, string filterObjectName, bool showRelation, Filter rootFilter, ObjectAlias[] aliases, bool limitToDataSource, Func<List<MobileParameter>> getParameters = null)
			: this()
		{
			this._mh = mh;
			this._objectName = objectName;
			this._filterObjectName = filterObjectName;
			this._showRelation = showRelation;
			this._aliases = aliases;
			this._limitToDataSource = limitToDataSource;
			this._getParameters = getParameters;
			this.RootFilter = rootFilter;
		}
		/// <summary>
		/// Used alone, this leaves RootFilter null and no tree is built.
		/// </summary>
		public FilterDesignBox()
		{
			this.InitializeComponent();
		}

		#region RootFilter

		private Filter _rootFilter;
		private readonly Func<List<MobileParameter>> _getParameters;

		public Filter RootFilter
		{
			get => _rootFilter;
			private set
			{
				_rootFilter = value;
				RootFilterChanged();
			}
		}
		/// <summary>
		/// Rebuilds the whole tree from RootFilter, replacing every existing node view.
		/// </summary>
		private void RootFilterChanged()
		{
			MainGrid.Content = BuildFilterNode(RootFilter, _aliases);
		}

		#endregion RootFilter

		internal event EventHandler SaveChanges;
		internal void OnSaveChanges()
		{
			this.SaveChanges?.Invoke(this, EventArgs.Empty);
		}

		internal event EventHandler DeleteFilter;
		internal void OnDeleteFilter()
		{
			this.DeleteFilter?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// The group view is built first, then its conditions, self conditions and nested groups
		/// are added through InsertInOrder, with nested groups built by recursion. Only the group
		/// view is handed OnSaveChanges here.
		/// </summary>
		private TreeViewItem BuildFilterNode(Filter f, ObjectAlias[] aliases)
		{
			var grp = FilterItemDesignBox.BuildView(_mh, f, _objectName, _filterObjectName, OnSaveChanges, CreateDesignerMenu, _showRelation, aliases, _limitToDataSource, _getParameters);
			foreach (var fc in f.Conditions)
			{
				FilterDesigner.InsertInOrder(grp, FilterItemDesignBox.BuildView(_mh, fc, _objectName, CreateDesignerMenu, aliases, _limitToDataSource, _getParameters));
			}
			foreach (var fsc in f.SelfConditions)
			{
				FilterDesigner.InsertInOrder(grp, FilterItemDesignBox.BuildView(_mh, fsc, _objectName, CreateDesignerMenu, aliases, _limitToDataSource, _getParameters));
			}
			foreach (var cf in f.Filters)
			{
				FilterDesigner.InsertInOrder(grp, BuildFilterNode(cf, aliases));
			}
			return grp;
		}

		/// <summary>
		/// Passed as a callback to every node view. The three casts tell which kind of model object
		/// the node carries, and the menu is built from them when it is requested.
		/// </summary>
		private List<ActionItem> CreateDesignerMenu(TreeViewItem tvi)
		{
			var f = tvi.DataContext as Filter;
			var fc = tvi.DataContext as FilterCondition;
			var fsc = tvi.DataContext as FilterSelfCondition;
			var actions = new List<ActionItem>();
			var svc = this._mh.ApplicationService;
			var dsvc = svc as DesignerService;
			// The root has no parent, so it cannot be cut. The node itself goes on the clipboard,
			// to be moved later rather than copied.
			if (dsvc != null && !dsvc.IsReadOnly && tvi.ParentItem != null)
			{
				var aCopy = MobileMenuItem.GetDefaultActionItemPart(this._mh, "@System.Cut");
				aCopy.Command = DelegateCommand.CreateWeak(_ =>
				{
					svc.PrivateClipboardContent = tvi;
					svc.PrivateClipboardMoveOperation = true;
				}, true);
				actions.Add(aCopy);
			}
			{
				// The clone is taken at copy time, so later edits to the source do not change what
				// gets pasted.
				var aCopy = MobileMenuItem.GetDefaultActionItemPart(this._mh, "@System.Copy");
				aCopy.Command = DelegateCommand.CreateWeak(_ =>
				{
					if (f != null) svc.PrivateClipboardContent = f.Clone();
					if (fc != null) svc.PrivateClipboardContent = fc.Clone();
					if (fsc != null) svc.PrivateClipboardContent = fsc.Clone();
					svc.PrivateClipboardMoveOperation = false;
				}, true);
				actions.Add(aCopy);
			}
			if (dsvc != null && !dsvc.IsReadOnly)
			{
				// Paste is only offered on group nodes.
				if (f != null)
				{
					if (svc.PrivateClipboardMoveOperation)
					{
						if (svc.PrivateClipboardContent is TreeViewItem tviSource)
						{
							var f1s = tviSource.ParentItem.DataContext as Filter;
							if (f1s != null)
							{
								var p = tvi;
								// Walks from this group up to the root. Paste is offered
								// only if the cut node is not on that chain, which keeps a group
								// from being moved under its own descendant.
								while (p != null && p != tviSource)
								{
									p = p.ParentItem;
								}
								if (p == null)
								{
									var aPaste = MobileMenuItem.GetDefaultActionItemPart(this._mh, "@System.Paste");
									aPaste.Command = DelegateCommand.CreateWeak(_ =>
									{
										// Clearing the clipboard lets a cut node be pasted only
										// once.
										svc.PrivateClipboardContent = null;
										var fs = tviSource.DataContext as Filter;
										var fcs = tviSource.DataContext as FilterCondition;
										var fscs = tviSource.DataContext as FilterSelfCondition;
										if (fs != null)
										{
											f1s.Filters.Remove(fs);
											// If this group is empty, the moved group's content is
											// merged into it and the tree is rebuilt. The return
											// then skips reparenting the old node.
											if (ReplaceFilter(f, fs)) return;
											f.Filters.Add(fs);
										}
										if (fcs != null)
										{
											f1s.Conditions.Remove(fcs);
											f.Conditions.Add(fcs);
										}
										if (fscs != null)
										{
											f1s.SelfConditions.Remove(fscs);
											f.SelfConditions.Add(fscs);
										}
										// The existing node is moved rather than rebuilt, so its
										// subtree keeps its views.
										tviSource.ParentItem.Remove(tviSource);
										FilterDesigner.InsertInOrder(tvi, tviSource);
										this.OnSaveChanges();
									}, false);
									actions.Add(aPaste);
								}
							}
						}
					}
					else /* COPY */
					{
						var fSource = svc.PrivateClipboardContent as Filter;
						var fcSource = svc.PrivateClipboardContent as FilterCondition;
						var fscSource = svc.PrivateClipboardContent as FilterSelfCondition;
						if (fSource != null || fcSource != null || fscSource != null)
						{
							var aPaste = MobileMenuItem.GetDefaultActionItemPart(this._mh, "@System.Paste");
							aPaste.Command = DelegateCommand.CreateWeak(_ =>
							{
								svc.PrivateClipboardContent = null;
								if (fSource != null)
								{
									// A further clone is taken at paste time, so the pasted object
									// is a new instance.
									fSource = fSource.Clone();
									if (ReplaceFilter(f, fSource)) return;
									f.Filters.Add(fSource);
									FilterDesigner.InsertInOrder(tvi, BuildFilterNode(fSource, _aliases));
								}
								if (fcSource != null)
								{
									fcSource = fcSource.Clone();
									f.Conditions.Add(fcSource);
									FilterDesigner.InsertInOrder(tvi, FilterItemDesignBox.BuildView(_mh, fcSource, _objectName, CreateDesignerMenu, _aliases, _limitToDataSource, _getParameters));
								}
								if (fscSource != null)
								{
									fscSource = fscSource.Clone();
									f.SelfConditions.Add(fscSource);
									FilterDesigner.InsertInOrder(tvi, FilterItemDesignBox.BuildView(_mh, fscSource, _objectName, CreateDesignerMenu, _aliases, _limitToDataSource, _getParameters));
								}
								this.OnSaveChanges();
							}, false);
							actions.Add(aPaste);
						}
					}
				}
				// Child nodes can always be deleted. The root can be deleted only when a
				// DeleteFilter handler is attached.
				if (tvi.ParentItem != null || this.DeleteFilter != null)
				{
					var aDelete = MobileMenuItem.GetDefaultActionItemPart(this._mh, "@System.Delete");
					aDelete.Command = DelegateCommand.CreateWeak(async _ =>
					{
						if (await this._mh.Task.ConfirmAsync(this._mh.Translator["!Confirm.Delete"]))
						{
							// The item is removed from the parent filter's list before its node
							// leaves the tree, keeping the model and the view in step.
							var p = tvi.ParentItem;
							if (p != null)
							{
								var parent = p.DataContext as Filter;
								if (f != null) parent.Filters.Remove(f);
								if (fc != null) parent.Conditions.Remove(fc);
								if (fsc != null) parent.SelfConditions.Remove(fsc);
								p.Remove(tvi);
							}
							else /* Root Filter */
							{
								this.OnDeleteFilter();
							}
							this.OnSaveChanges();
						}
					}, false);
					actions.Add(aDelete);
				}
			}
			return actions;
		}

		/// <summary>
		/// Runs only when the target group is empty. The target takes the source's Type and
		/// IsQuickFind and appends its lists, so it takes the place of the source instead of
		/// gaining a nested child. For example, pasting a group into an empty root turns the root
		/// into that group rather than a root with one child group. The whole tree is then rebuilt
		/// and saved, and true tells the caller to skip its own add.
		/// </summary>
		private bool ReplaceFilter(Filter filter, Filter fSource)
		{
			if (!filter.IsEmpty) return false;

			filter.Type = fSource.Type;
			filter.IsQuickFind = fSource.IsQuickFind;
			filter.Conditions.AddRange(fSource.Conditions);
			filter.Filters.AddRange(fSource.Filters);
			filter.Joins.AddRange(fSource.Joins);
			filter.SelfConditions.AddRange(fSource.SelfConditions);

			RootFilterChanged();
			OnSaveChanges();
			return true;
		}
	}
}
