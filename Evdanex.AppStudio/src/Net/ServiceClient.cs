/*
 * Holds a process-wide client Version that falls back to a fixed debug version until one is
 * assigned, plus a retry-result enum and a session-id logging hook.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime;
using NLog;
using Evdanex.AppStudio.Runtime.Serialization;

namespace Evdanex.AppStudio.Net
{
    public class ServiceClient
    {
        private static Version _version;
        public static Version Version 
        {
            get 
            {
                // The getter coalesces, so setting null brings back the fallback.
                return _version ?? DebugVersion;
            }
            set
            {
                _version = value;
            }
        }

        static readonly Version DebugVersion = new Version("2022.0.0");

        public enum RetryActionResult { None, Retry, ShowError }

        public static void LogSessionId(byte[] sid, string context = null)
        {
        }
    }
}
