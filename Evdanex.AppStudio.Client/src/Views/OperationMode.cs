namespace Evdanex.AppStudio.Client.Views
{
    /// <summary>
    /// What the add button of a list does for its object: create a new record, or create one or
    /// link an existing one through the list's relation.
    /// </summary>
    public enum OperationMode
    {
        Insert,
        InsertOrLink,
    }
}
