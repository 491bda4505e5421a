/*
 * Collects log entries in memory and writes them on a detached task as new data items of every
 * application object that has a LogBinding. Log snapshots each entry with the serialized keys of
 * the optional parent and item. Each run of Execute then takes and clears the whole pending list
 * under the same lock, so one run can write entries queued by several Log calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Runtime {
    public class MobileLogger : IDisposable {
        private static readonly NLog.Logger NLog = global::NLog.LogManager.GetLogger("MobileLogger");
        private readonly MobileHost _mh;
        /// <summary>
        /// Pending entries; every access locks the list itself.
        /// </summary>
        private readonly List<Entry> Entries = new List<Entry>();

        public MobileLogger(MobileHost mh) {
            _mh = mh;
        }

        public void Debug(string name, string message, string details = null, DataItem diParent = null, DataItem diItem = null) {
            Log(LogType.Debug, name, message, details, diParent, diItem);
        }

        public void Info(string name, string message, string details = null, DataItem diParent = null, DataItem diItem = null) {
            Log(LogType.Info, name, message, details, diParent, diItem);
        }

        public void Warn(string name, string message, string details = null, DataItem diParent = null, DataItem diItem = null) {
            Log(LogType.Warn, name, message, details, diParent, diItem);
        }

        public void Error(string name, string message, string details = null, DataItem diParent = null, DataItem diItem = null) {
            Log(LogType.Error, name, message, details, diParent, diItem);
        }

        /// <summary>
        /// Date is taken when the entry is built, not when it is written. Each call starts its own
        /// Execute, and runs that find the list already drained return at once.
        /// </summary>
        public void Log(LogType type, string name, string message, string details = null, DataItem diParent = null, DataItem diItem = null) {
            var entry = new Entry {
                Type = type,
                Name = name,
                Message = message,
                Details = details,
                Parent = diParent?.GetDataItemKeyInternal().GetSerializedValue(true),
                Item = diItem?.GetDataItemKeyInternal().GetSerializedValue(true),
            };
            lock (Entries) {
                Entries.Add(entry);
            }
            SmartDispatcher.RunDetachedTask(() => { Execute(); });
        }

        private async void Execute() {
            List<Entry> content;
            lock (Entries) {
                if (Entries.Count == 0) {
                    return;
                }
                // Copies and clears under the lock, so entries added during the writes wait for a
                // later run.
                content = new List<Entry>(Entries);
                Entries.Clear();
            }
            foreach (var entry in content) {
                // A failure is logged as a warning and moves on to the next entry; objects not yet
                // written for the failed entry are skipped.
                try {
                    // Every object with a LogBinding gets its own new item per entry. Date, Type,
                    // Name and Message are always set; Details, Parent and Item are set only when
                    // bound.
                    foreach (var obj in _mh.Application.Objects.Where(obj => obj.LogBinding != null)) {
                        var logBinding = obj.LogBinding;
                        var dataItem = await obj.CreateDataItemAsync(true, _mh).ConfigureAwait(false);
                        await dataItem.EditAsync(async di => {
                            await di.SetValueAsync(logBinding.Date, entry.Date).ConfigureAwait(false);
                            await di.SetValueAsync(logBinding.Type, entry.Type).ConfigureAwait(false);
                            await di.SetValueAsync(logBinding.Name, entry.Name).ConfigureAwait(false);
                            await di.SetValueAsync(logBinding.Message, entry.Message).ConfigureAwait(false);
                            if (logBinding.Details != null) {
                                await di.SetValueAsync(logBinding.Details, entry.Details).ConfigureAwait(false);
                            }
                            if (logBinding.Parent != null) {
                                await di.SetValueAsync(logBinding.Parent, entry.Parent).ConfigureAwait(false);
                            }
                            if (logBinding.Item != null) {
                                await di.SetValueAsync(logBinding.Item, entry.Item).ConfigureAwait(false);
                            }
                        }).ConfigureAwait(false);
                    }
                }
                catch (Exception e) {
                    NLog.Warn(e, nameof(Execute));
                }
            }
        }

        public async Task FlushAsync() {
            await Task.CompletedTask;
        }

        public async Task CleanAsync(string name, DataItem diParent = null, int? itemsToLeave = null, DateTime? fromDateToLeave = null) {
            await FlushAsync().ConfigureAwait(false);
        }

        public void Dispose() { }

        private class Entry {
            /// <summary>
            /// Fixed when the entry is constructed.
            /// </summary>
            public DateTime Date { get; } = DateTime.Now;
            public LogType Type;
            public string Name;
            public string Message;
            public string Details;
            public string Parent;
            public string Item;
        }

        public enum LogType {
            Debug,
            Info,
            Warn,
            Error,
        }
    }
}
