/*
 * Three members with implicit values: Create is 0, Update is 1 and Delete is 2.
 */
namespace Evdanex.AppStudio.Model.Worker {
    public enum BulkOperationType {
        Create,
        Update,
        Delete
    }
}
