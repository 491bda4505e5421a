/*
 * Holds only ImportDeserialize, fixed at 2, so default(DataSyncType) is 0 and names no member.
 */
namespace Evdanex.AppStudio.Runtime.Serialization {
    public enum DataSyncType {
        ImportDeserialize = 2
    }
}
