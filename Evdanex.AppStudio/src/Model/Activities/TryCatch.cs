using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;

namespace Evdanex.AppStudio.Model.Activities
{
    /// <summary>
    /// Runs Try; when it fails, the error goes to the variable Name and the Catch steps handle it:
    /// a Catch activity handles the errors it matches (read from the variable of its own Name, so
    /// the same name), the first that matches runs and ends the search; any other step handles
    /// every error. An error nothing handles goes on to the caller. A TryCatch can also report to
    /// a task made by CreateTask: the steps handed to a page to run later (ShowLookup's Commit and
    /// Cancel) are wrapped in one, and the caller awaits the task to learn when and how they
    /// ended; the error is then the caller's, and is not thrown here again.
    /// </summary>
    [ActivityCategory(ActivityCategory.ControlFlow)]
    public class TryCatch : Activity
    {
        private static readonly Logger Log = LogManager.GetLogger("TryCatch");

        public const string PropertyNameTry = "Try";
        public const string PropertyNameCatch = "Catch";
        public const string PropertyNameTaskId = "TaskId";

        private static readonly ConcurrentDictionary<string, WaitTask> Tasks = new ConcurrentDictionary<string, WaitTask>();

        /// <summary>
        /// How the Try steps of a TryCatch ended: the global variables of the context they ran in.
        /// </summary>
        public class TaskResult
        {
            public Dictionary<string, object> GlobalVariables { get; set; }
        }

        /// <summary>
        /// A task that the TryCatch with the same TaskId completes when its Try steps end, or
        /// fails with their error.
        /// </summary>
        public class WaitTask
        {
            private readonly TaskCompletionSource<TaskResult> _tcs = new TaskCompletionSource<TaskResult>(TaskCreationOptions.RunContinuationsAsynchronously);

            internal WaitTask(string id)
            {
                Id = id;
            }

            public string Id { get; }

            public Task<TaskResult> Task => _tcs.Task;

            internal void Complete(ActivityContext context, Exception error)
            {
                if (error != null)
                    _tcs.TrySetException(error);
                else
                    _tcs.TrySetResult(new TaskResult { GlobalVariables = context.GetGlobalVariables() });
            }
        }

        public static WaitTask CreateTask()
        {
            var task = new WaitTask(Guid.NewGuid().ToString("N"));
            Tasks[task.Id] = task;
            return task;
        }

        public void SetTaskId(string taskId)
        {
            SetSimpleProperty(PropertyNameTaskId, taskId);
        }

        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[]
            {
                new ActivityBinding(nameof(Name), 0, int.MaxValue, false, false, false, false),
                new ActivityBinding(PropertyNameTry, 0, int.MaxValue, false, true, false, false),
                new ActivityBinding(PropertyNameCatch, 0, int.MaxValue, false, true, false, false),
                new ActivityBinding(PropertyNameTaskId, 0, int.MaxValue, false, false, true, true),
            });
        }

        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            // A task is reported to once, by the run that finds it.
            WaitTask task = null;
            var taskId = GetSimpleProperty(PropertyNameTaskId)?.SerializedValue;
            if (taskId != null)
                Tasks.TryRemove(taskId, out task);

            try
            {
                var result = await ExecuteAsync(PropertyNameTry, context).ConfigureAwait(false);
                task?.Complete(context, null);
                return result;
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Try failed");
                task?.Complete(context, ex);

                if (Name != null)
                    SetValue(Name, ex);

                var abCatch = GetActivityBinding(PropertyNameCatch);
                if (abCatch != null)
                {
                    foreach (var activity in abCatch.Activities)
                    {
                        var result = await activity.ExecuteAsync(context).ConfigureAwait(false);
                        if (!(activity is Catch) || result is true)
                            return result;
                    }
                }

                if (task != null)
                    return null;
                throw;
            }
        }
    }
}
