/*
 * Describes a grid container whose row and column lengths live in sparse dictionaries keyed by
 * index. A default length stands in for any index left out, and GetRowDefinition and
 * GetColumnDefinition apply that fallback. The static Sort orders views by their GridLayoutHint
 * cell.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using Newtonsoft.Json;

using Evdanex.AppStudio.Extensions;

namespace Evdanex.AppStudio.Model {
	[DataContract]
	public class GridLayout : Layout {
		
		MobileGridLength _defaultRowDefinition;
		/// <summary>
		/// Replace makes Json.NET build a new length instead of filling in the lazily created
		/// default, so fields missing from the JSON can't keep the default's IsAuto or IsStar flag.
		/// </summary>
		[DataMember]
		[JsonProperty(ObjectCreationHandling=ObjectCreationHandling.Replace)]
		public MobileGridLength DefaultRowDefinition {
			get {
				return LazyInitializer.EnsureInitialized(ref _defaultRowDefinition, () => MobileGridLength.CreateAuto());
			}
			set {
				_defaultRowDefinition = value;
			}
		}
		
		MobileGridLength _defaultColumnDefinition;
		[DataMember]
		[JsonProperty(ObjectCreationHandling=ObjectCreationHandling.Replace)]
		public MobileGridLength DefaultColumnDefinition {
			get {
				return LazyInitializer.EnsureInitialized(ref _defaultColumnDefinition, () => MobileGridLength.CreateStar(1));
			}
			set {
				_defaultColumnDefinition = value;
			}
		}
		
		Dictionary<int, MobileGridLength> _RowDefinitions;
		[DataMember]
		public Dictionary<int, MobileGridLength> RowDefinitions {
			get {
				return LazyInitializer.EnsureInitialized(ref _RowDefinitions, () => new Dictionary<int, MobileGridLength>());
			}
			set {
				_RowDefinitions = value;
			}
		}
		
		Dictionary<int, MobileGridLength> _ColumnDefinitions;
		[DataMember]
		public Dictionary<int, MobileGridLength> ColumnDefinitions {
			get {
				return LazyInitializer.EnsureInitialized(ref _ColumnDefinitions, () => new Dictionary<int, MobileGridLength>());
			}
			set {
				_ColumnDefinitions = value;
			}
		}
		
		/// <summary>
		/// Example: with RowDefinitions {2: fixed 100}, row 2 gives that length and row 0 gives the
		/// Auto default. The stored instance itself is returned, not a copy.
		/// </summary>
		public MobileGridLength GetRowDefinition(int row) {
			MobileGridLength r;
			if (!RowDefinitions.TryGetValue(row, out r))
				r = DefaultRowDefinition;
			return r;
		}

		public MobileGridLength GetColumnDefinition(int column) {
			MobileGridLength r;
			if (!ColumnDefinitions.TryGetValue(column, out r))
				r = DefaultColumnDefinition;
			return r;
		}

		/// <summary>
		/// Sorts in place by Row, then Column, and a view without a hint counts as (0,0). So hints
		/// (1,0), none and (0,2) become none, (0,2), (1,0). Views in the same cell may swap,
		/// because List.Sort isn't stable.
		/// </summary>
		public static void Sort<T>(List<T> secList) where T: ViewItem {
			secList.Sort((vi1, vi2) => {
				GridLayoutHint hint1 = vi1.GetViewHint<GridLayoutHint>() ?? _defGridLayoutHint;
				GridLayoutHint hint2 = vi2.GetViewHint<GridLayoutHint>() ?? _defGridLayoutHint;
				int hc = hint1.Row.CompareTo(hint2.Row);
				if (hc == 0)
					hc = hint1.Column.CompareTo(hint2.Column);
				return hc;
			});
		}
		
		static GridLayoutHint _defGridLayoutHint = new GridLayoutHint();
		
	}
}
