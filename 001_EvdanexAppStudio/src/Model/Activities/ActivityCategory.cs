namespace Evdanex.AppStudio.Model.Activities
{
    /// <summary>
    /// Carries no DataContract attributes. SimpleValue is 0 and is the default category.
    /// </summary>
    public enum ActivityCategory
    {
        SimpleValue,
        UserInterface,
        Data,
        ControlFlow,
        API,
        Activity,
    }
}
