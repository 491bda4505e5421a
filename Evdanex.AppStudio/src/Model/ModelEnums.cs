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
	/// Where the content of a MobileImage comes from: its own data, or a source (an embedded
	/// resource or file path) read when the image is made.
	/// </summary>
	[DataContract]
	public enum ImageType
	{
		[EnumMember]
		Data,
		[EnumMember]
		Url,
	}

	/// <summary>
	/// File formats of an edited image.
	/// </summary>
	[DataContract]
	public enum MobileImageType
	{
		[EnumMember]
		Jpeg,
		[EnumMember]
		Png,
		[EnumMember]
		Bmp,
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
	public static class FilterSelfConditionOperatorExtensions
	{
		/// <summary>
		/// The operator with its sides swapped: a &lt; b is b &gt; a. Symmetric operators stay.
		/// </summary>
		public static FilterSelfConditionOperator InvertOrder(this FilterSelfConditionOperator op)
		{
			switch (op)
			{
				case FilterSelfConditionOperator.GreaterThan: return FilterSelfConditionOperator.LessThan;
				case FilterSelfConditionOperator.LessThan: return FilterSelfConditionOperator.GreaterThan;
				case FilterSelfConditionOperator.GreaterEqual: return FilterSelfConditionOperator.LessEqual;
				case FilterSelfConditionOperator.LessEqual: return FilterSelfConditionOperator.GreaterEqual;
				default: return op;
			}
		}

		/// <summary>
		/// The value operator of the same comparison.
		/// </summary>
		public static FilterConditionOperator ToConditionOperator(this FilterSelfConditionOperator op)
		{
			switch (op)
			{
				case FilterSelfConditionOperator.Equal: return FilterConditionOperator.Equal;
				case FilterSelfConditionOperator.NotEqual: return FilterConditionOperator.NotEqual;
				case FilterSelfConditionOperator.GreaterThan: return FilterConditionOperator.GreaterThan;
				case FilterSelfConditionOperator.LessThan: return FilterConditionOperator.LessThan;
				case FilterSelfConditionOperator.GreaterEqual: return FilterConditionOperator.GreaterEqual;
				case FilterSelfConditionOperator.LessEqual: return FilterConditionOperator.LessEqual;
				case FilterSelfConditionOperator.In: return FilterConditionOperator.In;
				case FilterSelfConditionOperator.NotIn: return FilterConditionOperator.NotIn;
				case FilterSelfConditionOperator.Contains: return FilterConditionOperator.Contains;
				default: throw new ArgumentOutOfRangeException(nameof(op), op, null);
			}
		}
	}
}
