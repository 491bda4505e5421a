using System.ComponentModel;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
	/// <summary>
	/// Settings of an edit view: the action that gives its title, whether the page goes back
	/// after a record was created, and the commit button.
	/// </summary>
	[DataContract]
	public class EditViewHint : ViewHint
	{
		/// <summary>
		/// The name TitleAction had in older definitions; the serializer maps it on reading.
		/// </summary>
		public const string TitleScript = nameof(TitleScript);

		[DataMember]
		public string TitleAction { get; set; }

		[DataMember, DefaultValue(false)]
		public bool GoBackAfterCreate { get; set; }

		/// <summary>
		/// The look of the commit button; its display name replaces the default commit text.
		/// </summary>
		[DataMember]
		public ButtonAppearance Commit { get; set; }
	}
}
