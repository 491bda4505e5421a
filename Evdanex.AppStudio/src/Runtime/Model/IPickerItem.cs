/*
 * Exposes a read-only untyped Value and a DisplayTextAndValidity string.
 */
namespace Evdanex.AppStudio.Runtime.Model {
    public interface IPickerItem {
        object Value { get; }
        string DisplayTextAndValidity { get; }
    }
}
