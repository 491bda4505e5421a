using Evdanex.AppStudio.Security;

namespace Evdanex.AppStudio
{
    public static partial class CommonExtensions
    {
        /// <summary>
        /// A deep copy made by writing the object with the binary serializer and reading it back.
        /// </summary>
        public static T CloneUsingSerialization<T>(this T item) where T : class => DataCryptor.CloneUsingSerialization(item);
    }
}
