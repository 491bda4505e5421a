/*
 * Names which grid region a synchronised scroll belongs to.
 */
namespace Evdanex.AppStudio.Client.Helpers
{
    public enum ScrollSynchronizerType
    {
        ColumnHeader,
        RowHeader,
        Content
    }
}
