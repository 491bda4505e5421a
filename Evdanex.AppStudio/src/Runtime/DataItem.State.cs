using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Threading;
using NLog;

namespace Evdanex.AppStudio.Runtime
{
	/// <summary>
	/// Identity and state of a record: host, object, id, version and the flags the views and the
	/// local cache read.
	/// </summary>
	public partial class DataItem : IHasDataItem
	{
		static readonly Logger Log = LogManager.GetLogger("DataItem");

		/// <summary>
		/// Names of the properties the views bind to with SetNekiBindingWeak.
		/// </summary>
		public const string MobileObjectProperty = nameof(MobileObject);
		public const string IsPersistentProperty = nameof(IsPersistent);


		public const string DynamicViewNameIsRequiredCriteria = "IsRequiredCriteria";
		public const string PrefixDynamicViewNamePicklistFilterCriteria = "PicklistFilterCriteria";
		public const string PrefixDynamicViewNamePicklistSelectableCriteria = "PicklistSelectableCriteria";
		public const string PrefixDynamicViewNamePicklistVisibilityCriteria = "PicklistVisibilityCriteria";

		MobileHost _mobileHost;
		string _objectName;
		MobileObject _mobileObject;
		int _id;
		int _version;
		int _changeId;
		string _name;
		bool _isPersistent;
		bool _isCreated;
		bool _isUpdated;
		bool _isDeleted;
		bool _isEditing;
		bool _isBusy;
		bool _isFilled;
		bool _isDisposed;
		bool _isCurrent;
		object _dataContext;
		CommandDictionary<DataItem> _command;

		public DataItem()
		{
		}

		public MobileHost MobileHost
		{
			get { return _mobileHost; }
			set
			{
				if (_mobileHost == value)
					return;
				_mobileHost = value;
				_mobileObject = null;
				OnPropertyChanged(nameof(MobileHost));
			}
		}

		public string ObjectName
		{
			get { return _objectName; }
			set
			{
				if (_objectName == value)
					return;
				_objectName = value;
				_mobileObject = null;
				OnPropertyChanged(nameof(ObjectName));
				OnPropertyChanged(nameof(MobileObject));
			}
		}

		/// <summary>
		/// The object of the record: the one it was created for, else looked up by name in the
		/// host's application; null while neither is known.
		/// </summary>
		public MobileObject MobileObject
		{
			get
			{
				var mo = _mobileObject;
				if (mo == null && _objectName != null)
				{
					mo = _mobileHost?.Application?.GetObject(_objectName, false);
					_mobileObject = mo;
				}
				return mo;
			}
			set
			{
				_mobileObject = value;
				if (value != null)
					_objectName = value.Name;
				OnPropertyChanged(nameof(MobileObject));
			}
		}

		/// <summary>
		/// Record id in the local store (or the id given by the server); 0 for a new record.
		/// </summary>
		public int Id
		{
			get { return _id; }
			set
			{
				if (_id == value)
					return;
				_id = value;
				OnPropertyChanged(nameof(Id));
			}
		}

		public int Version
		{
			get { return _version; }
			set
			{
				if (_version == value)
					return;
				_version = value;
				OnPropertyChanged(nameof(Version));
			}
		}

		/// <summary>
		/// Raised by one after every finished edit, delete or undo, so observers see each change.
		/// </summary>
		public int ChangeId => _changeId;

		public void IncrementChangeId()
		{
			System.Threading.Interlocked.Increment(ref _changeId);
			OnPropertyChanged(nameof(ChangeId));
			_whenDataItemChanged.OnNext(this);
		}

		/// <summary>
		/// Designer revision of the record's view; follows the version.
		/// </summary>
		public int Revision => _version;

		public string Name
		{
			get { return _name; }
			set
			{
				if (_name == value)
					return;
				_name = value;
				OnPropertyChanged(nameof(Name));
			}
		}

		public object DataContext
		{
			get { return _dataContext; }
			set
			{
				if (_dataContext == value)
					return;
				_dataContext = value;
				OnPropertyChanged(nameof(DataContext));
			}
		}

		/// <summary>
		/// Designer: the view of the application the record describes.
		/// </summary>
		public object DataView { get; set; }

		/// <summary>
		/// Designer: the object the record describes.
		/// </summary>
		public MobileObject Descriptor => MobileObject;

		public bool IsPersistent
		{
			get { return _isPersistent; }
			set
			{
				if (_isPersistent == value)
					return;
				_isPersistent = value;
				OnPropertyChanged(nameof(IsPersistent));
			}
		}

		/// <summary>
		/// True when the record was created on this client and not yet confirmed by the server.
		/// </summary>
		public bool IsCreated
		{
			get { return _isCreated; }
			set
			{
				if (_isCreated == value)
					return;
				_isCreated = value;
				OnPropertyChanged(nameof(IsCreated));
				OnPropertyChanged(nameof(CanUndo));
			}
		}

		public bool IsUpdated
		{
			get { return _isUpdated; }
			set
			{
				if (_isUpdated == value)
					return;
				_isUpdated = value;
				OnPropertyChanged(nameof(IsUpdated));
				OnPropertyChanged(nameof(CanUndo));
			}
		}

