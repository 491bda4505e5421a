namespace Evdanex.AppStudio.Model.Activities
{
    /// <summary>
    /// The kinds of value ShowInput asks for. The names are those of MobileObjectType, because
    /// ShowInput parses its InputType as a MobileObjectType.
    /// </summary>
    public enum InputType
    {
        Text,
        Date,
        Integer,
        LongInteger,
        Double,
        Decimal,
    }
}
