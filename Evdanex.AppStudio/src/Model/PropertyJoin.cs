/*
 * Describes a serializable join between two named properties, each flagged as weak or not. It can
 * be copied as is or with its sides swapped.
 */
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Evdanex.AppStudio.Model
{
	[DataContract]
	public class PropertyJoin
	{
		[DataMember]
		public string LeftPropertyName { get; set; }

		[DataMember, DefaultValue(false)]
		public bool IsLeftPropertyWeak { get; set; }

		[DataMember]
		public string RightPropertyName { get; set; }

		[DataMember, DefaultValue(false)]
		public bool IsRightPropertyWeak { get; set; }

		/// <summary>
		/// Produces a shallow copy; all four members are strings or booleans, so the copy shares
		/// nothing mutable with the original.
		/// </summary>
		public PropertyJoin Clone()
		{
			return new PropertyJoin()
			{
				LeftPropertyName = this.LeftPropertyName,
				IsLeftPropertyWeak = this.IsLeftPropertyWeak,

				RightPropertyName = this.RightPropertyName,
				IsRightPropertyWeak = this.IsRightPropertyWeak
			};
		}

		/// <summary>
		/// Swaps sides together with their flags, so a join A (weak) to B (not weak) becomes B (not
		/// weak) to A (weak).
		/// </summary>
		public PropertyJoin CloneInverted()
		{
			return new PropertyJoin()
			{
				LeftPropertyName = this.RightPropertyName,
				IsLeftPropertyWeak = this.IsRightPropertyWeak,

				RightPropertyName = this.LeftPropertyName,
				IsRightPropertyWeak = this.IsLeftPropertyWeak
			};
		}
	}
}
