using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
	/// <summary>
	/// A designed business object: its properties, views, list views, navigation paths, menus and
	/// bindings. The definition travels inside MobileApplication through the binary serializer and
	/// JSON, so every designed member is a [DataMember] and every collection is created lazily.
	/// </summary>
	[DataContract]
	[DebuggerDisplay("MobileObject: {Name}")]
	public partial class MobileObject : IListViewsCollection, ITemplate
	{
		#region // Name, tid…
		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string tidDisplayName { get; set; }

		[DataMember]
		public string tidDisplayCollectionName { get; set; }

		[DataMember]
		public string tidMenuAdd { get; set; }

		[DataMember]
		public string tidRole1 { get; set; }

		[DataMember]
		public string tidRole2 { get; set; }

		/// <summary>
		/// The translation id of the name; falls back to the display name.
		/// </summary>
		public string tidName => tidDisplayName ?? Name;

		/// <summary>
		/// The object name of a system object ("System.LogOn", "System.Users", …).
		/// </summary>
		public static string GetName(MobileSystemObjectName systemName) => "System." + systemName;

		[DataMember]
		public int ObjectId { get; set; }

		/// <summary>
		/// The kind of the source object in the data source ("Table", "View", "Function", …).
		/// </summary>
		[DataMember]
		public string Type { get; set; }

		[DataMember]
		public MobileSystemObjectName SystemName { get; set; }

		public bool IsSystem => SystemName != MobileSystemObjectName.None;

		[DataMember, DefaultValue(false)]
		public bool IsVirtual { get; set; }

		[DataMember, DefaultValue(false)]
		public bool IsSingleton { get; set; }

		[DataMember, DefaultValue(false)]
		public bool IsAssociation { get; set; }

		[DataMember, DefaultValue(true)]
		public bool IsVisible { get; set; } = true;

		[DataMember, DefaultValue(true)]
		public bool IsVisibleInLocalFilesList { get; set; } = true;

		[DataMember, DefaultValue(true)]
		public bool IsRecordCountVisible { get; set; } = true;

		[DataMember, DefaultValue(true)]
		public bool IsBackButtonVisible { get; set; } = true;

		[DataMember, DefaultValue(false)]
		public bool IsOrderVisible { get; set; }

		[DataMember, DefaultValue(false)]
		public bool AutoRefresh { get; set; }

		[DataMember, DefaultValue(ItemLocation.Right)]
		public ItemLocation NavigationLocation { get; set; } = ItemLocation.Right;

		[DataMember]
		public string NekiImageReference { get; set; }

		[DataMember]
		public int PageSize { get; set; }

		[DataMember]
		public int InlineEditingVisiblePropertyCount { get; set; }

		[DataMember]
		public SynchronizationFromServerMode SynchronizationFromServerMode { get; set; }

		/// <summary>
		/// Only objects with a source (not virtual ones without a query, and not singletons) can be
		/// read from the data source.
		/// </summary>
		public bool CanGetData => !IsSingleton && (!IsVirtual || QueryConfiguration != null);

		[DataMember]
		public MobileObjectCollectionViewType CollectionViewType { get; set; }

		/// <summary>
		/// Auto resolves to a schedule when the object has a schedule binding, else a list.
		/// </summary>
		public MobileObjectCollectionViewType GetActualCollectionViewType()
		{
			if (CollectionViewType != MobileObjectCollectionViewType.Auto)
				return CollectionViewType;
			return ScheduleBindings.Count > 0 ? MobileObjectCollectionViewType.Schedule : MobileObjectCollectionViewType.List;
		}

		public List<MobileObjectCollectionViewType> CollectionViews => new List<MobileObjectCollectionViewType> { GetActualCollectionViewType() };
		#endregion

		#region // Properties
		private List<MobileObjectProperty> _properties;
		[DataMember]
		public List<MobileObjectProperty> Properties
		{
			get => LazyInitializer.EnsureInitialized(ref _properties, () => new List<MobileObjectProperty>());
			set => _properties = value;
		}

		private List<MobileObjectProperty> _filterProperties;
		[DataMember]
		public List<MobileObjectProperty> FilterProperties
		{
			get => LazyInitializer.EnsureInitialized(ref _filterProperties, () => new List<MobileObjectProperty>());
			set => _filterProperties = value;
		}

		/// <summary>
		/// The key properties in their primary-key order.
		/// </summary>
		public MobileObjectProperty[] KeyProperties => Properties.Where(p => p.IsPrimaryKey).ToArray();

		/// <summary>
		/// Looks a property up by name. With throwIfMissing a missing name is an error.
		/// </summary>
		public MobileObjectProperty GetProperty(string name, bool throwIfMissing = true)
		{
			var op = name == null ? null : Properties.FirstOrDefault(p => p.Name == name);
			if (op == null && throwIfMissing)
				throw new ArgumentException($"Property '{name}' not found in object '{Name}'.", nameof(name));
			return op;
		}

		public MobileObjectProperty GetFilterProperty(string name)
		{
			return name == null ? null : FilterProperties.FirstOrDefault(p => p.Name == name);
		}

		/// <summary>
		/// Makes filter properties from the named properties, or from all of them when no name is
		/// given; properties that already have a filter property are skipped.
		/// </summary>
		public void MakeFilterProperties(string name = null)
		{
			foreach (var op in Properties.Where(p => name == null || p.Name == name).ToList())
			{
				if (GetFilterProperty(op.Name) != null)
					continue;
				var fp = Security.DataCryptor.CloneUsingSerialization(op);
				FilterProperties.Add(fp);
			}
		}

		public void AppendProperty(MobileObjectProperty op)
		{
			Properties.Add(op);
		}

		public List<string> GetFilterablePropertyNames()
		{
			return FilterProperties.Select(p => p.Name).ToList();
		}

		/// <summary>
		/// Returns the property for a validation, and reports an error through action when it is
		/// missing. The object's filter properties are searched when isFilter is set.
		/// </summary>
		public MobileObjectProperty GetPropertyForValidate(string propertyName, Action<MobileApplicationValidationResultItem> action, bool isFilter)
		{
			var op = isFilter ? GetFilterProperty(propertyName) ?? GetProperty(propertyName, false) : GetProperty(propertyName, false);
			if (op == null)
			{
				action?.Invoke(new MobileApplicationValidationResultItem
				{
					Code = MobileApplicationValidationCode.Missing,
					Object = this,
					Message = propertyName,
				});
			}
			return op;
		}

		[DataMember]
		public List<string> QuickFindPropertyNames
		{
			get => LazyInitializer.EnsureInitialized(ref _quickFindPropertyNames, () => new List<string>());
			set => _quickFindPropertyNames = value;
		}
		private List<string> _quickFindPropertyNames;

		public List<MobileObjectProperty> QuickFindProperties
		{
			get => QuickFindPropertyNames.Select(n => GetProperty(n, false)).Where(p => p != null).ToList();
			set => QuickFindPropertyNames = value?.Select(p => p.Name).ToList();
		}

		[DataMember]
		public QuickFindMode QuickFindMode { get; set; }

		[DataMember]
		public int QuickFindCriteriaMinimumLength { get; set; }

		[DataMember, DefaultValue(false)]
		public bool QuickFindOnChange { get; set; }

		/// <summary>
		/// Joins the names of the selected properties, translated when a host is given, with the
		/// separator (", " when none is given).
		/// </summary>
		public string GetPropertyListAsText(Func<MobileObject, IEnumerable<string>> selectPropertyNames, MobileHost mh, string separator, bool isFilter)
		{
			var names = (selectPropertyNames(this) ?? Enumerable.Empty<string>())
				.Select(n => isFilter ? GetFilterProperty(n) ?? GetProperty(n, false) : GetProperty(n, false))
				.Where(p => p != null)
				.Select(p => mh == null ? p.Name : mh.Translator[p.tidDisplayName ?? p.Name]);
			return string.Join(separator ?? ", ", names);
		}
		#endregion

		#region // Views
		private List<MobileObjectView> _views;
		[DataMember]
		public List<MobileObjectView> Views
		{
			get => LazyInitializer.EnsureInitialized(ref _views, () => new List<MobileObjectView>());
			set => _views = value;
		}

		/// <summary>
		/// Finds a view by type, name and sub name. A null name finds the unnamed view of the type;
		/// a null sub name does not filter.
		/// </summary>
		public MobileObjectView GetView(MobileObjectViewType type, string name = null, string subName = null)
		{
			return Views.FirstOrDefault(v => v.ViewType == type && v.Name == name && (subName == null || v.SubName == subName));
		}

		/// <summary>
		/// The name of the first view of the type; null when it is unnamed or there is none.
		/// </summary>
		public string GetViewName(MobileObjectViewType type)
		{
			return Views.FirstOrDefault(v => v.ViewType == type)?.Name;
		}

		/// <summary>
		/// A new view of the type with the default layout for this object, not added to Views.
		/// </summary>
		public MobileObjectView GetNewView(MobileObjectViewType type)
		{
			var view = new MobileObjectView { ViewType = type };
			view.SetDefaultView(this);
			return view;
		}

		/// <summary>
		/// Adds a view of the type and name with the default layout for this object.
		/// </summary>
		public MobileObjectView CreateDefaultView(MobileObjectViewType type, string name = null)
		{
			var view = AddView(type, name);
			view.SetDefaultView(this);
			return view;
		}

		public MobileObjectView AddView(MobileObjectViewType type, string name)
		{
			return AddView(type, null, null, name);
		}

		/// <summary>
		/// Adds an empty view; the caller lays it out (SetDefaultView).
		/// </summary>
		public MobileObjectView AddView(MobileObjectViewType type, Filter itemSubTypeCriteria, string subName, string name)
		{
			var view = new MobileObjectView { ViewType = type, Name = name, SubName = subName, ItemSubTypeCriteria = itemSubTypeCriteria };
			Views.Add(view);
			return view;
		}
		#endregion

		#region // ListViews (IListViewsCollection)
		private List<MobileObjectListView> _listViews;
		[DataMember]
		public List<MobileObjectListView> ListViews
		{
			get => LazyInitializer.EnsureInitialized(ref _listViews, () => new List<MobileObjectListView>());
			set => _listViews = value;
		}

		[DataMember]
		public string DefaultListViewName { get; set; }

		[DataMember]
		public MobileObjectViewType? DefaultViewType { get; set; }

		[DataMember]
		public string DefaultViewName { get; set; }

		public MobileObjectListView GetListView(string name)
		{
			return ListViews.FirstOrDefault(lv => lv.Name == name);
		}

		/// <summary>
		/// The default list view: the named one, else the first; null when the object has none.
		/// The object's own list views need no app, which callers pass as for navigation paths.
		/// </summary>
		public MobileObjectListView GetDefaultListView(MobileApplication app = null)
		{
			return GetListView(DefaultListViewName) ?? ListViews.FirstOrDefault();
		}
		#endregion

		#region // NavigationPaths
		private List<NavigationPath> _navigationPaths;
		[DataMember]
		public List<NavigationPath> NavigationPaths
		{
			get => LazyInitializer.EnsureInitialized(ref _navigationPaths, () => new List<NavigationPath>());
			set => _navigationPaths = value;
		}

		public NavigationPath GetNavigationPath(string name)
		{
			return name == null ? null : NavigationPaths.FirstOrDefault(np => np.Name == name);
		}
		#endregion

		#region // MenuItems, SubObjects, FileBindings, ScheduleBindings
		private List<MobileMenuItem> _menuItems;
		[DataMember]
		public List<MobileMenuItem> MenuItems
		{
			get => LazyInitializer.EnsureInitialized(ref _menuItems, () => new List<MobileMenuItem>());
			set => _menuItems = value;
		}

		private List<MobileSubObject> _subObjects;
		[DataMember]
		public List<MobileSubObject> SubObjects
		{
			get => LazyInitializer.EnsureInitialized(ref _subObjects, () => new List<MobileSubObject>());
			set => _subObjects = value;
		}

		/// <summary>
		/// The sub-object whose records are stored in this object's records, by the sub-object's
		/// name.
		/// </summary>
		public MobileSubObject GetSubObject(string name)
		{
			return name == null ? null : SubObjects.FirstOrDefault(s => s.Object?.Name == name);
		}

		/// <summary>
		/// The sub-object and its property binding (sub-object property name → property of this
		/// object).
		/// </summary>
		public MobileSubObject GetSubObject(string name, out Dictionary<string, string> propertyBinding)
		{
			var so = GetSubObject(name);
			propertyBinding = so?.PropertyBinding;
			return so;
		}

		private List<FileBinding> _fileBindings;
		[DataMember]
		public List<FileBinding> FileBindings
		{
			get => LazyInitializer.EnsureInitialized(ref _fileBindings, () => new List<FileBinding>());
			set => _fileBindings = value;
		}

		private List<ScheduleBinding> _scheduleBindings;
		[DataMember]
		public List<ScheduleBinding> ScheduleBindings
		{
			get => LazyInitializer.EnsureInitialized(ref _scheduleBindings, () => new List<ScheduleBinding>());
			set => _scheduleBindings = value;
		}

		public ScheduleBinding GetScheduleBinding(string id)
		{
			return id == null ? ScheduleBindings.FirstOrDefault() : ScheduleBindings.FirstOrDefault(sb => sb.Id == id);
		}

		/// <summary>
		/// The schedule binding whose start or end time is bound to the property.
		/// </summary>
		public ScheduleBinding GetScheduleBindingByTimePropertyName(string propertyName)
		{
			return propertyName == null ? null : ScheduleBindings.FirstOrDefault(sb => sb.StartTime == propertyName || sb.EndTime == propertyName);
		}

		/// <summary>
		/// The parameters of the schedule bindings' settings (work time, scale, sizes).
		/// </summary>
		public List<MobileParameter> GetScheduleParameters()
		{
			return ScheduleBindings
				.SelectMany(sb => new[] { sb.WorkStartTime, sb.WorkEndTime, sb.TimeScaleInterval, sb.HourHeight, sb.SlotWidth, sb.IsBackground, sb.IsTimeVisibleInMonthView })
				.Where(p => p != null)
				.ToList();
		}
		#endregion

		#region // Bindings and configurations
		[DataMember]
		public History History { get; set; }

		[DataMember]
		public HistoryBinding HistoryBinding { get; set; }

		private HistoryEventBinding _historyCreateEventBinding;
		[DataMember]
		public HistoryEventBinding HistoryCreateEventBinding
		{
			get => LazyInitializer.EnsureInitialized(ref _historyCreateEventBinding, () => new HistoryEventBinding());
			set => _historyCreateEventBinding = value;
		}

		private HistoryEventBinding _historyUpdateEventBinding;
		[DataMember]
		public HistoryEventBinding HistoryUpdateEventBinding
		{
			get => LazyInitializer.EnsureInitialized(ref _historyUpdateEventBinding, () => new HistoryEventBinding());
			set => _historyUpdateEventBinding = value;
		}

		[DataMember]
		public CertificateBinding CertificateBinding { get; set; }

		[DataMember]
		public EmailBinding EmailBinding { get; set; }

		[DataMember]
		public LogBinding LogBinding { get; set; }

		[DataMember]
		public MapBinding MapBinding { get; set; }

		[DataMember]
		public QueryConfiguration QueryConfiguration { get; set; }

		private Dictionary<ServiceEnterpriseKind, DocumentServiceConfiguration> _configurationsEnterprise;
		/// <summary>
		/// The enterprise services the object is configured for, by kind.
		/// </summary>
		[DataMember]
		public Dictionary<ServiceEnterpriseKind, DocumentServiceConfiguration> ConfigurationsEnterprise
		{
			get => LazyInitializer.EnsureInitialized(ref _configurationsEnterprise, () => new Dictionary<ServiceEnterpriseKind, DocumentServiceConfiguration>());
			set => _configurationsEnterprise = value;
		}

		private List<MultiTenantObjectConfiguration> _multiTenantConfigurations;
		[DataMember]
		public List<MultiTenantObjectConfiguration> MultiTenantConfigurations
		{
			get => LazyInitializer.EnsureInitialized(ref _multiTenantConfigurations, () => new List<MultiTenantObjectConfiguration>());
			set => _multiTenantConfigurations = value;
		}

		public bool MultiTenant => MultiTenantConfigurations.Count > 0;

		/// <summary>
		/// The multi-tenant configuration that names a list view for the role, else the first one.
		/// </summary>
		public MultiTenantObjectConfiguration GetMultiTenantConfiguration(string roleName)
		{
			return MultiTenantConfigurations.FirstOrDefault(c => roleName != null && c.RoleView.ContainsKey(roleName))
				?? MultiTenantConfigurations.FirstOrDefault();
		}

		private MobileStyle _headerStyle;
		[DataMember]
		public MobileStyle HeaderStyle
		{
			get => LazyInitializer.EnsureInitialized(ref _headerStyle, () => new MobileStyle());
			set => _headerStyle = value;
		}
		#endregion

		#region // Actions, scripts
		public const string Scripts = nameof(Actions);
		public const string InteractiveScripts = nameof(InteractiveActions);

		private Dictionary<string, MobileAction> _actions;
		[DataMember]
		public Dictionary<string, MobileAction> Actions
		{
			get => LazyInitializer.EnsureInitialized(ref _actions, () => new Dictionary<string, MobileAction>());
			set => _actions = value;
		}

		private Dictionary<string, string> _interactiveActions;
		[DataMember]
		public Dictionary<string, string> InteractiveActions
		{
			get => LazyInitializer.EnsureInitialized(ref _interactiveActions, () => new Dictionary<string, string>());
			set => _interactiveActions = value;
		}

		/// <summary>
		/// Runs the object's interactive action of that name (System.Creating, …) with the given
		/// variables and returns its result; null when the object has no such action.
		/// </summary>
		public async Task<object> InvokeInteractiveActionAsync(string name, MobileHost mh, Dictionary<string, object> parameters)
		{
			if (name == null || !InteractiveActions.TryGetValue(name, out var content) || string.IsNullOrWhiteSpace(content))
				return null;
			var activity = Activities.Activity.Create(content);
			return await new WorkflowApplication(mh, activity).RunAsync(parameters ?? new Dictionary<string, object>()).ConfigureAwait(false);
		}
		#endregion

		#region // Permissions
		private List<MobilePermission> _availablePermissions;
		[DataMember]
		public List<MobilePermission> AvailablePermissions
		{
			get => LazyInitializer.EnsureInitialized(ref _availablePermissions, () => new List<MobilePermission>());
			set => _availablePermissions = value;
		}

		/// <summary>
		/// The permissions of the object's records (the designer's name for AvailablePermissions).
		/// </summary>
		public List<MobilePermission> Permissions => AvailablePermissions;

		public MobilePermission GetPermissionObject(MobilePermissionName name, string specialName)
		{
			return AvailablePermissions.FirstOrDefault(p => p.IsMatch(name, specialName));
		}

		/// <summary>
		/// Adds the permission when enabled and missing, removes it when disabled. Returns the
		/// permission, or null when it was removed.
		/// </summary>
		public MobilePermission SetPermission(MobilePermissionName name, bool enabled)
		{
			return SetPermission(name, null, enabled);
		}

		public MobilePermission SetSpecialPermission(string specialName, bool enabled)
		{
			return SetPermission(MobilePermissionName.Special, specialName, enabled);
		}

		private MobilePermission SetPermission(MobilePermissionName name, string specialName, bool enabled)
		{
			var mp = GetPermissionObject(name, specialName);
			if (enabled && mp == null)
			{
				mp = new MobilePermission { Name = name, SpecialName = specialName };
				AvailablePermissions.Add(mp);
			}
			else if (!enabled && mp != null)
			{
				AvailablePermissions.Remove(mp);
				mp = null;
			}
			return mp;
		}
		#endregion

		#region // Parameters
		/// <summary>
		/// The parameters used by the object's list views and navigation paths, one per name.
		/// </summary>
		public List<MobileParameter> GetParameters()
		{
			return ListViews.SelectMany(lv => lv.GetParameters())
				.Concat(NavigationPaths.SelectMany(np => np.GetParameters()))
				.GroupBy(p => p.Name)
				.Select(g => g.First())
				.ToList();
		}
		#endregion

		#region // CreateDataItemAsync, CreateFilterItemAsync
		public Task<DataItem> CreateDataItemAsync(MobileHost mobileHost)
		{
			return CreateDataItemAsync(false, mobileHost);
		}

		/// <summary>
		/// Creates a new, not yet saved record of this object for the host, with the default values
		/// of its properties. cacheInstance allows the caller to keep and reuse the record with its
		/// default values; a fresh record is always valid for it.
		/// </summary>
		public async Task<DataItem> CreateDataItemAsync(bool cacheInstance = false, MobileHost mobileHost = null)
		{
			var di = new DataItem
			{
				MobileHost = mobileHost,
				MobileObject = this,
				IsCreated = true,
			};
			await SetDefaultValuesAsync(di).ConfigureAwait(false);
			return di;
		}

		private static async Task SetDefaultValuesAsync(DataItem di)
		{
			foreach (var dip in di.Properties)
			{
				if (!dip.Metadata.IsCalculated)
					await dip.SetDefaultValueAsync(true).ConfigureAwait(false);
			}
		}

		public Task<DataItem> CreateFilterItemAsync(MobileHost mobileHost)
		{
			return CreateFilterItemAsync(false, mobileHost);
		}

		/// <summary>
		/// Creates a filter record: a record of this object whose properties are the filter
		/// properties, each at its default (the state CleanFilterAsync returns to).
		/// </summary>
		public async Task<DataItem> CreateFilterItemAsync(bool cacheInstance, MobileHost mobileHost)
		{
			var di = new DataItem
			{
				MobileHost = mobileHost,
				MobileObject = this,
				IsFilterItem = true,
			};
			await SetDefaultValuesAsync(di).ConfigureAwait(false);
			return di;
		}
		#endregion

		#region // Aggregates
		/// <summary>
		/// Whether an aggregate is computed by a query of the data source: the aggregated records
		/// must be readable on their own, so not sub-records stored inside this object's records.
		/// </summary>
		public bool GetUseQueryAggregate(MobileApplication app, MobileObjectProperty.PropertyCalculationDefinition pcd)
		{
			if (pcd == null || !pcd.IsAggregate)
				return false;
			var finalName = GetNavigationPath(pcd.AggregatePath)?.GetFinalObjectInfo()?.Name;
			var obj = finalName == null ? null : app?.GetObject(finalName, false);
			return obj != null && obj.CanGetData && GetSubObject(obj.Name) == null;
		}
		#endregion

		#region // Key filter
		/// <summary>
		/// The filter that finds the record of a key: each key value compared with its property;
		/// a key without property names uses the key properties in order.
		/// </summary>
		public Filter GetFilterForKey(DataItemKey key)
		{
			var names = key.PropertyNames ?? KeyProperties.Select(p => p.Name).ToArray();
			var filter = new Filter { Type = FilterType.And };
			for (int i = 0; i < key.Values.Length && i < names.Length; i++)
			{
				filter.Conditions.Add(key.Values[i] == null
					? new FilterCondition(names[i], FilterConditionOperator.Null)
					: new FilterCondition(names[i], FilterConditionOperator.Equal, key.Values[i]));
			}
			return filter;
		}
		#endregion

		#region // Template
		public string TemplateKey => Uri.EscapeDataString(this.Name ?? string.Empty);

		public bool IsTemplateKeyEqual(string key) => Uri.UnescapeDataString(key) == this.Name;
		#endregion

		#region // AutoRepair
		/// <summary>
		/// Validates the object against the application and runs the repairs its problems carry
		/// (e.g. a reference to an object the application does not have is removed). Messages are
		/// translated with the browser's host.
		/// </summary>
		public void AutoRepair(MobileApplication app)
		{
			var mav = new MobileApplicationValidation(Runtime.ApplicationService.Browser.MobileHost)
			{
				Application = app,
				AutoRepair = true,
			};
			Validate(mav);
			mav.AutoRepairAll();
		}
		#endregion

		#region // Validate
		/// <summary>
		/// Validates the object's properties, navigation paths, list views and the items of its
		/// views; problems are reported through mav.
		/// </summary>
		public void Validate(MobileApplicationValidation mav)
		{
			var action = (Action<MobileApplicationValidationResultItem>)(vri =>
			{
				vri.ObjectRoot = vri.ObjectRoot ?? this;
				mav.Items.Add(vri);
			});
			var prevObject = mav.MobileObject;
			mav.MobileObject = this;
			try
			{
				foreach (var op in Properties.ToList())
				{
					mav.MobileObjectProperty = op;
					op.Validate(mav, false);
				}
				foreach (var op in FilterProperties.ToList())
				{
					mav.MobileObjectProperty = op;
					op.Validate(mav, true);
				}
				mav.MobileObjectProperty = null;

				foreach (var np in NavigationPaths)
				{
					var final = np.GetFinalObjectInfo();
					if (final?.Name != null)
						mav.Application.GetObjectForValidate(final.Name, vri => { vri.Object = np; action(vri); });
				}
				foreach (var lv in ListViews)
				{
					if (lv.Query?.ObjectName != null)
						mav.Application.GetObjectForValidate(lv.Query.ObjectName, vri => { vri.Object = lv; action(vri); });
				}

				// Views show nothing for items naming a property or path the object lacks, so
				// these are warnings.
				foreach (var view in Views)
				{
					var isFilter = view.ViewType.IsFilterType();
					foreach (var vi in view.GetAllViewItems())
					{
						string missing = null;
						if (vi is ViewItemData vid && vid.PropertyName != null
							&& (isFilter ? GetFilterProperty(vid.PropertyName) ?? GetProperty(vid.PropertyName, false) : GetProperty(vid.PropertyName, false)) == null)
							missing = vid.PropertyName;
						else if (vi is ViewItemNavigationPath vinp && vinp.PathName != null && GetNavigationPath(vinp.PathName) == null)
							missing = vinp.PathName;
						if (missing != null)
							action(new MobileApplicationValidationResultItem { IsError = false, Code = MobileApplicationValidationCode.Missing, Object = vi, Message = missing });
					}
				}
			}
			finally
			{
				mav.MobileObject = prevObject;
				mav.MobileObjectProperty = null;
			}
		}
		#endregion
	}
}
