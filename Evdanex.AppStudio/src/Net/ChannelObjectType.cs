/*
 * Defines fifteen members with implicit values counting from zero, so reordering or inserting a
 * member shifts the number of every later member.
 */
namespace Evdanex.AppStudio.Net
{
    public enum ChannelObjectType
    {
        GetLogOnSettingsRequest,
        LogOnRequest,
        LogOffRequest,
        IsLoggedOnRequest,

        GetApplicationRequest,
        GetApplicationDefinitionRequest,
        GetMetadataTimestampRequest,
        MobileAgentGetApplicationRequest,

        ImportApplicationRequest,

        WorkerGetAdapterListRequest,
        WorkerGetDataRequest,
        WorkerSynchronizeRequest,
        WorkerGetCountRequest,
        MobileTaskRequest,
        
        /// <summary>
        /// As the last member it has value 14; keeping it defined keeps that number taken, though
        /// any use warns as obsolete.
        /// </summary>
        [System.Obsolete("Używane przez klienta < 2020.0.204")]
        MobileTaskGetStatusRequest
    }
}
