/*
 * Serializable state of a bridge process and the payloads it exchanges. BridgeInfo keeps the list
 * of per-application records. GetApplicationInfoSafeAsync finds or adds a record while holding
 * ManipulationSemaphore, so callers going through it never add two records for one id. Each
 * ApplicationInfo carries its own one-holder semaphore for per-application work. Semaphores and
 * members without DataMember are not part of the data contract.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Model.Bridge;

[DataContract]
public class ApplicationInfo
{
    private SemaphoreSafe _appSemaphore;

    /// <summary>
    /// Not serialized; each instance gets its own semaphore allowing one holder at a time per
    /// application, created lazily because a deserialized instance skips initializers.
    /// </summary>
    public SemaphoreSafe AppSemaphore =>
        LazyInitializer.EnsureInitialized(ref _appSemaphore, () => new SemaphoreSafe(1, 1));

    [DataMember]
    public Guid Id { get; set; }

    [DataMember]
    public Version Version { get; set; }

    /// <summary>
    /// Without DataMember, so it is not serialized and comes back as false after deserialization.
    /// </summary>
    public bool IsFollowing { get; set; }
}

[DataContract]
public class BridgeInfo : IManipulationSemaphore
{
    private List<ApplicationInfo> _applications;

    // Created lazily because a deserialized instance skips constructors and initializers.
    private SemaphoreSafe _manipulationSemaphore;

    [DataMember]
    public DateTime StartTime { get; set; }

    [DataMember]
    public int ConnectionNumber { get; set; }

    /// <summary>
    /// Not a DataMember, so unlike StartTime it is lost on serialization and reads as default
    /// afterwards.
    /// </summary>
    public DateTime ConnectionStartTime { get; set; }

    /// <summary>
    /// Czy aktywna jest obsługa połączeń, false - odrzucanie połączeń
    /// </summary>
    [DataMember]
    public bool IsServiceEnabled { get; set; }

    [DataMember]
    public string? CertificateThumbprint { get; set; }

    [DataMember]
    public List<ApplicationInfo> Applications
    {
        // Lazily creates an empty list, so an instance deserialized without a list never returns
        // null here.
        get => LazyInitializer.EnsureInitialized(ref _applications, () => []);
        set => _applications = value;
    }

    [DataMember]
    public Version Version { get; set; }

    /// <summary>
    /// The semaphore is acquired before the try, so a wait that throws releases nothing. The method
    /// then returns the first record whose Id matches, or appends a new record holding only appId.
    /// The release in finally keeps a throw in the lookup from leaving the semaphore held. Example:
    /// with an empty list, id A yields a fresh record, and a later call with A returns that same
    /// instance.
    /// </summary>
    public async Task<ApplicationInfo> GetApplicationInfoSafeAsync(Guid appId, CancellationToken ct)
    {
        await ManipulationSemaphore.WaitAsync(ct).ConfigureAwait(false);

        ApplicationInfo result;

        try
        {
            result = Applications.FirstOrDefault(a => a.Id == appId);

            if (result is null)
                Applications.Add(result = new ApplicationInfo { Id = appId });
        }
        finally
        {
            ManipulationSemaphore.Release();
        }

        return result;
    }

    public SemaphoreSafe ManipulationSemaphore =>
        LazyInitializer.EnsureInitialized(ref _manipulationSemaphore, () => new SemaphoreSafe(1, 1));
}

[DataContract]
public class BridgeRequest
{
    [DataMember]
    public ActiveWorkerResponseType Type { get; set; }

    /// <summary>
    /// Bufor danych w postaci odpowiedniej dla Adapter2
    /// </summary>
    [DataMember]
    public byte[] Data { get; set; }

    [DataMember]
    public ActiveWorkerResponse.Config Config { get; set; }
}

[DataContract]
public class BridgeValidateSessionRequest
{
    [DataMember]
    public byte[] Id { get; set; }
}

[DataContract]
public class CertificateInfo
{
    [DataMember]
    public byte[] Data { get; set; }

    [DataMember]
    public string Password { get; set; }

    [DataMember]
    public string Thumbprint { get; set; }
}
