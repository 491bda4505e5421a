/*
 * Marks an activity class with a category; AllowMultiple lets one class carry several categories.
 */
using System;

namespace Evdanex.AppStudio.Model.Activities
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ActivityCategoryAttribute : Attribute
    {
        public ActivityCategory Category { get; }

        public ActivityCategoryAttribute(ActivityCategory category)
        {
            Category = category;
        }
    }
}
