using System;

namespace Evdanex.AppStudio.Net
{
    /// <summary>
    /// Addresses of the hosted controller.
    /// </summary>
    public static class CommunicationManager
    {
        /// <summary>
        /// Controller of the hosted service, used when the settings name none; the program can set
        /// another before the settings are first read.
        /// </summary>
        public static Uri MicrosoftAzureAddress { get; set; } = new Uri("https://appcontroller.example/");

        public static Uri GetMicrosoftAzureAddress() => MicrosoftAzureAddress;
    }
}
