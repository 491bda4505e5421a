namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// The class constraint lets implementations compare against null references of T.
    /// </summary>
    public interface IDefinition<T> : IDefinition
         where T : class
    {
        bool DefinitionEquals(T o);
    }
}
