using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;

using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Threading;
using CalcDef = Evdanex.AppStudio.Model.MobileObjectProperty.PropertyCalculationDefinition;

namespace Evdanex.AppStudio.Runtime
{
	/// <summary>
	/// Calculated values of a record: suspension, aggregates over related records and waiting
	/// for running calculations.
	/// </summary>
	public partial class DataItem
	{
		/// <summary>
		/// Lock shared by the properties while they work out whether their calculated values are
		/// valid.
		/// </summary>
		public object CalculationsSyncRoot { get; } = new object();

		int _calculationsSuspended;
		readonly CompositeDisposable _cdCalculations = new CompositeDisposable();
		readonly List<Task> _runningCalculations = new List<Task>();

		/// <summary>
		/// While set, properties only remember that they must be calculated
		/// (DataItemProperty.DelayedCalculation); ResumeCalculationsAsync runs them.
		/// </summary>
		public bool CalculationsSuspended => _calculationsSuspended > 0;

		public void SuspendCalculations()
		{
			Interlocked.Increment(ref _calculationsSuspended);
		}

		/// <summary>
		/// Ends one suspension; after the last one, the calculations asked for meanwhile run.
		/// </summary>
		public async Task ResumeCalculationsAsync()
		{
			if (_calculationsSuspended == 0 || Interlocked.Decrement(ref _calculationsSuspended) > 0)
				return;
			foreach (var dip in Properties.Where(p => p.DelayedCalculation).ToList())
			{
				dip.DelayedCalculation = false;
				await dip.UpdateCalculatedValueAsync().ConfigureAwait(false);
			}
		}

		/// <summary>
		/// The record can compute aggregates: it has its values and is not a bare list row.
		/// </summary>
		public bool IsInitializedAndFilled => MobileHost != null && MobileObject != null && (IsFilled || !IsPersistent);

		/// <summary>
		/// Schedule bindings of the object being edited, with the all-day state at the start of
		/// the edit; null outside an edit.
		/// </summary>
		internal List<ScheduleBinding.DataItemContext> ScheduleContexts { get; private set; }

		async Task CreateScheduleContextsAsync()
		{
			var sbs = MobileObject?.ScheduleBindings;
			if (sbs == null || sbs.Count == 0)
			{
				ScheduleContexts = null;
				return;
			}
			var list = new List<ScheduleBinding.DataItemContext>();
			foreach (var sb in sbs)
				list.Add(await sb.CreateContextAsync(this).ConfigureAwait(false));
			ScheduleContexts = list;
		}

		/// <summary>
		/// Starts the calculation of an aggregate property over the records reached by the
		/// navigation path; the value is set when the related records are read.
		/// </summary>
		public void CalculateAggregate(NavigationPath np, DataItemProperty dip, bool force)
		{
			var task = CalculateAggregateAsync(np, dip, force);
			lock (_runningCalculations)
				_runningCalculations.Add(task);
			task.ContinueWith(t =>
			{
				lock (_runningCalculations)
					_runningCalculations.Remove(t);
				if (t.Exception != null)
					Log.Warn(t.Exception, $"CalculateAggregate {ObjectName}.{dip.Metadata.Name}");
			}, TaskScheduler.Default);
		}

		async Task CalculateAggregateAsync(NavigationPath np, DataItemProperty dip, bool force)
		{
			await dip.CalculateAggregateSemaphore.WaitAsync().ConfigureAwait(false);
			try
			{
				if (_isDisposed)
					return;
				var cd = dip.Metadata.CalculationDefinition;
				var children = await MobileHost.Data.GetChildrenAsync(this, np, null).ConfigureAwait(false);
				var args = cd.GetAggregateInitParameters();
				var values = new List<(decimal? Value, decimal? Weight)>();
				foreach (var child in children)
				{
					decimal? v = null, w = null;
					if (args.Length > 0)
						v = await GetDecimalOrNullAsync(child, args[0]).ConfigureAwait(false);
					if (args.Length > 1)
						w = await GetDecimalOrNullAsync(child, args[1]).ConfigureAwait(false);
					values.Add((v, w));
				}
				var result = Aggregate(cd.AggregateName, values, cd.IgnoreNullValue);
				await dip.SetCalculatedValueAsync(result).ConfigureAwait(false);
			}
			finally
			{
				dip.CalculateAggregateSemaphore.Release();
			}
		}

		static async Task<decimal?> GetDecimalOrNullAsync(DataItem di, string name)
		{
			var v = await di.GetValueAsync(name).ConfigureAwait(false);
			if (v == null)
				return null;
			if (v is bool b)
				return b ? 1 : 0;
			if (v is TimeSpan ts)
				return ts.Ticks;
			if (v is DateTime dt)
				return dt.Ticks;
			return Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Sum, Max, Min, Average, Count or WeightedArithmeticMean (value weighted by the second
		/// argument) of the values; null values are skipped, or count as 0 unless ignored.
		/// </summary>
		internal static decimal? Aggregate(string name, List<(decimal? Value, decimal? Weight)> values, bool ignoreNull)
		{
			if (name == CalcDef.AggregateFunction_Count)
				return values.Count;
			var vs = values.Where(v => !ignoreNull || v.Value != null).Select(v => (Value: v.Value ?? 0m, Weight: v.Weight ?? 0m)).ToList();
			switch (name)
			{
				case CalcDef.AggregateFunction_Sum:
					return vs.Sum(v => v.Value);
				case CalcDef.AggregateFunction_Max:
					return vs.Count == 0 ? (decimal?)null : vs.Max(v => v.Value);
				case CalcDef.AggregateFunction_Min:
					return vs.Count == 0 ? (decimal?)null : vs.Min(v => v.Value);
				case CalcDef.AggregateFunction_Average:
					return vs.Count == 0 ? (decimal?)null : vs.Average(v => v.Value);
				case CalcDef.AggregateFunction_WeightedArithmeticMean:
				{
					var sw = vs.Sum(v => v.Weight);
					return sw == 0 ? (decimal?)null : vs.Sum(v => v.Value * v.Weight) / sw;
				}
			}
			throw MobileException.CreateError($"Unknown aggregate function '{name}'");
		}

		/// <summary>
		/// Waits until the named calculated properties (all calculated ones when none are named)
		/// hold valid values and no aggregate calculation of the record runs. Properties that are
		/// being changed by the given change context are not waited for.
		/// </summary>
		public async Task WaitForCalculationsAsync(CancellationToken ct, IEnumerable<string> propertyNames = null, string context = null, DataItemProperty.ChangeContext changeContext = null)
		{
			var names = propertyNames?.ToList();
			while (true)
			{
				ct.ThrowIfCancellationRequested();
				Task[] running;
				lock (_runningCalculations)
					running = _runningCalculations.ToArray();
				if (running.Length > 0)
				{
					await Task.WhenAny(Task.WhenAll(running), Task.Delay(Timeout.Infinite, ct)).ConfigureAwait(false);
					continue;
				}
				var pending = Properties.Where(p => p.Metadata.IsCalculated
					&& (names == null || names.Contains(p.Metadata.Name))
					&& (changeContext == null || !changeContext.GetIsTriggeringProperty(p.Metadata.Name))
					&& !p.IsValidCalculatedBindableValue).ToList();
				if (pending.Count == 0 || CalculationsSuspended || _isDisposed)
					return;
				await Task.Delay(20, ct).ConfigureAwait(false);
			}
		}
	}
}
