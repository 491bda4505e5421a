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

        // The designer's names of the same categories (another version of the enum); each stands
        // for the category above that it shows, so both tag the same activities.
        None = SimpleValue,
        Constant = SimpleValue,
        Dialog = UserInterface,
        Collection = Data,
        Operator = ControlFlow,
        Device = API,
        DeviceCategory = API,
        Integration = API,
    }
}
