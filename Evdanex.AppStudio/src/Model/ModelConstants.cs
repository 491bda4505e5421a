/*
 * Holds string constants used as names: the system view names for schedule appointments, the keys
 * of view item settings, and an action name. They are compile-time constants, so code that uses
 * them gets their values at build time.
 */
namespace Evdanex.AppStudio.Model
{
	/// <summary>
	/// Names of the system views of schedule appointments.
	/// </summary>
	public static class MobileConstants
	{
		public const string ScheduleAppointment = "System.ScheduleAppointment";
		/// <summary>
		/// Each view name adds a suffix to the base name. For example, ScheduleAppointmentDayView
		/// is "System.ScheduleAppointment.Day", and changing the base changes all five.
		/// </summary>
		public const string ScheduleAppointmentDayView = ScheduleAppointment + ".Day";
		public const string ScheduleAppointmentWeekView = ScheduleAppointment + ".Week";
		public const string ScheduleAppointmentMonthView = ScheduleAppointment + ".Month";
		public const string ScheduleAppointmentDayHeader = ScheduleAppointment + ".DayHeader";
		public const string ScheduleAppointmentGantt = ScheduleAppointment + ".Gantt";
	}

	/// <summary>
	/// Names of the settings of a view item that the designer edits.
	/// </summary>
	public static class MobileObjectViewAttributes
	{
		/// <summary>
		/// nameof makes each value equal to its own identifier, so Format is "Format". Renaming a
		/// constant changes the string it stands for.
		/// </summary>
		public const string Format = nameof(Format);
		public const string tidToolTip = nameof(tidToolTip);
		public const string IsHiddenWhenEmpty = nameof(IsHiddenWhenEmpty);
		public const string IsScrollable = nameof(IsScrollable);
		public const string IsDataTextSelectionEnabled = nameof(IsDataTextSelectionEnabled);
		public const string IsDownloadingAllowed = nameof(IsDownloadingAllowed);
		public const string IsTapActionWhenEmpty = nameof(IsTapActionWhenEmpty);
		public const string IsReferenceNavigable = nameof(IsReferenceNavigable);
		public const string IsReferenceDeletable = nameof(IsReferenceDeletable);
		public const string IsReferenceInlineEditing = nameof(IsReferenceInlineEditing);
		public const string ReferenceListOrientation = nameof(ReferenceListOrientation);
		public const string tidReferenceHorizontalListSeparator = nameof(tidReferenceHorizontalListSeparator);
		public const string FastLookupItemsCountLimit = nameof(FastLookupItemsCountLimit);
		public const string ContextPropertyName = nameof(ContextPropertyName);
		public const string CurrentWordPropertyName = nameof(CurrentWordPropertyName);
	}

	/// <summary>
	/// Names of the actions on an object's records, as the permissions name them.
	/// </summary>
	public static class MobileObjectActionName
	{
		/// <summary>
		/// nameof gives the permission member's simple name, "Read", so this action name follows
		/// that member if it is renamed.
		/// </summary>
		public const string Read = nameof(MobilePermissionName.Read);
	}
}
