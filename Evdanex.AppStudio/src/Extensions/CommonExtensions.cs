using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Evdanex.AppStudio
{
    /// <summary>
    /// Extension methods on system types that every namespace of the application reaches.
    /// </summary>
    public static class CommonExtensions
    {
        /// <summary>
        /// Stack trace lines of the framework's own async and exception plumbing, which say nothing
        /// about where the error came from.
        /// </summary>
        private static readonly string[] FilteredStackTracePrefixes =
        {
            "at System.Runtime.CompilerServices.",
            "at System.Runtime.ExceptionServices.",
            "at System.Threading.ExecutionContext.",
            "at System.Threading.Tasks.Task.",
            "at System.Threading.Tasks.AwaitTaskContinuation.",
            "at System.Threading.ThreadPoolWorkQueue.",
            "--- End of stack trace from previous location",
        };

        /// <summary>
        /// The stack trace without the framework's async plumbing lines.
        /// </summary>
        public static string FilterStackTrace(this string stackTrace)
        {
            if (string.IsNullOrEmpty(stackTrace))
                return stackTrace;
            var lines = stackTrace.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                .Where(line => !FilteredStackTracePrefixes.Any(p => line.TrimStart().StartsWith(p, StringComparison.Ordinal)));
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Exception.ToString() (type, message, inner exceptions, stack traces) without the
        /// framework's async plumbing lines.
        /// </summary>
        public static string ToStringFiltered(this Exception exception) => exception?.ToString().FilterStackTrace();

        /// <summary>
        /// The exception itself or the first exception of type <typeparamref name="T"/> among its
        /// inner exceptions (all of them for an AggregateException); null when there is none.
        /// </summary>
        public static T FindException<T>(this Exception exception) where T : Exception
        {
            if (exception == null)
                return null;
            if (exception is T found)
                return found;
            if (exception is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    var result = inner.FindException<T>();
                    if (result != null)
                        return result;
                }
                return null;
            }
            return exception.InnerException.FindException<T>();
        }

        /// <summary>
        /// Line ends "\r\n" and "\r" turned into "\n".
        /// </summary>
        public static string NormalizeEndLine(this string text) => text?.Replace("\r\n", "\n").Replace('\r', '\n');

        public static Stream GetAssemblyManifestResourceStream(this Type type, string name) => type.GetTypeInfo().Assembly.GetManifestResourceStream(name);

        public static string[] GetAssemblyManifestResourceNames(this Type type) => type.GetTypeInfo().Assembly.GetManifestResourceNames();

        /// <summary>
        /// True when both arrays are null, or both hold equal items in the same order (compared
        /// with <paramref name="equals"/> when given).
        /// </summary>
        public static bool ArraysEqual<T>(this T[] a, T[] b, Func<T, T, bool> equals = null)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (a == null || b == null || a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (equals != null ? !equals(a[i], b[i]) : !EqualityComparer<T>.Default.Equals(a[i], b[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True when both dictionaries hold the same keys with equal values, whatever the order; a
        /// null dictionary holds nothing, so it equals an empty one.
        /// </summary>
        public static bool DataEquals<TKey, TValue>(this IDictionary<TKey, TValue> a, IDictionary<TKey, TValue> b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if ((a?.Count ?? 0) != (b?.Count ?? 0))
                return false;
            if (a == null || b == null)
                return true;
            foreach (var pair in a)
            {
                if (!b.TryGetValue(pair.Key, out var value) || !EqualityComparer<TValue>.Default.Equals(pair.Value, value))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The value under the key, created with its parameterless constructor and stored when
        /// missing.
        /// </summary>
        public static TValue GetValueOrCreateNew<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : new()
        {
            if (!dictionary.TryGetValue(key, out var value))
            {
                value = new TValue();
                dictionary[key] = value;
            }
            return value;
        }

        /// <summary>
        /// Views that edit filter criteria rather than an item.
        /// </summary>
        public static bool IsFilterType(this Model.MobileObjectViewType viewType)
            => viewType == Model.MobileObjectViewType.Filter || viewType == Model.MobileObjectViewType.AdvancedFilter;

        /// <summary>
        /// Views whose fields take input: new and edited items (also the extended item details and a
        /// grid row edited in the designer), log-on input and filters.
        /// </summary>
        public static bool IsEditingType(this Model.MobileObjectViewType viewType)
        {
            switch (viewType)
            {
                case Model.MobileObjectViewType.New:
                case Model.MobileObjectViewType.Edit:
                case Model.MobileObjectViewType.InteractiveEdit:
                case Model.MobileObjectViewType.ItemDetailsExtended:
                case Model.MobileObjectViewType.GridViewRowDesignerInEdit:
                case Model.MobileObjectViewType.Input:
                case Model.MobileObjectViewType.LogOnChange:
                    return true;
                default:
                    return viewType.IsFilterType();
            }
        }

        /// <summary>
        /// Completes the source as the task completes: with its result, its fault or its cancellation.
        /// </summary>
        public static void PipeTo<T>(this System.Threading.Tasks.Task<T> task, System.Threading.Tasks.TaskCompletionSource<T> tcs)
        {
            task.ContinueWith(t =>
            {
                if (t.IsCanceled)
                    tcs.TrySetCanceled();
                else if (t.IsFaulted)
                    tcs.TrySetException(t.Exception.InnerExceptions);
                else
                    tcs.TrySetResult(t.Result);
            }, System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously);
        }
    }
}
