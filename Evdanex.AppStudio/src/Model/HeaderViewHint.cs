using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
	/// <summary>
	/// Where a view item shows its header.
	/// </summary>
	[DataContract]
	public class HeaderViewHint : ViewHint
	{
		[DataMember]
		public HeaderLocation Location { get; set; }
	}
}
