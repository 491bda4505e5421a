namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// A part of the definition that can be compared with another of its kind.
    /// </summary>
    public interface IDefinition
    {
    }

    /// <summary>
    /// The class constraint lets implementations compare against null references of T.
    /// </summary>
    public interface IDefinition<T> : IDefinition
         where T : class
    {
        bool DefinitionEquals(T o);
    }
}
