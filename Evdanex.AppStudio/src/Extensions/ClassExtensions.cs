using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Evdanex.AppStudio.Extensions.DependencyInjection;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using SkiaSharp;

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
        /// True when both arrays are null, or both hold equal items in the same order
        /// (<see cref="CommonExtensions.ArraysEqual{T}"/>).
        /// </summary>
        public static bool ArraysEqual<T>(T[] a, T[] b, Func<T, T, bool> equals = null) => CommonExtensions.ArraysEqual(a, b, equals);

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

        /// <summary>
        /// Adds the item unless the list already holds an equal one; true when it was added.
        /// </summary>
        public static bool AddIfNew<T>(this IList<T> list, T item)
        {
            if (list.Contains(item))
                return false;
            list.Add(item);
            return true;
        }

        /// <summary>
        /// Sorts the list in place with a comparison that has to await (e.g. reads property
        /// values); the sort is stable, so equal items keep their order.
        /// </summary>
        public static async Task SortAsync<T>(this List<T> list, Func<T, T, Task<int>> comparison)
        {
            if (list.Count < 2)
                return;
            var source = list.ToArray();
            var buffer = new T[source.Length];
            // Bottom-up merge sort: runs of width 1, 2, 4, … are merged from source into buffer.
            for (int width = 1; width < source.Length; width *= 2)
            {
                for (int start = 0; start < source.Length; start += 2 * width)
                {
                    int middle = Math.Min(start + width, source.Length);
                    int end = Math.Min(start + 2 * width, source.Length);
                    int left = start, right = middle, target = start;
                    while (left < middle && right < end)
                    {
                        if (await comparison(source[right], source[left]).ConfigureAwait(false) < 0)
                            buffer[target++] = source[right++];
                        else
                            buffer[target++] = source[left++];
                    }
                    while (left < middle)
                        buffer[target++] = source[left++];
                    while (right < end)
                        buffer[target++] = source[right++];
                }
                var swap = source;
                source = buffer;
                buffer = swap;
            }
            for (int i = 0; i < source.Length; i++)
                list[i] = source[i];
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

        /// <summary>Calls <paramref name="action"/> whenever any of <paramref name="propertyNames"/> changes.</summary>
        public static IDisposable SubscribeToPropertyChanged(this INotifyPropertyChanged source, string[] propertyNames, Action action)
        {
            PropertyChangedEventHandler handler = (s, e) =>
            {
                if (string.IsNullOrEmpty(e.PropertyName) || Array.IndexOf(propertyNames, e.PropertyName) >= 0)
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
        /// Views that edit filter criteria rather than an item (<see cref="CommonExtensions.IsFilterType"/>).
        /// </summary>
        public static bool IsFilterType(MobileObjectViewType viewType) => CommonExtensions.IsFilterType(viewType);

        /// <summary>
        /// Views whose fields take input (<see cref="CommonExtensions.IsEditingType"/>).
        /// </summary>
        public static bool IsEditingType(MobileObjectViewType viewType) => CommonExtensions.IsEditingType(viewType);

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

        #region Dictionaries

        /// <summary>
        /// A shallow copy with the same comparer.
        /// </summary>
        public static Dictionary<TKey, TValue> Clone<TKey, TValue>(this Dictionary<TKey, TValue> dictionary)
            => new Dictionary<TKey, TValue>(dictionary, dictionary.Comparer);

        #endregion

        #region Text, dates and versions

        /// <summary>
        /// The lines of the text, split at "\r\n", "\r" or "\n"; a null text has no lines.
        /// </summary>
        public static string[] SplitLines(this string text)
        {
            if (text == null)
                return Array.Empty<string>();
            return text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        }

        /// <summary>
        /// Encrypts the text with the registered <see cref="IDataProtection"/>, the salt as entropy;
        /// the result is Base64. Null stays null.
        /// </summary>
        public static string Protect(this string text, byte[] salt)
        {
            if (text == null)
                return null;
            var protection = ServiceProvider.Instance.GetServices<IDataProtection>();
            return Convert.ToBase64String(protection.Protect(Encoding.UTF8.GetBytes(text), salt));
        }

        /// <summary>
        /// Reverses <see cref="Protect"/> with the same salt. Null stays null.
        /// </summary>
        public static string Unprotect(this string protectedText, byte[] salt)
        {
            if (protectedText == null)
                return null;
            var protection = ServiceProvider.Instance.GetServices<IDataProtection>();
            return Encoding.UTF8.GetString(protection.Unprotect(Convert.FromBase64String(protectedText), salt));
        }

        public static Age ToAge(this DateTime birthDate, DateTime now) => new Age(birthDate, now);

        /// <summary>
        /// Formats a time span with a TimeSpan format, or, where the format is one for times of day
        /// ("HH:mm", "t") and the span lies within a day, as that time of day. A format that fits
        /// neither gives the span's default text instead of an exception.
        /// </summary>
        public static string ToStringSafe(this TimeSpan value, string format)
        {
            if (string.IsNullOrEmpty(format))
                return value.ToString();
            try
            {
                return value.ToString(format, CultureInfo.CurrentCulture);
            }
            catch (FormatException)
            {
            }
            if (value >= TimeSpan.Zero && value < TimeSpan.FromDays(1))
            {
                try
                {
                    return DateTime.MinValue.Add(value).ToString(format, CultureInfo.CurrentCulture);
                }
                catch (FormatException)
                {
                }
            }
            return value.ToString();
        }

        /// <summary>
        /// The version with its missing build and revision numbers set to 0, so 1.2 and 1.2.0.0
        /// compare (and show) alike.
        /// </summary>
        public static Version Normalize(this Version version)
        {
            if (version == null)
                return null;
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }

        public static string GetAttributeValue(this XElement element, XName name) => element.Attribute(name)?.Value;

        public static void WriteNullableString(this BinaryWriter writer, string value)
        {
            writer.Write(value != null);
            if (value != null)
                writer.Write(value);
        }

        #endregion

        #region Archives and images

        /// <summary>
        /// The entry at <paramref name="relativePath"/> seen from the folder of
        /// <paramref name="entry"/> ("../x", "./x", or "/x" from the archive root); null when the
        /// archive has none.
        /// </summary>
        public static ZipArchiveEntry GetRelativeEntry(this ZipArchiveEntry entry, string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
                return null;
            var parts = new List<string>();
            if (!relativePath.StartsWith("/"))
            {
                parts.AddRange(entry.FullName.Split('/'));
                parts.RemoveAt(parts.Count - 1);
            }
            foreach (var part in relativePath.Split('/'))
            {
                if (part.Length == 0 || part == ".")
                    continue;
                if (part == "..")
                {
                    if (parts.Count > 0)
                        parts.RemoveAt(parts.Count - 1);
                }
                else
                    parts.Add(Uri.UnescapeDataString(part));
            }
            var fullName = string.Join("/", parts);
            return entry.Archive.GetEntry(fullName)
                ?? entry.Archive.Entries.FirstOrDefault(e => string.Equals(e.FullName, fullName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A copy scaled to fit <paramref name="width"/> x <paramref name="height"/> with its
        /// aspect ratio kept (a null size leaves that side free), in the colour type of
        /// <paramref name="info"/> when given. Null when the bitmap already has that size and
        /// colour type, or when no size and no info is given.
        /// </summary>
        public static SKBitmap ResizeIfNeeded(this SKBitmap bitmap, int? width, int? height, SKImageInfo? info = null)
        {
            if (bitmap == null || bitmap.Width <= 0 || bitmap.Height <= 0)
                return null;

            double scale = double.PositiveInfinity;
            if (width > 0)
                scale = Math.Min(scale, (double)width.Value / bitmap.Width);
            if (height > 0)
                scale = Math.Min(scale, (double)height.Value / bitmap.Height);

            int newWidth = bitmap.Width, newHeight = bitmap.Height;
            if (!double.IsInfinity(scale))
            {
                newWidth = Math.Max(1, (int)Math.Round(bitmap.Width * scale));
                newHeight = Math.Max(1, (int)Math.Round(bitmap.Height * scale));
            }

            var targetInfo = (info ?? bitmap.Info).WithSize(newWidth, newHeight);
            if (newWidth == bitmap.Width && newHeight == bitmap.Height
                && targetInfo.ColorType == bitmap.Info.ColorType && targetInfo.AlphaType == bitmap.Info.AlphaType)
                return null;

            var result = new SKBitmap(targetInfo);
            using (var canvas = new SKCanvas(result))
            using (var paint = new SKPaint { IsAntialias = true })
            {
                canvas.Clear();
                canvas.DrawBitmap(bitmap, new SKRect(0, 0, newWidth, newHeight), paint);
            }
            return result;
        }

        /// <summary>
        /// Draws the bitmap unscaled in the middle of a <paramref name="width"/> x
        /// <paramref name="height"/> area at the canvas origin.
        /// </summary>
        public static void DrawBitmapCentered(this SKCanvas canvas, SKBitmap bitmap, int width, int height)
        {
            canvas.DrawBitmap(bitmap, (width - bitmap.Width) / 2f, (height - bitmap.Height) / 2f);
        }

        #endregion

        #region Values

        /// <summary>
        /// Compares two byte arrays byte by byte, then by length: 0 when equal, a negative number
        /// when <paramref name="a"/> sorts first. Null sorts before any array.
        /// </summary>
        public static int Compare(this byte[] a, byte[] b)
        {
            if (ReferenceEquals(a, b))
                return 0;
            if (a == null)
                return -1;
            if (b == null)
                return 1;
            return ((ReadOnlySpan<byte>)a).SequenceCompareTo(b);
        }

        /// <summary>
        /// The bytes as hexadecimal text, two upper-case digits a byte; null stays null.
        /// </summary>
        public static string ToHex(this byte[] data) => data == null ? null : Convert.ToHexString(data);

        /// <summary>
        /// The value as text for logs and messages: "null", strings as they are, byte arrays as
        /// their length, lists as their items, other values in the invariant culture.
        /// </summary>
        public static string GetString(this object value)
        {
            switch (value)
            {
                case null:
                    return "null";
                case string s:
                    return s;
                case byte[] bytes:
                    return $"byte[{bytes.Length}]";
                case System.Collections.IEnumerable items:
                    return "[" + string.Join(", ", items.Cast<object>().Select(GetString)) + "]";
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        #endregion
    }
}
