/*
 * Declares a keyboard view that adds no members to its SmartGrid base.
 */
namespace Evdanex.AppStudio.Client.Layouts
{
    public class KeyboardView : SmartGrid
    {
    }
}
