/*
 * Four states with implicit values: Disabled is 0, Ready is 1, CheckedOut is 2 and Locked is 3.
 */
namespace Evdanex.AppStudio.Runtime {
    public enum FileLockStatus {
        Disabled,
        Ready,
        CheckedOut,
        Locked
    }
}
