/*
 * Holds the runtime value of one property of a DataItem, along with the flags that say whether a
 * calculated value is current, the references it holds to other data items, and its validation
 * message. Writes enter through SetValueAsync, or SetBindableValue from the UI. Each value is
 * converted to a generic type and compared with the stored one, and a real change drives reference
 * rebuilding, validation, schedule and certificate hooks, invalidation of dependent calculations
 * and value-changed workflows. Reads go through GetInternalValueAsync, which first runs
 * UpdateCalculatedValueAsync, so calculated, default and pure-virtual values are filled lazily.
 * Three validity flags (calculated value, aggregate and bindable) are kept in step, with the
 * bindable one debounced and combined with the validity of source properties.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Runtime.View;
using Evdanex.AppStudio.Threading;
using static Evdanex.AppStudio.Model.MobileObjectProperty;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Runtime
{
    [DebuggerDisplay("{Metadata.Name} = {_internalValue}")]
    public class DataItemProperty : ViewModelBase, IDisposable
    {
        private static readonly Logger Log = LogManager.GetLogger("DataItemProperty");
        /// <summary>
        /// Set to true wherever a calculation or pure-virtual default is skipped because
        /// DataItem.CalculationsSuspended is on. CloneAsync carries it over to the copy.
        /// </summary>
        internal bool DelayedCalculation;
        /// <summary>
        /// Null means no explicit decision yet. The IsValidCalculatedValue getter then treats an
        /// initialized persistent value as valid and anything else as invalid.
        /// </summary>
        private bool? _isValidCalculatedValue;
        /// <summary>
        /// Absolute UtcNow tick count after which a valid calculated value is reported as expired.
        /// Zero means no expiry window was ever started.
        /// </summary>
        private long _validTime;
        /// <summary>
        /// Created on the first time the value becomes valid with an AutoRefreshInterval. Every
        /// later validation restarts it, and when it fires it invalidates the value again.
        /// </summary>
        private DelayedTaskAggregator _dtaRefresh;
        /// <summary>
        /// Null falls back to Metadata.IsPersistent in the getter, so a persistent property counts
        /// as bindable-valid until something decides otherwise.
        /// </summary>
        private bool? _isValidCalculatedBindableValue;
        /// <summary>
        /// Debouncer for CalcIsValidCalculatedBindableValue. It is created lazily under
        /// DataItem.CalculationsSyncRoot, so overlapping changes to sources collapse into one full
        /// check 250 ms after the last one.
        /// </summary>
        private DelayedTaskAggregator _dtaCalcIsValidCalculatedBindableValue;
        /// <summary>
        /// Starts true. SafeSetIsValidCalculatedValue sets it back to true whenever a value is
        /// stored or confirmed.
        /// </summary>
        private bool _isValidCalculatedAggregate = true;
        /// <summary>
        /// Guards _duringUpdateCalculatedValue and _doRecalc, which together fold overlapping
        /// UpdateCalculatedValueAsync calls into reruns of the one already running.
        /// </summary>
        private readonly object _calcLock = new object();
        private SemaphoreSafe _calculateAggregateSemaphore;
        /// <summary>
        /// Subscriptions that copy values from lookup source properties into this one.
        /// LookupResultValues_Reset empties it before each new registration, so at most one source
        /// feeds this property per registration round.
        /// </summary>
        private CompositeDisposable _cdLookupResultValues;
        /// <summary>
        /// Set by a call that arrived while a calculation was running. The running call then loops
        /// and calculates once more instead of both calculating at the same time.
        /// </summary>
        private bool _doRecalc = false;
        /// <summary>
        /// Number of UpdateCalculatedValueAsync calls currently inside the calculated branch.
        /// Values above 1 mean the caller is overlapping one already in progress.
        /// </summary>
        private int _duringUpdateCalculatedValue = 0;
        /// <summary>
        /// Keeps schedule hooks and value-changed workflows from starting again while one is
        /// already running, for example when a workflow writes to this same property.
        /// </summary>
        private bool _duringValueChangedAction;
        /// <summary>
        /// Set for the duration of the main body of SetValueAsync. Any nested SetValueAsync on this
        /// property during that time returns without storing anything.
        /// </summary>
        private bool _duringSetValueAsync;
        /// <summary>
        /// Three-second debouncer that runs DataItem.ValidateCreateRuleAsync after interactive
        /// edits. Bursts of keystrokes cause one validation.
        /// </summary>
        private DelayedTaskAggregator _dtaRuleValidator;
        private AggregateSubscriptionItems _aggregateSubscriptions;
        private bool _isDisposed;
        public bool IsValidationEnabled { get; set; } = true;
        /// <summary>
        /// Trace logs cut serialized or ToString values longer than this many characters and append
        /// an ellipsis. A 600-character value is logged as its first 512 characters plus "…".
        /// </summary>
        private const int LogMaxValueLength = 512;

        public static bool TraceCalculations { get; }

        /// <summary>
        /// Returned by SetCachedInternalValueAsync when the value changed. DelayedActionAsync, when
        /// set, runs the value-changed trigger later, at a time the caller chooses.
        /// </summary>
        public class ChangeToken
        {
            public Func<Task> DelayedActionAsync { get; set; }
        }

        /// <summary>
        /// Carries the flags of one change through the chain of updates it triggers, plus the names
        /// of properties that already triggered or were already visited. Each hop works on a copy,
        /// so names added on one branch do not leak back into the caller's context.
        /// </summary>
        public class ChangeContext
        {
            /// <summary>
            /// When true, ValueChangedTriggerAsync recalculates dependents with force, including
            /// persistent dependents of an item that is not being edited.
            /// </summary>
            public bool SourceIsPersistent { get; set; }
            /// <summary>
            /// Makes SetValueAsync run the value-changed trigger even when the new value equals the
            /// stored one.
            /// </summary>
            public bool ForceValueChangedTrigger { get; set; }
            /// <summary>
            /// Marks a change coming from the local cache. ValueChangedTriggerAsync then skips
            /// lookup result updates, and invalidation when triggers are disabled.
            /// </summary>
            public bool IsFromLocalCache { get; set; }
            /// <summary>
            /// When true, dependent reference updates of pure-virtual properties in SetValueAsync
            /// run as detached tasks instead of being awaited.
            /// </summary>
            public bool UseAsyncTrigger { get; set; }
            /// <summary>
            /// Bound to the first property's item by GetName. A property from another item only
            /// logs a warning and the original item stays bound.
            /// </summary>
            public DataItem DataItem { get; private set; }
            /// <summary>
            /// When false, ValueChangedTriggerAsync only invalidates dependents and lookup result
            /// properties instead of recalculating them.
            /// </summary>
            public bool IsValueChangedTriggerEnabled { get; set; } = true;

            private readonly List<string> _cycleProperties = new List<string>();
            private readonly List<string> _triggeringProperties = new List<string>();

            /// <summary>
            /// A null source gives a fresh context with default flags. Otherwise flags are copied
            /// and both name lists are duplicated under the source's locks, so a concurrent add on
            /// the source cannot tear the copy.
            /// </summary>
            public ChangeContext(ChangeContext src = null)
            {
                if (src == null)
                {
                    return;
                }
                SourceIsPersistent = src.SourceIsPersistent;
                ForceValueChangedTrigger = src.ForceValueChangedTrigger;
                IsFromLocalCache = src.IsFromLocalCache;
                UseAsyncTrigger = src.UseAsyncTrigger;
                DataItem = src.DataItem;
                IsValueChangedTriggerEnabled = src.IsValueChangedTriggerEnabled;
                lock (src._triggeringProperties)
                {
                    _triggeringProperties = new List<string>(src._triggeringProperties);
                }
                lock (src._cycleProperties)
                {
                    _cycleProperties = new List<string>(src._cycleProperties);
                }
            }

            /// <summary>
            /// Returns false when the property is already in the list. UpdateReferenceAsync uses
            /// this to stop: if A updates its reference, which changes B, which triggers A again
            /// with the same chain, the second visit to A ends at once.
            /// </summary>
            public bool AddCycleProperty(DataItemProperty dip)
            {
                string name = GetName(dip);
                lock (_cycleProperties)
                {
                    if (_cycleProperties.Contains(name))
                    {
                        return false;
                    }
                    _cycleProperties.Add(name);
                    return true;
                }
            }

            /// <summary>
            /// Resolves the property name used in both lists and binds DataItem on first use. Names
            /// are compared as strings, so the lists only mean something within one data item.
            /// </summary>
            private string GetName(DataItemProperty dip)
            {
                if (DataItem == null)
                {
                    DataItem = dip.DataItem;
                }
                else if (!ReferenceEquals(DataItem, dip.DataItem))
                {
                    Log.Warn("Misuse ChangeContext '" + DataItem.ObjectName + "', new '" + dip.DataItem.ObjectName + "'");
                }
                return dip.Metadata.Name;
            }

            /// <summary>
            /// Duplicate names are ignored, so a property that triggers twice in one chain is
            /// listed once.
            /// </summary>
            public void AddTriggeringProperty(DataItemProperty dip)
            {
                string name = GetName(dip);
                lock (_triggeringProperties)
                {
                    if (!_triggeringProperties.Contains(name))
                    {
                        _triggeringProperties.Add(name);
                    }
                }
            }

            /// <summary>
            /// GetName also binds DataItem when it is still unset, so even a read-only check can
            /// fix the context to this property's item.
            /// </summary>
            public bool GetIsTriggeringProperty(DataItemProperty dip)
            {
                string name = GetName(dip);
                return GetIsTriggeringProperty(name);
            }

            public bool GetIsTriggeringProperty(string propertyName)
            {
                lock (_triggeringProperties)
                {
                    return _triggeringProperties.Contains(propertyName);
                }
            }

            /// <summary>
            /// Maps the stored names back to properties of the given item. Names that item does not
            /// have are dropped.
            /// </summary>
            public List<DataItemProperty> GetProperties(DataItem di)
            {
                lock (_triggeringProperties)
                {
                    return _triggeringProperties.Select(n => di.GetProperty(n, false)).Where(dip => dip != null).ToList();
                }
            }

            /// <summary>
            /// Compact summary for logs: the triggering property names followed by the
            /// SourceIsPersistent, IsFromLocalCache and ForceValueChangedTrigger flags.
            /// </summary>
            public override string ToString()
            {
                return $"Src:{string.Join(",", _triggeringProperties)}, SP:{SourceIsPersistent}, LC:{IsFromLocalCache}, Force:{ForceValueChangedTrigger}";
            }
        }

        /// <summary>
        /// Runs on the property that changed, so Metadata.Name is the trigger name passed to the
        /// dependent prop. The flag has three states. True always recalculates with force. False
        /// skips a persistent prop on an item not being edited and otherwise recalculates without
        /// force. Null recalculates without force. In every case an already invalid prop (flag not
        /// true) is only re-marked invalid, and its recalculation waits for the next read.
        /// </summary>
        private async Task TriggerUpdateCalculatedValueAsync(DataItemProperty prop, bool? forceOrPersistentSource, ChangeContext ctx = null)
        {
            if (forceOrPersistentSource == true || prop.IsValidCalculatedValue)
            {
                if (forceOrPersistentSource == false && !prop.DataItem.IsEditing && prop.Metadata.IsPersistent)
                {
                    return;
                }
                // The binding event is suppressed here because the recalculation that follows
                // raises it if the value really changes.
                prop.InvalidateCalculatedValue(true);
                if (forceOrPersistentSource != null)
                {
                    await prop.UpdateCalculatedValueAsync(Metadata.Name, true, forceOrPersistentSource == true, ctx).ConfigureAwait(false);
                }
                else
                {
                    await prop.UpdateCalculatedValueAsync(Metadata.Name, true, false, ctx).ConfigureAwait(false);
                }
            }
            else
            {
                // The binding event is raised, so a bound view reads BindableValue again, which
                // starts the recalculation in the background.
                prop.InvalidateCalculatedValue(false);
            }
        }
        #region LookupResultValues
        /// <summary>
        /// Clearing the CompositeDisposable disposes every stored subscription, so the previous
        /// source stops pushing values into this property.
        /// </summary>
        private void LookupResultValues_Reset()
        {
            if (_cdLookupResultValues != null)
            {
                _cdLookupResultValues.Clear();
            }
        }
        /// <summary>
        /// Only pure-virtual properties keep a live link to their lookup source; others get a
        /// one-time copy from the caller. A persistent source is flagged in the context so this
        /// property's dependents are recalculated with force. The handler is an async lambda passed
        /// as an Action, so its exceptions are caught here instead of escaping.
        /// </summary>
        private void LookupResultValues_Register(DataItemProperty srcProp)
        {
            if (!Metadata.IsPureVirtual)
            {
                return;
            }
            if (_cdLookupResultValues == null)
            {
                _cdLookupResultValues = new CompositeDisposable();
            }
            ChangeContext ctx = null;
            if (srcProp.Metadata.IsPersistent)
            {
                ctx = new ChangeContext { SourceIsPersistent = true };
            }
            _cdLookupResultValues.Add(srcProp.SubscribeToValueChanged(async (v) =>
            {
                try
                {
                    await srcProp.CopyValueToAsync(this, ctx).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }));
        }

        /// <summary>
        /// Looks for another property of the same item whose reference maps a result property onto
        /// this one, then copies that result from the first referenced item whose object type has
        /// such a join. Returns true only when a non-null value was copied. The first matching
        /// reference decides: a null source value ends the search with false rather than trying
        /// later references.
        /// </summary>
        private async Task<bool> SetDefaultValueFromLookupResultValuesAsync(ChangeContext ctx = null)
        {
            foreach (var prop in DataItem.Properties)
            {
                if (ReferenceEquals(prop, this))
                {
                    continue;
                }
                var ri = prop.Metadata.ReferenceInfo;
                if (ri == null || !ri.HasResultProperties)
                {
                    continue;
                }
                // Referenced object types whose result joins name this property as the left side.
                // Properties with none are skipped.
                var roList = ri.ReferencedObjects.Where(ro => ro.ResultPropertyJoins.FirstOrDefault(rpj => rpj.LeftPropertyName == Metadata.Name) != null).ToList();
                if (roList.Count == 0)
                {
                    continue;
                }
                var srcRefs = await prop.GetSafeReferencesAsync().ConfigureAwait(false);
                if (srcRefs == null)
                {
                    continue;
                }
                foreach (var r in srcRefs)
                {
                    if (r.DataItem == null)
                    {
                        continue;
                    }
                    var ro = roList.FirstOrDefault((o) => o.ObjectName == r.DataItem.ObjectName);
                    string rpn = ro?.ResultPropertyJoins.FirstOrDefault(rpj => rpj.LeftPropertyName == Metadata.Name)?.RightPropertyName;
                    if (rpn == null)
                    {
                        continue;
                    }
                    var srcProp = r.DataItem.GetProperty(rpn, false);
                    if (srcProp == null)
                    {
                        continue;
                    }
                    // Relinks before reading the value, so later changes of that source keep
                    // flowing into this pure-virtual property even when the current value is null.
                    LookupResultValues_Reset();
                    LookupResultValues_Register(srcProp);
                    var val = await srcProp.GetValueAsync().ConfigureAwait(false);
                    if (val == null)
                    {
                        return false;
                    }
                    await srcProp.CopyValueToAsync(this, ctx).ConfigureAwait(false);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Refreshes the properties filled from this reference's result joins. Referenced object
        /// types with no resolved item get their target properties cleared, but only when editing
        /// or for pure-virtual targets, so stored values of a persisted item are not wiped. Each
        /// resolved item then copies its right properties into the left ones. The first item naming
        /// a given left property wins.
        /// </summary>
        private async Task UpdateLookupResultValuesAsync(bool isEditing, ChangeContext ctx = null)
        {
            if (DataItem == null)
            {
                return;
            }
            var ri = Metadata.ReferenceInfo;
            if (ri != null && ri.HasResultProperties)
            {
                List<DataItem> data = new List<DataItem>();
                var usedObjects = new List<string>();

                var refs = await GetSafeReferencesAsync().ConfigureAwait(false);
                foreach (var r in refs)
                {
                    // Items that cannot be loaded are skipped. Their object type may then count as
                    // unused, which clears its targets below.
                    var item = await r.GetDataItemAsync(DataItem.MobileHost).ConfigureAwait(false);
                    if (item != null)
                    {
                        data.Add(item);
                        if (!usedObjects.Contains(item.ObjectName))
                        {
                            usedObjects.Add(item.ObjectName);
                        }
                    }
                }
                foreach (var ro in ri.ReferencedObjects)
                {
                    if (!usedObjects.Contains(ro.ObjectName))
                    {
                        foreach (var rpj in ro.ResultPropertyJoins)
                        {
                            var prop = DataItem.GetProperty(rpj.LeftPropertyName, false);
                            if (prop != null)
                            {
                                if (isEditing || prop.Metadata.IsPureVirtual)
                                {
                                    await prop.SetValueAsync(null).ConfigureAwait(false);
                                }
                            }
                        }
                    }
                }

                var usedLeftProperties = new List<string>();
                foreach (var di in data)
                {
                    var ro = ri.ReferencedObjects.FirstOrDefault((item) => { return item.ObjectName == di.ObjectName; });
                    if (ro != null)
                    {
                        foreach (var rpj in ro.ResultPropertyJoins)
                        {
                            if (!usedLeftProperties.Contains(rpj.LeftPropertyName))
                            {
                                usedLeftProperties.Add(rpj.LeftPropertyName);

                                var prop = DataItem.GetProperty(rpj.LeftPropertyName, false);
                                if (prop != null)
                                {
                        	        // Targets are written while editing, when they are pure
                        	        // virtual, or when the owning item is not yet persisted.
                        	        // Persisted, non-edited items keep their stored copies.
                        	        if (isEditing || prop.Metadata.IsPureVirtual || !DataItem.IsPersistent)
                        	        {
		                                var propRight = di.GetProperty(rpj.RightPropertyName, false);
		                                if (propRight != null)
		                                {
		                                    prop.LookupResultValues_Reset();
                                            prop.LookupResultValues_Register(propRight);
		                                    // Copying only when the values differ avoids a
		                                    // value-changed cascade on every refresh.
		                                    if (!await propRight.ValueEqualsAsync(prop).ConfigureAwait(false))
		                                    {
		                                        await propRight.CopyValueToAsync(prop, ctx).ConfigureAwait(false);
		                                    }
		                                }
		                            }
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region IsValidCalculatedValue
        /// <summary>
        /// The explicit flag wins; otherwise a persistent, initialized value counts as valid. A
        /// valid value also expires: with ExpirationTimeout 5000, _validTime is set 50,000,000
        /// ticks (5 s) ahead, and after that the getter returns false although the flag stays true.
        /// The setter only starts the bindable-validity check when the flag actually changed.
        /// </summary>
        public bool IsValidCalculatedValue
        {
            get
            {
                bool value = _isValidCalculatedValue ?? (Metadata.IsPersistent && InternalValueInitialized);
                if (value && _validTime > 0)
                {
                    if (DateTime.UtcNow.Ticks > _validTime)
                        value = false;
                }
                return value;
            }
            private set
            {
                if (SetIsValidCalculatedValueSimple(value))
                {
                    CalcIsValidCalculatedBindableValueExecute();
                }
            }
        }
        /// <summary>
        /// Making the value valid restarts the expiry window and the auto-refresh timer even when
        /// the flag was already true. Returns whether the flag itself changed, so callers can
        /// decide whether dependents must be re-evaluated.
        /// </summary>
        bool SetIsValidCalculatedValueSimple(bool value)
        {
            if (value)
            {
                if (Metadata.ExpirationTimeout > 0)
                {
                    // ExpirationTimeout is multiplied by 10,000 ticks, the number in one
                    // millisecond, so the timeout is read as milliseconds.
                    _validTime = DateTime.UtcNow.Ticks + (Metadata.ExpirationTimeout) * 10000;
                }
                if (Metadata.IsCalculated && Metadata.IsVirtual)
                {
                    // Auto-refresh applies only to calculated virtual properties on items with
                    // client logic. The interval is in seconds, and when it elapses the value is
                    // invalidated, so the next read recalculates it.
                    var autoRefresh = Metadata.CalculationDefinition.AutoRefreshInterval;
                    if (autoRefresh > 0)
                    {
                        if (DataItem.IsClientLogicEnabled)
                        {
                            if (_dtaRefresh == null)
                            {
                                _dtaRefresh = new DelayedTaskAggregator(TimeSpan.FromSeconds(autoRefresh), () => InvalidateCalculatedValue());
                            }
                            _dtaRefresh.Execute();
                        }
                    }
                }
            }
            if (_isValidCalculatedValue != value)
            {
                _isValidCalculatedValue = value;
                var tc = TraceCalculations;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Column names match the order of the values produced by GetDebugStatus, so the two can be
        /// printed as a header and rows.
        /// </summary>
        public static string GetDebugStatusHeader()
        {
            return "IsValidCalculatedValue (internal), IsValidCalculatedAggregate, IsPersistent, UsesBindeableValue";
        }
        public string GetDebugStatus()
        {
            return $"{IsValidCalculatedValue} ({_isValidCalculatedValue}), {IsValidCalculatedAggregate}, {Metadata.IsPersistent}, {UsesBindeableValue}";
        }
        /// <summary>
        /// Setting this, to either value, also marks the calculated value valid and restarts its
        /// expiry. The bindable flag is recomputed when either of the two flags changed.
        /// SafeSetIsValidCalculatedValue relies on this to validate both at once.
        /// </summary>
        public bool IsValidCalculatedAggregate
        {
            get
            {
                return _isValidCalculatedAggregate;
            }
            internal set
            {
                bool changed = SetIsValidCalculatedAggregateSimple(value);
                if (SetIsValidCalculatedValueSimple(true))
                {
                    changed = true;
                }
                if (changed)
                {
                    CalcIsValidCalculatedBindableValueExecute();
                }
            }
        }
        /// <summary>
        /// Returns whether the stored flag changed. The caller uses the result to avoid re-running
        /// the bindable check when nothing moved.
        /// </summary>
        bool SetIsValidCalculatedAggregateSimple(bool value)
        {
            if (_isValidCalculatedAggregate != value)
            {
                _isValidCalculatedAggregate = value;
                var tc = TraceCalculations;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Bindable validity is what views and dependent calculations watch; changes raise
        /// PropertyChanged with this name. After Dispose the getter reports true and the setter
        /// ignores false, so a disposed property never holds dependents invalid.
        /// </summary>
        public bool IsValidCalculatedBindableValue
        {
            get
            {
                if (_isDisposed)
                {
                    return true;
                }
                return _isValidCalculatedBindableValue ?? Metadata.IsPersistent;
            }
            private set
            {
                if (_isDisposed && !value)
                {
                    return;
                }
                if (_isValidCalculatedBindableValue == value)
                {
                    return;
                }
                _isValidCalculatedBindableValue = value;
                var tc = TraceCalculations;
                OnPropertyChanged(nameof(IsValidCalculatedBindableValue));
            }
        }
        /// <summary>
        /// Async void so it can be called from synchronous code. It awaits the debouncer's
        /// WhenIsReadyAsync, when one exists, before writing, and shows any exception through the
        /// host because none can reach the caller.
        /// </summary>
        public async void SetIsValidCalculatedBindableValue(bool value)
        {
            try
            {
                var dtaCalc = _dtaCalcIsValidCalculatedBindableValue;
                if (dtaCalc != null)
                {
                    await dtaCalc.WhenIsReadyAsync().ConfigureAwait(false);
                }
                IsValidCalculatedBindableValue = value;
            }
            catch (Exception e)
            {
                DataItem.MobileHost.Task.ShowException(e);
            }
        }

        /// <summary>
        /// Computes full bindable validity under the item's calculation lock. Local validity comes
        /// first. Unless this property already triggers the current chain, calculated sources and
        /// aggregate children are checked with a context that names this property, which stops
        /// recursion back into it; any invalid one makes this invalid. If this property was locally
        /// invalid but every source is valid, a background recalculation of its value is started.
        /// </summary>
        private bool CalcIsValidCalculatedBindableValue(ChangeContext ctx = null)
        {
            var tc = TraceCalculations;
            lock (DataItem.CalculationsSyncRoot)
            {
                tc = TraceCalculations;
                bool ok = CalcIsValidCalculatedBindableValueLocal(ctx);
                bool old = ok;
                if (ctx?.GetIsTriggeringProperty(this) != true)
                {
                    var ctxClone = new ChangeContext(ctx);
                    ctxClone.AddTriggeringProperty(this);
                    // The local result is passed on, so sources are asked to recalculate their
                    // bindable value only when this property is itself locally valid.
                    bool isIVCBV = GetIsValidCalculatedBindableValueAndInvoke(SourcePropertiesForIsValidCalculatedBindableValue, this, ctxClone, ok);
                    if (isIVCBV)
                    {
                        var ass = _aggregateSubscriptions;
                        if (ass != null)
                        {
                            isIVCBV = ass.GetIsValidCalculatedBindableValueAndInvoke(ok);
                        }
                    }
                    if (!isIVCBV)
                    {
                        ok = false;
                    }
                    IsValidCalculatedBindableValue = ok;
                    // Locally invalid with valid sources means only this property is stale. The
                    // background recalculation later sets the flag through
                    // SetCalculatedValueAsync.
                    if (!old && isIVCBV && UsesBindeableValue)
                    {
                        CalcBindableValue(null);
                    }
                }
                else
                {
                    // This property already triggers the chain, so sources are not re-checked;
                    // that would only loop back here.
                    IsValidCalculatedBindableValue = ok;
                }
                tc = TraceCalculations;
                return ok;
            }
        }
        /// <summary>
        /// Valid when the calculated value is current, or when this property is the one triggering
        /// the chain, and in both cases also only when the aggregate flag is valid.
        /// </summary>
        private bool CalcIsValidCalculatedBindableValueLocal(ChangeContext ctx = null)
        {
            bool isValid = IsValidCalculatedValue || (ctx?.GetIsTriggeringProperty(this) ?? false);
            if (isValid)
            {
                isValid = IsValidCalculatedAggregate;
            }
            var tc = TraceCalculations;
            return isValid;
        }

        /// <summary>
        /// A null list means no sources and counts as valid. Every child whose bindable flag is
        /// false is re-evaluated when a context is given. Children still invalid get a background
        /// recalculation when requested, and make the result false. The loop does not stop at the
        /// first invalid child, so each of them gets its recalculation started.
        /// </summary>
        internal static bool GetIsValidCalculatedBindableValueAndInvoke(List<DataItemProperty> list, DataItemProperty source = null, ChangeContext ctx = null, bool calcInvalidBindableValue = true)
        {
            if (list == null)
            {
                return true;
            }
            bool isValid = true;
            foreach (var propChild in list)
            {
                if (!propChild.IsValidCalculatedBindableValue)
                {
                    bool isIVCBV = false;
                    if (ctx != null)
                    {
                        isIVCBV = propChild.CalcIsValidCalculatedBindableValue(ctx);
                    }
                    if (!isIVCBV)
                    {
                        if (calcInvalidBindableValue)
                        {
                            propChild.CalcBindableValue(ctx);
                        }
                        var tc = TraceCalculations;
                        isValid = false;
                    }
                }
            }
            return isValid;
        }
        /// <summary>
        /// Calculated properties of the same item named as reactive sources of this one's
        /// calculation. It stays null when there are none.
        /// </summary>
        public List<DataItemProperty> SourcePropertiesForIsValidCalculatedBindableValue { get; private set; }
        /// <summary>
        /// For calculated properties the flag drops to false at once when the property is locally
        /// invalid, so views show a pending state immediately. Turning back to true waits for the
        /// debounced full check, which includes the sources. Non-calculated properties simply
        /// mirror IsValidCalculatedValue.
        /// </summary>
        private void CalcIsValidCalculatedBindableValueExecute()
        {
            if (_isDisposed)
            {
                return;
            }
            if (Metadata.IsCalculated)
            {
                lock (DataItem.CalculationsSyncRoot)
                {
                    // LazyInitializer under the lock ensures one debouncer even when several
                    // threads invalidate at once.
                    LazyInitializer.EnsureInitialized(ref _dtaCalcIsValidCalculatedBindableValue, () =>
                    {
                        return new DelayedTaskAggregator(TimeSpan.FromMilliseconds(250), () => CalcIsValidCalculatedBindableValue(), "CalcIsValidCalculatedBindableValue");

                    });
                }
                var tc = TraceCalculations;
                bool isValueAvaliable = CalcIsValidCalculatedBindableValueLocal();
                tc = TraceCalculations;
                if (!isValueAvaliable)
                {
                    IsValidCalculatedBindableValue = false;
                }
                _dtaCalcIsValidCalculatedBindableValue.Execute();
            }
            else
            {
                IsValidCalculatedBindableValue = IsValidCalculatedValue;
            }
        }
        /// <summary>
        /// Wires this property to its calculated sources, once: a double-checked lock on
        /// CalculationsSyncRoot guards the source list. Each source's bindable-validity and value
        /// changes re-run this property's debounced check. Pure-calculated aggregates also get
        /// invalidated when the host's online state changes or a user signs in.
        /// </summary>
        internal void SubscribeToIsValidCalculatedBindableValue()
        {
            var propCalcDef = Metadata.CalculationDefinition;
            if (propCalcDef == null)
            {
                return;
            }
            string[] spl = propCalcDef.SourcePropertyNames;
            if (propCalcDef.IsReactive && spl != null && SourcePropertiesForIsValidCalculatedBindableValue == null)
            {
                lock (DataItem.CalculationsSyncRoot)
                {
                    if (SourcePropertiesForIsValidCalculatedBindableValue == null)
                    {
                        List<DataItemProperty> props = null;
                        foreach (var spn in spl)
                        {
                            // A property naming itself as a source would subscribe to its own
                            // changes, so it is skipped.
                            if (spn != Metadata.Name)
                            {
                                var prop = DataItem.GetProperty(spn, false);
                                if (prop != null && prop.Metadata.IsCalculated)
                                {
                                    if (props == null)
                                    {
                                        props = new List<DataItemProperty>();
                                    }
                                    props.Add(prop);
                                    prop.SubscribeToPropertyChanged(nameof(IsValidCalculatedBindableValue), CalcIsValidCalculatedBindableValueExecute).Stick(this);
                                    prop.SubscribeToValueChanged(CalcIsValidCalculatedBindableValueExecute).Stick(this);
                                }
                            }
                        }
                        // With no calculated sources the list stays null, so a later call scans
                        // the source names again.
                        if (props != null)
                        {
                            SourcePropertiesForIsValidCalculatedBindableValue = props;
                        }
                    }
                }
            }
            if (Metadata.IsPureCalculated && propCalcDef.IsAggregate)
            {
                var host = DataItem.MobileHost;
                if (host != null)
                {
                    // Host-level handlers reach the property through a weak reference, so the host
                    // subscriptions do not hold it strongly, and a collected property is silently
                    // skipped.
                    WeakReference<DataItemProperty> thisWeak = new WeakReference<DataItemProperty>(this);
                    // ReSharper disable once AccessToModifiedClosure
                    host.WhenIsOnlineChanged.Subscribe((o) =>
                    {
                        DataItemProperty dip;
                        if (thisWeak.TryGetTarget(out dip))
                        {
                            dip.InvalidateCalculatedValue();
                        }
                    }).Stick(this);
                    // ReSharper disable once AccessToModifiedClosure
                    host.WhenLogOnStateChanged.Subscribe(ls =>
                    {
                        if (ls == LogOnState.SignedIn)
                        {
                            DataItemProperty dip;
                            if (thisWeak.TryGetTarget(out dip))
                            {
                                dip.InvalidateCalculatedValue();
                            }
                        }
                    }).Stick(this);
                }
            }
        }
        /// <summary>
        /// Marks the value stale so the next read recalculates it. noBindingEvent skips the
        /// BindableValue notification when the caller recalculates right away. Ignored after
        /// Dispose.
        /// </summary>
        public void InvalidateCalculatedValue(bool noBindingEvent = false)
        {
            if (_isDisposed)
            {
                return;
            }
            var tc = TraceCalculations;
            IsValidCalculatedValue = false;
            if (!noBindingEvent)
            {
                OnPropertyChangedBindableValue();
            }
        }
        public MobileQuery AggregateCalculationQuery { get; set; }
        public SemaphoreSafe CalculateAggregateSemaphore
        {
            get
            {
                // Single-slot semaphore, created on first use. LazyInitializer guarantees every
                // caller gets the same instance even when the first accesses race.
                return LazyInitializer.EnsureInitialized(ref _calculateAggregateSemaphore, () => new SemaphoreSafe(1, 1));
            }
        }

        public IDataLoader DirectSource { get; set; }

        #endregion
        #region UpdateCalculatedValue
        /// <summary>
        /// Tells whether the stored value may be replaced by a calculation. It is true when nothing
        /// was stored yet, when the value is invalid or expired, or for object-based calculations
        /// that are not reactive, which are recomputed on every request. A valid persistent
        /// non-calculated value returns false, so BindableValue returns it directly and
        /// UpdateCalculatedValueAsync stops.
        /// </summary>
        private bool CanChangeCalculatedValue
        {
            get
            {
                // ReSharper disable once InvertIf
                if (!InternalValueInitialized)
                {
                    return true;
                }
                if (!IsValidCalculatedValue)
                {
                    return true;
                }
                var md = Metadata;
                if (md.IsCalculated)
                {
                    var cd = md.CalculationDefinition;
                    // ReSharper disable once InvertIf
                    if (cd.IsObject && !cd.IsReactive)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Main entry for filling or recalculating the value. An uninitialized value first gets its
        /// history-create default, then its configured default if not calculated, and is marked
        /// initialized even if no default applied, so defaults are not retried. Calculated values
        /// then recalculate, pure-virtual ones resolve a default with value-changed triggers off,
        /// and other values are simply confirmed valid.
        /// </summary>
        public async Task UpdateCalculatedValueAsync(string propertyNameTrigger = null, bool allowInvalidateCalculatedValue = true, bool force = false, ChangeContext ctx = null)
        {
            // Disposed properties and items are skipped, as are persistent properties of an
            // immutable item, which must keep their stored value.
            if (_isDisposed || DataItem.IsDisposed || DataItem.IsImmutable && Metadata.IsPersistent)
            {
                return;
            }
            var md = Metadata;
            if (!InternalValueInitialized)
            {
                if (!DataItem.IsFilterItem)
                {
                    var mo = DataItem.MobileObject;
                    if (mo != null)
                    {
                        await mo.HistoryCreateEventBinding.FillPropertyDefaultAsync(this).ConfigureAwait(false);
                    }
                }
                if (!InternalValueInitialized && !md.IsCalculated)
                {
                    await SetDefaultInternalValueAsync(ctx).ConfigureAwait(false);
                    if (!InternalValueInitialized)
                    {
                        InternalValueInitialized = true;
                    }
                }
            }
            if (!CanChangeCalculatedValue)
            {
                return;
            }
            if (md.IsCalculated)
            {
                // While the item suspends calculations the request is only recorded in
                // DelayedCalculation; the value stays invalid.
                if (DataItem.CalculationsSuspended)
                {
                    DelayedCalculation = true;
                    return;
                }
                var tc = TraceCalculations;
                // Overlapping calls are folded, except for aggregates on an item that is already
                // filled: there each call runs its own calculation.
                bool allowRecalc = !DataItem.IsFilled || !md.CalculationDefinition.IsAggregate;
                lock (_calcLock)
                {
                    _duringUpdateCalculatedValue++;
                    // Example: call A raises the counter to 1 and calculates; call B raises it to
                    // 2, sets _doRecalc, drops back to 1 and returns. A then sees _doRecalc,
                    // clears it and calculates once more. When B came from a read
                    // (allowInvalidateCalculatedValue false), no rerun is requested.
                    if (_duringUpdateCalculatedValue > 1)
                    {
                        if (allowRecalc)
                        {
                            if (allowInvalidateCalculatedValue)
                            {
                                _doRecalc = true;
                            }
                            _duringUpdateCalculatedValue--;
                            return;
                        }
                    }
                    _doRecalc = false;
                }
                try
                {
                    bool doIt = true;
                    while (doIt)
                    {
                        doIt = false;
                        await CalculateValueAsync(propertyNameTrigger, force, ctx).ConfigureAwait(false);
                        if (allowRecalc)
                        {
                            lock (_calcLock)
                            {
                                if (_doRecalc)
                                {
                                    doIt = true;
                                    _doRecalc = false;
                                    continue;
                                }
                            }
                        }
                    }
                    return;
                }
                catch (Exception e)
                {
                    // The wrapper adds the property's full name so failures in nested workflows
                    // show which calculation broke.
                    MobileException e2 = MobileException.CreateException("Update calculated value in property " + FullName, e);
                    Log.Debug(e2, "Exception");
                    throw e2;
                }
                finally
                {
                    lock (_calcLock)
                    {
                        _duringUpdateCalculatedValue--;
                    }
                }
            }
            if (md.IsPureVirtual)
            {
                if (DataItem.CalculationsSuspended)
                {
                    DelayedCalculation = true;
                    return;
                }
                var ctxClone = new ChangeContext(ctx)
                {
                    IsValueChangedTriggerEnabled = false
                };
                await SetDefaultValueForNotCalculatedPureVirtualAsync(ctxClone).ConfigureAwait(false);
            }
            else
            {
                SafeSetIsValidCalculatedValue();
            }
        }

        /// <summary>
        /// Runs one calculation. Object definitions execute their workflow when the item is
        /// virtual; or, on the server, when forced, the property is virtual or the item is being
        /// edited; or, on the client, when forced, the property is not persistent or the item is
        /// being edited. Otherwise a stored persistent value is kept. Aggregates are started
        /// separately. When neither path actually ran, the value is simply marked valid.
        /// </summary>
        [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
        private async Task CalculateValueAsync(string propertyNameTrigger, bool force, ChangeContext ctx)
        {
            var md = Metadata;
            bool setIsValid = true;
            if (DataItem?.MobileHost != null)
            {
                if (md.CalculationDefinition.IsObject)
                {
                    var content = md.CalculationDefinition.ValueFunction.GetContent(DataItem.IsClientLogicEnabled);
                    if (!string.IsNullOrEmpty(content))
                    {
                        if ((DataItem.MobileObject != null && DataItem.MobileObject.IsVirtual)
                        || (MobileAction.DefaultMobileHostSide == MobileHostSide.Server && (force || md.IsVirtual || DataItem.IsEditing))
                        || (MobileAction.DefaultMobileHostSide == MobileHostSide.Client && (force || !md.IsPersistent || DataItem.IsEditing)))
                        {
                            setIsValid = false;
                            var ctxClone = new ChangeContext(ctx);
                            ctxClone.AddTriggeringProperty(this);
                            // With UseDefaultIfSourceHasNullValue, any null reactive source
                            // replaces the workflow result with the configured default, checked
                            // both before and after running the workflow.
                            var ivns = await GetCalculatedIsSourceNullAsync(ctxClone).ConfigureAwait(false);
                            if (ivns)
                            {
                                await SetCalculatedDefaultAsync(ctxClone).ConfigureAwait(false);
                            }
                            else
                            {
                                object newValue = null;
                                try
                                {
                                    // The workflow gets the name of the property whose change
                                    // caused this recalculation under "pn".
                                    newValue = await DataItem.ExecuteWorkflowAsync(content, new Dictionary<string, object>
                                    {
                                        {
                                            "pn", propertyNameTrigger
                                        }
                                    }, ctxClone).ConfigureAwait(false);
                                    ivns = await GetCalculatedIsSourceNullAsync(ctxClone).ConfigureAwait(false);
                                    if (ivns)
                                    {
                                        await SetCalculatedDefaultAsync(ctxClone).ConfigureAwait(false);
                                    }
                                }
                                catch
                                {
                                    // A workflow failure is absorbed when a source has become
                                    // null, since the default is used anyway; any other failure
                                    // propagates.
                                    ivns = await GetCalculatedIsSourceNullAsync(ctxClone).ConfigureAwait(false);
                                    if (ivns)
                                    {
                                        await SetCalculatedDefaultAsync(ctxClone).ConfigureAwait(false);
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }
                                if (!ivns)
                                {
                                    // A null result with IgnoreNullValue keeps the previous value
                                    // but marks it valid, so a reactive source that is temporarily
                                    // empty does not clear it.
                                    if (newValue == null && md.CalculationDefinition.IsReactive && md.CalculationDefinition.IgnoreNullValue)
                                    {
                                        SafeSetIsValidCalculatedValue();
                                    }
                                    else
                                    {
                                        await SetCalculatedValueAsync(newValue, ctxClone).ConfigureAwait(false);
                                    }
                                }
                            }
                        }
                    }
                }
                if (md.CalculationDefinition.IsAggregate && DataItem.IsClientLogicEnabled)
                {
                    var di = DataItem;
                    // An item that is not yet initialized and filled leaves the aggregate invalid,
                    // so a later read tries again.
                    if (di.IsInitializedAndFilled)
                    {
                        var np = di.MobileObject.GetNavigationPath(md.CalculationDefinition.AggregatePath);
                        if (np != null)
                        {
                            setIsValid = false;
                            IsValidCalculatedValue = true; // Important: to prevent calculation loop !
                            di.CalculateAggregate(np, this, force);
                        }
                    }
                    else
                    {
                        setIsValid = false;
                    }
                }
            }
            if (setIsValid)
            {
                SafeSetIsValidCalculatedValue();
            }
        }

        /// <summary>
        /// The default is applied through the edit wrapper, so a persistent value on the client is
        /// saved like any calculated result.
        /// </summary>
        private async Task SetCalculatedDefaultAsync(ChangeContext ctx)
        {
            await SetCalculatedValueAsync(() => SetDefaultValueAsync(true, ctx)).ConfigureAwait(false);
        }
        /// <summary>
        /// True when the definition is reactive, uses defaults for null sources, and at least one
        /// named source exists and reads null. Each source is read without waiting for its own
        /// calculation, and unknown names are ignored.
        /// </summary>
        private async Task<bool> GetCalculatedIsSourceNullAsync(ChangeContext ctx)
        {
            var md = Metadata;
            bool isSourceNull = false;
            if (md.CalculationDefinition.IsReactive && md.CalculationDefinition.UseDefaultIfSourceHasNullValue)
            {
                var spl = md.CalculationDefinition.SourcePropertyNames;
                if (spl != null)
                {
                    foreach (var s in spl)
                    {
                        var prop = DataItem.GetProperty(s, false);
                        if ((prop != null) && await prop.GetValueAsync(ctx, false).ConfigureAwait(false) == null)
                        {
                            isSourceNull = true;
                        }
                    }
                }
            }
            return isSourceNull;
        }

        /// <summary>
        /// The result is converted with auto-repair, then written only when it differs from the
        /// stored value; an equal result just marks the value initialized and valid. The bindable
        /// flag is set true in both cases, ending the pending state that views show.
        /// </summary>
        public async Task SetCalculatedValueAsync(object newValue, ChangeContext ctx = null)
        {
            object genericValue = await ConvertToGenericValueAsync(newValue, true).ConfigureAwait(false);
            if (!await GetIsEqualToGenericValueAsync(genericValue).ConfigureAwait(false))
            {
                await SetCalculatedValueAsync(async () => await SetValueAsync(genericValue, ctx).ConfigureAwait(false)).ConfigureAwait(false);
            }
            else
            {
                InternalValueInitialized = true;
                SafeSetIsValidCalculatedValue();
            }
            SetIsValidCalculatedBindableValue(true);
        }
        /// <summary>
        /// On the client, a persistent property of a persisted item that is not already being
        /// edited gets its own edit session, so the new value is saved. A failed write cancels the
        /// edit. A failed save also cancels and rethrows. An item disposed meanwhile is tolerated
        /// silently.
        /// </summary>
        internal async Task SetCalculatedValueAsync(Func<Task> setAction)
        {
            var di = DataItem;
            if (!di.IsDisposed)
            {
                bool doEdit = (MobileAction.DefaultMobileHostSide == MobileHostSide.Client) && di.IsPersistent && Metadata.IsPersistent && !di.IsEditing && di.MobileHost != null;
                try
                {
                    if (doEdit)
                    {
                        await di.BeginEditAsync(true).ConfigureAwait(false);
                    }
                    bool commitEdit = false;
                    try
                    {
                        await setAction().ConfigureAwait(false);
                        commitEdit = true;
                    }
                    finally
                    {
                        if (doEdit)
                        {
                            // The two-second synchronization delay is set before committing,
                            // whether or not the write succeeded.
                            di.SetSynchronizationDelay(TimeSpan.FromSeconds(2));
                            if (commitEdit)
                            {
                                try
                                {
                                    await di.EndEditAsync().ConfigureAwait(false);
                                }
                                catch
                                {
                                    await di.CancelEditAsync().ConfigureAwait(false);
                                    throw;
                                }
                            }
                            else
                            {
                                await di.CancelEditAsync().ConfigureAwait(false);
                            }
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
        #endregion
        #region Metadata

        public bool GetUseQueryAggregate()
        {
            return DataItem.MobileObject.GetUseQueryAggregate(DataItem.MobileHost.Application, Metadata.CalculationDefinition);
        }

        public DataItem DataItem { get; set; }
        public MobileObjectProperty Metadata { get; set; }
        #endregion
        #region SerializedValue
        /// <summary>
        /// Compares serialized forms, which also triggers calculation of the current value, and
        /// writes only on a difference. Trace logging hides values of secure text types and cuts
        /// long values to LogMaxValueLength.
        /// </summary>
        public async Task SetSerializedValueAsync(string value)
        {
            if (DataItem.IsImmutable && Metadata.IsPersistent)
            {
                return;
            }
            var seriVal = await GetSerializedValueAsync().ConfigureAwait(false);
            if (seriVal != value)
            {
                if (Log.IsTraceEnabled)
                {
                    if (Metadata.TypeInfoAsText != null && Metadata.TypeInfoAsText.IsSecure)
                    {
                        Log.Trace("Set SerializedValue {0} = ****** (old: ******)", Metadata.Name);
                    }
                    else
                    {
                        string newStr = value;
                        var xString = newStr;
                        if (xString?.Length > LogMaxValueLength)
                        {
                            newStr = xString.Substring(0, LogMaxValueLength) + "…";
                        }
                        string oldStr = seriVal;
                        var xString1 = oldStr;
                        if (xString1?.Length > LogMaxValueLength)
                        {
                            oldStr = xString1.Substring(0, LogMaxValueLength) + "…";
                        }
                        Log.Trace("Set SerializedValue {0} = {1} (old: {2})", Metadata.Name, newStr, oldStr);
                    }
                }
                await SetSerializedValueInternalAsync(value).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Writes the deserialized value straight into internal storage: no validation, triggers or
        /// edit handling. References are rebuilt only when a reference collection already exists.
        /// </summary>
        internal async Task SetSerializedValueInternalAsync(string value)
        {
            SetInternalValue(Metadata.DeserializeValue(value));
            if (HasCalculatedReferences)
            {
                await CalculateReferencesFromValueAsync().ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Reading through GetInternalValueAsync with triggering on means the serialized form
        /// always reflects a freshly calculated or defaulted value.
        /// </summary>
        public async Task<string> GetSerializedValueAsync(ChangeContext ctx = null)
        {
            MobileObjectProperty pi = Metadata;
            object val = await GetInternalValueAsync(true, ctx).ConfigureAwait(false);
            return pi.SerializeValue(val);
        }
        #endregion
        #region InternalValue
        /// <summary>
        /// Set by every store of a value, and by UpdateCalculatedValueAsync even when no default
        /// applied, so "initialized" can mean "initialized to nothing".
        /// </summary>
        internal bool InternalValueInitialized { get; set; }

        /// <summary>
        /// The setter applies decimal correction and marks the value valid, but bypasses
        /// conversion, comparison and all change triggers.
        /// </summary>
        internal object InternalValue
        {
            get { return _internalValue; }
            set
            {
                SetInternalValueWithCorrection(value, true);
            }
        }
        /// <summary>
        /// Persistent properties of an immutable item are left untouched. Trace logging masks
        /// secure text and cuts long values before the value is stored.
        /// </summary>
        void SetInternalValueWithCorrection(object value, bool signalIsValid = true)
        {
            if (DataItem.IsImmutable && Metadata.IsPersistent)
            {
                return;
            }
            if (Log.IsTraceEnabled)
            {
                var mdType = Metadata.TypeInfoAsText;
                if (mdType != null && mdType.IsSecure)
                {
                    DataItemProperty.Log.Trace("Set InternalValue {0} = ****** (old: ******)", Metadata.Name);
                }
                else
                {
                    string newStr = value?.ToString();
                    var xString = newStr;
                    if (xString?.Length > LogMaxValueLength)
                    {
                        newStr = xString.Substring(0, LogMaxValueLength) + "…";
                    }
                    string oldStr = _internalValue?.ToString();
                    var xString1 = oldStr;
                    if (xString1?.Length > LogMaxValueLength)
                    {
                        oldStr = xString1.Substring(0, LogMaxValueLength) + "…";
                    }
                    DataItemProperty.Log.Trace("Set InternalValue {0} = {1} (old: {2})", Metadata.Name, newStr, oldStr);
                }
            }
            if (value is decimal)
            {
                decimal val = (decimal)value;
                var md = Metadata.TypeInfoAsDecimal;
                if (md != null)
                {
                    decimal valCorr = md.Normalize(val);
                    // Decimal equality ignores scale, so 1.5m equals 1.50m and the normalized
                    // representation is taken. A numerically different result from Normalize is
                    // discarded, and the value is kept as given.
                    if (val == valCorr)
                    {
                        val = valCorr;
                    }
                }
                SetInternalValue(val, signalIsValid);
            }
            else
            {
                SetInternalValue(value, signalIsValid);
            }
        }
        /// <summary>
        /// Raw store with no conversion or comparison. signalIsValid false leaves the validity
        /// flags untouched, which initial values need so a calculation is still run afterwards.
        /// </summary>
        internal void SetInternalValue(object value, bool signalIsValid = true)
        {
            _internalValue = value;
            InternalValueInitialized = true;
            if (signalIsValid)
            {
                SafeSetIsValidCalculatedValue();
            }
            // The item and any BindableValue listeners are told about the new value after the
            // validity flags are settled, so listeners see a consistent state.
            UpdateBindingDestination();
        }
        /// <summary>
        /// Going through the IsValidCalculatedAggregate setter marks both the aggregate and the
        /// calculated value valid, and re-evaluates bindable validity when either changed.
        /// </summary>
        void SafeSetIsValidCalculatedValue()
        {
            IsValidCalculatedAggregate = true;
        }
        /// <summary>
        /// With triggerCalc the value is first recalculated if stale, using an async-trigger
        /// context and without asking overlapping calls to rerun. A null result of a pure-virtual
        /// property with a default then fills that default, unless the value is already valid or
        /// calculations are suspended.
        /// </summary>
        internal async Task<object> GetInternalValueAsync(bool triggerCalc = false, ChangeContext ctx = null)
        {
            if (triggerCalc)
            {
                var ctxClone = new ChangeContext(ctx)
                {
                    UseAsyncTrigger = true
                };
                await UpdateCalculatedValueAsync(null, false, false, ctxClone).ConfigureAwait(false);
            }
            if (_internalValue != null)
            {
                return _internalValue;
            }
            // ReSharper disable once InvertIf
            if (triggerCalc && Metadata.IsPureVirtualDefault)
            {
                if (IsValidCalculatedValue)
                {
                    return _internalValue;
                }
                if (DataItem.CalculationsSuspended)
                {
                    DelayedCalculation = true;
                    return _internalValue;
                }
                await SetDefaultValueForNotCalculatedPureVirtualAsync(ctx).ConfigureAwait(false);
            }
            return _internalValue;
        }

        /// <summary>
        /// Shared by every property as the context for cache-driven triggers.
        /// ValueChangedTriggerAsync only reads it and adds names to its own copy, so the shared
        /// name lists stay empty.
        /// </summary>
        static ChangeContext _ctxLocalCache = new ChangeContext { IsFromLocalCache = true };

        /// <summary>
        /// Loads a value from the local cache without validation or triggers, and rebuilds
        /// references without resolving them. Returns null when nothing changed. For updates the
        /// returned token carries the value-changed trigger, to be run once the caller is ready.
        /// </summary>
        public async Task<ChangeToken> SetCachedInternalValueAsync(object value, bool isUpdate)
        {
            bool changed = await SetInternalValueAsync(value).ConfigureAwait(false);
            await SetInternalValuePostResetReferencesAsync(value, changed, false).ConfigureAwait(false);
            if (changed)
            {
                var token = new ChangeToken();
                if (isUpdate)
                {
                    token.DelayedActionAsync = () => ValueChangedTriggerAsync(value, _ctxLocalCache);
                }
                return token;
            }
            return null;
        }

        /// <summary>
        /// With waitForCalculation a calculated property waits up to 10 seconds for the item's
        /// pending calculations of this property. A timeout or failure is only logged, and the
        /// value is then read again.
        /// </summary>
        public async Task<object> GetValueAsync(ChangeContext ctx = null, bool waitForCalculation = false)
        {
            object val = await GetInternalValueAsync(true, ctx).ConfigureAwait(false);
            if (waitForCalculation && Metadata.IsCalculated)
            {
                try
                {
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                    {
                        await DataItem.WaitForCalculationsAsync(cts.Token, new List<string> { Metadata.Name }).ConfigureAwait(false);
                    }
                }
                catch (Exception e)
                {
                    Log.Warn(e, "ValidateIsRequired.WaitForCalculations");
                }
                val = await GetInternalValueAsync(true, ctx).ConfigureAwait(false);
            }

            return val;
        }

        /// <summary>
        /// The message names the requested type, adding the declared type only when the two differ,
        /// and appends the conversion error when one is given.
        /// </summary>
        MobileException CreateConvertException(MobileObjectType pt, object val = null, string error = null)
        {
            string newStr = "";
            if (Metadata.Type != pt)
            {
                newStr = $" of type '{Metadata.Type}'";
            }
            string str = $"Cannot convert '{val ?? "(null)"}' to type '{pt}' (property.get '{DataItem.ObjectName}'.'{Metadata.Name}'{newStr}).";
            if (!string.IsNullOrEmpty(error))
            {
                str = str + " " + error;
            }
            return MobileException.CreateError(str);
        }
        /// <summary>
        /// Adapts a synchronous converter to the async overload so both kinds share one null and
        /// type handling.
        /// </summary>
        Task<T?> GetNullableStructValueAsync<T>(MobileObjectType pt, Func<object, object> convFunc, bool useInternalValue = false) where T : struct
        {
            return GetNullableStructValueAsync<T>(pt, (v) => Task.FromResult<object>(convFunc(v)), useInternalValue);
        }

        /// <summary>
        /// Null stays null and a value already of type T is returned as is. Otherwise the converter
        /// runs, and its exceptions and non-T results both become conversion errors.
        /// useInternalValue reads the stored value without triggering calculation.
        /// </summary>
        async Task<T?> GetNullableStructValueAsync<T>(MobileObjectType pt, Func<object, Task<object>> convFuncAsync, bool useInternalValue = false) where T : struct
        {
            object val = useInternalValue ? InternalValue : await GetValueAsync().ConfigureAwait(false);
            if (val == null)
            {
                return null;
            }
            if (val is T)
            {
                return (T)val;
            }
            try
            {
                val = await convFuncAsync(val).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                throw CreateConvertException(pt, val, e.Message);
            }
            if (val is T)
            {
                return (T)val;
            }
            throw CreateConvertException(pt, val);
        }
        /// <summary>
        /// Turns the nullable getter into a strict one: a null value becomes a conversion error
        /// instead of a default.
        /// </summary>
        async Task<T> GetStructValueAsync<T>(MobileObjectType pt, Func<Task<T?>> getNullableStructValueFunc) where T : struct
        {
            var val = await getNullableStructValueFunc().ConfigureAwait(false);
            if (val != null)
            {
                return (T)val;
            }
            throw CreateConvertException(pt);
        }

        public Task<Guid?> GetNullableGuidAsync()
        {
            // Non-Guid values are parsed from their string form, so a stored text such as a
            // hyphenated Guid string converts.
            return GetNullableStructValueAsync<Guid>(MobileObjectType.Guid, (v) => Guid.Parse(v.ToString()));
        }

        public async Task<Guid> GetGuidAsync()
        {
            return await GetStructValueAsync(MobileObjectType.Guid, GetNullableGuidAsync).ConfigureAwait(false);
        }

        public Task<int?> GetNullableIntegerAsync()
        {
            // Convert.ToInt32 rounds fractional numbers to the nearest even integer, so a stored
            // 2.5 reads as 2 and 3.5 as 4.
            return GetNullableStructValueAsync<int>(MobileObjectType.Integer, (v) => Convert.ToInt32(v));
        }

        public async Task<int> GetIntegerAsync()
        {
            return await GetStructValueAsync(MobileObjectType.Integer, GetNullableIntegerAsync).ConfigureAwait(false);
        }

        public Task<long?> GetNullableLongIntegerAsync()
        {
            return GetNullableStructValueAsync<long>(MobileObjectType.LongInteger, (v) => Convert.ToInt64(v));
        }
        public async Task<long> GetLongIntegerAsync()
        {
            return await GetStructValueAsync(MobileObjectType.LongInteger, GetNullableLongIntegerAsync).ConfigureAwait(false);
        }
        public Task<DateTime?> GetNullableDateTimeAsync()
        {
            // DateTime.Parse uses the current culture, unlike the double and decimal getters,
            // which parse with the invariant culture.
            return GetNullableStructValueAsync<DateTime>(MobileObjectType.DateTime, (v) => DateTime.Parse(v.ToString()));
        }
        public async Task<DateTime> GetDateTimeAsync()
        {
            return await GetStructValueAsync(MobileObjectType.DateTime, GetNullableDateTimeAsync).ConfigureAwait(false);
        }
        public Task<double?> GetNullableDoubleAsync(bool useInternalValue = false)
        {
            return GetNullableStructValueAsync<double>(MobileObjectType.Double, (v) => double.Parse(v.ToString(), CultureInfo.InvariantCulture), useInternalValue);
        }
        public async Task<double> GetDoubleAsync()
        {
            return await GetStructValueAsync(MobileObjectType.Double, () => GetNullableDoubleAsync()).ConfigureAwait(false);
        }
        public Task<decimal?> GetNullableDecimalAsync(bool useInternalValue = false)
        {
            return GetNullableStructValueAsync<decimal>(MobileObjectType.Decimal, (v) => decimal.Parse(v.ToString(), CultureInfo.InvariantCulture), useInternalValue);
        }
        public async Task<decimal> GetDecimalAsync()
        {
            return await GetStructValueAsync(MobileObjectType.Decimal, () => GetNullableDecimalAsync()).ConfigureAwait(false);
        }
        public Task<TimeSpan?> GetNullableTimeAsync()
        {
            // The metadata converter is tried first, for example to interpret numbers in the
            // property's time unit; only when it yields nothing is the text parsed with
            // TimeSpan.Parse.
            return GetNullableStructValueAsync<TimeSpan>(MobileObjectType.Time, async (v) => { var ts = await Metadata.ConvertToTimeSpanAsync(DataItem, v).ConfigureAwait(false); return ts != null ? (object)ts.Value : TimeSpan.Parse(v.ToString()); }, false);
        }

        public async Task<TimeSpan> GetTimeAsync()
        {
            return await GetStructValueAsync<TimeSpan>(MobileObjectType.Time, GetNullableTimeAsync).ConfigureAwait(false);
        }
        public Task<bool?> GetNullableBooleanAsync()
        {
            return GetNullableStructValueAsync<bool>(MobileObjectType.Boolean, (v) => MobileObjectProperty.Conv_String2Boolean(v.ToString()), false);
        }

        public async Task<bool> GetBooleanAsync()
        {
            return await GetStructValueAsync<bool>(MobileObjectType.Boolean, GetNullableBooleanAsync).ConfigureAwait(false);
        }
        /// <summary>
        /// Non-string values are returned in their serialized form rather than through ToString.
        /// </summary>
        public async Task<string> GetStringAsync()
        {
            object val = await GetValueAsync().ConfigureAwait(false);
            if (val == null)
            {
                return null;
            }
            if (val is string)
            {
                return (string)val;
            }
            return await GetSerializedValueAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// Only a byte array is accepted; any other non-null value is a conversion error.
        /// </summary>
        public async Task<byte[]> GetBinaryAsync()
        {
            object val = await GetValueAsync().ConfigureAwait(false);
            if (val == null)
            {
                return null;
            }
            if (val is byte[])
            {
                return (byte[])val;
            }
            throw CreateConvertException(MobileObjectType.Binary, val);
        }
        private object _internalValue;
        #endregion
        #region BindablePicklist
        /// <summary>
        /// View model of a picklist editor. Options come from PicklistInfo, filtered by their
        /// visibility and selectable criteria. Selection follows the property in both directions:
        /// value changes re-run InitFromValue, a single-select SelectedItem writes the option's
        /// deserialized value, and in multi-select mode every IsSelected change rebuilds a
        /// separated value string.
        /// </summary>
        public class BindablePicklist : ViewModelBase, IDisposable
        {
            /// <summary>
            /// Construction is asynchronous because option criteria are resolved against the data
            /// item.
            /// </summary>
            public static async Task<BindablePicklist> CreateAsync(DataItemProperty dip)
            {
                var pvm = new BindablePicklist();
                await pvm.InitAsync(dip);
                return pvm;
            }

            private async Task InitAsync(DataItemProperty dip)
            {
                _dip = dip;
                _mh = dip.DataItem.MobileHost;
                var pi = dip.Metadata.PicklistInfo;
                _isMultiSelect = pi.IsMultiSelect;
                foreach (var po in pi.Options)
                {
                    bool ok = true;
                    if (po.VisibilityCriteria != null)
                    {
                        ok = await po.VisibilityCriteria.ResolveAsync(dip.DataItem).ConfigureAwait(false);
                    }
                    if (ok && po.SelectableCriteria != null)
                    {
                        ok = await po.SelectableCriteria.ResolveAsync(dip.DataItem).ConfigureAwait(false);
                    }
                    if (ok)
                    {
                        var i = new Item(this, po, _mh);
                        _lista.Add(i);
                    }
                }
                // Sorted by translated display name with ordinal comparison, so the order follows
                // character codes rather than culture rules.
                if (pi.IsSorted)
                {
                    _lista.Sort((i1, i2) => string.Compare(i1.Name, i2.Name, StringComparison.Ordinal));
                }
                // A single-select list with no null option gets a blank first entry unless the
                // value is required. On macOS a null current value always gets the blank entry, so
                // the empty value has an item to select.
                if (!pi.IsMultiSelect)
                {
                    if (pi.Options.FirstOrDefault(po => po.SerializedValue == null) == null)
                    {
                        bool isReq = await dip.Metadata.GetIsRequiredResolveAsync(dip.DataItem).ConfigureAwait(false);
                        if (MobileHost.Configuration.Platform == MobilePlatform.macOS)
                        {
                            if (_dip.BindableValue == null)
                            {
                                isReq = false;
                            }
                        }
                        if (!isReq)
                        {
                            var po = new PicklistOption { SerializedValue = null, tidDisplayName = "" };
                            var i = new Item(this, po, _mh);
                            _lista.Insert(0, i);
                        }
                    }
                }
                // The observable collection is built once here. Later additions from InitFromValue
                // go into both lists.
                ItemsSource = new ObservableCollection<Item>(_lista);

                // dispatch false runs InitFromValue on the thread that changed the value.
                _observers.Add(dip.SubscribeToValueChanged(InitFromValue, false));
                if (_isMultiSelect)
                {
                    foreach (var i in _lista)
                    {
                        _observers.Add(i.SubscribeToPropertyChanged(nameof(Item.IsSelected), async () =>
                        {
                            try
                            {
                                await RebuildValueAsync().ConfigureAwait(false);
                            }
                            catch (Exception e)
                            {
                                _mh.Task.ShowException(e);
                            }
                        }));
                    }
                }
                InitFromValue(_dip.BindableValue);
            }
            public bool IsExtended { get; private set; }
            /// <summary>
            /// Options the value refers to but the list lacks, for example ones hidden by criteria,
            /// are appended and IsExtended is set, so the current value can always be displayed.
            /// The first option becomes the selected item, and each item's IsSelected flag is set
            /// from the whole option list.
            /// </summary>
            private void InitFromValue(object value)
            {
                var poList = _dip.Metadata.GetPicklistOptions(value);
                foreach (var po in poList)
                {
                    if (!_lista.Any(i => i.Option == po))
                    {
                        IsExtended = true;
                        var newItem = new Item(this, po, _mh);
                        _lista.Add(newItem);
                        ItemsSource.Add(newItem);
                    }
                }
                var po0 = poList.FirstOrDefault();
                // Written to the field, not the setter, so showing the current value does not
                // write it back to the property.
                _selectedItem = _lista.FirstOrDefault(item => item.Option == po0);
                OnPropertyChanged(nameof(SelectedItem));
                foreach (var i in _lista)
                {
                    i.IsSelected = poList.Contains(i.Option);
                }
            }

            /// <summary>
            /// Joins the serialized values of selected items in list order with the list separator.
            /// With options A and B selected and ";" as separator the value becomes "A;B". Nothing
            /// selected writes null.
            /// </summary>
            private async Task RebuildValueAsync()
            {
                var pi = _dip.Metadata.PicklistInfo;
                var sb = new StringBuilder();
                foreach (var i in _lista)
                {
                    if (i.IsSelected)
                    {
                        if (sb.Length > 0)
                        {
                            sb.Append(pi.ListSeparator);
                        }
                        sb.Append(i.Option.SerializedValue);
                    }
                }
                await _dip.SetValueAsync(sb.Length > 0 ? sb.ToString() : null).ConfigureAwait(false);
            }
            private DataItemProperty _dip;
            private MobileHost _mh;
            readonly CompositeDisposable _observers = new CompositeDisposable();
            readonly List<Item> _lista = new List<Item>();
            private object _selectedItem;
            public class Item : ViewModelBase
            {
                public Item(BindablePicklist pvm, PicklistOption po, MobileHost mh)
                {
                    Option = po;
                    // The display name is the host translator's text for the option's
                    // tidDisplayName.
                    Name = mh.Translator[po.tidDisplayName];
                }
                public string Name { get; set; }
                public PicklistOption Option { get; }
                public override string ToString()
                {
                    return Name;
                }
                private bool _isSelected;
                public bool IsSelected
                {
                    get
                    {
                        return _isSelected;
                    }
                    set
                    {
                        if (_isSelected == value)
                            return;
                        _isSelected = value;
                        OnPropertyChanged(nameof(IsSelected));
                    }
                }
            }
            public ObservableCollection<Item> ItemsSource { get; set; }
            public object SelectedItem
            {
                get
                {
                    return _selectedItem;
                }
                set
                {
                    SetSelectedItem(value);
                }
            }
            private bool _isMultiSelect = false;
            /// <summary>
            /// Async void because it runs from a property setter. Only single-select writes the
            /// value: an Item's deserialized option value, or null for anything else. Errors are
            /// shown through the host.
            /// </summary>
            private async void SetSelectedItem(object value)
            {
                try
                {
                    if (_selectedItem == value)
                    {
                        return;
                    }
                    _selectedItem = value;
                    if (!_isMultiSelect)
                    {
                        var o = value as Item;
                        await _dip.SetValueAsync(o != null ? _dip.Metadata.DeserializeValue(o.Option.SerializedValue) : null).ConfigureAwait(false);
                    }
                    OnPropertyChanged(nameof(SelectedItem));
                }
                catch (Exception e)
                {
                    _mh?.Task.ShowException(e);
                }
            }

            public void Dispose()
            {
                _observers.Dispose();
            }
        }

        /// <summary>
        /// Each call builds a new picklist with its own subscriptions; the caller disposes it.
        /// </summary>
        public Task<BindablePicklist> CreateBindablePicklistAsync()
        {
            return BindablePicklist.CreateAsync(this);
        }
        #endregion
        #region BindableValue
        /// <summary>
        /// Reading marks the property as bound, so change notifications start being raised. A value
        /// that cannot change right now is returned as stored. Otherwise the current, possibly
        /// stale, value is returned while a recalculation runs in the background and raises the
        /// notification when the value changes. Writes go through SetBindableValue.
        /// </summary>
        public object BindableValue
        {
            [DebuggerHidden]
            [DebuggerStepThrough]
            get
            {
                SetUsesBindableValue();
                if (InternalValueInitialized && !CanChangeCalculatedValue)
                {
                    return _internalValue;
                }
                return CalcBindableValue();
            }
            set
            {
                SetBindableValue(value);
            }
        }
        public void SetUsesBindableValue()
        {
            UsesBindeableValue = true;
        }
        private object CalcBindableValue(ChangeContext ctx = null)
        {
            // ReSharper disable once InconsistentlySynchronizedField
            object org = _internalValue;
            // Returns the snapshot at once. The detached task compares object references; because
            // SetInternalValueAsync keeps the stored object when the new value is equal, an
            // unchanged value keeps its reference and raises nothing. On the client a failed
            // calculation marks the value valid, so later reads stop re-running it, and the error
            // is shown.
            SmartDispatcher.RunDetachedTask(async () =>
            {
                try
                {
                    if (ctx == null)
                    {
                        ctx = new ChangeContext()
                        {
                            UseAsyncTrigger = true
                        };
                    }
                    await UpdateCalculatedValueAsync(ctx: ctx).ConfigureAwait(false);
                    if (await GetInternalValueAsync(ctx: ctx).ConfigureAwait(false) != org)
                    {
                        OnPropertyChangedBindableValue();
                    }
                }
                catch (Exception e)
                {
                    Log.Warn(e, nameof(CalcBindableValue));
                    if (MobileAction.DefaultMobileHostSide == MobileHostSide.Client)
                    {
                        SafeSetIsValidCalculatedValue();
                        DataItem.MobileHost.Task.ShowException(e);
                    }
                }
            });
            return org;
        }

        /// <summary>
        /// Notifications are raised only for properties someone binds or subscribes to, which keeps
        /// unobserved properties from flooding PropertyChanged.
        /// </summary>
        public void OnPropertyChangedBindableValue()
        {
            if (UsesBindeableValue)
            {
                OnPropertyChanged(nameof(BindableValue));
            }
        }

        internal bool UsesBindeableValue { get; set; }

        /// <summary>
        /// Calls the action whenever the value changes (the bindable value is raised); with
        /// dispatch set it runs on the UI dispatcher, else on the thread that changed the value.
        /// </summary>
        public IDisposable SubscribeToValueChanged(Action action, bool dispatch = true)
        {
            return SubscribeToValueChanged(_ => action(), dispatch);
        }

        public IDisposable SubscribeToValueChanged(Action<object> action, bool dispatch = true)
        {
            // Subscribing counts as binding, because notifications are raised only once
            // UsesBindeableValue is set.
            SetUsesBindableValue();
            System.ComponentModel.PropertyChangedEventHandler h = (s, e) =>
            {
                if (e.PropertyName != nameof(BindableValue))
                {
                    return;
                }
                // The value is captured when the event fires, so a dispatched callback sees that
                // value even if another change lands before it runs.
                var value = _internalValue;
                if (dispatch)
                {
                    SmartDispatcher.BeginInvoke(() => action(value));
                }
                else
                {
                    action(value);
                }
            };
            PropertyChanged += h;
            return Disposable.Create(() => PropertyChanged -= h);
        }

        #region SetBindableValue
        /// <summary>
        /// Single slot that serializes UI writes through SetBindableValue, so one value's set and
        /// validation finish before the next begins.
        /// </summary>
        private readonly SemaphoreSafe _allowBindeable = new SemaphoreSafe(1, 1);

        /// <summary>
        /// Taking and releasing the slot waits for any in-flight SetBindableValue to finish.
        /// </summary>
        public async Task SyncBindingAsync()
        {
            await _allowBindeable.WaitAsync().ConfigureAwait(false);
            _allowBindeable.Release();
        }

        /// <summary>
        /// Async void entry for UI bindings. The value is set without auto-correction and then
        /// validated against the stored value. On failure this property's entry is taken from a
        /// ValidationException anywhere in the chain, or the exception itself is wrapped. Failures
        /// are shown as ValidationError and logged instead of thrown.
        /// </summary>
        public async void SetBindableValue(object value)
        {
            try
            {
                await _allowBindeable.WaitAsync().ConfigureAwait(false);
                SetBindableValueError = null;
                bool wasSetValue = false;
                try
                {
                    await SetValueAsync(value, true, true, false, null).ConfigureAwait(false);
                    wasSetValue = true;

                    await ValidateAsync(false).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    ValidationException.ValidationError ver = null;
                    try
                    {
                        var tmp = e.FindException<ValidationException>();
                        if (tmp != null)
                        {
                            // If the lookup throws for a missing name, ver stays null and the
                            // exception is wrapped below.
                            ver = tmp.PropertyValidationErrors[Metadata.Name];
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                    if (ver == null)
                    {
                        ver = new ValidationException.ValidationError(e);
                    }
                    // Kept only when the value was not accepted, so ValidateAsync with endEdit
                    // reports it at save time. A validation failure after a successful set only
                    // shows its message.
                    if (!wasSetValue)
                    {
                        SetBindableValueError = ver;
                    }
                    ValidationError = ver.GetMessage(DataItem.MobileHost);
                    Log.Error(e, "Poperty error");
                }
                finally
                {
                    _allowBindeable.Release();
                }
            }
            catch (Exception e)
            {
                DataItem.MobileHost.Task.ShowException(e);
            }
        }
        #endregion
        #region SetValue
        public Task SetValueAsync(object value)
        {
            return SetValueAsync(value, true, true, true, null);
        }
        public Task SetValueAsync(object value, ChangeContext ctx)
        {
            return SetValueAsync(value, true, true, true, ctx);
        }
        /// <summary>
        /// Main write path. DataItem values or collections replace the references and recompute the
        /// value from them. Plain values are converted and compared; if changed, they rebuild
        /// references, validate while editing, notify schedules, certificate binding and dependent
        /// references, run the value-changed trigger, then workflows and rule validation. Failures
        /// are wrapped with the property's full name.
        /// </summary>
        internal async Task SetValueAsync(object value, bool resetReferences, bool invokeValueChanged = true, bool autoCorrect = true, ChangeContext ctx = null)
        {
            try
            {
                var di = DataItem;
                // ReSharper disable once InvertIf
                if (di == null)
                {
                    return;
                }
                if (di.IsImmutable && Metadata.IsPersistent)
                {
                    return;
                }

                if (value is DataItem valDI)
                {
                    ClearReferences(false);
                    await AddReferenceToDataItemAsync(valDI).ConfigureAwait(false);
                    return;
                }

                // IEnumerable<DataItem> is tested before IEnumerable<object>; a string never
                // matches here because IEnumerable<char> is not covariant to IEnumerable<object>.
                if (value is IEnumerable<DataItem> valDIs)
                {
                    ClearReferences(false);
                    foreach (var valDI2 in valDIs)
                    {
                        await AddReferenceToDataItemAsync(valDI2).ConfigureAwait(false);
                    }
                    return;
                }

                if (value is IEnumerable<object> valObjs)
                {
                    ClearReferences(false);
                    foreach (var valDI2 in valObjs.OfType<DataItem>())
                    {
                        await AddReferenceToDataItemAsync(valDI2).ConfigureAwait(false);
                    }
                    return;
                }

                // Nested sets of this property while one is running, for example from a
                // value-changed workflow, are dropped without storing anything.
                if (_duringSetValueAsync)
                {
                    return;
                }
                _duringSetValueAsync = true;
                try
                {
                    // A property passed as value is copied by reading its current, calculated
                    // value.
                    if (value is DataItemProperty)
                    {
                        value = await ((DataItemProperty)value).GetValueAsync().ConfigureAwait(false);
                    }
                    bool changed = await SetInternalValueAsync(value).ConfigureAwait(false);
                    var mh = di.MobileHost;
                    if (mh != null)
                    {
                        // In designer mode the value is stored but references, validation and
                        // triggers are skipped.
                        if (mh.IsDesigned)
                        {
                            return;
                        }
                    }
                    // CalculateValueFromReferencesAsync passes false here, so the references that
                    // produced the value are not rebuilt from it.
                    if (resetReferences)
                    {
                        await SetInternalValuePostResetReferencesAsync(value, changed, true).ConfigureAwait(false);
                    }
                    if (changed)
                    {
                        // Validation runs only while editing or for always-editable properties. A
                        // failed validation keeps the stored value but skips every trigger.
                        // ValidateAsync has already published the message.
                        if (di.IsEditing || Metadata.IsAlwaysEditable)
                        {
                            try
                            {
                                await ValidateAsync(false, autoCorrect).ConfigureAwait(false);
                            }
                            catch (ValidationException)
                            {
                                return;
                            }
                        }
                        // && binds tighter than ||, so this reads: editing, or client logic with
                        // an always-editable property, or an interactive session.
                        var isEdit = di.IsEditing || (di.IsClientLogicEnabled && Metadata.IsAlwaysEditable || IsInteractive);
                        if (invokeValueChanged && di.IsTriggeringEnabled)
                        {
                            if (isEdit)
                            {
                                var scs = di.ScheduleContexts;
                                if (scs != null)
                                {
                                    if (!_duringValueChangedAction)
                                    {
                                        _duringValueChangedAction = true;
                                        try
                                        {
                                            foreach (var sc in scs)
                                            {
                                                await sc.PropertyChangedAsync(this).ConfigureAwait(false);
                                            }
                                        }
                                        finally
                                        {
                                            _duringValueChangedAction = false;
                                        }
                                    }
                                }

                                var cb = di.MobileObject?.CertificateBinding;
                                if (cb != null)
                                {
                                    // ReSharper disable InvertIf
                                    if (cb.Content == Metadata.Name || cb.Password == Metadata.Name)
                                    {
                                        // Certificate binding errors are only logged, so a bad
                                        // certificate does not block the value change itself.
                                        try
                                        {
                                            await cb.OnChangeAsync(di).ConfigureAwait(false);
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Warn(e, "CertificateBinding error");
                                        }
                                    }
                                    // ReSharper restore InvertIf
                                }
                                // While editing with client logic, dependent references are
                                // re-evaluated only when they select a first item by default or
                                // already hold a value. Empty references without that option stay
                                // empty.
                                if (di.IsClientLogicEnabled)
                                {
                                    foreach (var prop in di.Properties)
                                    {
                                        if (MobileObjectProperty.GetInvalidateReferenceOnPropertyChanged(prop, this, value, ctx))
                                        {
                                            var ri = prop.Metadata.ReferenceInfo;
                                            if (ri != null && (ri.SelectFirstAsDefault || !await prop.GetIsNullOrEmptyAsync().ConfigureAwait(false)))
                                            {
                                                await prop.UpdateReferenceAsync(true, ctx).ConfigureAwait(false);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Outside edits only pure-virtual dependents are updated. With
                                // UseAsyncTrigger the update is deferred to a detached task, whose
                                // nested context turns UseAsyncTrigger off so it runs inline
                                // there.
                                foreach (var prop in di.Properties)
                                {
                                    // ReSharper disable once InvertIf
                                    if (prop.Metadata.IsPureVirtual)
                                    {
                                        if (MobileObjectProperty.GetInvalidateReferenceOnPropertyChanged(prop, this, value, ctx))
                                        {
                                            var ri = prop.Metadata.ReferenceInfo;
                                            if (ri != null)
                                            {
                                                // ReSharper disable once AccessToModifiedClosure
                                                async Task delayedAction()
                                                {
                                                    if (ri.SelectFirstAsDefault || !await prop.GetIsNullOrEmptyAsync().ConfigureAwait(false))
                                                    {
                                                        var ctxClone = ctx == null ? null : new ChangeContext(ctx)
                                                        {
                                                            UseAsyncTrigger = false
                                                        };
                                                        await prop.UpdateReferenceAsync(true, ctxClone).ConfigureAwait(false);
                                                    }
                                                }
                                                if (ctx?.UseAsyncTrigger == true)
                                                {
                                                    SmartDispatcher.RunDetachedTask(delayedAction);
                                                }
                                                else
                                                {
                                                    await delayedAction().ConfigureAwait(false);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Runs on every real change, even when invokeValueChanged is false, so
                        // dependent calculations always follow the value.
                        await ValueChangedTriggerAsync(value, ctx).ConfigureAwait(false);
                        // Workflows, interactive actions and rule validation run only for edits
                        // while triggering is enabled and invokeValueChanged is true.
                        if (invokeValueChanged && di.IsTriggeringEnabled && isEdit)
                        {
                            var ga = Metadata.ValueChangedAction;
                            var content = ga?.GetContent(DataItem.IsClientLogicEnabled);
                            if (content != null)
                            {
                                if (!_duringValueChangedAction)
                                {
                                    _duringValueChangedAction = true;
                                    try
                                    {
                                        await ExecuteWorkflowAsync(content).ConfigureAwait(false);
                                    }
                                    finally
                                    {
                                        _duringValueChangedAction = false;
                                    }
                                }
                            }
                            if (di.IsClientLogicEnabled)
                            {
                                if (IsInteractive)
                                {
                                    content = Metadata.ValueChangedInteractiveAction;
                                    // ReSharper disable once InvertIf
                                    if (!string.IsNullOrEmpty(content))
                                    {
                                        if (!_duringValueChangedAction)
                                        {
                                            _duringValueChangedAction = true;
                                            try
                                            {
                                                await ExecuteWorkflowAsync(content).ConfigureAwait(false);
                                            }
                                            finally
                                            {
                                                _duringValueChangedAction = false;
                                            }
                                        }
                                    }
                                    // The rule validator is created once per property and
                                    // debounced. Each interactive change restarts it, and errors
                                    // are logged and shown instead of thrown.
                                    if (_dtaRuleValidator == null)
                                    {
                                        _dtaRuleValidator = new DelayedTaskAggregator(TimeSpan.FromSeconds(3), async () =>
                                        {
                                            try
                                            {
                                                await DataItem.ValidateCreateRuleAsync(new List<string> { Metadata.Name }, true).ConfigureAwait(false);
                                            }
                                            catch (Exception e)
                                            {
                                                Log.Warn(e, "RuleValidator");
                                                DataItem.MobileHost?.Task.ShowException(e);
                                            }
                                        });
                                    }
                                    _dtaRuleValidator.Execute();
                                }
                            }
                        }

                    }
                    else
                    {
                        // An unchanged value still fires the trigger when forced. When it comes
                        // from reference recalculation (resetReferences false), lookup results are
                        // refreshed instead, since the references may have changed though the
                        // serialized value did not.
                        if (di.IsTriggeringEnabled)
                        {
                            if (ctx?.ForceValueChangedTrigger == true)
                            {
                                await ValueChangedTriggerAsync(value, ctx).ConfigureAwait(false);
                            }
                            else
                            {
                                if (!resetReferences)
                                {
                                    await UpdateLookupResultValuesAsync(di.IsEditing).ConfigureAwait(false);
                                }
                            }
                        }
                    }
                }
                finally
                {
                    _duringSetValueAsync = false;
                }
            }
            catch (Exception e)
            {
                throw MobileException.CreateException("Set value in property " + FullName, e);
            }
        }
        /// <summary>
        /// Copies the caller's dictionary, then sets "di", "pn" and, when given, "vi". Caller
        /// entries with those keys are overwritten in the copy only.
        /// </summary>
        public Task<object> ExecuteWorkflowAsync(string content, Dictionary<string, object> dic = null, IViewItem vi = null)
        {
            dic = dic == null ? new Dictionary<string, object>() : new Dictionary<string, object>(dic);
            dic["di"] = DataItem;
            dic["pn"] = Metadata.Name;
            if (vi != null)
            {
                dic["vi"] = vi;
            }
            return DataItem.MobileHost.ExecuteWorkflowAsync(content, dic);
        }
        /// <summary>
        /// Extends a referenced key with the right-side values of this item's property joins.
        /// Without multi-value or weak joins the extended key is returned as built. Otherwise the
        /// referenced object is queried: multi-select left values become an In condition, a null
        /// weak left side drops its condition, and a weak right side also accepts null. The first
        /// match then supplies the real key values.
        /// </summary>
        public async Task<DataItemKey> GetCompleteKeyAsync(DataItemKey key)
        {
            var host = DataItem.MobileHost;
            var keyObj = host.Application.GetObject(key.ObjectName, false);
            var refObj = Metadata.ReferenceInfo.ReferencedObjects.FirstOrDefault(o => o.ObjectName == key.ObjectName);
            if ((refObj == null) || (refObj.PropertyJoins.Count == 0) || (key.Values == null))
            {
                return key;
            }
            // Without explicit names, the key's values are paired with the referenced object's key
            // properties by position.
            var pns = key.PropertyNames ?? keyObj.KeyProperties.Select(p => p.Name).ToArray();
            var link = pns.Select((t, i) => new Tuple<string, string>(t, key.Values[i])).ToList();
            var fcMultiDict = new Dictionary<string, FilterCondition>();
            var rightWeakList = new List<string>();
            foreach (var pj in refObj.PropertyJoins)
            {
                var prop = DataItem.GetProperty(pj.LeftPropertyName, false);
                if (prop == null)
                {
                    continue;
                }
                string vs = await prop.GetSerializedValueAsync().ConfigureAwait(false);
                if ((prop.Metadata.ReferenceInfo?.IsMultiSelect ?? false) && vs != null)
                {
                    // A multi-select left value "N;S" with ";" as separator becomes In(N, S) in
                    // the query, while the key keeps only "N".
                    var vsTab = prop.GetSingleReferenceTab(vs);
                    if (vsTab.Length > 1)
                    {
                        var fc = new FilterCondition(pj.RightPropertyName, FilterConditionOperator.In, vsTab);
                        fcMultiDict[fc.PropertyName] = fc;
                        vs = vsTab[0];
                    }
                }
                if (vs == null)
                {
                    if (pj.IsLeftPropertyWeak)
                    {
                        // A null entry marks the column as having no condition at all, as opposed
                        // to having no entry.
                        fcMultiDict[pj.RightPropertyName] = null;
                    }
                }
                if (pj.IsRightPropertyWeak)
                {
                    rightWeakList.Add(pj.RightPropertyName);
                }
                link.Add(new Tuple<string, string>(pj.RightPropertyName, vs));
            }
            var dik = new DataItemKey
            {
                ObjectName = key.ObjectName,
                PropertyNames = link.Select(l => l.Item1).ToArray(),
                Values = link.Select(l => l.Item2).ToArray(),
            };
            if ((fcMultiDict.Count == 0) && (rightWeakList.Count == 0))
            {
                return dik;
            }
            var f = new Filter();
            foreach (var tuple in link)
            {
                var propName = tuple.Item1;
                FilterCondition fc;
                // A null entry found in the dictionary leaves fc null, so that column is left out
                // of the filter.
                if (!fcMultiDict.TryGetValue(propName, out fc))
                {
                    fc = new FilterCondition(propName, tuple.Item2);
                }
                // ReSharper disable once InvertIf
                if (fc != null)
                {
                    if (rightWeakList.Contains(propName))
                    {
                        f.Filters.Add(new Filter
                        {
                            Type = FilterType.Or,
                            Conditions =
                                {
                                    fc,
                                    new FilterCondition(propName, FilterConditionOperator.Null),
                                }
                        });
                    }
                    else
                    {
                        f.Conditions.Add(fc);
                    }
                }
            }

            // With no match the extended key is returned unchanged.
            var di = await host.Data.GetDataItemAsync(new MobileQuery() { ObjectName = key.ObjectName, Criteria = f }).ConfigureAwait(false);
            if (di == null)
            {
                return dik;
            }
            for (int i = 0; i < dik.PropertyNames.Length; i++)
            {
                var prop = di.GetProperty(dik.PropertyNames[i], false);
                if (prop != null)
                {
                    dik.Values[i] = await prop.GetSerializedValueAsync().ConfigureAwait(false);
                }
            }
            return dik;
        }

        /// <summary>
        /// Runs after this property's value changed, with this property added to a copied context.
        /// With triggers disabled, reference result properties and dependents are only invalidated,
        /// and a cache-driven change does nothing at all. Otherwise dependents recalculate, client
        /// pure-virtual references follow outside edits, lookup results refresh, and changes in
        /// System.Settings notify the schema cache.
        /// </summary>
        private async Task ValueChangedTriggerAsync(object value, ChangeContext ctx)
        {
            var di = DataItem;
            if (di == null)
            {
                return;
            }
            bool isFromLocalCache = ctx?.IsFromLocalCache == true;
            ChangeContext ctxClone = new ChangeContext(ctx);
            ctxClone.AddTriggeringProperty(this);
            if (!(ctx?.IsValueChangedTriggerEnabled ?? true))
            {
                if (!isFromLocalCache)
                {
                    var propNameList = Metadata.GetReferenceResultPropertyNames().ToList();
                    foreach (var p in di.Properties)
                    {
                        if (MobileObjectProperty.GetInvalidateCalculatedValueOnPropertyChanged(p, this, ctxClone))
                        {
                            if (!propNameList.Contains(p.Metadata.Name))
                            {
                                propNameList.Add(p.Metadata.Name);
                            }
                        }
                    }
                    foreach (var pn in propNameList)
                    {
                        // The indexer can return null for unknown names, which are skipped.
                        di[pn, false]?.InvalidateCalculatedValue();
                    }
                }
                return;
            }
            bool isEditing = di.IsEditing;
            // Always true or false here, never null: false skips persistent dependents of an item
            // not being edited, true forces their recalculation.
            bool forceOrPersistentSource = ctx?.SourceIsPersistent ?? false;

            var tc = TraceCalculations;
            foreach (var p in di.Properties)
            {
                if (MobileObjectProperty.GetInvalidateCalculatedValueOnPropertyChanged(p, this, ctxClone))
                {
                    await TriggerUpdateCalculatedValueAsync(p, forceOrPersistentSource, ctxClone).ConfigureAwait(false);
                }
            }
            if (!isEditing)
            {
                if (MobileAction.DefaultMobileHostSide == MobileHostSide.Client)
                {
                    foreach (var p in di.Properties)
                    {
                        // ReSharper disable once InvertIf
                        if (p.Metadata.IsPureVirtual)
                        {
                            if (!p.Metadata.IsCalculated)
                            {
                                if (MobileObjectProperty.GetInvalidateReferenceOnPropertyChanged(p, this, value, ctxClone))
                                {
                                    await TriggerUpdateCalculatedValueAsync(p, null, ctxClone).ConfigureAwait(false);
                                }
                            }
                        }
                    }
                }
            }
            if (!isFromLocalCache)
            {
                await UpdateLookupResultValuesAsync(isEditing, ctxClone).ConfigureAwait(false);
            }
            if (DataItem.ObjectName == "System.Settings")
            {
                di.MobileHost.ApplicationService.SchemaCache.InvokeTriggerAfterPropertiesChange(new[] { this });
            }
        }

        /// <summary>
        /// For numeric properties measured in time units, a TimeSpan is first expressed in that
        /// unit: with unit "m", 90 seconds becomes 1.5. Any other unit leaves the TimeSpan for the
        /// metadata converter. Every conversion failure becomes a ValidationException carrying the
        /// property's own message.
        /// </summary>
        internal async Task<object> ConvertToGenericValueAsync(object value, bool autoRepair)
        {
            try
            {
                if (value is TimeSpan)
                {
                    TimeSpan ts = (TimeSpan)value;
                    // ReSharper disable once RedundantAssignment
                    var it = Metadata.TypeInfoAsINumberTypeMetadata;
                    // ReSharper disable once PossibleNullReferenceException
                    if (it != null && it.UnitType == UnitType.Time)
                    {
// ReSharper disable once RedundantAssignment
                        var us = await it.UnitName.GetSerializedValueAsync(DataItem).ConfigureAwait(false) ?? "";
                        switch (us)
                        {
                            case "tick":
                                value = ts.Ticks;
                                break;
                            case "ms":
                                value = ts.TotalMilliseconds;
                                break;
                            case "s":
                                value = ts.TotalSeconds;
                                break;
                            case "m":
                                value = ts.TotalMinutes;
                                break;
                            case "h":
                                value = ts.TotalHours;
                                break;
                            case "d":
                                value = ts.TotalDays;
                                break;
                        }
                    }
                }
                return Metadata.ConvertToGenericValue(value, autoRepair);
            }
            catch
            {
                var ex = new ValidationException(DataItem.ObjectName)
                {
                    PropertyValidationErrors = { [Metadata.Name] = new ValidationException.ValidationError(Metadata.Get_tidValidationErrorMessage()) }
                };
                throw ex;
            }
        }
        /// <summary>
        /// Converts without auto-repair and stores only a value that differs. An equal value just
        /// marks the property initialized and valid. Returns whether the stored value changed.
        /// </summary>
        public async Task<bool> SetInternalValueAsync(object value)
        {
            if (DataItem.IsImmutable && Metadata.IsPersistent)
            {
                return false;
            }
            object gval = await ConvertToGenericValueAsync(value, false).ConfigureAwait(false);
            bool changed = !await GetIsEqualToGenericValueAsync(gval).ConfigureAwait(false);
            if (changed)
            {
                InternalValue = gval;
            }
            else
            {
                InternalValueInitialized = true;
                SafeSetIsValidCalculatedValue();
            }
            return changed;
        }

        /// <summary>
        /// A changed value rebuilds the references from it. An unchanged null value still clears
        /// them, so references cannot outlive a null value.
        /// </summary>
        private async Task SetInternalValuePostResetReferencesAsync(object value, bool changed, bool resolve)
        {
            if (DataItem.IsImmutable && Metadata.IsPersistent)
            {
                return;
            }
            if (changed)
            {
                await CalculateReferencesFromValueAsync(resolve).ConfigureAwait(false);
            }
            else
            {
                if (value == null)
                {
                    ClearReferences();
                }
            }
        }

        public async Task<bool> GetIsEqualToValueAsync(object value)
        {
            object g = await ConvertToGenericValueAsync(value, true).ConfigureAwait(false);
            return await GetIsEqualToGenericValueAsync(g).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the stored value without triggering calculation. Values compare by declared type.
        /// A null on one side only is a change. Date values compare by calendar day only, so two
        /// times on the same day are equal. Binary uses the byte comparison extension. Any unlisted
        /// type throws.
        /// </summary>
        private async Task<bool> GetIsEqualToGenericValueAsync(object genericValue)
        {
            object ival = await GetInternalValueAsync().ConfigureAwait(false);
            bool changed = (ival == null) ^ (genericValue == null);
            if (!changed && ival != null)
            {
                switch (Metadata.Type)
                {
                    case MobileObjectType.LongInteger:
                        changed = (long)ival != (long)genericValue;
                        break;
                    case MobileObjectType.Integer:
                        changed = (int)ival != (int)genericValue;
                        break;
                    case MobileObjectType.Double:
                        changed = (double)ival != (double)genericValue;
                        break;
                    case MobileObjectType.Decimal:
                        changed = (decimal)ival != (decimal)genericValue;
                        break;
                    case MobileObjectType.Boolean:
                        changed = (bool)ival != (bool)genericValue;
                        break;
                    case MobileObjectType.Text:
                        changed = (string)ival != (string)genericValue;
                        break;
                    case MobileObjectType.Date:
                        changed = ((DateTime)ival).Date != ((DateTime)genericValue).Date;
                        break;
                    case MobileObjectType.Time:
                        changed = (TimeSpan)ival != (TimeSpan)genericValue;
                        break;
                    case MobileObjectType.DateTime:
                        changed = (DateTime)ival != (DateTime)genericValue;
                        break;
                    case MobileObjectType.Binary:
                        changed = ((byte[])ival).Compare((byte[])genericValue) != 0;
                        break;
                    case MobileObjectType.Guid:
                        changed = (Guid)ival != (Guid)genericValue;
                        break;
                    default:
                        throw MobileException.CreateError("Unknown type: " + Metadata.Type);
                }
            }
            return !changed;
        }

        /// <summary>
        /// Picklists show the selected items' names joined by commas, or nothing for image
        /// appearance. Non-reflexive references show the display names of referenced items. Other
        /// values are formatted: "text" or "text:&lt;language&gt;" spells numbers in words with
        /// their unit; "time" or "time:&lt;format&gt;" shows numbers as durations. Otherwise
        /// defaults per type apply.
        /// </summary>
        public async Task<string> GetDisplayValueAsync(ViewItemData vid = null, bool useBindableValue = false)
        {
            object val = useBindableValue ? BindableValue : await GetValueAsync().ConfigureAwait(false);
            string displayValue = null;
            if (Metadata.PicklistInfo != null)
            {
                var pvh = vid?.GetViewHint<PicklistViewHint>(false);
                if (pvh != null)
                {
                    if (pvh.Appearance == PicklistAppearance.Image)
                    {
                        return string.Empty;
                    }
                }
                var sb = new StringBuilder();
                // A temporary picklist gives the selection and names; it is disposed after
                // reading.
                using (var bp = await CreateBindablePicklistAsync().ConfigureAwait(false))
                {
                    var items = bp.ItemsSource;
                    foreach (var i in items)
                    {
                        if (i.IsSelected)
                        {
                            if (sb.Length > 0)
                            {
                                sb.Append(", ");
                            }
                            sb.Append(i.Name);
                        }
                    }
                }
                return sb.ToString();
            }
            else if (Metadata.IsReference && !IsReflexiveReference)
            {
                var sb = new StringBuilder();
                var dirs = await GetSafeReferencesAsync().ConfigureAwait(false);
                foreach (var dir in dirs)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(", ");
                    }
                    var dn = await dir.GetDisplayNameAsync(DataItem.MobileHost, vid).ConfigureAwait(false);
                    sb.Append(dn ?? "");
                }
                displayValue = sb.ToString();
            }
            else
            {
                if (val != null)
                {
                    var format = vid?.Format ?? Metadata.TypeInfo.Format;
                    // An empty format is treated as none, so the type defaults below apply.
                    if (format != null && format.Length == 0)
                    {
                        format = null;
                    }
                    var tp = Metadata.Type;
                    const string FormatPrefixText = "text:";
                    const string FormatPrefixTime = "time:";
                    if (format != null)
                    {
                        if (format == "text" || format.StartsWith(FormatPrefixText))
                        {
                            var isNum = true;
                            decimal val2 = default(decimal);
                            switch (tp)
                            {
                                case MobileObjectType.Double:
                                    val2 = Convert.ToDecimal(val);
                                    // A double is converted to decimal and normalized with the
                                    // double's configured decimal places before being put into
                                    // words.
                                    var d = new MobileObjectProperty.DecimalTypeMetadata { DecimalPlaces = Metadata.TypeInfoAsDouble.DecimalPlaces };
                                    val2 = d.Normalize(val2);
                                    break;

                                case MobileObjectType.LongInteger:
                                    val2 = Convert.ToDecimal(val);
                                    break;
                                case MobileObjectType.Integer:
                                    val2 = Convert.ToDecimal(val);
                                    break;
                                case MobileObjectType.Decimal:
                                    val2 = Convert.ToDecimal(val);
                                    break;
                                default:
                                    isNum = false;
                                    break;
                            }
                            if (isNum)
                            {
                                var lang = DataItem.MobileHost.Translator.Language;
                                if (format.StartsWith(FormatPrefixText))
                                {
                                    // The language code follows the five characters of "text:", so
                                    // "text:de" reads numbers in that language.
                                    lang = format.Substring(5);
                                }
                                var intm = Metadata.TypeInfoAsINumberTypeMetadata;
                                var un = await intm.UnitName.GetSerializedValueAsync(DataItem).ConfigureAwait(false);
                                return ReportFactory.GetWords(val2, intm.UnitType, un, lang);
                            }
                        }
                    }
                    if (format != null)
                    {
                        if (format == "time" || format.StartsWith(FormatPrefixTime))
                        {
                            var ts = await Metadata.ConvertToTimeSpanAsync(DataItem, val).ConfigureAwait(false);
                            if (ts != null)
                            {
                                val = ts.Value;
                                tp = MobileObjectType.Time;
                                if (format.StartsWith(FormatPrefixTime))
                                {
                                    format = format.Substring(FormatPrefixTime.Length);
                                }
                                else
                                {
                                    format = null;
                                }
                            }
                        }
                    }
                    try
                    {
                        switch (tp)
                        {
                            case MobileObjectType.LongInteger:
                            case MobileObjectType.Integer:
                                if (val is long)
                                {
                                    long x = (long)val;
                                    return x.ToString(format ?? "#,0");
                                }
                                if (val is int)
                                {
                                    int x = (int)val;
                                    return x.ToString(format ?? "#,0");
                                }
                                break;
                            case MobileObjectType.Double:
                            case MobileObjectType.Decimal:
                                if (format == null)
                                {
                                    var md = Metadata.TypeInfoAsINumberTypeMetadata;
                                    if (md != null)
                                    {
                                        // Configured places give a fixed pattern: 2 places yields
                                        // "#,0.00", 0 or fewer "#,0". int.MaxValue leaves the
                                        // format unset, so "N" is used.
                                        int decPlaces = md.DecimalPlaces;
                                        if (decPlaces < int.MaxValue)
                                        {
                                            if (decPlaces <= 0)
                                            {
                                                format = "#,0";
                                            }
                                            else
                                            {
                                                format = "#,0." + new string('0', decPlaces);
                                            }
                                        }
                                    }
                                }
                                if (val is decimal)
                                {
                                    decimal x = (decimal)val;
                                    return x.ToString(format ?? "N");
                                }
                                if (val is double)
                                {
                                    double x = (double)val;
                                    return x.ToString(format ?? "N");
                                }
                                break;
                            case MobileObjectType.Date:
                                if (val is DateTime)
                                {
                                    DateTime x = (DateTime)val;
                                    return x.ToString(format ?? "d");
                                }
                                break;
                            case MobileObjectType.Time:
                                if (val is TimeSpan)
                                {
                                    TimeSpan x = (TimeSpan)val;
                                    return x.ToStringSafe(format);
                                }
                                break;
                            case MobileObjectType.Binary:
                                {
                                    if (!(val is byte[] buf))
                                        break;

                                    return buf.ToHex();

                                }
                            case MobileObjectType.DateTime:
                                if (val is DateTime dt1)
                                {
                                    string std = "G";
                                    // A DateTime tied to an all-day schedule entry shows only the
                                    // date.
                                    var si = DataItem.MobileObject?.GetScheduleBindingByTimePropertyName(Metadata.Name)?.IsAllDay;
                                    if (si != null)
                                    {
                                        var ald = await DataItem.GetNullableBooleanAsync(si).ConfigureAwait(false);
                                        if (ald == true)
                                        {
                                            std = "d";
                                        }
                                    }

                                    return dt1.ToString(format ?? std);
                                }
                                break;
                        }
                    }
                    catch (FormatException)
                    {
                        // The rethrown message names both the bad format and the value, which the
                        // original FormatException does not.
                        throw new FormatException($"Invalid format {format} for {val}");
                    }
                    string str = val as string;
                    if (str != null)
                    {
                        displayValue = str;
                    }
                    else
                    {
                        displayValue = val.ToString();
                    }
                }
            }
            return displayValue ?? "";
        }

        /// <summary>
        /// True for a single, non-multi-select reference to the same object type whose one join
        /// property is this property itself. Filter items never count, so they show the value
        /// rather than a reference name.
        /// </summary>
        public bool IsReflexiveReference
        {
            get
            {
                var md = Metadata;
                if (!md.IsReference)
                {
                    return false;
                }
                if (DataItem.IsFilterItem)
                {
                    return false;
                }
                var ri = md.ReferenceInfo;
                if (ri.IsMultiSelect || ri.ReferencedObjects.Count != 1)
                {
                    return false;
                }
                var rs = ri.ReferencedObjects[0];
                if (rs == null)
                {
                    return false;
                }
                if (rs.ObjectName != DataItem.ObjectName)
                {
                    return false;
                }
                if (rs.PropertyNames == null)
                {
                    return false;
                }
                if (rs.PropertyNames.Length != 1)
                {
                    return false;
                }
                return rs.PropertyNames[0] == md.Name;
            }
        }
        /// <summary>
        /// With client logic the value comes from the first of: a lookup result, a select-first
        /// reference, or the configured default. Without client logic only the default is tried.
        /// The value is marked valid directly only when nothing was set, because the other paths
        /// validate it themselves.
        /// </summary>
        private async Task SetDefaultValueForNotCalculatedPureVirtualAsync(ChangeContext ctx = null)
        {
            bool doSafeValid = false;
            if (DataItem.IsClientLogicEnabled)
            {
                if (!await SetDefaultValueFromLookupResultValuesAsync(ctx).ConfigureAwait(false))
                {
                    if (Metadata.ReferenceInfo?.SelectFirstAsDefault == true)
                    {
                        await UpdateReferenceAsync(false, ctx).ConfigureAwait(false);
                    }
                    else if (Metadata.IsPureVirtualDefault)
                    {
                        bool ok = await SetDefaultValueAsync(true, ctx).ConfigureAwait(false);
                        doSafeValid = !ok;
                    }
                    else
                    {
                        doSafeValid = true;
                    }
                }
            }
            else if (Metadata.IsPureVirtualDefault)
            {
                bool ok = await SetDefaultValueAsync(true, ctx).ConfigureAwait(false);
                doSafeValid = !ok;
            }
            else
            {
                doSafeValid = true;
            }

            if (doSafeValid)
            {
                SafeSetIsValidCalculatedValue();
            }
        }

        /// <summary>
        /// The data item is notified even when no one listens to this property, so item-level
        /// bindings refresh.
        /// </summary>
        public void UpdateBindingDestination()
        {
            if (DataItem != null)
            {
                DataItem.DelayedPropertyChanged();
            }
            if (!HasPropertyChanged)
            {
                return;
            }
            OnPropertyChangedBindableValue();
        }

        public override string ToString()
        {
            return Metadata.Name;
        }

        /// <summary>
        /// Whitespace-only text counts as empty unless the property is a picklist or its text type
        /// accepts empty values as filled.
        /// </summary>
        private async Task<bool> ValidateIsEmptyAsync()
        {
            object val = await GetValueAsync().ConfigureAwait(false);
            if (val == null)
            {
                return true;
            }
            return (Metadata.Type == MobileObjectType.Text) && (Metadata.PicklistInfo == null)
                   && !Metadata.TypeInfoAsText.IsEmptyValidIfRequired && ((string)val).Trim().Length == 0;
        }

        /// <summary>
        /// A required property with an empty value fails, unless it is a reference or holds
        /// references and at least one reference exists. Validation during edits uses the stored
        /// value; at save time the value is awaited through its calculation first. Errors other
        /// than validation errors become validation errors.
        /// </summary>
        internal async Task ValidateIsRequiredAsync(bool useInternalValue)
        {
            ValidationException.ValidationError ver = null;
            try
            {
                if (await Metadata.GetIsRequiredResolveAsync(DataItem).ConfigureAwait(false))
                {
                    var val = useInternalValue ? InternalValue : await GetValueAsync(null, true).ConfigureAwait(false);
                    if (GetIsEmptyValue(val))
                    {
                        bool ok = Metadata.IsReference || HasCalculatedReferences;
                        if (ok)
                        {
                            ok = (await GetSafeReferencesAsync().ConfigureAwait(false)).Count > 0;
                        }
                        if (!ok)
                        {
                            // Falls back to the generic required-field message key when the type
                            // has none of its own.
                            ver = new ValidationException.ValidationError(Metadata.TypeInfo.tidValidationErrorMessage ?? "!Validation.IsRequired");
                        }
                    }
                }
            }
            catch (ValidationException)
            {
                throw;
            }
            catch (Exception e)
            {
                ver = new ValidationException.ValidationError(e);
            }
            if (ver != null)
            {
                throw CreateValidationException(ver);
            }
        }
        #endregion
        #endregion
        #region Validation
        /// <summary>
        /// The string cast relies on Text properties holding strings. "   " counts as empty unless
        /// the text type accepts empty values.
        /// </summary>
        private bool GetIsEmptyValue(object val)
        {
            return (val == null) || ((Metadata.Type == MobileObjectType.Text) && (Metadata.PicklistInfo == null)
                   && !Metadata.TypeInfoAsText.IsEmptyValidIfRequired && ((string)val).Trim().Length == 0);
        }
        /// <summary>
        /// Checks required, then the type's rules, but only while both the calculated value and the
        /// aggregate are valid, so stale values are not judged. Certificate content or password
        /// properties must yield a loadable certificate. At save time an earlier rejected UI value
        /// also fails. Success clears ValidationError.
        /// </summary>
        public async Task ValidateAsync(bool endEdit, bool autoCorrect = false)
        {
            ValidationException.ValidationError ver = null;
            try
            {
                bool useInternalValue = !endEdit;
                await ValidateIsRequiredAsync(useInternalValue).ConfigureAwait(false);

                var td = Metadata.TypeInfo;
                if (td != null && IsValidCalculatedValue && IsValidCalculatedAggregate)
                {
                    await td.ValidateAsync(this, autoCorrect, useInternalValue).ConfigureAwait(false);
                }
                var cb = DataItem.MobileObject?.CertificateBinding;
                if ((cb != null) && (cb.Content == Metadata.Name || cb.Password == Metadata.Name))
                {
                    using (X509Certificate2 cert = await cb.GetCertificateAsync(DataItem).ConfigureAwait(false))
                    {
                    }
                }
                if (endEdit)
                {
                    ver = SetBindableValueError;
                }
            }
            catch (ValidationException e)
            {
                // Only this property's entry is published; the original exception is rethrown, so
                // other properties' errors reach the caller intact.
                e.PropertyValidationErrors.TryGetValue(Metadata.Name, out ver);
                if (ver != null)
                {
                    ValidationError = ver.GetMessage(DataItem.MobileHost);
                }
                throw;
            }
            catch (Exception e)
            {
                ver = new ValidationException.ValidationError(e);
            }
            if (ver != null)
            {
                throw CreateValidationException(ver);
            }
            ValidationError = null;
        }

        /// <summary>
        /// Publishes the message on this property and returns an exception carrying it under this
        /// property's name.
        /// </summary>
        ValidationException CreateValidationException(ValidationException.ValidationError ver)
        {
            var e = new ValidationException(DataItem.ObjectName);
            e.PropertyValidationErrors[Metadata.Name] = ver;
            ValidationError = ver.GetMessage(DataItem.MobileHost);
            return e;
        }

        private string _validationError;
        /// <summary>
        /// Clearing the message also clears any stored rejected UI value, so a corrected field
        /// passes at save time.
        /// </summary>
        public string ValidationError
        {
            get
            {
                return _validationError;
            }
            set
            {
                if (_validationError == value)
                {
                    return;
                }
                _validationError = value;
                if (value == null)
                {
                    SetBindableValueError = null;
                }
                OnPropertyChanged(nameof(ValidationError));
            }
        }
        ValidationException.ValidationError SetBindableValueError { get; set; }
        #endregion
        #region IsNullOrEmpty
        /// <summary>
        /// Uses the serialized form, which triggers calculation, so an empty string and null are
        /// both empty.
        /// </summary>
        public async Task<bool> GetIsNullOrEmptyAsync()
        {
            return string.IsNullOrEmpty(await GetSerializedValueAsync().ConfigureAwait(false));
        }
        public async Task<bool> GetWillBeCalculatedAtDataSourceAsync()
        {
            return (await GetIsNullOrEmptyAsync().ConfigureAwait(false)) && Metadata.WillBeCalculatedAtDataSource;
        }
        /// <summary>
        /// True only when the default comes from a sequence that runs on this host side. A sequence
        /// source without a sequence definition throws.
        /// </summary>
        public bool IsSequenceValueGeneration
        {
            get
            {
                if (Metadata.DefaultValueSource == DefaultValueSource.Sequence)
                {
                    if (Metadata.DefaultValueSequence == null)
                    {
                        throw MobileException.CreateError("Sequence definition corrupted");
                    }
                    if (Metadata.DefaultValueSequence.MobileHostSide == MobileAction.DefaultMobileHostSide)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Computes the next sequence value and writes it with full SetValueAsync side effects.
        /// Nothing happens when sequences run on the other host side.
        /// </summary>
        public async Task SetSequenceValueAsync()
        {
            using (Log.EnterMethod("SetSequenceValueAsync: " + Metadata.Name))
            {
                if (IsSequenceValueGeneration)
                {
                    var mh = DataItem.MobileHost;
                    object val = await Metadata.DefaultValueSequence.CalculateAsync(mh, this).ConfigureAwait(false);
                    await SetValueAsync(val).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Without force a default is applied only to an empty value. Constant and function
        /// defaults are written with full side effects, then references are rebuilt. A function
        /// source without a definition falls through to the fallbacks: the user name in
        /// System.Settings, a select-first reference, or null when forced. Returns whether
        /// something was applied.
        /// </summary>
        public async Task<bool> SetDefaultValueAsync(bool force = true, ChangeContext ctx = null)
        {
            var di = DataItem;
            var md = Metadata;
            var mh = di.MobileHost;
            switch (md.DefaultValueSource)
            {
                case DefaultValueSource.Constant:
                    if (md.DefaultValue != null)
                    {
                        bool force2 = force;
                        if (force2 || await GetIsNullOrEmptyAsync().ConfigureAwait(false))
                        {
                            await SetValueAsync(md.DefaultValue, ctx).ConfigureAwait(false);
                            await CalculateReferencesFromValueAsync().ConfigureAwait(false);
                            return true;
                        }
                    }
                    // A constant source with no constant returns here, without trying the
                    // fallbacks below.
                    return false;
                case DefaultValueSource.Function:
                    if (md.DefaultValueFunction != null)
                    {
                        if (mh != null)
                        {
                            string content = md.DefaultValueFunction.GetContent(di.IsClientLogicEnabled);
                            if (content != null)
                            {
                                var force2 = force;
                                if (!force2)
                                {
                                    force2 = await GetIsNullOrEmptyAsync().ConfigureAwait(false);
                                }
                                if (force2)
                                {
                                    object value = await di.ExecuteWorkflowAsync(content).ConfigureAwait(false);
                                    await SetValueAsync(value, ctx).ConfigureAwait(false);
                                    await CalculateReferencesFromValueAsync().ConfigureAwait(false);
                                    return true;
                                }
                            }
                        }
                        return false;
                    }
                    break;
            }
            if ((md.Name == "System.UserName") && (di.ObjectName == "System.Settings"))
            {
                bool force2 = force;
                if (!force2)
                {
                    force2 = await GetIsNullOrEmptyAsync().ConfigureAwait(false);
                }
                if (force2)
                {
                    await SetValueAsync(mh.CurrentUser?.Name, ctx).ConfigureAwait(false);
                    await CalculateReferencesFromValueAsync().ConfigureAwait(false);
                    return true;
                }
            }
            else if ((md.ReferenceInfo?.SelectFirstAsDefault == true) && (md.IsPersistent || !md.IsVirtual))
            {
                bool force2 = force;
                if (!force2)
                {
                    force2 = await GetIsNullOrEmptyAsync().ConfigureAwait(false);
                }
                if (force2)
                {
                    await UpdateReferenceAsync(false, ctx).ConfigureAwait(false);
                    return true;
                }
            }
            else
            {
                if (force)
                {
                    await SetNullAsync().ConfigureAwait(false);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Converts with auto-repair and stores without marking the value valid, so a calculation
        /// still runs afterwards.
        /// </summary>
        public async Task SetInternalInitialValueAsync(object value)
        {
            object val = await ConvertToGenericValueAsync(value, true).ConfigureAwait(false);
            SetInternalValueWithCorrection(val, false);
        }

        /// <summary>
        /// Chooses a default like SetDefaultValueAsync, but stores it as an initial value without
        /// triggers, and has no null fallback. A select-first reference still goes through
        /// UpdateReferenceAsync.
        /// </summary>
        public async Task SetDefaultInternalValueAsync(ChangeContext ctx)
        {
            DataItem di = DataItem;
            var pi = Metadata;
            var mh = di.MobileHost;
            switch (pi.DefaultValueSource)
            {
                case DefaultValueSource.Constant:
                    if (pi.DefaultValue != null)
                    {
                        await SetInternalInitialValueAsync(pi.DefaultValue).ConfigureAwait(false);
                    }
                    return;
                case DefaultValueSource.Function:
                    if (pi.DefaultValueFunction != null)
                    {
                        if (mh != null)
                        {
                            string content = pi.DefaultValueFunction.GetContent(di.IsClientLogicEnabled);
                            if (content != null)
                            {
                                object val = await di.ExecuteWorkflowAsync(content).ConfigureAwait(false);
                                await SetInternalInitialValueAsync(val).ConfigureAwait(false);
                            }
                        }
                        return;
                    }
                    break;
            }
            if ((pi.Name == "System.UserName") && (di.ObjectName == "System.Settings"))
            {
                await SetInternalInitialValueAsync(mh.CurrentUser?.Name).ConfigureAwait(false);
            }
            else if ((pi.ReferenceInfo != null && pi.ReferenceInfo.SelectFirstAsDefault) && (pi.IsPersistent || !pi.IsVirtual))
            {
                await UpdateReferenceAsync(false, ctx).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// ClearReferences(true) keeps a never-built reference collection null, so it is not turned
        /// into an empty one.
        /// </summary>
        private async Task SetNullAsync()
        {
            await SetValueAsync(null).ConfigureAwait(false);
            ClearReferences(true);
        }
        #endregion
        #region Other
        /// <summary>
        /// Binary values compare as arrays; everything else by serialized form. With
        /// treatNullAsEmpty, null and empty values on both sides are equal. Persistent references
        /// also compare their lists by position: when ItemIds differ and either one is 0, the keys
        /// decide; two different nonzero ItemIds do not fail the comparison.
        /// </summary>
        public async Task<bool> ValueEqualsAsync(DataItemProperty dip, bool treatNullAsEmpty = false, bool ommitReferenceCheck = false)
        {
            if (Metadata.Type == MobileObjectType.Binary && dip.Metadata.Type == MobileObjectType.Binary)
            {
                var v1 = await GetValueAsync().ConfigureAwait(false) as byte[];
                var v2 = await dip.GetValueAsync().ConfigureAwait(false) as byte[];
                return v1.ArraysEqual(v2);
            }
            string vs = await GetSerializedValueAsync().ConfigureAwait(false);
            string v = await dip.GetSerializedValueAsync().ConfigureAwait(false);
            bool areEqual = vs == v;
            if (!areEqual && treatNullAsEmpty)
            {
                bool b = await GetIsNullOrEmptyAsync().ConfigureAwait(false);
                // ReSharper disable once PossibleNullReferenceException
                areEqual = b && await dip.GetIsNullOrEmptyAsync().ConfigureAwait(false);
            }
            if (areEqual)
            {
                if (!ommitReferenceCheck)
                {
                    // ReSharper disable once InvertIf
                    if (Metadata.IsReference && Metadata.IsPersistent)
                    {
                        var thisRefs = await GetSafeReferencesAsync().ConfigureAwait(false);
                        var thatRefs = await dip.GetSafeReferencesAsync().ConfigureAwait(false);
                        if (thisRefs == null && thatRefs == null)
                        {
                            return true;
                        }
                        if (thisRefs == null || thatRefs == null)
                        {
                            return false;
                        }
                        if (thisRefs.Count != thatRefs.Count)
                        {
                            return false;
                        }
                        int c = thisRefs.Count;
                        for (int i = 0; i < c; i++)
                        {
                            DataItemReference thisRef = thisRefs[i];
                            DataItemReference thatRef = thatRefs[i];
                            if (thisRef.ItemId != thatRef.ItemId)
                            {
                                if (thisRef.ItemId == 0 || thatRef.ItemId == 0)
                                {
                                    if (!thisRef.Key.Equals(thatRef.Key))
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Copies value and references from dip into this property unless both already match,
        /// including reference names. Returns whether anything was copied. The value is assigned
        /// directly, so no validation or change triggers run.
        /// </summary>
        public async Task<bool> RestoreDataAsync(DataItemProperty dip)
        {
            DataItemProperty src = dip;
            DataItemProperty dst = this;
            bool areEqual = await ValueEqualsAsync(dip).ConfigureAwait(false);
            var srcRefs = await src.GetSafeReferencesAsync().ConfigureAwait(false);
            var dstRefs = await dst.GetSafeReferencesAsync().ConfigureAwait(false);
            if (areEqual && srcRefs != null)
            {
                if (dstRefs != null)
                {
                    if (srcRefs.Count == dstRefs.Count)
                    {
                        for (int i = 0; areEqual && (i < srcRefs.Count); i++)
                        {
                            DataItemReference sr = srcRefs[i];
                            DataItemReference dr = dstRefs[i];
                            // ReSharper disable once InvertIf
                            if (sr.Name != dr.Name || !sr.Equals(dr))
                            {
                                areEqual = false;
                            }
                        }
                    }
                    else
                    {
                        areEqual = false;
                    }
                }
                else
                {
                    areEqual = false;
                }
            }
            if (areEqual)
            {
                return false;
            }
            dst.InternalValue = await src.GetInternalValueAsync().ConfigureAwait(false);
            if (srcRefs != null)
            {
                if (dstRefs != null)
                {
                    dst.ClearReferences();
                }
                foreach (var r in srcRefs)
                {
                    // Each reference is cloned, validated and resolved, so the source's instances
                    // stay with the source.
                    await dst.InternalAddReferenceAsync(r).ConfigureAwait(false);
                }
            }
            else
            {
                dst.ClearReferences();
            }
            return true;
        }

        /// <summary>
        /// Only date and time types support the limit getters below; the others throw there.
        /// </summary>
        public bool HasRangeLimits
        {
            get
            {
                return ((Metadata.Type == MobileObjectType.DateTime)
                      || (Metadata.Type == MobileObjectType.Date)
                      || (Metadata.Type == MobileObjectType.Time));
            }
        }

        /// <summary>
        /// Truncates the value to whole units (minutes for DateTime and Time, days for Date, or the
        /// given precision), then moves one unit. For 10:37:25 at minute precision: upper outer
        /// 10:38, lower outer 10:36, upper inner 10:36, lower inner 10:38. A null value throws,
        /// through the strict getters.
        /// </summary>
        private async Task<object> GetLimitAsync(bool upper, bool inner, TimeSpan? precision = null)
        {
            long tsBit;
            long ticks;
            switch (Metadata.Type)
            {
                case MobileObjectType.DateTime:
                    tsBit = TimeSpan.FromMinutes(1).Ticks;
                    ticks = (await GetDateTimeAsync().ConfigureAwait(false)).Ticks;
                    break;
                case MobileObjectType.Date:
                    tsBit = TimeSpan.FromDays(1).Ticks;
                    ticks = (await GetDateTimeAsync().ConfigureAwait(false)).Ticks;
                    break;
                case MobileObjectType.Time:
                    tsBit = TimeSpan.FromMinutes(1).Ticks;
                    ticks = (await GetTimeAsync().ConfigureAwait(false)).Ticks;
                    break;
                default:
                    throw new IndexOutOfRangeException();
            }
            if (precision != null)
            {
                tsBit = precision.Value.Ticks;
            }
            ticks -= ticks % tsBit;
            if (upper)
            {
                if (inner)
                {
                    ticks -= tsBit;
                }
                else
                {
                    ticks += tsBit;
                }
            }
            else if (inner)
            {
                ticks += tsBit;
            }
            else
            {
                ticks -= tsBit;
            }
            switch (Metadata.Type)
            {
                case MobileObjectType.Date:
                case MobileObjectType.DateTime:
                    return new DateTime(ticks);
                case MobileObjectType.Time:
                    return new TimeSpan(ticks);
                default:
                    throw new IndexOutOfRangeException();
            }
        }
        public Task<object> GetUpperOuterLimitAsync(TimeSpan? precision = null)
        {
            return GetLimitAsync(true, false, precision);
        }
        public Task<object> GetLowerOuterLimitAsync(TimeSpan? precision = null)
        {
            return GetLimitAsync(false, false, precision);
        }
        public Task<object> GetUpperInnerLimitAsync(TimeSpan? precision = null)
        {
            return GetLimitAsync(true, true, precision);
        }
        public Task<object> GetLowerInnerLimitAsync(TimeSpan? precision = null)
        {
            return GetLimitAsync(false, true, precision);
        }

        /// <summary>
        /// Runs once. Stops the bindable debouncer and the lookup links, disposes the aggregate
        /// subscriptions through their setter, detaches and disposes the references, and forces the
        /// bindable flag true, so listeners waiting on this property re-evaluate.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }
            _isDisposed = true;
            _dtaCalcIsValidCalculatedBindableValue?.Dispose();
            _cdLookupResultValues?.Dispose();
            AggregateSubscriptions = null;
            var refs = GetLockedReferences(true);
            if (refs != null)
            {
                foreach (var r in refs)
                {
                    r.Dispose();
                }
            }
            IsValidCalculatedBindableValue = true;
        }

        /// <summary>
        /// Guards _references, the observable mirror and the select-first running state, which can
        /// change from background tasks.
        /// </summary>
        readonly object _referencesSyncRoot = new object();

        /// <summary>
        /// Replacing the set disposes the previous one; assigning the same instance again is
        /// ignored.
        /// </summary>
        internal AggregateSubscriptionItems AggregateSubscriptions
        {
            get
            {
                return _aggregateSubscriptions;
            }
            set
            {
                if (ReferenceEquals(_aggregateSubscriptions, value))
                    return;
                if (_aggregateSubscriptions != null)
                {
                    _aggregateSubscriptions.Dispose();
                }

                _aggregateSubscriptions = value;
            }
        }

        /// <summary>
        /// Subscriptions of an aggregate property to its child items. Changes invalidate the
        /// aggregate after a 250 ms debounce, but only once OnCompleted has marked the first
        /// computation done. A change before that is remembered in DoInvalidate and replayed by
        /// OnCompleted. Calculated children are also tracked for bindable validity.
        /// </summary>
        internal class AggregateSubscriptionItems : IDisposable
        {
            public DataItemProperty Property { get; }
            public void OnCompleted()
            {
                Property.CalcIsValidCalculatedBindableValueExecute();
                _isCompleted = true;
                if (DoInvalidate)
                {
                    InvalidateProperty();
                }
            }
            public AggregateSubscriptionItems(DataItemProperty prop)
            {
                Property = prop;
                // Records the request first, so OnCompleted can replay it when it arrives before
                // completion.
                _dtaInvalidateProperty = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(250), () =>
                {
                    DoInvalidate = true;
                    if (_isCompleted)
                    {
                        Property.InvalidateCalculatedValue();
                    }
                });
            }
            internal bool DoInvalidate { get; private set; }
            internal void InvalidateProperty()
            {
                _dtaInvalidateProperty.Execute();
            }
            readonly CompositeDisposable _cd = new CompositeDisposable();
            private readonly Evdanex.AppStudio.Threading.DelayedTaskAggregator _dtaInvalidateProperty;
            readonly List<DataItemProperty> _childrenForIsValidCalculatedBindableValue = new List<DataItemProperty>();
            /// <summary>
            /// Snapshot of the children for iteration, rebuilt lazily after each change, so checks
            /// never iterate a list that Subscribe is adding to.
            /// </summary>
            private List<DataItemProperty> _childrenForIsValidCalculatedBindableValueLoop;
            public void Dispose()
            {
                _cd.Dispose();
                _dtaInvalidateProperty?.Dispose();
                lock (_childrenForIsValidCalculatedBindableValue)
                {
                    _childrenForIsValidCalculatedBindableValue.Clear();
                    _childrenForIsValidCalculatedBindableValueLoop = null;
                }
            }
            private bool _isCompleted = false;
            /// <summary>
            /// Pure-virtual aggregates follow child values. Other aggregates follow deletion and
            /// edits of the child's item, since their source is whole records. Calculated children
            /// also forward their bindable-validity changes once the aggregate is complete.
            /// </summary>
            internal void Subscribe(DataItemProperty propChild, Action onValueChanged)
            {
                if (Property.Metadata.IsPureVirtual)
                {
                    _cd.Add(propChild.SubscribeToValueChanged(() =>
                    {
                        onValueChanged();
                        InvalidateProperty();
                    }));
                }
                else
                {
                    var di = propChild.DataItem;
                    if (di != null)
                    {
                        _cd.Add(di.SubscribeToDeleted(() =>
                        {
                            onValueChanged();
                            InvalidateProperty();
                        }));
                        _cd.Add(di.SubscribeToEdited(() =>
                        {
                            onValueChanged();
                            InvalidateProperty();
                        }));
                    }
                }
                if (propChild.Metadata.IsCalculated)
                {
                    lock (_childrenForIsValidCalculatedBindableValue)
                    {
                        _childrenForIsValidCalculatedBindableValue.Add(propChild);
                        _childrenForIsValidCalculatedBindableValueLoop = null;
                    }
                    _cd.Add(propChild.SubscribeToPropertyChanged(nameof(IsValidCalculatedBindableValue), () =>
                    {
                        if (!_isCompleted)
                        {
                            return;
                        }
                        var dip = Property;
                        var tc = TraceCalculations;
                        dip.CalcIsValidCalculatedBindableValueExecute();
                    }));
                }
            }
            /// <summary>
            /// The snapshot is taken under the lock and checked outside it, without a context, so
            /// invalid children only get a recalculation started.
            /// </summary>
            public bool GetIsValidCalculatedBindableValueAndInvoke(bool calcInvalidBindableValue)
            {
                List<DataItemProperty> list;
                lock (_childrenForIsValidCalculatedBindableValue)
                {
                    if (_childrenForIsValidCalculatedBindableValueLoop == null && _childrenForIsValidCalculatedBindableValue.Count > 0)
                    {
                        _childrenForIsValidCalculatedBindableValueLoop = new List<DataItemProperty>(_childrenForIsValidCalculatedBindableValue);
                    }
                    list = _childrenForIsValidCalculatedBindableValueLoop;
                }

                return DataItemProperty.GetIsValidCalculatedBindableValueAndInvoke(list, null, null, calcInvalidBindableValue);
            }

            public long MaxChangeId { get; internal set; }
            public List<int> ListItemIds { get; internal set; }
            public bool ForceQueryAggregate { get; set; }
        }
        /// <summary>
        /// References whose object-name serialization differs cannot share a serialized value, so
        /// the referenced items are re-added to the target and its value is rebuilt in its own
        /// format. Otherwise the value is copied with full SetValueAsync side effects.
        /// </summary>
        public async Task CopyValueToAsync(DataItemProperty dst, ChangeContext ctx = null)
        {
            if (Metadata.IsReference && dst.Metadata.IsReference &&
                    Metadata.ReferenceInfo.SerializeObjectNames != dst.Metadata.ReferenceInfo.SerializeObjectNames)
            {
                var refs = await GetReferencedDataItemsAsync().ConfigureAwait(false);
                dst.ClearReferences();
                foreach (var di in refs)
                {
                    // Per-item recalculation is off; the value is computed once after all items
                    // are added.
                    await dst.AddReferenceToDataItemAsync(di, false).ConfigureAwait(false);
                }
                await dst.CalculateValueFromReferencesAsync(ctx).ConfigureAwait(false);
                return;
            }
            object val = await GetValueAsync().ConfigureAwait(false);
            await dst.SetValueAsync(val, true, true, true, ctx).ConfigureAwait(false);
        }

        /// <summary>
        /// Cuts text longer than MaximumLength: with a maximum of 10, a 12-character value keeps
        /// its first 10. Negative or unset (int.MaxValue) limits are skipped.
        /// </summary>
        public async Task RepairValueAsync()
        {
            int maxTextLength = Metadata.TypeInfoAsText?.MaximumLength ?? int.MaxValue;
            // ReSharper disable once InvertIf
            if (maxTextLength >= 0 && maxTextLength < int.MaxValue)
            {
                var val = await GetValueAsync().ConfigureAwait(false) as string;
                if (val != null)
                {
                    if (val.Length > maxTextLength)
                    {
                        val = val.Substring(0, maxTextLength);
                        await SetValueAsync(val).ConfigureAwait(false);
                    }
                }
            }
        }
        /// <summary>
        /// Copies value, flags and messages onto a property of another item. Validity flags come
        /// from their getters, so an expired or default-derived state is frozen as explicit flags.
        /// References are cloned without validation or resolving. Subscriptions and debouncers are
        /// not copied.
        /// </summary>
        public async Task<DataItemProperty> CloneAsync(DataItem di)
        {
            var dip = new DataItemProperty
            {
                DataItem = di,
                Metadata = Metadata,
                _internalValue = _internalValue,
                InternalValueInitialized = InternalValueInitialized,
                ValidationError = ValidationError,
                SetBindableValueError = SetBindableValueError,
                _isValidCalculatedValue = IsValidCalculatedValue,
                _isValidCalculatedAggregate = IsValidCalculatedAggregate,
                _isValidCalculatedBindableValue = IsValidCalculatedBindableValue,
                DelayedCalculation = DelayedCalculation,
            };
            var refs = GetLockedReferences();
            if (refs != null)
            {
                foreach (var r in refs)
                {
                    await dip.InternalAddReferenceAsync(r, true).ConfigureAwait(false);
                }
            }
            return dip;
        }
        [Conditional("DEBUG")]
        // ReSharper disable once UnusedParameter.Local
        private void DebugWriteLine(string msg)
        {
        }
        /// <summary>
        /// Copies raw state and clones references, with no conversion, validation or triggers. Both
        /// reference locks are held, this property's first.
        /// </summary>
        public void SetFromProperty(DataItemProperty src)
        {
            _internalValue = src._internalValue;
            InternalValueInitialized = src.InternalValueInitialized;
            _isValidCalculatedAggregate = src._isValidCalculatedAggregate;
            _isValidCalculatedValue = src._isValidCalculatedValue;
            _isValidCalculatedBindableValue = src._isValidCalculatedBindableValue;
            lock (_referencesSyncRoot)
            {
                lock (src._referencesSyncRoot)
                {
                    // Called without allowNull, this creates an empty collection when none exists,
                    // so the adds below always have a target.
                    ClearReferences();
                    if (src._references != null)
                    {
                        foreach (var r in src._references)
                        {
                            _references.Add(r.Clone());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Count of open interactive subscriptions. IsInteractive is true while it is above zero.
        /// </summary>
        private int _interactiveLevel = 0;
        public bool IsInteractive
        {
            get
            {
                lock (this)
                {
                    return _interactiveLevel > 0;
                }
            }
        }
        /// <summary>
        /// Keeps IsInteractive true until the returned object is disposed. Nested subscriptions
        /// count up. Disposing more often than subscribed throws.
        /// </summary>
        public IDisposable SubscribeInteractive()
        {
            return new InteractiveSubscription(this);
        }

        class InteractiveSubscription : IDisposable
        {
            private readonly DataItemProperty _dip;
            public InteractiveSubscription(DataItemProperty dip)
            {
                _dip = dip;
                lock (_dip)
                {
                    _dip._interactiveLevel++;
                }
            }
            public void Dispose()
            {
                lock (_dip)
                {
                    if (_dip._interactiveLevel == 0)
                    {
                        throw new Exception("DataItemProperty.ReleaseInteractive without AddInteractive");
                    }
                    _dip._interactiveLevel--;
                }
            }
        }

        private ObservableCollection<DataItemReference> _references;
        private ObservableCollection<DataItemReference> _referencesAsObservable;

        /// <summary>
        /// Returns a copy made under the lock, or null when no collection exists. With setNull the
        /// collection is detached, so the caller owns the copied references.
        /// </summary>
        private List<DataItemReference> GetLockedReferences(bool setNull = false)
        {
            lock (_referencesSyncRoot)
            {
                if (_references == null)
                {
                    return null;
                }
                var list = new List<DataItemReference>(_references);
                if (setNull)
                {
                    _references = null;
                }
                return list;
            }
        }
        /// <summary>
        /// Triggers calculation first. Missing references of a reference property, or invalid ones
        /// when allowInvalid is false, are computed by the item's data cache, then from the value
        /// if still missing. Returns the live collection rather than a snapshot.
        /// </summary>
        public async Task<ObservableCollection<DataItemReference>> GetReferencesAsync(bool allowInvalid = true)
        {
            await GetInternalValueAsync(true).ConfigureAwait(false);
            bool ok = allowInvalid;
            if (!ok)
            {
                lock (_referencesSyncRoot)
                {
                    ok = GetIsReferencesValid(_references);
                }
            }
            if (!ok || (_references == null && Metadata.IsReference))
            {
                if (DataItem.DataCache != null)
                {
                    await DataItem.DataCache.CalculateReferencesFromValueAsync(this).ConfigureAwait(false);
                    ok = allowInvalid;
                    if (!ok)
                    {
                        lock (_referencesSyncRoot)
                        {
                            ok = GetIsReferencesValid(_references);
                        }
                    }
                }
                if (!ok || (_references == null))
                {
                    await CalculateReferencesFromValueAsync().ConfigureAwait(false);
                }
            }

            return _references;
        }

        /// <summary>
        /// Only the client checks: a reference with ItemId 0 whose key has no values counts as
        /// unresolved. Non-reference properties and null lists are valid.
        /// </summary>
        private bool GetIsReferencesValid(IReadOnlyCollection<DataItemReference> rs)
        {
            bool ok = true;
            if (!Metadata.IsReference || rs == null)
            {
                return true;
            }
            if (MobileAction.DefaultMobileHostSide == MobileHostSide.Client)
            {
                ok = rs.FirstOrDefault(i => i.ItemId == 0 && i.Key != null && i.Key.Values == null) == null;
            }
            return ok;
        }

        /// <summary>
        /// Applies the new list as a diff, so observers see single adds and removes. Removed
        /// references are disposed after the lock is released. Returns whether anything changed.
        /// </summary>
        public bool SetReferences(IReadOnlyList<DataItemReference> value)
        {
            ClassExtensions.SetRangeResult<DataItemReference> cr;
            lock (_referencesSyncRoot)
            {
                if (_references == null)
                {
                    _references = new ObservableCollection<DataItemReference>();
                }
                cr = _references.SetRange(value);
            }
            foreach (var r in cr.Removed)
            {
                r.Dispose();
            }
            return cr.WasChange;
        }
        // ReSharper disable once InconsistentNaming
        public ObservableCollection<DataItemReference> GetReferencesAsObservable()
        {
            // Created once and returned empty at first; a detached task fills it from the
            // references. Changes other than removals and resets made to the mirror are written
            // back with SetReferences.
            lock (_referencesSyncRoot)
            {
                if (_referencesAsObservable != null)
                {
                    return _referencesAsObservable;
                }
                _referencesAsObservable = new ObservableCollection<DataItemReference>();
                SmartDispatcher.RunDetachedTask(async () =>
                {
                    var r = await GetReferencesAsync().ConfigureAwait(false);
                    if (r == null)
                    {
                        return;
                    }
                    r.RegisterCollectionObserver(_referencesAsObservable, true, true, (s, e) =>
                    {
                        if ((e.Action != NotifyCollectionChangedAction.Remove) && (e.Action != NotifyCollectionChangedAction.Reset))
                        {
                            SetReferences(new List<DataItemReference>(_referencesAsObservable));
                        }
                    }).Stick(_referencesAsObservable);
                });
                return _referencesAsObservable;
            }
        }

        /// <summary>
        /// The temporary reference is disposed after adding, because AddReferenceAsync stores its
        /// own clone.
        /// </summary>
        public async Task AddReferenceToDataItemAsync(DataItem di, bool recalculateValue = true, List<DataItemReference> refs = null)
        {
            using (DataItemReference dir = await DataItemReference.CreateAsync(di).ConfigureAwait(false))
            {
                await AddReferenceAsync(dir, recalculateValue, true, refs).ConfigureAwait(false);
            }
        }
        public Task AddReferenceAsync(DataItemKey key, bool recalculateValue = true)
        {
            return AddReferenceAsync(new DataItemReference(key), recalculateValue);
        }

        /// <summary>
        /// Only properties with reference info accept references. A recalculation is refused when a
        /// local list is given, because it would read the stored references rather than that list.
        /// </summary>
        public async Task AddReferenceAsync(DataItemReference reference, bool recalculateValue = true, bool resolve = true, List<DataItemReference> refs = null)
        {
            if (Metadata.ReferenceInfo != null)
            {
                await InternalAddReferenceAsync(reference, !resolve, refs).ConfigureAwait(false);
                if (recalculateValue)
                {
                    if (refs != null)
                    {
                        throw new InvalidOperationException("recalculateValue valid only in global context");
                    }
                    await CalculateValueFromReferencesAsync().ConfigureAwait(false);
                }
            }
            else
            {
                throw MobileException.CreateError("AddReference to non reference property '" + DataItem.ObjectName + "." + Metadata.Name + "'");
            }
        }

        /// <summary>
        /// Stores a clone bound to this property, with its key normalized and a background resolve
        /// started, unless skipped. A single reference replaces the one already stored.
        /// Multi-select replaces an equal one. Replaced references are disposed only from the
        /// stored collection, since entries of a caller's list remain the caller's.
        /// </summary>
        internal async Task InternalAddReferenceAsync(DataItemReference reference, bool skipValidationAndResolve = false, List<DataItemReference> refs = null)
        {
            if (reference == null)
            {
                return;
            }
            DataItemReference referenceCopy = reference.Clone();
            if (!skipValidationAndResolve)
            {
                await InternalReference_InitializeKeyAsync(referenceCopy).ConfigureAwait(false);
            }
            referenceCopy.Property = this;
            if (!skipValidationAndResolve)
            {
                InternalReference_Resolve(referenceCopy);
            }
            if (refs != null)
            {
                AddCopyRef(refs, false);
            }
            else
            {
                lock (_referencesSyncRoot)
                {
                    if (_references == null)
                    {
                        _references = new ObservableCollection<DataItemReference>();
                    }
                    AddCopyRef(_references);
                }
            }

            void AddCopyRef(IList<DataItemReference> rs, bool dispose = true)
            {
                var ri = Metadata.ReferenceInfo;
                DataItemReference r;
                if (!Metadata.IsReference || ri == null || !ri.IsMultiSelect)
                {
                    r = rs.FirstOrDefault();
                }
                else
                {
                    r = rs.FirstOrDefault(i => i.Equals(referenceCopy));
                }
                if (ReferenceEquals(r, referenceCopy))
                {
                    return;
                }
                if (r != null)
                {
                    rs.Remove(r);
                    if (dispose)
                    {
                        r.Dispose();
                    }
                }
                rs.Add(referenceCopy);
            }
        }

        /// <summary>
        /// Resolves only on the client and only when the debug switch allows it. It waits until the
        /// host is idle after its transaction and then resolves online when the host is online.
        /// </summary>
        private void InternalReference_Resolve(DataItemReference referenceCopy)
        {
            if (!DebugConfig.AllowReferenceResolve)
            {
                return;
            }
            if (referenceCopy.IsResolved || MobileAction.DefaultMobileHostSide != MobileHostSide.Client)
            {
                return;
            }
            var mh = DataItem.MobileHost;
            if (mh != null)
            {
                SmartDispatcher.RunDetachedTask(async () =>
                {
                    await mh.Task.WhenIdleAfterTransactionAsync().ConfigureAwait(false);
                    await referenceCopy.ResolveAsync(mh, mh.IsOnline).ConfigureAwait(false);
                });
            }
        }

        /// <summary>
        /// A null key throws, and so does an object type that is not referenced, with the allowed
        /// types listed. A key whose property names differ from the configured ones is rewritten to
        /// them.
        /// </summary>
        private async Task InternalReference_InitializeKeyAsync(DataItemReference referenceCopy)
        {
            var ri = Metadata.ReferenceInfo;
            if (ri == null)
            {
                return;
            }
            if (referenceCopy.Key == null)
            {
                throw new NullReferenceException("AddReference to '" + DataItem.ObjectName + "." + Metadata.Name + "' - referenceCopy.Key is null");
            }
            var ro = ri.ReferencedObjects.FirstOrDefault(ro1 => ro1.ObjectName == referenceCopy.Key.ObjectName);
            if (ro != null)
            {
                // ReSharper disable once PossibleNullReferenceException
                if (!referenceCopy.Key.PropertyNames.ArraysEqual(ro.PropertyNames))
                {
                    var key = await NormalizeKeyAsync(referenceCopy, ro).ConfigureAwait(false);
                    referenceCopy.Key = key;
                }
            }
            else
            {
                throw MobileException.CreateError("AddReference - unable to add object '" + referenceCopy.Key.ObjectName + "' to '" + DataItem.ObjectName + "." + Metadata.Name + "', available objects: " + string.Join(",", ri.ReferencedObjects.Select(ro1 => ro1.ObjectName)));
            }
        }

        /// <summary>
        /// Matches by resolved item instance. Matches are collected first, because each removal
        /// recalculates the value.
        /// </summary>
        public async Task RemoveReferenceAsync(DataItem di)
        {
            var drs = await GetSafeReferencesAsync().ConfigureAwait(false);
            if (drs == null)
            {
                return;
            }
            List<DataItemReference> toDelete = new List<DataItemReference>();
            foreach (DataItemReference r in drs)
            {
                if (ReferenceEquals(await r.GetDataItemAsync(DataItem.MobileHost).ConfigureAwait(false), di))
                {
                    toDelete.Add(r);
                }
            }
            foreach (DataItemReference r in toDelete)
            {
                await RemoveReferenceAsync(r).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Removes the reference and recalculates the value from the remaining ones.
        /// </summary>
        public async Task RemoveReferenceAsync(DataItemReference reference)
        {
            lock (_referencesSyncRoot)
            {
                _references?.Remove(reference);
            }
            await CalculateValueFromReferencesAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Null and empty have different meanings: null means references were never built, empty
        /// means built with none, as HasCalculatedReferences shows. allowNull keeps a null
        /// collection null. Removed references are disposed after the lock is released.
        /// </summary>
        public void ClearReferences(bool allowNull = false)
        {
            List<DataItemReference> l = null;
            lock (_referencesSyncRoot)
            {
                if (_references == null)
                {
                    if (allowNull)
                    {
                        return;
                    }
                    _references = new ObservableCollection<DataItemReference>();
                }
                else
                {
                    if (_references.Count > 0)
                    {
                        l = new List<DataItemReference>(_references);
                        _references.Clear();
                    }
                }
            }
            if (l == null)
            {
                return;
            }
            foreach (var r in l)
            {
                r.Dispose();
            }
        }

        /// <summary>
        /// Builds the new references in a local list and swaps them in with one SetReferences, so
        /// observers get a diff. A non-reference property that holds references has them cleared.
        /// </summary>
        public async Task CalculateReferencesFromValueAsync(bool resolve = true)
        {
            if (Metadata.IsReference)
            {
                var refs = new List<DataItemReference>();
                var keys = await ConvertValueToReferenceDataItemKeysAsync().ConfigureAwait(false);
                if (keys != null)
                {
                    foreach (var k in keys)
                    {
                        await AddReferenceAsync(new DataItemReference { Key = k }, false, resolve, refs).ConfigureAwait(false);
                    }
                }
                SetReferences(refs);
            }
            else if (HasCalculatedReferences)
            {
                ClearReferences();
            }
        }
        /// <summary>
        /// Text values are split into parts. With object names, each part is deserialized as a
        /// named key. Otherwise a single-column key takes the whole value, and multi-column ones
        /// are deserialized against the first referenced object. Empty keys are dropped unless
        /// allowed. Other types become one key from the serialized value. With no referenced
        /// objects a warning is logged and null returned.
        /// </summary>
        public async Task<List<DataItemKey>> ConvertValueToReferenceDataItemKeysAsync()
        {
            var val = await GetValueAsync().ConfigureAwait(false);
            if (val == null)
            {
                return null;
            }
            if (Metadata.ReferenceInfo.ReferencedObjects.Count > 0)
            {
                ReferenceMetadata.ReferencedObject refObj = Metadata.ReferenceInfo.ReferencedObjects[0];
                List<DataItemKey> keys = new List<DataItemKey>();
                if (Metadata.Type == MobileObjectType.Text)
                {
                    var valString = val as string;
                    var valTab = GetSingleReferenceTab(valString);
                    // Decides whether parts hold several columns: true for multi-select,
                    // multi-column joins or multi-column key objects.
                    bool anyColumns = true;
                    if (!Metadata.ReferenceInfo.SerializeObjectNames)
                    {
                        anyColumns = Metadata.ReferenceInfo.IsMultiSelect;
                        if (!anyColumns)
                        {
                            if (refObj.PropertyNames != null)
                            {
                                anyColumns = refObj.PropertyNames.Length > 1;
                            }
                            else
                            {
                                var other = DataItem?.MobileHost?.Application?.GetObject(refObj.ObjectName, false);
                                if (other != null && other.KeyProperties.Length > 1)
                                {
                                    anyColumns = true;
                                }
                            }
                        }
                    }
                    foreach (string otherVal in valTab)
                    {
                        DataItemKey k;
                        if (Metadata.ReferenceInfo.SerializeObjectNames)
                        {
                            k = DataItemKey.Deserialize(otherVal);
                            var roEx = Metadata.ReferenceInfo.ReferencedObjects.FirstOrDefault(o => o.ObjectName == k.ObjectName);
                            if (roEx != null)
                            {
                                if (!roEx.AllowEmptyKey && k.Values.Length == 1 && string.IsNullOrEmpty(k.Values[0]))
                                {
                                    k = null;
                                }
                                else
                                {
                                    k.PropertyNames = roEx.PropertyNames;
                                }
                            }
                        }
                        else
                        {
                            if (!refObj.AllowEmptyKey && otherVal.Length == 0)
                            {
                                k = null;
                            }
                            else
                            {
                                if (!anyColumns)
                                {
                                    // Only reached for a single part, so the whole value and that
                                    // part are the same string.
                                    k = new DataItemKey
                                    {
                                        ObjectName = refObj.ObjectName,
                                        Values = new[] { valString },
                                    };
                                }
                                else
                                {
                                    k = DataItemKey.Deserialize(refObj.ObjectName, otherVal);
                                }
                                k.PropertyNames = refObj.PropertyNames;
                            }
                        }
                        if (k != null)
                        {
                            keys.Add(k);
                        }
                    }
                }
                else
                {
                    keys.Add(new DataItemKey
                    {
                        ObjectName = refObj.ObjectName,
                        PropertyNames = refObj.PropertyNames,
                        Values = new[] { Metadata.SerializeValue(val) },
                    });
                }
                return keys;
            }
            Log.Warn("Empty ReferencedObjects");
            return null;
        }
        /// <summary>
        /// Multi-select values are split on the list separator, keeping empty entries. With object
        /// names, parts without ':' are removed: "A:1;B:2;x" with ";" gives "A:1" and "B:2".
        /// </summary>
        internal string[] GetSingleReferenceTab(string valString)
        {
            List<string> valTab;
            var ri = Metadata.ReferenceInfo;
            if (ri != null && ri.IsMultiSelect)
            {
                valTab = valString.Split(new[] { ri.ListSeparator }, StringSplitOptions.None).ToList();
            }
            else
            {
                valTab = new List<string> { valString };
            }
            if ((ri != null) && ri.SerializeObjectNames)
            {
                valTab.RemoveAll(s => !(s?.Contains(':') ?? true));
            }
            return valTab.ToArray();
        }

        /// <summary>
        /// Text properties join the references' serialized forms with the separator; more than one
        /// on a non-multi-select property throws, and nothing serializable gives null. Other types
        /// need exactly one single-value key. The result is written with resetReferences false, so
        /// the references are not rebuilt from it.
        /// </summary>
        public async Task CalculateValueFromReferencesAsync(ChangeContext ctx = null, List<DataItemReference> refs = null)
        {
            // ReSharper disable once InvertIf
            if (Metadata.ReferenceInfo != null)
            {
                object value = null;
                if (refs == null)
                {
                    refs = await GetSafeReferencesAsync().ConfigureAwait(false);
                }
                if (refs != null && refs.Count > 0)
                {
                    if (Metadata.Type == MobileObjectType.Text)
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (var r in refs)
                        {
                            var serRef = await GetSerializedReferenceAsync(r).ConfigureAwait(false);
                            if (serRef != null)
                            {
                                if (sb.Length > 0)
                                {
                                    // ReSharper disable once PossibleNullReferenceException
                                    if (!Metadata.ReferenceInfo.IsMultiSelect)
                                    {
                                        throw MobileException.CreateError("Property " + FullName + " is not MultiSelect");
                                    }
                                    sb.Append(Metadata.ReferenceInfo.ListSeparator);
                                }
                                sb.Append(serRef);
                            }
                        }
                        if (sb.Length > 0)
                        {
                            value = sb.ToString();
                        }
                    }
                    else
                    {
                        if (refs.Count > 1)
                        {
                            throw MobileException.CreateError("Property " + FullName + " is generic type (MultiSelect)");
                        }
                        if (Metadata.ReferenceInfo.SerializeObjectNames)
                        {
                            throw MobileException.CreateError("Property " + FullName + " is generic type (SerializeObjectNames)");
                        }
                        var r = refs[0];
                        if (r.Key.Values != null)
                        {
                            if (r.Key.Values.Length != 1)
                            {
                                throw MobileException.CreateError("Property " + Metadata.Name + " is generic type (KeyValues.Length)");
                            }
                            value = await GetSerializedReferenceAsync(r).ConfigureAwait(false);
                        }
                    }
                }
                await SetValueAsync(value, false, true, true, ctx).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns a snapshot copied under the lock. Unresolved references are retried every 50 ms
        /// for up to 101 attempts, about five seconds, before throwing. With allowInvalid the first
        /// snapshot is returned.
        /// </summary>
        public async Task<List<DataItemReference>> GetSafeReferencesAsync(bool allowInvalid = false)
        {
            int licznik = 0;
            do
            {
                var rs = await GetReferencesAsync(allowInvalid).ConfigureAwait(false);
                if (rs == null)
                {
                    return null;
                }
                List<DataItemReference> refs;
                lock (_referencesSyncRoot)
                {
                    refs = new List<DataItemReference>((IEnumerable<DataItemReference>)rs);
                }
                if (allowInvalid || GetIsReferencesValid(refs))
                {
                    return refs;
                }
                await Task.Delay(50).ConfigureAwait(false);
                licznik++;
            } while ((licznik <= 100));
            throw MobileException.CreateError("GetSafeReferencesAsync - not stable");
        }

        /// <summary>
        /// An item still being created (editing and not persisted) yields null, so it is left out
        /// of the value. A single-column key without object names or multi-select serializes as its
        /// plain value; any other key as a full serialized key.
        /// </summary>
        private async Task<string> GetSerializedReferenceAsync(DataItemReference dir)
        {
            var di = dir.DataItem;
            if (di != null && (di.IsEditing && !di.IsPersistent))
            {
                return null;
            }
            if (dir.Key != null)
            {
                var ri = Metadata.ReferenceInfo;
                var ro = ri.ReferencedObjects.FirstOrDefault(i => i.ObjectName == dir.Key.ObjectName);
                if (ro != null)
                {
                    DataItemKey key;
                    if (ro.PropertyNames.ArraysEqual(dir.Key.PropertyNames))
                    {
                        key = dir.Key;
                    }
                    else
                    {
                        key = await NormalizeKeyAsync(dir, ro).ConfigureAwait(false);
                    }
                    if (!ri.SerializeObjectNames && !ri.IsMultiSelect && (key.Values.Length == 1))
                    {
                        return key.Values[0];
                    }
                    else
                    {
                        return key.GetSerializedValue(ri.SerializeObjectNames);
                    }
                }
                throw MobileException.CreateError("AddReference to incorrect object '" + dir.Key.ObjectName + "' (property " + FullName + ")");
            }
            return null;
        }

        /// <summary>
        /// Rewrites a key in the referenced object's configured property names. On the client the
        /// item is loaded, locally first and then remotely when online, and its properties supply
        /// the values. Without an item, values are mapped from the object's key properties by name,
        /// and a missing name throws. Without a host the key is returned unchanged.
        /// </summary>
        private async Task<DataItemKey> NormalizeKeyAsync(DataItemReference dir, ReferenceMetadata.ReferencedObject obj)
        {
            var key = new DataItemKey(dir.Key.ObjectName) { PropertyNames = obj.PropertyNames };
            List<string> newKeyValues = new List<string>();
            if (dir.DataItem == null)
            {
                var mh = DataItem.MobileHost;
                if (mh != null)
                {
                    if (MobileAction.DefaultMobileHostSide == MobileHostSide.Client)
                    {
                        dir.DataItem = await mh.Data.GetDataItemAsync(dir.Key, false).ConfigureAwait(false);
                        if (mh.IsOnline)
                        {
                            if (dir.DataItem == null)
                            {
                                dir.DataItem = await mh.Data.GetDataItemAsync(dir.Key, true).ConfigureAwait(false);
                            }
                        }
                    }
                }
                else
                {
                    return dir.Key;
                }
            }
            if (dir.DataItem == null)
            {
                var keyPropN = DataItem.MobileHost.Application.GetObject(key.ObjectName, false).KeyProperties.Select(p => p.Name).ToList();
                foreach (var other in obj.PropertyNames)
                {
                    var i = keyPropN.IndexOf(other);
                    if (i >= 0)
                    {
                        newKeyValues.Add(dir.Key.Values[i]);
                    }
                    else
                    {
                        throw new InvalidOperationException("Unable to normalize the key '" + dir.Key.GetSerializedValue(true) + "', missing property '" + other + "'");
                    }
                }
            }
            else
            {
                foreach (var other in obj.PropertyNames)
                {
                    newKeyValues.Add(await dir.DataItem.GetProperty(other, false).GetSerializedValueAsync().ConfigureAwait(false));
                }
            }
            key.Values = newKeyValues.ToArray();
            return key;
        }

        /// <summary>
        /// Checks each existing reference against its object's query and drops those with no match.
        /// With select-first and nothing left, it takes the first item from the first referenced
        /// object that returns one. Stores the result and recalculates the value only when the
        /// references changed. Without client logic or referenced objects the value is set to null.
        /// </summary>
        private async Task UpdateReferenceAsync(bool afterChange, ChangeContext ctx = null)
        {
            try
            {
                var ctxClone = new ChangeContext(ctx);
                if (!ctxClone.AddCycleProperty(this))
                {
                    return;
                }
                TaskCompletionSource<int> otherCall = null;
                lock (_referencesSyncRoot)
                {
                    // One run per property at a time. An overlapping call with afterChange waits
                    // for a rerun that starts when the current run ends; other overlapping calls
                    // are dropped. All waiters share one completion source and one rerun.
                    if (_duringSelectFirstReference)
                    {
                        if (afterChange)
                        {
                            if (_selectFirstReferenceTask == null)
                            {
                                _selectFirstReferenceTask = new TaskCompletionSource<int>();
                            }
                            otherCall = _selectFirstReferenceTask;
                        }
                        else
                        {
                            return;
                        }
                    }
                    _duringSelectFirstReference = true;
                }
                if (otherCall != null)
                {
                    await otherCall.Task.ConfigureAwait(false);
                    return;
                }

                try
                {
                    bool setNull = true;
                    if (DataItem.IsClientLogicEnabled)
                    {
                        var ri = Metadata.ReferenceInfo;
                        if (ri != null && ri.ReferencedObjects.Count > 0)
                        {
                            var host = DataItem.MobileHost;
                            List<DataItemReference> toDelete = new List<DataItemReference>();
                            List<DataItemReference> refs = await GetSafeReferencesAsync().ConfigureAwait(false);
                            // ReSharper disable once PossibleNullReferenceException
                            if (refs != null)
                            {
                                // ReSharper disable once PossibleNullReferenceException
                                if (refs.Count > 0)
                                {
                                    foreach (var lastRef in refs)
                                    {
                                        var ro = ri.ReferencedObjects.FirstOrDefault(item => item.ObjectName == lastRef.Key.ObjectName);
                                        bool isOk = false;
                                        if (ro != null)
                                        {
                                            var f = await lastRef.GetFilterAsync().ConfigureAwait(false);
                                            if (f != null)
                                            {
                                                var mq = await ro.GetQueryAsync(DataItem, f).ConfigureAwait(false);
                                                // ReSharper disable once PossibleNullReferenceException
                                                if (mq != null)
                                                {
                                                    var gdc = await ExecuteRefObjQueryAsync(ro, mq).ConfigureAwait(false);
                                                    if (gdc.Count > 0)
                                                    {
                                                        isOk = true;
                                                    }
                                                }
                                            }
                                        }
                                        if (!isOk)
                                        {
                                            toDelete.Add(lastRef);
                                        }
                                    }
                                }
                                foreach (var r in toDelete)
                                {
                                    refs.Remove(r);
                                }
                            }
                            if (ri.SelectFirstAsDefault)
                            {
                                if (refs == null || refs.Count == 0)
                                {
                                    if (refs == null)
                                    {
                                        refs = new List<DataItemReference>();
                                    }
                                    foreach (var ro in ri.ReferencedObjects)
                                    {
                                        var mq = await ro.GetQueryAsync(DataItem, null, true, ctx).ConfigureAwait(false);
                                        if (mq != null)
                                        {
                                            var gdc = await ExecuteRefObjQueryAsync(ro, mq).ConfigureAwait(false);
                                            // ReSharper disable once InvertIf
                                            if (gdc.Count > 0)
                                            {
                                                var di = await gdc.GetItemAsync(0).ConfigureAwait(false);
                                                await AddReferenceToDataItemAsync(di, false, refs).ConfigureAwait(false);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            setNull = false;
                            // ReSharper disable once PossibleNullReferenceException
                            if (refs != null)
                            {
                                // Unchanged references keep the value as it is and only mark it
                                // valid.
                                if (SetReferences(refs))
                                {
                                    await CalculateValueFromReferencesAsync(ctxClone, refs).ConfigureAwait(false);
                                }
                                else
                                {
                                    SafeSetIsValidCalculatedValue();
                                }
                            }
                        }
                    }

                    // ReSharper disable once InvertIf
                    if (setNull)
                    {
                        await SetNullAsync().ConfigureAwait(false);
                    }
                }
                finally
                {
                    TaskCompletionSource<int> tcsResult;
                    lock (_referencesSyncRoot)
                    {
                        _duringSelectFirstReference = false;
                        tcsResult = _selectFirstReferenceTask;
                        _selectFirstReferenceTask = null;
                    }
                    // The rerun has no context, so its cycle check starts fresh, and it completes
                    // every waiter's task with its result or exception.
                    if (tcsResult != null)
                    {
                        SmartDispatcher.RunDetachedTask(async () =>
                        {
                            try
                            {
                                await UpdateReferenceAsync(true).ConfigureAwait(false);
                                tcsResult.TrySetResult(0);
                            }
                            catch (Exception e)
                            {
                                tcsResult.TrySetException(e);
                            }
                        });
                    }
                }
            }
            catch (Exception e)
            {
                throw MobileException.CreateException("Select first reference in " + FullName, e);
            }
        }
        /// <summary>
        /// Asks for at most one item, with parameters taken from this item, because callers only
        /// test for existence or take the first.
        /// </summary>
        private async Task<IGetDataContext> ExecuteRefObjQueryAsync(ReferenceMetadata.ReferencedObject refObj, MobileQuery mq)
        {
            var pars = await MobileParametersSettings.ParseParametersAsync(DataItem, refObj).ConfigureAwait(false);
            // ReSharper disable once AssignNullToNotNullAttribute
            var response = await ((IMobileHostServicesInternal)DataItem.MobileHost).ExecuteWorkerAsync(new GetDataRequest
            {
                Count = 1,
                PageMaxCount = 1,
                Query = mq,
                Parameters = pars,
            }).ConfigureAwait(false);
            return (IGetDataContext)response.Content;
        }
        private bool _duringSelectFirstReference = false;
        private TaskCompletionSource<int> _selectFirstReferenceTask = null;

        /// <summary>
        /// Quoted object and property names, such as 'Order'.'Customer', used in error messages.
        /// </summary>
        public string FullName { get { return "'" + DataItem?.ObjectName + "'.'" + Metadata.Name + "'"; } }
        public string Name { get { return Metadata.Name; } }
        /// <summary>
        /// True once a reference collection exists, even an empty one.
        /// </summary>
        public bool HasCalculatedReferences { get { return _references != null; } }
        /// <summary>
        /// Every reference must load its item; a missing one throws instead of being skipped.
        /// </summary>
        public async Task<List<DataItem>> GetReferencedDataItemsAsync()
        {
            List<DataItem> res = new List<DataItem>();
            List<DataItemReference> refs = await GetSafeReferencesAsync().ConfigureAwait(false);
            // ReSharper disable once PossibleNullReferenceException
            if (refs != null)
            {
                foreach (var r in (IEnumerable<DataItemReference>)refs)
                {
                    var di = await r.GetDataItemAsync(DataItem.MobileHost).ConfigureAwait(false);
                    if (di == null)
                    {
                        throw MobileException.CreateError($"Referenced item missing: {FullName} -> ({r})");
                    }
                    res.Add(di);
                }
            }

            return res;
        }
        public async Task<List<DataItemReferenceContract>> GetDataItemReferenceContractsAsync()
        {
            // Invalid references are allowed, so this returns the current snapshot without waiting
            // for resolving.
            var refs = await GetSafeReferencesAsync(true).ConfigureAwait(false);
            // ReSharper disable once PossibleNullReferenceException
            return refs?.Select(DataItemReferenceContract.Create).ToList();
        }
        #endregion
    }
}
