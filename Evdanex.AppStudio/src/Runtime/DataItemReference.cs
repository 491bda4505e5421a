/*
 * Holds a reference to a data record by key, by database id, or both, and loads it into a DataItem
 * on demand. A reference starts either from a key alone or from a loaded item through CreateAsync.
 * ResolveAsync looks the record up through a MobileHost: by id first, then by the completed key
 * locally, then online. It then assigns the result to DataItem. Assigning DataItem copies the
 * item's Id and keeps Name in step through a Name-change subscription, which is released on
 * reassignment or Dispose. A finished lookup that returned true is reused, and any other lookup
 * state starts a new one.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Runtime
{
    public class DataItemReference : ViewModelBase, IDisposable
    {
        string _name, _bindingName;
        /// <summary>
        /// Subscription to Name changes on the current DataItem. DisposeDataItem releases it before
        /// another item is attached, so an earlier item can no longer overwrite Name.
        /// </summary>
        IDisposable _cdDataItem;
        DataItem _dataItem;
        CommandDictionary<DataItemReference> _Command;
        /// <summary>
        /// Last lookup started by ResolveAsync. WaitForSolutionAsync awaits it, and ResolveAsync
        /// reuses it only after it has completed with true.
        /// </summary>
        Task<bool> _resolveTask;
        bool _isDisposed;

        public DataItemReference()
        {
            Key = new DataItemKey();
        }

        public DataItemReference(DataItemKey key)
        {
            Key = key;
        }

        public static async Task<DataItemReference> CreateAsync(DataItem di)
        {
            // Reads the key before attaching the item. If the item has no name, it is asked to
            // generate one before the DataItem setter copies the item's Name.
            var key = await di.GetDataItemKeyAsync().ConfigureAwait(false);
            var dir = new DataItemReference(key);
            if (string.IsNullOrEmpty(di.Name))
            {
                await di.GenerateNameAsync().ConfigureAwait(false);
            }
            dir.DataItem = di;
            return dir;
        }

        public override int GetHashCode ()
        {
            // Combines both hash codes with bitwise OR, e.g. 5 | 3 = 7.
            return 0
                | ItemId.GetHashCode()
                | Key.GetHashCode();
        }

        public override bool Equals (object obj)
        {
            var dr = this;
            var dr2 = obj as DataItemReference;
            if (dr2 == null)
                return false;

            // When both sides carry a database id, only the ids decide, so ids 7 and 7 are equal
            // even if the keys differ. If either id is 0, the keys decide.
            if (dr.ItemId != 0 && dr2.ItemId != 0)
                return dr.ItemId == dr2.ItemId;
            return dr.Key.Equals(dr2.Key);

        }

        public DataItemKey Key { get; set; }

        /// <summary>
        ///     Id of the DataSetItem in database
        /// </summary>
        public int ItemId { get; set; }

        /// <summary>
        ///     Name of the DataSetItem
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name == value)
                    return;
                _name = value;
                // BindingName is raised as well, because its getter returns Name once Name is not
                // null.
                OnPropertyChanged("Name");
                OnPropertyChanged("BindingName");
            }
        }

        /// <summary>
        /// Returns the binding name of the item. 
        /// This value is filled in asynchrous way. 
        /// Use the proper conversion bindings when one-way 
        /// bind this value to UI.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] // prevent reentrancies when debugging, when you do not know what you have opened
        public string BindingName
        {
            get
            {
                string value = Name;
                if (value != null) return value;
                // Without a name, the getter returns the last placeholder at once (null on the
                // first read). It builds a new placeholder on a detached task and raises a change
                // notification only when the text differs.
                SmartDispatcher.RunDetachedTask(async () =>
                {
                    string newValue = null;
                    if (Key != null)
                        newValue = Key.GetSerializedValue(false);
                    if (newValue == null && Property != null)
                        newValue = await Property.GetSerializedValueAsync().ConfigureAwait(false);
                    // The key's serialized value is tried first, then the property's, then the
                    // text NULL; a key serializing to 42 gives "… (42)".
                    newValue = "… (" + (newValue ?? "NULL") + ")";
                    if (_bindingName != newValue)
                    {
                        _bindingName = newValue;
                        OnPropertyChanged();
                    }
                });
                return _bindingName;
            }
        }

        public bool IsResolved
        {
            // Depends on Name, not on DataItem, so an attached item whose Name is null still
            // counts as unresolved.
            get { return Name != null; }
        }

        /// <summary>
        ///     The resolved wearer, or null if the dataset is not resolved
        /// </summary>
        public DataItem DataItem {
            get { return _dataItem; }
            set {
                var newDi = value;
                if (_dataItem == newDi)
                    return;

                // Releases the subscription to the previous item first, so that item's later
                // renames no longer reach this reference.
                DisposeDataItem();

                _dataItem = newDi;
                if (newDi != null)
                {
                    ItemId = newDi.Id;
                    _cdDataItem = newDi.SubscribeToPropertyChanged("Name", () => OnDataItemNameChanged(newDi));
                    // Copies the current name now, because the subscription reports only later
                    // changes.
                    OnDataItemNameChanged(newDi);
                }
                else
                {
                    // Clearing resets Name and ItemId, so IsResolved turns false and a later
                    // resolve goes through the key.
                    Name = null;
                    ItemId = 0;
                }
                OnPropertyChanged("DataItem");
            }
        }

        public MobileHost MobileHost
        {
            get
            {
                // Prefers the attached record's host and falls back to the host of the record that
                // owns Property. It is null when neither exists.
                return _dataItem?.MobileHost ?? Property?.DataItem?.MobileHost;
            }
        }


        void DisposeDataItem()
        {
            // The field is cleared before Dispose, so a repeated call does nothing; exceptions
            // from disposing are swallowed.
            var disposable = _cdDataItem;
            _cdDataItem = null;
            try
            {
                disposable?.Dispose();
            }
            catch
            {
            }
        }

        void OnDataItemNameChanged(DataItem newDi)
        {
            Name = newDi.Name;
        }

        public CommandDictionary<DataItemReference> Command
        {
            // Created on first access and kept for the life of the reference.
            get { return _Command ?? (_Command = new CommandDictionary<DataItemReference>(this)); }
        }

        public DataItemProperty Property { get; set; }

        internal async Task ResolveAsync(MobileHost mh, bool? online = null)
        {
            var rt = _resolveTask;
            if (CheckResolveIsInvalid(rt))
                _resolveTask = rt = InternalResolveAsync(mh, online);

            try
            {
                // Lookup errors are swallowed, so callers see a failure only as DataItem still
                // being null.
                await rt.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        static bool CheckResolveIsInvalid(Task<bool> rt)
        {
            // True for null, a still-running task, a faulted or canceled task, or one that
            // completed with false. Result is read only after Status is RanToCompletion, so the
            // read does not block.
            return rt?.Status != TaskStatus.RanToCompletion || !rt.Result;
        }

        internal async Task WaitForSolutionAsync()
        {
            var rt = _resolveTask;
            // Waits on the current resolve, if one was started; otherwise it returns
            // immediately without waiting.
            if (rt == null) return;
            try
            {
                await rt.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        async Task<bool> InternalResolveAsync(MobileHost mh, bool? online = null)
        {
            // With no host the result is false, so the next ResolveAsync tries again.
            if (mh == null)
                return false; ;

            // If the application does not know the key's object name, the method returns true
            // without loading anything. That task is then reused, and later calls do not retry.
            if (mh.Application.GetObject(Key.ObjectName) != null)
            {
                // A missing Property, Metadata or ReferenceInfo counts as not an aggregation;
                // aggregations get no background server refresh.
                var isAggregation = Property?.Metadata.ReferenceInfo.IsAggregation ?? false;
                var generateName = false;
                var di = await SmartDispatcher.RunBackgroundAsync(async () =>
                {
                    DataItem di2 = null;
                    // On the client side, a known database id is tried first against local data.
                    if (ItemId != 0 && MobileAction.DefaultMobileHostSide == MobileHostSide.Client)
                        di2 = await mh.Data.GetDataItemAsync(ItemId).ConfigureAwait(false);

                    DataItemKey key2 = null;
                    if (di2 == null)
                    {
                        // Otherwise the full lookup key is built through Property. A key without
                        // values throws; ResolveAsync swallows the error, and the faulted task is
                        // replaced on the next call.
                        key2 = await GetCompleteKeyAsync().ConfigureAwait(false);
                        if (key2.Values == null)
                        {
                            throw new Exception($"Invalid lookup key: {key2}");
                        }
                        if (MobileAction.DefaultMobileHostSide == MobileHostSide.Client)
                            di2 = await mh.Data.GetDataItemAsync(key2, false, false).ConfigureAwait(false);
                    }
                    if (di2 == null)
                    {
                        if (mh.IsOnline)
                        {
                            di2 = await mh.Data.GetDataItemAsync(key2, online, true).ConfigureAwait(false);
                        }
                    }
                    else if (MobileAction.DefaultMobileHostSide == MobileHostSide.Client)
                    {
                        if (online != false && !isAggregation) // are we not told not to download it, and not collection? run detached
                            SmartDispatcher.RunDetachedTask(() => di2.RefreshFromServerAsync(false));
                    }
                    // generateName is set inside the background lambda and read only after it is
                    // awaited, so the name is generated after DataItem has been assigned.
                    if (di2 != null && MobileAction.DefaultMobileHostSide == MobileHostSide.Client)
                        generateName = true;
                    return di2;
                }).ConfigureAwait(false);

                // Nothing found means false, so the next resolve retries.
                if (di == null)
                    return false;

                DataItem = di;
                if (generateName)
                    await di.GenerateNameAsync().ConfigureAwait(false);
            }
            return true;
        }


        /// <summary>
        ///     Returns the full single-select lookup key from the wearer.
        /// </summary>
        public Task<DataItemKey> GetCompleteKeyAsync()
        {
            return Property.GetCompleteKeyAsync(Key);
        }

        public async Task<Filter> GetFilterAsync()
        {
            // Uses the host of the record that owns Property and returns null when the reference
            // cannot be resolved.
            var di = await GetDataItemAsync(Property.DataItem.MobileHost).ConfigureAwait(false);
            if (di == null)
                return null;
            return await di.GetFilterForKeyValuesAsync().ConfigureAwait(false);
        }

        public async Task<DataItem> GetDataItemAsync(MobileHost mh, bool? online = null)
        {
            if (DataItem == null) {
                // Resolves only when no item is attached. When DebugConfig.AllowReferenceResolve
                // is false, an unresolved reference yields null.
                if (!DebugConfig.AllowReferenceResolve)
                    return null;
                await ResolveAsync(mh, online).ConfigureAwait(false);
            }
            return DataItem;
        }

        /// <summary>
        ///     Resolves the referenced record with the host of the property (or of the attached
        ///     record).
        /// </summary>
        public Task<DataItem> LoadDataItemAsync()
        {
            return GetDataItemAsync(MobileHost);
        }

        public async Task<string> GetDisplayNameAsync(MobileHost mh, ViewItemData vid = null, bool? online = null)
        {
            // Returns an empty string when either the record or its reference view is missing. vid
            // may choose a named reference view for this reference.
            var di = await GetDataItemAsync(mh, online).ConfigureAwait(false);
            if (di == null)
                return "";
            var view = await di.GetViewAsync(MobileObjectViewType.Reference, vid?.GetReferenceViewName(this)).ConfigureAwait(false);
            if (view == null)
                return "";
            return await view.GetDisplayTextAsync(di).ConfigureAwait(false);
        }

        public DataItemReference Clone()
        {
            // The copy shares Key and Property. With an attached record it makes its own
            // subscription; otherwise it carries only ItemId.
            var dir = new DataItemReference(Key);
            var di = DataItem;
            if (di != null)
                dir.DataItem = di;
            else
                dir.ItemId = ItemId;
            // Written to the field directly, so the copy raises no Name notification; it also
            // overwrites any name taken from the attached record.
            dir._name = _name;
            dir.Property = Property;
            dir.PropertyId = PropertyId;
            return dir;
        }

        /// <summary>
        /// A reference with an id or with any key, even an empty one, is not empty.
        /// </summary>
        public bool IsEmpty => ItemId == 0 && Key == null;

        public int PropertyId { get; set; }

        public void Dispose()
        {
            // Safe to call repeatedly. It releases only the name subscription and leaves DataItem
            // attached.
            if (_isDisposed)
                return;
            _isDisposed = true;
            DisposeDataItem();
        }

        public override string ToString()
        {
            return $"Key:{Key}, ItemId:{ItemId}";
        }
    }
}
