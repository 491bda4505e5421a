using System;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
	/// <summary>
	/// Which objects GetObjectNames lists: business objects read from the data source, mobile
	/// (virtual) objects designed in the application, or both.
	/// </summary>
	[Flags]
	public enum ObjType
	{
		None = 0,
		Business = 1,
		Mobile = 2,
	}

	/// <summary>
	/// The kinds of enterprise service an object can be configured for
	/// (MobileObject.ConfigurationsEnterprise).
	/// </summary>
	[DataContract]
	public enum ServiceEnterpriseKind
	{
		[EnumMember]
		Document,
		[EnumMember]
		Email,
		[EnumMember]
		Payment,
	}

	/// <summary>
	/// The state of a bound file: newly added, existing on the record, or marked for deletion.
	/// </summary>
	[DataContract]
	public enum FileState
	{
		[EnumMember]
		New,
		[EnumMember]
		Existed,
		[EnumMember]
		ToDelete,
	}

	/// <summary>
	/// How a notification recipient is addressed in a message.
	/// </summary>
	[DataContract]
	public enum MessageMode
	{
		[EnumMember]
		Default,
		[EnumMember]
		Cc,
		[EnumMember]
		Bcc,
	}
}

namespace Evdanex.AppStudio.Model
{
	public static class MobileObjectViewTypeExtensions
	{
		/// <summary>
		/// Filter views edit a filter record and show the object's filter properties.
		/// </summary>
		public static bool IsFilterType(this MobileObjectViewType type)
		{
			return type == MobileObjectViewType.Filter || type == MobileObjectViewType.AdvancedFilter;
		}

		/// <summary>
		/// Views that show their record for editing: New, Edit and the filter views.
		/// </summary>
		public static bool IsEditingType(this MobileObjectViewType type)
		{
			return type == MobileObjectViewType.New || type == MobileObjectViewType.Edit || type.IsFilterType();
		}
	}
}
