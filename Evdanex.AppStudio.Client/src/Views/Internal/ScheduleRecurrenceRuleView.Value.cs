using Ical.Net.DataTypes;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views.Internal
{
	internal partial class ScheduleRecurrenceRuleView
	{
		/// <summary>
		/// The bound property holds the rule as RRULE text. It is shown on the label as its
		/// frequency and how it ends; an empty value clears the label.
		/// </summary>
		void SetValue(string value)
		{
			_rp = string.IsNullOrWhiteSpace(value) ? null : new RecurrencePattern(value);

			TextLabel.Text = _rp == null ? string.Empty : GetRuleText(_rp);
			if (Content == null)
				Content = TextLabel;
		}

		string GetRuleText(RecurrencePattern rp)
		{
			var parts = new List<string>();

			var frequency = GetFrequencyText(rp.Frequency);
			if (!string.IsNullOrEmpty(frequency))
				parts.Add(frequency);

			// A rule ends on a date (UNTIL), after a number of occurrences (COUNT) or never.
			if (rp.Until != null)
				parts.Add($"{GetEndText(RecurrenceEnd.On)} {rp.Until.Value.ToLocalTime():d}");
			else if (rp.Count != null)
				parts.Add($"{GetEndText(RecurrenceEnd.After)} {rp.Count}");
			else
				parts.Add(GetEndText(RecurrenceEnd.Never));

			return string.Join(", ", parts);
		}
	}
}
