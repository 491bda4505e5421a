using System;

namespace Evdanex.AppStudio.Runtime.Exceptions
{
    /// <summary>
    /// The location could not be used: the permission was refused or the position is not
    /// trustworthy (e.g. mock locations).
    /// </summary>
    public class AccessDeniedGpsException : Exception
    {
        public AccessDeniedGpsException(string permission, string message)
            : base(message)
        {
            Permission = permission;
        }

        public string Permission { get; }
    }
}
