using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Views.Common;
using static Evdanex.AppStudio.Client.Views.RootFrame;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Threading;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.ViewModels
{
	[DataContract]
	public partial class ObjectListViewModel : ViewModelBase, IDisposable, AppStudio.Extensions.IObjectListViewModel
	{
		private ICommand _commandAdd;

		private readonly DelayedTaskAggregator _dtaReloadData;
		private readonly DelayedTaskAggregator _dtaLoadData;
		public bool ShowAllData { get; private set; }

		private ObjectItem SelectedListVM;

		private string _tidHeader;

		private ObjectItem _selectedObject;

		private string _quickFindCriteria;

		private bool _isFilterExpanded;

		private bool _isSearchVisible;

		private bool _showSelected = true;

		private bool _isHeaderVisible = true;

		private bool _isReloadVisible = true;

		private bool _isAddVisible = true;

		private bool _isTileList;

		private bool _isSchedule;

		private bool _isTreeView;
		internal bool SerializeDataLoader { get; set; } = true;

		private bool _duringUpdateLookup;

		private DataLoader _currentDataLoader;

		public bool AllowUserFilter { get; set; } = true;

		private readonly SemaphoreSafe _allowUpdateLookup = new SemaphoreSafe(1);

		private bool _isListView;
		private readonly CompositeDisposable _dataLoaderObserver = new CompositeDisposable();

		private bool _itemsVisible = true;

		private CompositeDisposable _cdDelayedCollectionChanged;
		private DelayedTaskAggregator _delayedCollectionChanged;

		private readonly Subject<ObjectListViewModel> _whenSelectionChanged = new Subject<ObjectListViewModel>();

		private bool _isDisposed;

		private bool _isInlineCreatingActive;

		private DataItem _inlineCreatingItem;

		public OnDataItemCreatingAsyncDelegate OnDataItemCreatingAsync;

		public OnDataItemCreatingCalcParametersAsyncDelegate OnDataItemCreatingCalcParametersAsync;

		private bool _isFindRequired;

		private bool _isSelectable;

		private bool _isMultiSelect;

		private ObservableCollection<DataItemReference> _selectedItems;

		private string _selectedItemsMessage;

		private List<MultipleActionItem> _selectedItemsActions;

		internal bool setSerializedState_Busy;

		private DelayedTaskAggregator _dtaResolveIsSelected;

		private List<Func<Task>> listOnGetStateAsync = new List<Func<Task>>();

		private SemaphoreSafe setSerializedState_Lock = new SemaphoreSafe(1, 1);

		private List<ItemViewModel> _queueResolveIsSelectedItems = new List<ItemViewModel>();

		public MobileHost MobileHost { get; }

		public ObjectListViewModel(MobileHost mh)
		{
			MobileHost = mh;
			Objects = new ObservableCollection<ObjectItem>();

			_dtaReloadData = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(50), () =>
			{
				SelectedObject.DoReload(true);
			}, true);

			_dtaResolveIsSelected = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(100), ResolveIsSelectedViewItemModelsAsync, true);

			_dtaLoadData = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(50), async () =>
			{
				if (_isDisposed)
					return;
				CurrentDataLoader = null;
				ClearNotSelectableSelection();

				var args = new HandledEventArgs();
				DataLoading?.Invoke(this, args);
				if (!args.Handled)
					LoadFirstPage();
			}, true);

			ListRefreshService.Instance.Register(PageState.Current.Id, this);
		}

		[DataMember]
		public string tidHeader
		{
			get { return _tidHeader; }
			set
			{
				if (_tidHeader != value)
				{
					_tidHeader = value;
					OnPropertyChanged(nameof(tidHeader));
					OnPropertyChanged(nameof(Header));
				}
			}
		}

		public string Header => MobileHost.Translator[tidHeader];

		[DataMember]
		public bool ShowSelected
		{
			get { return _showSelected; }
			set
			{
				if (_showSelected == value) return;

				_showSelected = value;

				ConfigureSelectable();

				OnPropertyChanged(nameof(ShowSelected));
			}
		}

		public ObservableCollection<ObjectItem> Objects { get; private set; }

		/// <summary>
		/// Indicates whether the object selector (combo) should be visible. It is not visible if there are less than 2 objects to select or they are just System.Windows.Input.ICommand objects.
		/// </summary>
		public bool IsObjectSelectorVisible
		{
			get
			{
				if (Objects.Count < 2) return false;
				if (Objects.First().MobileObject != null && Objects.First().MobileObject.SystemName == MobileSystemObjectName.Command) return false;

				return true;
			}
		}

		private void SetFirst_DataItemListViewModel()
		{
			// Get the first item.
			ObjectItem selected = Objects.FirstOrDefault();

			// When selectable and showing the selected items, skip the first item.
			if (IsSelectable && ShowSelected && selected != null)
			{
				// Use item following selected item.
				selected = Objects.Skip(1).FirstOrDefault();
			}

			// Set selected item.
			SelectedObject = selected;
		}

		[DataMember]
		public ObjectItem SelectedObject
		{
			get { return _selectedObject; }
			set
			{
				if (_selectedObject != value && value != null)
				{
					if (IsInlineCreatingActive)
					{
						OnPropertyChanged(nameof(SelectedObject)); // force to reload gui for TabSelector
						return;
					}

					if (_selectedObject != null) // Don't clear selections first time.
						ClearNotSelectableSelection();

					_selectedObject = value;

					// Read properties.
					MobileObject mobileObj = value.MobileObject;
					NavigationPath nav = value.NavigationPath;
					Dictionary<string, string> newValueParameters = value.Parameters;

					bool newValueShowAllData = false;

					if (mobileObj != null && !IsSelectable)
					{
						MobileObjectCollectionViewType actualCvt = mobileObj.GetActualCollectionViewType();

						if (IsEmbedded)
						{
							actualCvt = IsEmbeddedSchedule
											? MobileObjectCollectionViewType.Schedule
											: MobileObjectCollectionViewType.List;
						}

						MobileObjectListView listViewNav = nav?.GetDefaultListView(MobileHost.Application);

						switch (actualCvt)
						{
							case MobileObjectCollectionViewType.List:
								IsTileList = false;
								IsTreeView = value.SelectedView?.View?.TreeView != null
									|| nav?.DrillDownNavigationPath != null
									|| listViewNav?.TreeView != null;
								IsSchedule = false;
								break;
							case MobileObjectCollectionViewType.SingleTile:
							case MobileObjectCollectionViewType.DoubleTile:
							case MobileObjectCollectionViewType.MetroTile:
								IsTileList = true;
								IsTreeView = false;
								IsSchedule = false;
								break;
							case MobileObjectCollectionViewType.Schedule:
								IsTileList = false;
								IsTreeView = false;
								IsSchedule = !IsGridView;
								if (IsSchedule && newValueParameters != null && newValueParameters.TryGetValue("Schedule.ShowAllData", out string sParam))
								{
									if (MobileObjectProperty.DeserializeValue(MobileObjectType.Boolean, sParam, null) is bool bShowAllData)
										if (bShowAllData)
											newValueShowAllData = true;
								}

								break;
							default:
								IsSchedule = false;
								break;
						}
					}
					else
					{
						IsTileList = false;
						IsTreeView = false;
						IsSchedule = false;
					}

					ShowAllData = newValueShowAllData;

					OnPropertyChanged(nameof(SelectedObject));

					Invalidate_IsValidForQuickFind();

					if (_selectedObject == null)
					{
						return;
					}

					if (IsDataLoaded)
					{
						LoadData(false);
					}
				}
			}
		}

		internal void Invalidate_IsValidForQuickFind()
		{
			OnPropertyChanged(nameof(IsValidForQuickFind));
			OnPropertyChanged(nameof(IsSearchVisible));
			OnPropertyChanged(nameof(IsSearchLineVisible));
		}

		public bool IsValidForQuickFind
		{
			get { return SelectedObject != null && SelectedObject.IsValidForQuickFind; }
		}

		public async Task<ObjectItem> AddAsync(
			MobileObject obj, Filter criteria = null,
			DataItem filter = null,
			bool isInternal = false,
			Dictionary<string, string> parameters = null,
			IListViewsCollection lvcDefault = null,
			string[] distinct = null)
		{
			var dilvm = new ObjectItem(this) { IsInternal = isInternal, MobileObject = obj, tidDisplayName = obj.tidDisplayCollectionName, Criteria = criteria, Parameters = parameters, ListViewsCollection = lvcDefault, Distinct = distinct };
			await dilvm.ConfigureAsync(IsPreview).ConfigureAwait(false);
			if (dilvm.Filter == null) dilvm.Filter = filter;

			Add_DataItemListViewModel(dilvm);
			if (criteria != null) return dilvm;

			foreach (MobileSubObject soi in obj.SubObjects)
				await AddAsync(soi.Object, null, dilvm.Filter, true).ConfigureAwait(false);

			return dilvm;
		}

		public async Task<ObjectItem> AddAsync(NavigationPath nav, DataItem diParent, Dictionary<string, string> parameters = null)
		{
			Parent = diParent;
			MobileApplication mh = diParent.MobileHost.Application;
			MobileObject obj = mh.GetObject(nav.GetFinalObjectInfo()?.GetName(parameters), false);
			var dilvm = new ObjectItem(this) { IsInternal = false, MobileObject = obj, tidDisplayName = nav.tidDisplayName, NavigationPath = nav, Parameters = parameters, ListViewsCollection = nav };
			await dilvm.ConfigureAsync(IsPreview).ConfigureAwait(false);

			Add_DataItemListViewModel(dilvm);

			if (nav.Relation == null)
			{
				foreach (MobileSubObject soi in obj.SubObjects)
					await AddAsync(soi.Object, null, dilvm.Filter, true, parameters).ConfigureAwait(false);
			}

			return dilvm;
		}

		public async Task AddAsync(string ObjectName, Dictionary<string, string> parameters = null)
		{
			MobileObject obj = MobileHost.Application.GetObject(ObjectName, false);
			await AddAsync(obj, parameters: parameters).ConfigureAwait(false);
		}

		private void Add_DataItemListViewModel(ObjectItem dilvm)
		{
			if (!Objects.Contains(dilvm)
				&& dilvm.Views.Any())
			{
				Objects.Add(dilvm);
				SetFirst_DataItemListViewModel();
			}
		}

		private void Remove_DataItemListViewModel(ObjectItem dilvm)
		{
			Objects.Remove(dilvm);
			if (SelectedObject == dilvm)
				SetFirst_DataItemListViewModel();
		}

		[DataMember]
		public string QuickFindCriteria
		{
			get { return _quickFindCriteria; }
			set
			{
				if (_quickFindCriteria != value)
				{
					_quickFindCriteria = value;
					OnPropertyChanged(nameof(QuickFindCriteria));
				}
			}
		}

		public void SetQuickFindCriteria(string text)
		{
			if (QuickFindCriteria != text)
			{
				QuickFindCriteria = text;

				ClearNotSelectableSelection();
			}

			LoadData(false);
		}

		private bool CalcIsFindCriteriaLengthValid()
		{
			bool isValid = (MobileHost?.IsDesigned == true || SelectedObject?.Filter?.CanUndo == true);
			if (!isValid)
				isValid = GetQuickFindCriteriaMinimumLength() <= (QuickFindCriteria ?? string.Empty).Length;

			if (isValid)
				IsFindRequired = false;
			else
			{
				IsFindRequired = true;
				IsDataLoaded = true;
			}
			return isValid;
		}

		public int GetQuickFindCriteriaMinimumLength()
		{
			ObjectItem oi = SelectedObject;
			int minimumLength = oi?.MobileObject.QuickFindCriteriaMinimumLength ?? 0;
			if (oi?.Parameters is Dictionary<string, string> dic && dic.TryGetValue("QuickFind.CriteriaMinimumLength", out string sMin) && int.TryParse(sMin, out int min) && min >= 0)
				minimumLength = min;

			return minimumLength;
		}

		[DataMember]
		public bool IsFilterExpanded
		{
			get { return _isFilterExpanded; }
			set
			{
				if (_isFilterExpanded != value)
				{
					_isFilterExpanded = value;
					OnPropertyChanged(nameof(IsFilterExpanded));
				}
			}
		}

		/// <summary>
		/// header visibility
		/// </summary>
		[DataMember]
		public bool IsHeaderVisible
		{
			get { return _isHeaderVisible; }
			set
			{
				if (_isHeaderVisible != value)
				{
					_isHeaderVisible = value;
					OnPropertyChanged(nameof(IsHeaderVisible));
				}
			}
		}

		/// <summary>
		/// refresh button visibility
		/// </summary>
		[DataMember]
		public bool IsReloadVisible
		{
			get { return _isReloadVisible; }
			set
			{
				if (_isReloadVisible != value)
				{
					_isReloadVisible = value;
					OnPropertyChanged(nameof(IsReloadVisible));
				}
			}
		}

		/// <summary>
		/// add button visibility
		/// </summary>
		[DataMember]
		public bool IsAddVisible
		{
			get { return _isAddVisible; }
			set
			{
				if (_isAddVisible != value)
				{
					_isAddVisible = value;
					OnPropertyChanged(nameof(IsAddVisible));
				}
			}
		}

		[DataMember]
		public bool IsSearchVisible
		{
			get { return _isSearchVisible && IsValidForQuickFind; }
			set
			{
				if (_isSearchVisible == value) return;

				_isSearchVisible = value;
				OnPropertyChanged(nameof(IsSearchVisible));
				OnPropertyChanged(nameof(IsSearchLineVisible));

				if (_isSearchVisible) IsFilterExpanded = true;
			}
		}

		public bool IsSearchLineVisible { get { return IsSearchVisible && SelectedObject.HasAdvancedFilter; } }

		[DataMember]
		public DataItem Parent { get; set; }

		public DataItem ViewParent { get; set; }

		private DataItemReference GetMatchingItem(DataItemReference dir)
		{
			return SelectedItems.FirstOrDefault(item => item.Equals(dir));
		}

		public async Task UpdateAsync(DataItemProperty dip)
		{
			await _allowUpdateLookup.WaitAsync().ConfigureAwait(false);
			try
			{
				_duringUpdateLookup = true;
				using (dip.SubscribeInteractive())
				{
					Func<Task> editAsync = null;
					List<DataItemReference> selItems = await SmartDispatcher.RunAsync(() => SelectedItems.ToList(), false).ConfigureAwait(false);

					if (selItems.Count == 0)
					{
						if (await dip.GetReferencesAsync(true).ConfigureAwait(false) != null)
						{
							editAsync = async () =>
							{
								dip.ClearReferences(false);
								await dip.CalculateValueFromReferencesAsync(null, null).ConfigureAwait(false);
							};
						}
					}
					else
					{
						List<DataItemReference> refs = await dip.GetSafeReferencesAsync(false).ConfigureAwait(false);
						bool isChanged = refs == null || refs.Count != selItems.Count;
						if (!isChanged)
						{
							for (int i = 0; i < refs.Count && !isChanged; i++)
							{
								if (!refs[i].Key.Equals(selItems[i]))
									isChanged = true;
							}
						}

						if (isChanged)
						{
							editAsync = async () =>
							{
								refs = new List<DataItemReference>();
								foreach (DataItemReference dir in selItems)
									await dip.AddReferenceAsync(dir, false, true, refs).ConfigureAwait(false);

								dip.SetReferences(refs);
								await dip.CalculateValueFromReferencesAsync(null, refs).ConfigureAwait(false);
							};
						}
					}

					if (editAsync != null)
					{
						bool isEdit = false;
						DataItem di = dip.DataItem;
						if (MobileAction.DefaultMobileHostSide == MobileHostSide.Client
							&& !di.IsEditing
							&& dip.Metadata.IsPersistent
							&& di.MobileObject.CanGetData)
						{
							await di.BeginEditAsync(false).ConfigureAwait(false);
							isEdit = true;
						}

						try
						{
							await editAsync().ConfigureAwait(false);
							if (isEdit)
								await di.EndEditAsync().ConfigureAwait(false);
						}
						catch
						{
							if (isEdit)
								await di.CancelEditAsync().ConfigureAwait(false);
							throw;
						}
					}
				}
			}
			finally
			{
				_duringUpdateLookup = false;
				_allowUpdateLookup.Release();
			}
		}

		public ICommand CommandAdd
		{
			get
			{
				return LazyInitializer.EnsureInitialized(ref _commandAdd, () =>
				{
					bool canExecute = false;

					DelegateCommand command = DelegateCommand.Create(obj => OnTapCreateOrLinkCommandAction(), true, null, x => canExecute);

					Action reinitialize = () =>
					{
						canExecute = false;

						MobileObject obj = SelectedObject?.MobileObject;

						if (obj != null
							&& (obj.IsVisible
							|| obj.GetActualCollectionViewType() == MobileObjectCollectionViewType.List))
						{
							canExecute = true;
						}
					};

					ClassExtensions.SubscribeToPropertyChanged(this, nameof(this.SelectedObject), reinitialize).Stick(this);
					reinitialize();

					return command.ToWeakCommand(); //NOTE: without .ToWeakCommand() there was memory leak because of a reference of the current ViewModel stayed in singleton DelegateCommand.raiseCanExecuteChanged and then MobileHost.GetOrAddInstance(p => new DataItemList(..., stateKey));
				});
			}
		}

		public Task<bool> GetIsCreateAllowedAsync()
			=> SmartDispatcher.RunBackgroundAsync(async ()
			=>
			{
				var oi = SelectedObject;
				MobileObject obj = oi?.MobileObject;

				if ((ViewItem as ViewItemNavigationPath)?.IsCreateAllowed == false)
					return false;

				var objects = oi == null ? default : await MobileHost.ApplicationService.GetObjectsToCreateDataItemAsync(obj, Parent, oi.NavigationPath).ConfigureAwait(false);
				return objects?.Count > 0;
			});

		/// <summary>
		/// Creates the add behavior.
		/// </summary>
		/// <param name="mb">The button receiving the add command.</param>
		/// <param name="grid">The Grid which will receive the long pressed gesture (to show menu).</param>
		/// <param name="flyout">The Flyout which will receive the swiped up gesture (to show menu).</param>
		public void CreateAddBehavior(MobileButton mb, DataGrid grid = null, Flyout flyout = null)
		{
			mb.Command = DelegateCommand.CreateWeak(_ =>
			{
				CommandAdd.Execute(null);
				return Task.CompletedTask;
			}, false, null, null);

			Action updateText = () =>
			{
				bool itemOtherThanCreate = SelectedObject?.ModeSafe != OperationMode.Insert;
				mb.Text = itemOtherThanCreate ? GetMenuCreateDisplayText() : string.Empty;
			};

			ClassExtensions.SubscribeToPropertyChanged(this, nameof(this.SelectedObject), updateText)
			.Stick(this);
			updateText();
		}

		private string GetMenuCreateDisplayText()
		{
			MobileObject obj = SelectedObject?.MobileObject;
			return MobileHost.Translator[obj?.tidMenuAdd ?? "!Menu.Add"];
		}

		/// <summary>
		/// On tap create or link COMMAND action.
		/// </summary>
		public void OnTapCreateOrLinkCommandAction()
		{
			SmartDispatcher.RunDetachedTask(async () =>
			{
				try
				{
					await TapCreateOrLinkCommandActionAsync().ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					MobileHost.Task.ShowException(ex, null);
				}
			});
		}

		private async Task TapCreateOrLinkCommandActionAsync()
		{
			DataItem parent = Parent;
			NavigationPath nav = SelectedObject.NavigationPath;

			bool selectNewOrLink = false;
			NavigationPath.ObjectLinkInfo objectLinkInfo = null;
			Relation rl = nav?.Relation;
			if (rl != null)
			{
				if (rl.IsManyToMany)
				{
					selectNewOrLink = true;
				}
				else if (rl.IsOneToMany)
				{
					objectLinkInfo = nav.GetRightObjectLinkPropertyName(MobileHost.Application, parent.ObjectName);
					if (objectLinkInfo != null)
						selectNewOrLink = true;
				}
			}
			if (selectNewOrLink)
			{
				MobileObject leftObj = MobileHost.Application.GetObject(rl.Join.RightObjectName, false);
				bool isCreateAllowed = await MobileHost.ApplicationService.AllowCreateDataItemAsync(leftObj, null, null);
				if (isCreateAllowed == false)
					selectNewOrLink = false;
			}

#if OTHER_VERSION // NavigationService.DoNavigationActionAsync(MobileActionNavigationTo { CreateOrLinkMode }): another version's create-or-link navigation; this version creates, linking M:N records through CreateDataItemAsync
			if (selectNewOrLink)
				await MobileHost.NavigationService.DoNavigationActionAsync(parent, new MobileActionNavigationTo { Parameter = nav, CreateOrLinkMode = true, }).ConfigureAwait(false);
			else
#endif
			{
				TapCreateCommandAction();
			}
		}

		private async void TapCreateCommandAction()
		{
			try
			{
				DataItem diParent = Parent;
				ObjectItem oi = SelectedObject;
				NavigationPath nav = oi.NavigationPath;
				List<MobileObject> objects = await MobileHost.ApplicationService.GetObjectsToCreateDataItemAsync(oi.MobileObject, diParent, nav);
				if (objects.Count == 0) return;

				if (objects.Count == 1)
				{
					MobileObject objCreate = objects.First();
					await CreateDataItemAsync(objCreate);
				}
				else
				{
					var acts = new List<ActionItem>();
					foreach (MobileObject mo in objects)
					{
						MobileObject obj1 = mo;
						acts.Add(new ActionItem { Text = MobileHost.Translator[mo.tidDisplayName],
							Command = DelegateCommand.CreateWeak(async (object _) => await CreateDataItemAsync(obj1), true, null, null)
						});
					}
					MobileHost.Task.ShowMenu(acts, true);
				}
			}
			catch (Exception ex)
			{
				MobileHost.Task.ShowException(ex, null);
			}
		}

		private bool _isLoadDataFrozen;

		private bool _wasLoadFirstPageWhenFrozen;
	}
}
