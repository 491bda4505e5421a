using System;

namespace Evdanex.AppStudio.Runtime.Serialization
{
    /// <summary>
    /// Marks a property left out of JSON whose getter the binary serializer still reads.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class TJsonMemberIgnoreAttribute : Attribute
    {
    }
}
