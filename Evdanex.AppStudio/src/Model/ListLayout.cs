/*
 * Settings for a list container: orientation, wrapping, divider height, spacing and a drill-down
 * level. ActualOrientation turns Default into Vertical.
 */
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model {
	[DataContract]
	public class ListLayout : Layout {

		/// <summary>
		/// DividerHeight 1, Default orientation and wrapping on hold only when this constructor
		/// runs; properties absent from input then keep them.
		/// </summary>
		public ListLayout() {

			Orientation = MobileObjectViewOrientation.Default;
			IsWrapping = true;
		}

		[DataMember]
		public double DividerHeight { get; set; } = 1;

		[DataMember]
		public MobileObjectViewOrientation Orientation { get; set; }

		public MobileObjectViewOrientation ActualOrientation {
			get {
				MobileObjectViewOrientation r = Orientation;
				if (r == MobileObjectViewOrientation.Default)
					r = DefaultOrientation;
				return r;
			}
		}
		
		public static MobileObjectViewOrientation DefaultOrientation {
			get {
				return MobileObjectViewOrientation.Vertical;
			}
		}

		[DataMember]
		public bool IsWrapping { get; set; }

		[DataMember]
		public double Spacing { get; set; }
		
		[DataMember]
		public int DrillDownExpandedLevel { get; set; }
	}
}
