/*
 * Plain data shapes: a hub's id and address, license check and install payloads carrying key and
 * license, and an empty push payload.
 */
#nullable enable

namespace Evdanex.AppStudio.Model.Api;

public class ApplicationHubInfo
{
    public string? Id { get; set; }

    public string? Address { get; set; }
}

public class LicenseCheck
{
    public string? key { get; set; }
    public string? license { get; set; }
    public string? machineCode { get; set; }
}

public class LicenseInstall
{
    public string key;
    public string license;
    public bool upgrade;
}

public class PushInfo
{
}
