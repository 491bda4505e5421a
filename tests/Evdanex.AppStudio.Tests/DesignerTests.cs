using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Model;
using Xunit;

namespace Evdanex.AppStudio.Tests
{
    public class DesignerTests
    {
        // The filter designer shows a value box, trims stored values and splits typed text by
        // the number of values an operator takes.
        [Theory]
        [InlineData(FilterConditionOperator.Today, 0)]
        [InlineData(FilterConditionOperator.InUserRoleId, 0)]
        [InlineData(FilterConditionOperator.Equal, 1)]
        [InlineData(FilterConditionOperator.LastXDays, 1)]
        [InlineData(FilterConditionOperator.Between, 2)]
        [InlineData(FilterConditionOperator.NotIn, int.MaxValue)]
        public void FilterOperatorTakesItsNumberOfValues(FilterConditionOperator op, int count)
            => Assert.Equal(count, op.GetAvailableValuesCount());
    }
}
