/*
 * Loop activity: evaluates Source, binds each element in turn to the variable named by Name, and
 * runs the Activities binding once per element. Source is gathered into an array when several
 * activities are bound to it, and used as a single object otherwise. An enumerable source is
 * materialized and walked with count/total progress. A Subject<Barcode> source is processed one
 * barcode at a time until the stream completes. ActivitiesErrorPolicy picks Break, which stops on
 * the first failing pass, or Continue, which logs and moves on. Path "DataItem" resolves
 * DataItemReference elements to data items and skips everything else.
 */
#pragma warning disable CS1573

using NLog;
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.ControlFlow)]
    public class Iterator : Activity
    {
        private static readonly Logger Log = LogManager.GetLogger("Iterator");

        [Obsolete("Use Try/Catch operation")]
        private const string ErrorPolicyContinue = "Continue";
        private const string ErrorPolicyBreak = "Break";

        public const string PropertyNameSource = "Source";

        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[]
            {
                new ActivityBinding("Name", 0, int.MaxValue, true, false, false, false),
                new ActivityBinding(PropertyNameSource, 0, int.MaxValue, true, false, false, false),
                new ActivityBinding(PropertyNameActivities, 0, int.MaxValue, true, false, false, false),
            });
        }

        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
#pragma warning restore CS1573
            object source;
            {
                var sourceList = GetActivityBinding(PropertyNameSource).Activities;
                // With several Source activities, their results become one array to iterate. With
                // a single activity, its object is used as is, so it can be an enumerable or a
                // barcode subject.
                if (sourceList.Count > 1)
                {
                    source = await GetArrayAsync(context, PropertyNameSource).ConfigureAwait(false);
                }
                else
                {
                    source = await GetObjectSourceAsync(context, PropertyNameSource).ConfigureAwait(false);
                }
            }

            // A missing policy means Break. Any value other than Continue or Break throws before
            // the first element runs.
            var errorPolicy = (await ExecuteAsync("ActivitiesErrorPolicy", context).ConfigureAwait(false))?.ToString() ?? ErrorPolicyBreak;
            if (errorPolicy != ErrorPolicyContinue && errorPolicy != ErrorPolicyBreak)
                throw MobileException.CreateError("Unknown ErrorPolicy: " + errorPolicy);

            // Path is optional; only the exact value "DataItem" changes how elements are bound.
            var path = (await ExecuteAsync("Path", context).ConfigureAwait(false))?.ToString();

            // A string Source is IEnumerable, so it is walked character by character.
            if (source is IEnumerable enumerable)
            {
                // The sequence is copied into a list once, which fixes the total used in progress
                // reports and enumerates the source only a single time.
                var items = enumerable.Cast<object>().ToList();
                if (ProgressStatus != null)
                {
                    context.MobileHost.Progress.Report(new MobileTaskProgress
                    {
                        Status = $"{ProgressStatus} (0/{items.Count})",
                        Progress = ProgressValue
                    });
                }

                int i = 0;
                foreach (var item in items)
                {
                    object iteratorItem = null;
                    // Under the "DataItem" path, elements that are not DataItemReference stay null
                    // and are skipped. So are references whose GetDataItemAsync returns null.
                    if (path == "DataItem")
                    {
                        if (item is DataItemReference reference)
                        {
                            iteratorItem = await reference.GetDataItemAsync(context.MobileHost).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        iteratorItem = item;
                    }

                    if (iteratorItem != null)
                    {
                        // Name is only checked when there is an element to bind, so an empty or
                        // fully skipped source never raises this error.
                        if (this.Name == null)
                            throw new Exception("Missing Name in Iterator");

                        SetValue(this.Name, iteratorItem);

                        try
                        {
                            await ExecuteAsync("Activities", context).ConfigureAwait(false);
                        }
                        catch (Exception e)
                        {
                            // Continue logs the failure and goes on to the next element. Break
                            // rethrows, which ends the loop and leaves the remaining elements
                            // unvisited.
                            if (errorPolicy == ErrorPolicyContinue)
                            {
                                Log.Warn(e, "Iterator error");
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }

                    // i advances for skipped elements too, so progress always reaches items.Count.
                    // For example, with ProgressValue 10, ProgressValueSpan 50 and 4 items, the
                    // second step reports 10 + 50*2/4 = 35.
                    if (ProgressStatus != null)
                    {
                        context.MobileHost.Progress.Report(new MobileTaskProgress
                        {
                            Status = $"{ProgressStatus} ({++i}/{items.Count})",
                            Progress = (byte)(ProgressValue + (ProgressValueSpan * i / items.Count))
                        });
                    }
                }
                return null;
            }

            else if (source is Subject<Barcode> barcodeSubject)
            {
                // Barcode subjects have no end in advance, so the activity waits until the stream
                // completes and its last pass ends, or a pass fails under Break.
                var tcs = new TaskCompletionSource<int>();
                // Counts finished passes; progress shows only this count, because the stream's
                // length is unknown.
                int index = 0;
                // The gate starts with one slot and allows at most one pass at a time. The
                // completion handler also has to acquire it, so it waits for any running pass.
                var gate = new SemaphoreSlim(1, 1);
                // Async lambdas here are fire-and-forget; the subject does not wait for one pass
                // before pushing the next barcode, so each pass waits on a gate for the previous one.
                using (barcodeSubject.Subscribe(async iteratorItem =>
                {
                    await gate.WaitAsync().ConfigureAwait(false);
                    SetValue(Name, iteratorItem);
                    try
                    {
                        await ExecuteAsync(PropertyNameActivities, context).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        if (errorPolicy == ErrorPolicyContinue)
                        {
                            Log.Warn(e, "Iterator error");
                        }
                        else
                        {
                            // Under Break, the failure goes to the awaited task. Releasing the
                            // gate before returning keeps queued passes and the completion handler
                            // from waiting forever.
                            tcs.TrySetException(e);
                            gate.Release();
                            return;
                        }
                    }
                    // Only passes that succeeded, or whose failure was logged under Continue, are
                    // counted.
                    index++;

                    if (ProgressStatus != null)
                    {
                        context.MobileHost.Progress.Report(new MobileTaskProgress
                        {
                            Status = $"{ProgressStatus} ({index})",
                            Progress = ProgressValue
                        });
                    }
                    gate.Release();
                },
                async () =>
                {
                    // Taking the gate first means the activity does not finish while the last
                    // barcode's pass is still running.
                    await gate.WaitAsync().ConfigureAwait(false);
                    tcs.TrySetResult(0);
                }))
                {
                    // The subscription is disposed once the task ends, either on stream completion
                    // or when a Break failure is rethrown from this await.
                    await tcs.Task.ConfigureAwait(false);
                }
            }

            // A Source that is neither enumerable nor a barcode subject, including null, returns
            // null without running Activities.
            return null;
        }
    }
}
