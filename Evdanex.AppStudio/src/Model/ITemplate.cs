/*
 * Exposes a template key and a method that compares a given key with it.
 */
namespace Evdanex.AppStudio.Model
{
    public interface ITemplate
    {
        string TemplateKey { get; }
        bool IsTemplateKeyEqual(string key);
    }
}