		public bool IsDeleted
		{
			get { return _isDeleted; }
			set
			{
				if (_isDeleted == value)
					return;
				_isDeleted = value;
				// Raised at once, ahead of the SynchronizationState set after it (DeletedPermanently):
				// queued, both reach a record page in one batch, and the page goes back for each.
				OnPropertyChanged(nameof(IsDeleted), true);
				OnPropertyChanged(nameof(CanUndo));
				if (value)
					_whenDeleted.OnNext(this);
			}
		}

		public bool IsEditing
		{
			get { return _isEditing; }
			private set
			{
				if (_isEditing == value)
					return;
				_isEditing = value;
				OnPropertyChanged(nameof(IsEditing), true);
			}
		}

		public bool IsBusy
		{
			get { return _isBusy; }
			set
			{
				if (_isBusy == value)
					return;
				_isBusy = value;
				OnPropertyChanged(nameof(IsBusy));
			}
		}

		/// <summary>
		/// True once the values of the record were read completely (not only the list columns).
		/// </summary>
		public bool IsFilled
		{
			get { return _isFilled; }
			set
			{
				if (_isFilled == value)
					return;
				_isFilled = value;
				OnPropertyChanged(nameof(IsFilled));
			}
		}

		/// <summary>
		/// When (UTC) the record was last imported from the server into the local store; null for
		/// a record that was not imported.
		/// </summary>
		public DateTime? LastImportDateTime { get; set; }

		public bool IsCurrent
		{
			get { return _isCurrent; }
			set
			{
				if (_isCurrent == value)
					return;
				_isCurrent = value;
				OnPropertyChanged(nameof(IsCurrent));
			}
		}

		public bool IsDisposed => _isDisposed;

		/// <summary>
		/// Designer: the record describing a model part has changes not yet applied to the model.
		/// </summary>
		public bool IsModified
		{
			get { return _isModified; }
			set
			{
				if (_isModified == value)
					return;
				_isModified = value;
				OnPropertyChanged(nameof(IsModified));
			}
		}
		bool _isModified;

		/// <summary>
		/// A filter item holds the criteria of a list, not a stored record.
		/// </summary>
		public bool IsFilterItem { get; set; }

		/// <summary>
		/// Persistent values of an immutable record ignore writes.
		/// </summary>
		public bool IsImmutable { get; set; }

		/// <summary>
		/// The record cannot be changed: it is immutable, or its object is a system object other
		/// than a call or a filter (those the local cache does not modify).
		/// </summary>
		public bool IsReadOnly => IsImmutable || (MobileObject?.IsSystem == true && !IsFilterItem && MobileObject.SystemName != MobileSystemObjectName.Call && MobileObject.SystemName != MobileSystemObjectName.Filter);

		/// <summary>
		/// A copy read from the server that only lives for the current request.
		/// </summary>
		public bool IsShortLivedFromServer { get; set; }

		/// <summary>
		/// Set while the record waits for its delayed import from the local database.
		/// </summary>
		public bool IsDelayedImport { get; set; }

		/// <summary>
		/// A new record may repeat the key of an existing one (copies made by workflows).
		/// </summary>
		public bool AcceptDuplicates { get; set; }

		/// <summary>
		/// Suppresses the System.Deleting/Deleted actions and triggers while set.
		/// </summary>
		public bool InternalEventsSuspended { get; set; }

		/// <summary>
		/// True while a command or workflow started from a list runs on the record.
		/// </summary>
		public bool IsProcessing => _processingCount > 0;
		int _processingCount;

		/// <summary>
		/// Client-side logic (calculations, value-changed actions) runs for the record when the
		/// host runs it, and always for filter items.
		/// </summary>
		public bool IsClientLogicEnabled => IsFilterItem || (_mobileHost?.IsClientLogicEnabled ?? true);

		/// <summary>
		/// Value-changed triggers run unless calculations are suspended.
		/// </summary>
		public bool IsTriggeringEnabled => !CalculationsSuspended && !_isDisposed;

		/// <summary>
		/// Commands of the record by id; the CommandFactory handles them.
		/// </summary>
		public CommandDictionary<DataItem> Command
		{
			get { return _command ?? (_command = new CommandDictionary<DataItem>(this)); }
		}

		/// <summary>
		/// The data factory that saves the record: the one set for it (settings, designer), else
		/// the one of its application service, else the service's local database.
		/// </summary>
		public IDataFactory DataFactory
		{
			get { return _dataFactory ?? _mobileHost?.DataFactory ?? _mobileHost?.ApplicationService?.LocalCache; }
			set { _dataFactory = value; }
		}
		IDataFactory _dataFactory;

		/// <summary>
		/// The cache that loaded the record; calculated references read from it.
		/// </summary>
		public IDataCache DataCache { get; private set; }

		public void RegisterCache(IDataCache cache)
		{
			DataCache = cache;
		}

		public void InvalidateSchema()
		{
			_mobileObject = null;
			lock (_propertiesLock)
			{
				if (_properties != null)
				{
					foreach (var p in _properties)
						p.Dispose();
				}
				_properties = null;
				_propertiesByName = null;
			}
			OnPropertyChanged(nameof(MobileObject));
			OnPropertyChanged(nameof(Properties));
			OnPropertyChanged_Indexer();
		}

