/*
 * An immutable span from Start to End, with overlap tests, clipping, ordering, and parsing from a
 * "start/end" or "start/duration" string.
 */
using System;
using System.Text.RegularExpressions;

namespace Evdanex.AppStudio.Runtime.Model
{
	[System.Diagnostics.DebuggerDisplayAttribute("{Start} - {End}")]
	public class DateTimeInterval : IComparable<DateTimeInterval>
	{
		public DateTime Start { get; }

		public DateTime End { get; }

		public DateTimeInterval(DateTime start, DateTime end)
		{
			Start = start;
			End = end;
		}

		public bool IsValid => Start <= End;

		/// <summary>
		/// Both bounds are exclusive, so intervals that only touch, one ending at 10:00 and the
		/// next starting at 10:00, do not intersect.
		/// </summary>
		public bool IsIntersecting(DateTime startDate, DateTime endDate)
		{
			return startDate < End && endDate > Start;
		}

		/// <summary>
		/// Clips the given range to this interval, or returns null when the two do not overlap.
		/// </summary>
		public DateTimeInterval Intersect(DateTime start, DateTime end)
		{
			if (IsIntersecting(start, end))
			{
				if (start < Start)
					start = Start;

				if (end > End)
					end = End;

				return new DateTimeInterval(start, end);
			}

			return null;
		}

		/// <summary>
		/// Requires exactly one slash; the second part is either another date or a duration
		/// starting with P. Dates go through DateTime.Parse with the current culture.
		/// </summary>
		public static DateTimeInterval Parse(string period)
		{
			var ps = period.Split('/');

			if (ps.Length != 2)
				throw new InvalidOperationException("Period should have two dates");

			var start = DateTime.Parse(ps[0]);

			if (ps[1].StartsWith("P")) // https://en.wikipedia.org/wiki/ISO_8601#Durations
			{
				var re = Regex.Match(ps[1], "P((?<part>[0-9]+[WDHMS])|T)+");

				if (!re.Success)
					throw new InvalidOperationException("Duration has wrong format: " + ps[1]);

				var duration = TimeSpan.Zero;

				// Each captured number-and-unit pair is added to the total; for example, PT1H30M
				// captures 1H and 30M and yields one and a half hours.
				foreach (Capture c in re.Groups["part"].Captures)
				{
					var n = int.Parse(c.Value.Substring(0, c.Value.Length - 1));

					switch (c.Value.Substring(c.Value.Length - 1))
					{
						case "W":
							duration = duration + TimeSpan.FromDays(7 * n);
							break;
						case "D":
							duration = duration + TimeSpan.FromDays(n);
							break;
						case "H":
							duration = duration + TimeSpan.FromHours(n);
							break;
						case "M":
							duration = duration + TimeSpan.FromMinutes(n);
							break;
						case "S":
							duration = duration + TimeSpan.FromSeconds(n);
							break;
					}
				}

				return new DateTimeInterval(start, start + duration);
			}

			var end = DateTime.Parse(ps[1]);

			return new DateTimeInterval(start, end);
		}

		/// <summary>
		/// Orders by Start first, and by End when the starts are equal.
		/// </summary>
		public int CompareTo(DateTimeInterval other)
		{
			if (Start < other.Start)
				return -1;

			if (Start > other.Start)
				return 1;

			if (End < other.End)
				return -1;

			if (End > other.End)
				return 1;

			return 0;
		}
	}
}
