/*
 * Holds per-call settings and callbacks for an asynchronous remote execution, plus virtual hooks
 * that subclasses override. BeginAsync, End and EndTask bracket a call and fire the matching
 * hooks, guarded by begin flags. CloneAsChild copies the shared settings into a new instance that
 * links back to this one through Parent.
 */
using System;
using System.Threading.Tasks;
using Evdanex.AppStudio.Runtime.Serialization;
using Evdanex.AppStudio.IO;
using System.IO;

namespace Evdanex.AppStudio.Net
{
    public partial class ExecuteAsyncData
    {
        public ExecuteAsyncData Parent { get; set; }
        public bool SendSessionId { get; set; }
        public byte[] SessionId { get; set; }
        public BinarySerializerSettings BinarySerializerSettings { get; set; }
        public Action<string> RemoteStatusChanged { get; set; }
        public Func<BinarySerializer, Stream, Task<object>> DownloadAsync;
        public Func<DataSync, Stream, Task> ImportDeserializeTask { get; set; }
        public Func<Exception, Action, Task> ExceptionTask { get; set; }
        public ProgressStream.ProgressDelegate OnProgressDelegateSentAction { get; set; }
        public ProgressStream.ProgressDelegate OnProgressDelegateReceivedAction { get; set; }
        public object Graph { get; set; }
        protected virtual Task OnBeginAsync()
        {
            return Task.CompletedTask;
        }

        protected virtual void OnEnd()
        {
        }

        protected virtual void OnEndTask()
        {
        }

        public bool WasBegin { get; private set; }

        /// <summary>
        /// Throws if already begun. WasBegin is set before OnBeginAsync is awaited, so a failing
        /// hook still leaves the instance marked as begun.
        /// </summary>
        internal async Task BeginAsync()
        {
            if (WasBegin)
                throw new InvalidOperationException("Begin was called");

            WasBegin = true;
            _wasBeginTask = true;
            await OnBeginAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Clears only WasBegin, so BeginAsync may be called again; _wasBeginTask stays set.
        /// </summary>
        internal void End()
        {
            if (!WasBegin)
                throw new InvalidOperationException("Begin was not called");

            WasBegin = false;
            OnEnd();
        }

        private bool _wasBeginTask;

        /// <summary>
        /// _wasBeginTask is never cleared, so OnEndTask runs whenever BeginAsync has ever run, even
        /// after End, and never if it has not.
        /// </summary>
        internal void EndTask()
        {
            if (_wasBeginTask)
                OnEndTask();
        }

        public bool AllowRelogon { get; set; } = true;
        public string DownloadFileName { get; set; }
        public bool IsLogonRequest { get; set; }


        /// <summary>
        /// An override of CloneObject must return an ExecuteAsyncData; otherwise the cast yields
        /// null and setting Parent throws.
        /// </summary>
        public ExecuteAsyncData CloneAsChild()
        {
            var result = CloneObject() as ExecuteAsyncData;
            result.Parent = this;
            return result;
        }

        protected virtual object CloneObject()
        {
            var result = new ExecuteAsyncData();
            CloneData(result);
            return result;
        }

        /// <summary>
        /// Copies references only, so the delegates and Graph are shared with the clone. SessionId,
        /// the progress callbacks, AllowRelogon and DownloadFileName are not copied and keep their
        /// defaults.
        /// </summary>
        protected void CloneData(ExecuteAsyncData obj)
        {
            obj.BinarySerializerSettings = BinarySerializerSettings;
            obj.DownloadAsync = DownloadAsync;
            obj.ExceptionTask = ExceptionTask;
            obj.Graph = Graph;
            obj.ImportDeserializeTask = ImportDeserializeTask;
            obj.IsLogonRequest = IsLogonRequest;
            obj.RemoteStatusChanged = RemoteStatusChanged;
            obj.SendSessionId = SendSessionId;
        }

        internal Task SignalPushSynchronizationDatabaseAsync()
        {
            return OnSignalPushSynchronizationDatabaseAsync();
        }

        internal void SignalResult(object result)
        {
            OnSignalResult(result);
        }

        protected virtual void OnSignalResult(object result)
        {
        }

        protected virtual Task OnSignalPushSynchronizationDatabaseAsync()
        {
            return Task.CompletedTask;
        }
    }
}