		#region Notifications

		readonly Subject<DataItem> _whenDeleted = new Subject<DataItem>();
		readonly Subject<DataItem> _whenEdited = new Subject<DataItem>();
		readonly Subject<DataItem> _whenDataItemChanged = new Subject<DataItem>();
		readonly Subject<bool> _whenEditEnded = new Subject<bool>();
		readonly Subject<string> _whenFileBindingChanged = new Subject<string>();

		/// <summary>
		/// Fires with true when an edit was saved and false when it was cancelled.
		/// </summary>
		public IObservable<bool> WhenEditEnded => _whenEditEnded;

		/// <summary>
		/// Fires with the binding name when a file of the record changes.
		/// </summary>
		public IObservable<string> WhenFileBindingChanged => _whenFileBindingChanged;

		internal void OnFileBindingChanged(string bindingName)
		{
			_whenFileBindingChanged.OnNext(bindingName);
		}

		public IDisposable SubscribeToDeleted(Action action)
		{
			return _whenDeleted.Subscribe(_ => action());
		}

		public IDisposable SubscribeToEdited(Action action)
		{
			return _whenEdited.Subscribe(_ => action());
		}

		public IDisposable SubscribeToDataItemChanged(Action action)
		{
			return _whenDataItemChanged.Subscribe(_ => action());
		}

		/// <summary>
		/// Calls the action whenever one of the named properties of the record changes.
		/// </summary>
		public IDisposable SubscribeToPropertyChanged(string[] propertyNames, Action action)
		{
			PropertyChangedEventHandler h = (s, e) =>
			{
				if (Array.IndexOf(propertyNames, e.PropertyName) >= 0)
					action();
			};
			PropertyChanged += h;
			return Disposable.Create(() => PropertyChanged -= h);
		}

		/// <summary>
		/// Calls the action whenever a value of the record changes (the indexer is raised).
		/// </summary>
		public IDisposable SubscribeToIndexerPropertyChanged(Action action)
		{
			PropertyChangedEventHandler h = (s, e) =>
			{
				if (e.PropertyName == IndexerName || string.IsNullOrEmpty(e.PropertyName))
					action();
			};
			PropertyChanged += h;
			return Disposable.Create(() => PropertyChanged -= h);
		}

		/// <summary>
		/// Calls setValue with the value of getValue now and whenever the named property changes;
		/// the subscription lives as long as target.
		/// </summary>
		public void SetBinding<T>(string propertyName, Func<object> getValue, object target, Action<T> setValue)
		{
			void update()
			{
				var v = getValue();
				setValue(v is T t ? t : default(T));
			}
			PropertyChangedEventHandler h = (s, e) =>
			{
				if (e.PropertyName == propertyName)
					SmartDispatcherInvoke(update);
			};
			PropertyChanged += h;
			Disposable.Create(() => PropertyChanged -= h).Stick(target);
			update();
		}

		/// <summary>
		/// Calls the action with the record now and whenever the named property changes. The
		/// subscription holds the record weakly and lives as long as the sticker.
		/// </summary>
		public void SetNekiBindingWeak(string propertyName, Action<object> action, object sticker)
		{
			SetNekiBindingWeak(propertyName, (o, _) => action(o), null, sticker);
		}

		public void SetNekiBindingWeak(string propertyName, Action<object, object> action, object state, object sticker)
		{
			var wrState = state == null ? null : new WeakReference(state);
			var wrThis = new WeakReference(this);
			PropertyChangedEventHandler h = null;
			h = (s, e) =>
			{
				if (e.PropertyName != propertyName)
					return;
				var st = wrState?.Target;
				if (wrState != null && st == null)
					return;
				SmartDispatcherInvoke(() => action(s, st));
			};
			PropertyChanged += h;
			Disposable.Create(() =>
			{
				if (wrThis.Target is DataItem di)
					di.PropertyChanged -= h;
			}).Stick(sticker);
			action(this, state);
		}

		static void SmartDispatcherInvoke(Action a)
		{
			SmartDispatcher.BeginInvoke(a);
		}

		#endregion

		#region Dispose

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (_isDisposed)
				return;
			_isDisposed = true;
			if (!disposing)
				return;
			List<DataItemProperty> props;
			lock (_propertiesLock)
			{
				props = _properties;
				_properties = null;
				_propertiesByName = null;
			}
			if (props != null)
			{
				foreach (var p in props)
					p.Dispose();
			}
			_original = null;
			_cdCalculations.Dispose();
			_whenDeleted.OnCompleted();
			_whenEdited.OnCompleted();
			_whenDataItemChanged.OnCompleted();
			_whenEditEnded.OnCompleted();
			_whenFileBindingChanged.OnCompleted();
			_whenSynchronizationStateChanged.OnCompleted();
			OnPropertyChanged(nameof(IsDisposed), true);
		}

		#endregion

		public override string ToString()
		{
			return $"{ObjectName}[{Id}] {Name}";
		}
	}
}
