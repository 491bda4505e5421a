/*
 * Runs a background polling loop that decides when each notification configuration is due and
 * shows toast notifications for the data items it matches. The constructor keeps only Bulk or
 * Single configurations that the current user may use. It sets their check timestamps far in the
 * past and starts Execute as a detached task. Execute works out how many seconds remain until each
 * configuration's start delay, logon delay and interval have all passed. It then launches Check
 * for the due ones and sleeps until the nearest next due time, waiting at most one hour. Dispose
 * cancels the loop and waits for Execute to signal _tcsExecute.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.DependencyInjection;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Threading;
using Evdanex.AppStudio.Security;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace Evdanex.AppStudio.Runtime
{
	internal class NotificationService : IDisposable
	{
		/// <summary>
		/// Minimum seconds after start and after logon before any configuration can fire. A larger
		/// per-configuration value wins through Math.Max.
		/// </summary>
		const int MinDelayAfterStart = 3;
		const int MinDelayAfterLogOn = 1;

		private readonly ApplicationService _service;
		private readonly NotificationConfiguration[] _notificationConfigurations;
		private readonly CancellationTokenSource _cts;
		private readonly DateTime _dtApplicationStart;
		private DateTime _dtApplicationLogOn;
		/// <summary>
		/// Element i belongs to _notificationConfigurations[i]. It holds the time that
		/// configuration was last launched.
		/// </summary>
		private readonly DateTime[] _dtLastChecks;
		/// <summary>
		/// The launch before the last one for each configuration. Check uses it as the "since"
		/// point for New triggers.
		/// </summary>
		private readonly DateTime[] _dtPreviousChecks;
		private readonly TaskCompletionSource<int> _tcsExecute;
		private bool _isDisposed;
		private Uri _square150X150Logo;

		public NotificationService(ApplicationService service, bool afterLogon)
		{
			_service = service;
			// A far-past value satisfies the interval test on the first pass. It also satisfies
			// the logon test until ResetLogOnTimer sets a real logon time.
			var notBefore = new DateTime(2000, 1, 1);
			_dtApplicationStart = DateTime.UtcNow;
			_dtApplicationLogOn = notBefore;

			MobileUser cu = service.CurrentUser;
			_notificationConfigurations = service.Application.NotificationConfigurations
				.Where(nc => (nc.ToastType == NotificationToastType.Bulk || nc.ToastType == NotificationToastType.Single) && nc.GetPermission(cu))
				.ToArray();

			_dtLastChecks = new DateTime[_notificationConfigurations.Length];
			_dtPreviousChecks = new DateTime[_notificationConfigurations.Length];
			for (int i = 0; i < _dtLastChecks.Length; i++)
			{
				_dtLastChecks[i] = notBefore;
				_dtPreviousChecks[i] = notBefore;
			}

			_cts = new CancellationTokenSource();
			// RunContinuationsAsynchronously keeps Dispose's await from resuming inline inside
			// Execute's finally block.
			_tcsExecute = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
			// This runs before Execute starts, so the first pass already applies the logon delay.
			if (afterLogon)
				ResetLogOnTimer();
			SmartDispatcher.RunDetachedTask(() => Execute(_cts.Token));
		}

		/// <summary>
		/// Because the method is async void, it returns before Execute has finished. _isDisposed
		/// makes repeated calls no-ops.
		/// </summary>
		public async void Dispose()
		{
            try
            {
                if (_isDisposed)
                    return;
                _isDisposed = true;
                _cts.Cancel();
                var tcs = _tcsExecute;
                if (tcs == null)
                    return;
                try
                {
                    await tcs.Task.ConfigureAwait(false);
                }
                catch
                {
                }
            }
            catch
            {
            }
		}

		private async void Execute(CancellationToken ct)
		{
			try
			{
				_square150X150Logo = await _service.GetApplicationLogoUriAsync(false).ConfigureAwait(false);
				while (!ct.IsCancellationRequested)
				{
					// Upper bound, in seconds, on the sleep between passes when no configuration
					// is close to due.
					int minDelay = 3600;
					DateTime dtUTCNow = DateTime.UtcNow;
					var delayAfterStart = (int)dtUTCNow.Subtract(_dtApplicationStart).TotalSeconds;
					var delayAfterLogOn = (int)dtUTCNow.Subtract(_dtApplicationLogOn).TotalSeconds;
					List<NotificationConfiguration> doSprawdzenia = new List<NotificationConfiguration>();
					for (int i = 0; i < _notificationConfigurations.Length; i++)
					{
						var nc = _notificationConfigurations[i];
						int delay;
						// The chained assignments leave delay as the remaining seconds of the
						// first unmet condition, and later conditions are not evaluated. Example:
						// with DelayAfterStart 10 and 4 seconds since start, delay = 6, so the
						// loop wakes within 6 s. Example: with Interval 60 and the last check 70 s
						// ago, delay = -10, so the configuration is due.
						if ((delay = Math.Max(MinDelayAfterStart, nc.DelayAfterStart) - delayAfterStart) <= 0 &&
							(delay = Math.Max(MinDelayAfterLogOn, nc.DelayAfterLogOn) - delayAfterLogOn) <= 0 &&
							(delay = nc.Interval - (int)dtUTCNow.Subtract(_dtLastChecks[i]).TotalSeconds) <= 0)
						{
							// When a configuration is due, its next run is a full Interval away,
							// and that value takes part in the minimum.
							delay = nc.Interval;
							doSprawdzenia.Add(nc);
							// The old last-check time must be shifted into the previous slot
							// before it is overwritten, or Check would lose its "since" point.
							_dtPreviousChecks[i] = _dtLastChecks[i];
							_dtLastChecks[i] = dtUTCNow;
						}
						if (minDelay > delay)
							minDelay = delay;
					}
					if (doSprawdzenia.Count > 0)
						SmartDispatcher.RunDetachedTask(() => Check(doSprawdzenia, ct));
					if (minDelay > 0)
						await Task.Delay(TimeSpan.FromSeconds(minDelay), ct).ConfigureAwait(false);
				}
			}
			catch
			{
			}
			finally
			{
				// Signals Dispose on every exit path, including cancellation and errors.
				_tcsExecute.TrySetResult(0);
			}
		}

        private async void Check(List<NotificationConfiguration> doSprawdzenia, CancellationToken ct)
        {
            try
            {
                // The previous-check times are captured before any await, because Execute may
                // overwrite _dtPreviousChecks while this Check is still running.
                var since = new Dictionary<NotificationConfiguration, DateTime>();
                foreach (var c in doSprawdzenia)
                    since[c] = _dtPreviousChecks[Array.IndexOf(_notificationConfigurations, c)];
                foreach (var nc in doSprawdzenia)
                {
                    if (ct.IsCancellationRequested)
                        return;
                    // Online-only configurations are skipped while offline. Their last-check time
                    // has already moved, so they wait for their next interval.
                    if (nc.IsOnline == true && !_service.IsOnline)
                        continue;
                    List<DataItem> lista = new List<DataItem>();
                    try
                    {
                        MobileQuery query = nc.Query;
                        // The navigation list view's criteria and joins are merged into a clone,
                        // so the configuration's own query object is left unchanged.
                        if (nc.ViewNameForNavigation != null)
                        {
                            var mq = _service.Application.GetObject(query.ObjectName)?.GetListView(nc.ViewNameForNavigation)?.Query;
                            if (mq != null && (mq.Criteria != null || mq.Joins.Count > 0))
                            {
                                query = query.Clone();
                                query.AddCriteria(mq.Criteria);
                                query.Joins.AddRange(mq.Joins);
                            }
                        }
                        DateTime dtUtcNow = DateTime.UtcNow;
                        // Count caps the number of fetched items at MaxCount. The third argument
                        // passes the configuration's online flag to the data layer.
                        foreach (var di in await (await _service.MobileHost.Data.GetDataAsync(new GetDataRequest() { Query = query, Count = nc.MaxCount }, null, nc.IsOnline, false).ConfigureAwait(false)).ToListAsync().ConfigureAwait(false))
                        {
                            bool izaberi = false;
                            switch (nc.TriggerType)
                            {
                                case NotificationTriggerType.Any:
                                    izaberi = true;
                                    break;
                                case NotificationTriggerType.New:
                                    // A record counts as new only when its import time is not
                                    // earlier than the previous check of this configuration.
                                    izaberi = di.LastImportDateTime.HasValue && since[nc] <= di.LastImportDateTime;
                                    break;
                            }
                            if (izaberi)
                                lista.Add(di);
                        }
                        if (ct.IsCancellationRequested)
                            return;
                        if (lista.Count > 0)
                        {
                            // Bulk shows a single toast that opens the list view, no matter how
                            // many items matched.
                            if (nc.ToastType == NotificationToastType.Bulk)
                            {
                                var toast = new Toast()
                                {
                                    ImageSource = _square150X150Logo.ToString(),
                                    Launch = "List?" + QueryStringExtensions.SetValue(QueryString.Create(), _service).SetValue("Name", nc.Query.ObjectName).SetValue("ViewName", nc.ViewNameForNavigation)?.ToString()
                                };
                                toast.SetText(_service.Translator[nc.tidDisplayName]);
                                // The tag is a hash of the Launch string, so toasts that open the
                                // same target carry the same tag.
                                toast.Tag = ComputeHash(toast.Launch);
								if (nc.TriggerType == NotificationTriggerType.New)
									toast.IsNew = true;
								ServiceProvider.Instance.GetServices<IToastService>(true).Show(toast);
                            }
                            else if (nc.ToastType == NotificationToastType.Single)
                            {
                                foreach (DataItem di in lista)
                                {
                                    // Text comes from the first four data view items after
                                    // GridLayout sorting. If the view has none, the item's
                                    // generated name is used.
                                    MobileObjectView mov = di.MobileObject.GetView(MobileObjectViewType.List, nc.ViewNameForToast);
                                    ViewItemData[] exportedFields = null;
                                    if (mov != null)
                                    {
                                        var vidi = mov.GetAllViewItems().OfType<ViewItemData>().ToList();
                                        GridLayout.Sort(vidi);
                                        exportedFields = vidi.Take(4).ToArray();
                                    }
                                    QueryString qs = (await QueryStringExtensions.SetDataItemAsync(QueryStringExtensions.SetValue(QueryString.Create(), _service), di).ConfigureAwait(false));
                                    var toast = new Toast()
                                    {
                                        ImageSource = _square150X150Logo.ToString(),
                                        Launch = "DataItem?" + qs?.ToString()
                                    };
                                    if (exportedFields != null && exportedFields.Length > 0)
                                    {
                                        for (int iProp = 0; iProp < exportedFields.Length; iProp++)
                                        {
                                            ViewItemData x = exportedFields[iProp];
                                            toast.SetText(await di.GetProperty(x.PropertyName).GetDisplayValueAsync(x).ConfigureAwait(false), iProp);
                                        }
                                    }
                                    else
                                    {
                                        await di.GenerateNameAsync().ConfigureAwait(false);
                                        toast.SetText(di.Name);
                                    }
                                    toast.Tag = ComputeHash(toast.Launch);
									if (nc.TriggerType == NotificationTriggerType.New)
										toast.IsNew = true;
									ServiceProvider.Instance.GetServices<IToastService>(true).Show(toast);
                                    // The configured NotifiedAction workflow runs for each item
                                    // after its toast is shown.
                                    await di.ExecuteWorkflowAsync(nc.NotifiedAction).ConfigureAwait(false);
                                    exportedFields = null;
                                }
                            }
                            else
                                continue;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        private static string ComputeHash(string toastLaunch)
        {
            // Base64 of a simple hash over the UTF-8 bytes of the launch string.
            return Convert.ToBase64String(DataCryptor.ComputeSimpleHash(Encoding.UTF8.GetBytes(toastLaunch)));
        }

        /// <summary>
        /// Resetting the logon time makes the per-configuration logon delay apply again from now.
        /// </summary>
        internal void ResetLogOnTimer()
        {
            _dtApplicationLogOn = DateTime.UtcNow;
        }
	}
}
