using System.Globalization;
using System.ComponentModel;
using System.Runtime.Serialization;
using Evdanex.AppStudio.Extensions;

namespace Evdanex.AppStudio.Model {
	/// <summary>
	/// Describes the length of a GridLayout row or column
	/// Mobile implementation of WPF's GridLength
	/// </summary>
	[DataContract]
	public class MobileGridLength {

		/// <summary>
		/// IsAuto is tested before IsStar in ToString, so when both are set the length prints as
		/// Auto.
		/// </summary>
		[DataMember]
		[DefaultValue(false)]
		public bool IsAuto { get; set; }

		[DataMember]
		[DefaultValue(false)]
		public bool IsStar { get; set; }

		[DataMember]
		[DefaultValue(0.0)]
		public double Value { get; set; }

		/// <summary>
		/// If true, cell's columns will be set to given Width so the column will not be resized.
		/// If false, the column will be resized to fill container's with proportionally its given width value
		/// to width value of other fixed columns. And the it size will be added to star column's sizes (but if the is no
		/// star columns than the size will not be changed).
		/// So this is like if fixed column was equal to star column(s)
		/// </summary>
		[DataMember]
		[DefaultValue(false)]
		public bool IsSizeFixed { get; set; }

		/// <summary>
		/// True for a plain numeric length, fixed or not; IsSizeFixed does not affect this value.
		/// </summary>
		public bool IsSizeGiven {
			get { return !IsStar && !IsAuto; }
		}

		public static MobileGridLength CreateStar(double value) {
			return new MobileGridLength { IsStar = true, Value = value };
		}

		/// <summary>
		/// Creates a given size with IsSizeFixed left false.
		/// </summary>
		public static MobileGridLength Create(double value) {
			return new MobileGridLength { Value = value };
		}

		public static MobileGridLength CreateAuto() {
			return new MobileGridLength { IsAuto = true };
		}

		/// <summary>
		/// Examples: Auto, "2*" for star 2, "40!" for fixed 40, "40" for plain 40. Star and fixed
		/// values use the current culture, so 1.5 may print with a comma; only the plain value is
		/// invariant.
		/// </summary>
		public override string ToString() {
			if (IsAuto)
				return "Auto";
			if (IsStar)
				return string.Format("{0}*", Value);
			if (IsSizeFixed)
				return string.Format("{0}!", Value);
			return Value.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Throws when o is null. Value is compared through the EqualsSafe extension, not with ==.
		/// </summary>
		public bool EqualsSafe(MobileGridLength o) {
			return (o.IsAuto == IsAuto) && (o.IsStar == IsStar) &&
				(o.IsSizeFixed == IsSizeFixed) && o.Value.EqualsSafe(Value);
		}
	}
}
