using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Extensions
{
    /// <summary>
    /// Helpers on numbers, arrays, collections and change notifications used across the tree.
    /// </summary>
    public static partial class ClassExtensions
    {
        #region Numbers

        /// <summary>
        /// False for NaN and the infinities, which layout code uses for "not set" and "no limit".
        /// </summary>
        public static bool IsFiniteNumber(this double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// The value, or <paramref name="defaultValue"/> when it is NaN or infinite.
        /// </summary>
        public static double ToFiniteNumber(this double value, double defaultValue = 0) => value.IsFiniteNumber() ? value : defaultValue;

        /// <summary>
        /// Equals that accepts nulls on either side (two nulls are equal); two NaN doubles are equal.
        /// </summary>
        public static bool EqualsSafe<T>(this T value, T other)
        {
            if (value == null)
                return other == null;
            return value.Equals(other);
        }

        #endregion

        #region Arrays and collections

        /// <summary>
        /// True when both arrays are null, or both hold equal items in the same order.
        /// </summary>
        public static bool ArraysEqual<T>(T[] a, T[] b, Func<T, T, bool> equals = null)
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
        /// The first name "prefix1", "prefix2", … that no item has.
        /// </summary>
        public static string GetNextId<T>(IEnumerable<T> items, Func<T, string> getName, string prefix)
        {
            var names = new HashSet<string>(items?.Select(getName).Where(n => n != null) ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            for (int i = 1; ; i++)
            {
                var name = prefix + i;
                if (!names.Contains(name))
                    return name;
            }
        }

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
        /// What <see cref="SetRange{T}"/> changed.
        /// </summary>
        public class SetRangeResult<T>
        {
            public List<T> Added { get; } = new List<T>();
            public List<T> Removed { get; } = new List<T>();
            public bool WasChange { get; internal set; }
        }

        /// <summary>
        /// Makes the list hold <paramref name="items"/> in their order with the fewest changes:
        /// items not in the new range are removed, the others are moved (an ObservableCollection
        /// gets Move) and new ones inserted. Items already in the list that equal a new item stay
        /// as they are.
        /// </summary>
        public static SetRangeResult<T> SetRange<T>(this IList<T> list, IEnumerable<T> items)
        {
            var result = new SetRangeResult<T>();
            var newItems = items?.ToList() ?? new List<T>();
            var comparer = EqualityComparer<T>.Default;

            for (int i = list.Count - 1; i >= 0; i--)
            {
                var item = list[i];
                if (!newItems.Contains(item, comparer))
                {
                    list.RemoveAt(i);
                    result.Removed.Add(item);
                }
            }

            for (int i = 0; i < newItems.Count; i++)
            {
                var item = newItems[i];
                if (i < list.Count && comparer.Equals(list[i], item))
                    continue;
                int index = -1;
                for (int j = i + 1; j < list.Count; j++)
                {
                    if (comparer.Equals(list[j], item))
                    {
                        index = j;
                        break;
                    }
                }
                if (index >= 0)
                {
                    if (list is ObservableCollection<T> oc)
                        oc.Move(index, i);
                    else
                    {
                        var moved = list[index];
                        list.RemoveAt(index);
                        list.Insert(i, moved);
                    }
                }
                else
                {
                    list.Insert(i, item);
                    result.Added.Add(item);
                }
                result.WasChange = true;
            }

            // Repeated items of the old list that the new range holds fewer times.
            while (list.Count > newItems.Count)
            {
                result.Removed.Add(list[list.Count - 1]);
                list.RemoveAt(list.Count - 1);
            }

            if (result.Removed.Count > 0)
                result.WasChange = true;
            return result;
        }

        /// <summary>
        /// Copies <paramref name="source"/> into <paramref name="target"/> (when
        /// <paramref name="fill"/>), keeps applying the source's changes to the target (when
        /// <paramref name="follow"/> and the source notifies) and passes the target's later
        /// changes to <paramref name="targetChanged"/>. Disposing the result stops both.
        /// </summary>
        public static IDisposable RegisterCollectionObserver<T>(this IEnumerable<T> source, IList<T> target, bool fill, bool follow, NotifyCollectionChangedEventHandler targetChanged)
        {
            if (fill)
            {
                target.Clear();
                foreach (var item in source.ToList())
                    target.Add(item);
            }

            var subscriptions = new List<IDisposable>();
            if (follow && source is INotifyCollectionChanged sourceNotifier)
            {
                subscriptions.Add(sourceNotifier.SubscribeToCollectionChanged(e => ApplyCollectionChange(source, target, e)));
            }
            if (targetChanged != null && target is INotifyCollectionChanged targetNotifier)
            {
                NotifyCollectionChangedEventHandler handler = targetChanged;
                targetNotifier.CollectionChanged += handler;
                subscriptions.Add(new ActionDisposable(() => targetNotifier.CollectionChanged -= handler));
            }
            return new ActionDisposable(() => subscriptions.ForEach(s => s.Dispose()));
        }

        private static void ApplyCollectionChange<T>(IEnumerable<T> source, IList<T> target, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add when e.NewStartingIndex >= 0 && e.NewStartingIndex <= target.Count:
                    for (int i = 0; i < e.NewItems.Count; i++)
                        target.Insert(e.NewStartingIndex + i, (T)e.NewItems[i]);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (T item in e.OldItems)
                        target.Remove(item);
                    break;
                default:
                    // Replace, Move, Reset and adds without a position: the target is brought in
                    // line with the whole source.
                    target.SetRange(source.ToList());
                    break;
            }
        }

        #endregion

        #region Change notifications

        /// <summary>
        /// Calls <paramref name="action"/> whenever <paramref name="propertyName"/> changes
        /// (also on a change notification for all properties, with an empty name).
        /// </summary>
        public static IDisposable SubscribeToPropertyChanged(this INotifyPropertyChanged source, string propertyName, Action action)
        {
            PropertyChangedEventHandler handler = (s, e) =>
            {
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == propertyName)
                    action();
            };
            source.PropertyChanged += handler;
            return new ActionDisposable(() => source.PropertyChanged -= handler);
        }

        public static IDisposable SubscribeToCollectionChanged(this INotifyCollectionChanged source, Action<NotifyCollectionChangedEventArgs> action)
        {
            NotifyCollectionChangedEventHandler handler = (s, e) => action(e);
            source.CollectionChanged += handler;
            return new ActionDisposable(() => source.CollectionChanged -= handler);
        }

        public static IDisposable SubscribeToCollectionChanged(this INotifyCollectionChanged source, Action action)
            => source.SubscribeToCollectionChanged(_ => action());

        private sealed class ActionDisposable : IDisposable
        {
            private Action _action;

            public ActionDisposable(Action action)
            {
                _action = action;
            }

            public void Dispose() => Interlocked.Exchange(ref _action, null)?.Invoke();
        }

        #endregion

        #region View types

        /// <summary>
        /// Views that edit filter criteria rather than an item.
        /// </summary>
        public static bool IsFilterType(this MobileObjectViewType viewType)
            => viewType == MobileObjectViewType.Filter || viewType == MobileObjectViewType.AdvancedFilter;

        /// <summary>
        /// Views whose fields take input: new and edited items and filters.
        /// </summary>
        public static bool IsEditingType(this MobileObjectViewType viewType)
            => viewType == MobileObjectViewType.New || viewType == MobileObjectViewType.Edit || viewType.IsFilterType();

        #endregion

        #region Streams

        /// <summary>
        /// Copies the rest of <paramref name="source"/> and reports the bytes copied so far with the
        /// source's length (0 when it has none).
        /// </summary>
        public static async Task CopyToAsync(this Stream source, Stream destination, ProgressStream.ProgressDelegate progress, CancellationToken cancellationToken = default)
        {
            long total;
            try
            {
                total = source.Length;
            }
            catch (NotSupportedException)
            {
                total = 0;
            }
            var buffer = new byte[81920];
            long copied = 0;
            progress?.Invoke(copied, total);
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await destination.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                copied += read;
                progress?.Invoke(copied, total);
            }
        }

        #endregion
    }
}
