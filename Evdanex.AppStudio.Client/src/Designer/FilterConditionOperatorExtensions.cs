using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Client.Designer
{
    /// <summary>
    /// What the filter designer shows for a condition operator: its translated name and how many
    /// values its row takes.
    /// </summary>
    public static class FilterConditionOperatorExtensions
    {
        /// <summary>The operator's translated name, under the same ids the designer's operator editor uses.</summary>
        public static string GetDisplayText(this FilterConditionOperator op, MobileHost mh)
            => mh.Translator["FilterCondition.Operator." + op];

        /// <summary>
        /// What the operator picker shows after the operator's name: the comparison sign of a
        /// plain comparison (" (=)", " (>=)", ...), nothing for the others.
        /// </summary>
        public static string GetDisplaySuffix(this FilterConditionOperator op)
        {
            switch (op)
            {
                case FilterConditionOperator.Equal: return " (=)";
                case FilterConditionOperator.NotEqual: return " (<>)";
                case FilterConditionOperator.GreaterThan: return " (>)";
                case FilterConditionOperator.LessThan: return " (<)";
                case FilterConditionOperator.GreaterEqual: return " (>=)";
                case FilterConditionOperator.LessEqual: return " (<=)";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// How many values a condition with this operator takes: none for operators that compare
        /// with a fixed or current thing (null, the current user, device or role, a named day,
        /// week, month or year), two for a range, any number (int.MaxValue) for a list, and one
        /// for the others (a value, or the X of "last X days").
        /// </summary>
        public static int GetAvailableValuesCount(this FilterConditionOperator op)
        {
            switch (op)
            {
                case FilterConditionOperator.True:
                case FilterConditionOperator.False:
                case FilterConditionOperator.Null:
                case FilterConditionOperator.NotNull:
                case FilterConditionOperator.Yesterday:
                case FilterConditionOperator.Today:
                case FilterConditionOperator.Tomorrow:
                case FilterConditionOperator.Last7Days:
                case FilterConditionOperator.Next7Days:
                case FilterConditionOperator.LastWeek:
                case FilterConditionOperator.ThisWeek:
                case FilterConditionOperator.NextWeek:
                case FilterConditionOperator.LastMonth:
                case FilterConditionOperator.ThisMonth:
                case FilterConditionOperator.NextMonth:
                case FilterConditionOperator.LastYear:
                case FilterConditionOperator.ThisYear:
                case FilterConditionOperator.NextYear:
                case FilterConditionOperator.LastFiscalPeriod:
                case FilterConditionOperator.LastFiscalYear:
                case FilterConditionOperator.ThisFiscalPeriod:
                case FilterConditionOperator.ThisFiscalYear:
                case FilterConditionOperator.NextFiscalPeriod:
                case FilterConditionOperator.NextFiscalYear:
                case FilterConditionOperator.BeforeNow:
                case FilterConditionOperator.AfterNow:
                case FilterConditionOperator.TimeOfDayBeforeNow:
                case FilterConditionOperator.TimeOfDayAfterNow:
                case FilterConditionOperator.EqualUserId:
                case FilterConditionOperator.NotEqualUserId:
                case FilterConditionOperator.EqualBusinessId:
                case FilterConditionOperator.NotEqualBusinessId:
                case FilterConditionOperator.EqualUserLanguage:
                case FilterConditionOperator.EqualUserExternalId:
                case FilterConditionOperator.NotEqualUserExternalId:
                case FilterConditionOperator.EqualDeviceId:
                case FilterConditionOperator.NotEqualDeviceId:
                case FilterConditionOperator.InUserRoleId:
                case FilterConditionOperator.NotInUserRoleId:
                    return 0;
                case FilterConditionOperator.Between:
                case FilterConditionOperator.NotBetween:
                case FilterConditionOperator.InFiscalPeriodAndYear:
                case FilterConditionOperator.InOrAfterFiscalPeriodAndYear:
                case FilterConditionOperator.InOrBeforeFiscalPeriodAndYear:
                    return 2;
                case FilterConditionOperator.In:
                case FilterConditionOperator.NotIn:
                    return int.MaxValue;
                default:
                    return 1;
            }
        }
    }
}
