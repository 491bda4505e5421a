/*
 * Three helpers for application-level bookkeeping. AsyncBusyCounter keeps a lock-guarded list of
 * pending async results and exposes whether any are pending. BulkImportCounter walks bulk import
 * settings for all objects, one object or one view, sums the matching item counts, and flags
 * filtering and overflow; each Execute clears earlier results first. TimeCounter records elapsed
 * times between marks in a buffer and writes them to the log on Dispose. If a warning threshold is
 * given, a delayed task logs the partial buffer and raises the final entry to Warn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using NLog;

namespace Evdanex.AppStudio.Extensions.Counters
{
    /// <summary>
    /// Predstavlja šta se dešava u app-u u async kodu na nivou aplikacije
    /// </summary>
    public class AsyncBusyCounter : ViewModelBase
    {
        private bool _isBusy;
        /// <summary>
        /// Raises the change notification only when the value actually flips, so repeated Start
        /// calls while already busy do not notify again.
        /// </summary>
        public bool IsBusy { get { return _isBusy; } private set { if (_isBusy == value) return; _isBusy = value; OnPropertyChanged("IsBusy"); } }

        /// <summary>
        /// May hold nulls and duplicates: Start() with no argument adds null, and Remove drops only
        /// the first equal entry, so every Start needs its own matching End to clear IsBusy.
        /// </summary>
        private readonly List<IAsyncResult> _lista = new List<IAsyncResult>();

        public void Start(IAsyncResult ar = null)
        {
            lock (_lista)
            {
                _lista.Add(ar);
                // IsBusy is set, and the change notification raised, while the lock is still held.
                IsBusy = _lista.Count > 0;
            }
        }
        public void End(IAsyncResult ar = null)
        {
            lock (_lista)
            {
                _lista.Remove(ar);
                IsBusy = _lista.Count > 0;
            }
        }
        public int BusyCount { get { lock (_lista) return _lista.Count; } }
    }


    public class BulkImportCounter
    {
        /// <summary>
        /// When null, objects and views are not checked against the application model, and
        /// sub-objects are not visited.
        /// </summary>
        private MobileApplication Application;

        public BulkImportSettings.ItemsCountInfo[] ItemsCount { get; private set; }

        /// <summary>
        /// These three properties hold the results of the last Execute and are reset by Clear.
        /// </summary>
        public Boolean IsCountOverflow { get; set; }
        public Int32 Count { get; set; }
        public Boolean IsFiltered { get; set; }

        public BulkImportCounter(MobileApplication Application, BulkImportSettings.ItemsCountInfo[] ItemsCount)
        {
            this.Application = Application;
            this.ItemsCount = ItemsCount;
        }


        private IEnumerable<BulkImportSettings.ItemsCountInfo> Calculate_GetCounts(BulkImportSettings.ViewInfo viewInfo)
        {
            // Picks count entries whose Views contain a view with the same object name and view
            // name; entries with null Views are skipped.
            return ItemsCount.Where(i => i.Views != null && i.Views.FirstOrDefault(v => v.ObjectName == viewInfo.ObjectName && v.Name == viewInfo.Name) != null);
        }
        /// <summary>
        /// With an application set, an object counts only if it exists, is not a system object and
        /// has list views; otherwise it contributes nothing, and IsFiltered is not set.
        /// </summary>
        private IEnumerable<BulkImportSettings.ItemsCountInfo> Calculate_GetCounts(BulkImportSettings bis, BulkImportSettings.ObjectInfo objInfo)
        {
            var list = new List<BulkImportSettings.ItemsCountInfo>();
            var includeSubviews = true;
            MobileObject obj = null;

            if (Application != null)
            {
                obj = Application.GetObject(objInfo.Name);
                includeSubviews = obj != null && !obj.IsSystem && obj.ListViews.Count > 0;
            }


            if (includeSubviews)
            {
                foreach (var vInfo in objInfo.Views)
                {
                    var viewExists = true;
                    if (obj != null)
                    {
                        // A settings view that is absent from the object's list views is skipped
                        // silently.
                        viewExists = obj.ListViews.Where(v => v.Name == vInfo.Name).FirstOrDefault() != null;
                    }

                    if (viewExists)
                    {
                        var isIncluded = vInfo.IsIncluded;

                        var counts = Calculate_GetCounts(vInfo).ToList();

                        // An excluded view still keeps entries that some other included view
                        // refers to. Example: 3 entries, 1 shared with an included view, leaves 1
                        // entry; isIncluded becomes true and IsFiltered is set.
                        if (!isIncluded)
                        {
                            var c1 = counts.Count;
                            counts = counts.Where(oci => IsIncluded(oci,
                                                                    bis
                                                                    )).ToList();
                            isIncluded = counts.Count > 0;
                            if (counts.Count != c1)
                            {
                                IsFiltered = true;
                            }
                        }


                        if (isIncluded)
                        {
                            // Union drops duplicates, so an entry reached through several views or
                            // sub-objects is summed once.
                            list = list.Union(counts).ToList();
                        }
                        else
                        {
                            IsFiltered = true;
                        }
                    }
                }

                if (obj != null)
                    foreach (var subobj in obj.SubObjects)
                    {
                        // Recurses only into sub-objects whose settings entry exists and is
                        // included; excluded sub-objects do not set IsFiltered.
                        var objInfo2 = bis.Objects.Where(o => o.Name == subobj.Object.Name).FirstOrDefault();

                        if (objInfo2 != null && objInfo2.IsIncluded)
                        {
                            list = list.Union(Calculate_GetCounts(bis, objInfo2)).ToList();
                        }
                    }
            }


            return list;
        }
        private Boolean IsIncluded(BulkImportSettings.ItemsCountInfo oci, BulkImportSettings bis)
        {
            // True as soon as any view of the entry belongs to an included object and is itself
            // included in the settings.
            foreach (var v in oci.Views)
            {
                var objInfo = bis.Objects.Where(o => o.Name == v.ObjectName).FirstOrDefault();

                if (objInfo != null && objInfo.IsIncluded)
                {
                    var viewInfo = objInfo.Views.Where(vi => vi.Name == v.Name).FirstOrDefault();
                    if (viewInfo != null && viewInfo.IsIncluded)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private IEnumerable<BulkImportSettings.ItemsCountInfo> Calculate_GetCounts(BulkImportSettings bis)
        {
            var list = new List<BulkImportSettings.ItemsCountInfo>();

            foreach (var objInfo in bis.Objects)
            {
                if (objInfo.IsIncluded)
                {
                    list = list.Union(Calculate_GetCounts(bis, objInfo)).ToList();
                }
                else
                {
                    // Any excluded top-level object marks the result as filtered.
                    IsFiltered = true;
                }
            }


            return list;
        }

        /// <summary>
        /// Null input sets Count to -1. Otherwise totals are added while Count is non-negative.
        /// Example: totals 5, 7 give 12; totals 5, -1, 7 give 5, then -1, and then Count stays -1.
        /// </summary>
        private void Calculate(
            IEnumerable<BulkImportSettings.ItemsCountInfo> counts
            )
        {
            if (counts != null)
            {
                foreach (var oci in counts)
                {
                    // The overflow flag is taken from every entry, even after Count has gone
                    // negative.
                    if (oci.IsCountOverflow)
                    {
                        IsCountOverflow = true;
                    }

                    if (Count >= 0)
                    {
                        if (oci.TotalCount >= 0)
                        {
                            Count += oci.TotalCount;
                        }
                        else
                        {
                            Count = oci.TotalCount;
                        }
                    }
                }
            }
            else
            {
                Count = -1;
            }
        }

        private void Clear()
        {
            Count = 0;
            IsCountOverflow = false;
            IsFiltered = false;
        }

        public void Execute(BulkImportSettings bis)
        {
            Clear();
            Calculate(Calculate_GetCounts(bis));
        }
        /// <summary>
        /// If no object has this name, the results stay as cleared: Count 0 and no flags.
        /// </summary>
        public void Execute(BulkImportSettings bis, String objectName)
        {
            Clear();

            var objInfo = bis.Objects.Where(o => o.Name == objectName)
                   .FirstOrDefault();
            if (objInfo != null)
            {
                Calculate(Calculate_GetCounts(bis, objInfo));
            }
        }
        public void Execute(BulkImportSettings bis, String objectName, String viewName)
        {
            Clear();

            var objInfo = bis.Objects.Where(o => o.Name == objectName)
                   .FirstOrDefault();
            if (objInfo != null)
            {
                // Uses the view-level lookup, which ignores the application model and the
                // IsIncluded flags.
                var viewInfo = objInfo.Views.Where(v => v.ObjectName == objectName && v.Name == viewName)
                       .FirstOrDefault();
                if (viewInfo != null)
                {
                    Calculate(Calculate_GetCounts(viewInfo));
                }
            }
        }
    }


    /// <summary>
    /// Mjeri vrijeme između poziva Mark. Nakon Dispose u log upisuje sva mjerenja. 
    /// Ako mjerenje traje duže od warnMilliseconds loguje se s warning-om
    /// </summary>
    public class TimeCounter : IDisposable
    {
        /// <summary>
        /// Default logger, used when none is passed and also by MarkProfiler.
        /// </summary>
        private static readonly Logger Log = LogManager.GetLogger("TimeCounter");
        private readonly StringBuilder _sb;
        /// <summary>
        /// When false, _sb stays null and Mark, Append and Dispose return early.
        /// </summary>
        private readonly bool _isEnabled;
        const String _indent = "   ";
        private Boolean _wasWarn;
        private Boolean _isDisposed;

        private readonly LogLevel _logLevel;
        private readonly Boolean _useConsole;
        private readonly Logger _log;
        private readonly DateTime _start;
        private DateTime _last;


        public static void MarkProfiler(String message, params object[] args)
        {
            // The message is formatted only when arguments are given, so a message without
            // arguments is logged as is.
            if (args.Length > 0)
            {
                message = string.Format(message, args);
            }

            Log.Trace(message);
        }

        public TimeCounter(
           String name,
           Boolean useConsole = false,
           Logger logger = null
           ) : this(name, LogLevel.Trace, useConsole, logger)
        {
        }

        public TimeCounter(
            String name,
            LogLevel logLevel,
            Boolean useConsole = false,
            Logger logger = null,
            String msg = null,
            Int32 warnMilliseconds = 0
            )
        {
            _logLevel = logLevel;
            _useConsole = useConsole;
            _log = logger ?? Log;

            // Stays disabled only when the level is off, console output is not requested and no
            // warning threshold is set.
            if (
                    !_log.IsEnabled(_logLevel)
                    && !useConsole
                    && warnMilliseconds == 0
                )
            {
                return;
            }


            this._isEnabled = true;
            // The hex hash code in the TC# prefix pairs the opening entry with the final one.
            var id = this.GetHashCode();
            if (!String.IsNullOrWhiteSpace(msg))
            {
                name = name + " " + msg;
            }

            _last = _start = DateTime.Now;
            _log.Log(_logLevel, $"TC#{id:X} -> {name}");

            _sb = new StringBuilder();

            // The buffer starts with the closing header; Dispose logs the buffer as one entry.
            _sb.AppendLine($"TC#{id:X} <- {name}");

            if (warnMilliseconds > 0)
            {
                var ts = TimeSpan.FromMilliseconds(warnMilliseconds);
                // After the delay, unless already disposed, this logs the marks collected so far
                // and sets _wasWarn so that Dispose logs at Warn.
                Threading.SmartDispatcher.RunDetachedTask(() =>
                {
                    if (_isDisposed) return;

                    lock (_sb)
                    {
                        _wasWarn = true;
                        _log.Warn($"TC#{id:X} -> {name} - LONG RUN: {ts.TotalMilliseconds}ms\n{_indent}{_sb.ToString().Trim()}");
                    }
                }
                , ts
                );
            }
        }

        /// <summary>
        /// Each mark records the time since the previous mark and since start. Example: marks at
        /// 120ms and 200ms give "+120ms [=120ms]" and then "+80ms [=200ms]".
        /// </summary>
        private void Mark(String subName, Boolean appendNewLine)
        {
            if (!this._isEnabled)
            {
                return;
            }

            var now = DateTime.Now;

            lock (_sb)
            {
                _sb.Append($"{_indent}{subName}: +{now.Subtract(_last).TotalMilliseconds}ms [={now.Subtract(_start).TotalMilliseconds}ms]");
                if (appendNewLine)
                {
                    _sb.AppendLine();
                }
            }
            
            // _last is updated after the lock is released.
            _last = now;
        }

        public void Mark(String subName)
        {
            Mark(subName, true);
        }

        /// <summary>
        /// Adds raw text to the buffer with no indent or line break.
        /// </summary>
        public void Append(String value)
        {
            if (!this._isEnabled)
            {
                return;
            }

            lock (_sb)
            {
                _sb.Append(value);
            }
        }

        public void Dispose()
        {
            // Set first, so a warning task that fires afterwards does nothing.
            _isDisposed = true;
            if (!this._isEnabled)
            {
                return;
            }


            // FINISH gets no trailing newline because it is the last line logged.
            Mark("FINISH", false);

            lock (_sb)
            {
                var data = _sb.ToString();
                var level = _logLevel;
                if (_wasWarn)
                {
                    level = LogLevel.Warn;
                }

                _log.Log(level, data);
            }
        }
    }
}
