/*
 * Splits the span between two dates into whole years, then months, then days, ignoring the time of
 * day, and also gives total months and total weeks. A now earlier than the birth date leaves
 * IsValid false and every count zero.
 */
using System;

namespace Evdanex.AppStudio.Runtime
{
    /// <summary>
    /// Computes age from birth date and current date
    /// </summary>
    public class Age
    {
        public bool IsValid { get; }
        public int Years { get; }
        public int Months { get; }
        public int Days { get; }
        public int TotalMonths { get; }
        public int TotalWeeks { get; }

        public Age(DateTime birthDate) : this(birthDate, DateTime.Today) { }

        public Age(DateTime birthDate, DateTime now)
        {
            var birth = birthDate.Date;
            now = now.Date;
            if (now < birth)
                return;

            Years = now.Year - birth.Year;
            if (now < birth.AddYears(Years)) Years--;

            birth = birth.AddYears(Years);
            Months = (now.Month - birth.Month) + (12 * (now.Year - birth.Year));
            if (now < birth.AddMonths(Months)) Months--;

            birth = birth.AddMonths(Months);
            Days = now.Day - birth.Day;
            // Example: birth 31 Jan 2000, now 1 Mar 2000 gives Years 0 and Months 1 (1 Mar is
            // before 31 Mar), anchor 29 Feb, Days 1 - 29 + 29 = 1.
            if (Days < 0 || now.Month != birth.Month) Days += DateTime.DaysInMonth(birth.Year, birth.Month);

            birth = birthDate.Date;

            TotalMonths = (Years * 12) + Months;
            if (now < birth.AddMonths(TotalMonths)) TotalMonths--;

            TotalWeeks = (now - birth).Days / 7;
            IsValid = true;
        }
    }
}
