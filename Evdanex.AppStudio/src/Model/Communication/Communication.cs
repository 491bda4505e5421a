/*
 * Data contracts for session start and validation, task progress, count, data-fetch and
 * synchronization messages. Most types only carry DataMember properties.
 * ClientDatabaseState.Validate rejects a reported local database that holds the same item key
 * twice within one object. The count and synchronize requests produce their own signature by
 * handing themselves to DataCryptor. Properties without DataMember, such as ServerFilePath, stay
 * out of the serialized form.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;

#nullable enable

namespace Evdanex.AppStudio.Model.Communication;

[DataContract]
public class MobileAgentGetApplicationResponse
{
    [DataMember]
    public Guid ApplicationId { get; set; }

    [DataMember]
    public MobileApplication? LogOnSettings { get; set; }
}

[DataContract]
public class MobileTaskGetStatusRequest
{
    [DataMember]
    public string? Id { get; set; }

    [DataMember]
    public byte PreviousProgress { get; set; }

    [DataMember]
    public string? PreviousStatus { get; set; }
}

[DataContract]
public class MobileTaskProgress
{
    /// <summary>
    /// Copies progress and status into a new instance; Status is an immutable string, so sharing
    /// its reference is enough for an independent copy.
    /// </summary>
    public MobileTaskProgress Clone() =>
        new() { Progress = Progress, Status = Status };

    [DataMember]
    public byte Progress { get; set; }

    [DataMember]
    public string? Status { get; set; }
}

[DataContract]
public class MobileTaskRequest
{
    [DataMember]
    public string? Id { get; set; }

    [DataMember]
    public byte PreviousProgress { get; set; }

    [DataMember]
    public string? PreviousStatus { get; set; }
}

[Obsolete("Używane przez klienta < 2020.0.204")]
[DataContract]
public class MobileTaskResponse
{
    [DataMember]
    public string? Id { get; set; }
}

[DataContract]
public class PasswordRecoveryInternalUserRequest
{
    [DataMember]
    public Guid ApplicationId { get; set; }

    [DataMember]
    public DataItemContract? Data { get; set; }
}

[DataContract]
public class StartSessionRequest
{
    [DataMember]
    public byte[]? Id { get; set; }

    [DataMember]
    public Guid ApplicationId { get; set; }

    [DataMember]
    public MobileUser? User { get; set; }

    [DataMember]
    public string? Language { get; set; }

    [DataMember]
    public DataItemContract? Credentials { get; set; }

    [DataMember]
    public Version? ApplicationVersion { get; set; }

    /// <summary>
    /// Identyfikator urządzenia
    /// </summary>
    [DataMember]
    public string? DeviceId { get; set; }

    [DataMember]
    public MobilePlatform Platform { get; set; }
}

[DataContract]
public class ValidateSessionForWorkerRequest
{
    [DataMember]
    public byte[]? SessionId { get; set; }

    /// <summary>
    /// Data wersji publikowanej (powoduje wyłączenie weryfikacji oraz regeneracji
    /// sesji, jeżeli wersja z obiektu roboczego nie jest zgodna z opublikowaną).
    /// </summary>
    [DataMember]
    public DateTime? PublishedDate { get; set; }
}

[DataContract]
public class ValidateSessionForWorkerResponse
{
    [DataMember]
    public MobileApplication? Application { get; set; }

    [DataMember]
    public MobileUser? User { get; set; }

    [DataMember]
    public string? DeviceId { get; set; }

    [DataMember]
    public string? Language { get; set; }
}

[DataContract]
public class WorkerGetAdapterListRequest
{
}

[DataContract]
public class WorkerGetCountRequest : IMobileTaskSource, IRequestWithApplicationTimestamp
{
    public Task<string> GetRequestSignatureAsync() =>
        Security.DataCryptor.GetSignatureAsync(this);

    [DataMember]
    public string? TaskId { get; set; }

    /// <summary>
    /// Do użytku przez mosty SD2.
    ///
    /// Nie może być silnie dowiązywany do return type, bo zależy od niego specyfikacja operacji w WCF
    /// (sprawdzane przez MSFT ClientFormatter, DataContractSerializerOperationBehavior, WCF Service Reference).
    /// </summary>
    [DataMember]
    public BulkImportSettings? BulkImportSettings { get; set; }

    [DataMember]
    public DateTime ApplicationTimestamp { get; set; }
}

[DataContract]
public class WorkerGetCountResponse
{
    [DataMember]
    public BulkImportSettings.ItemsCountInfo[]? Result { get; set; }
}

[DataContract]
public class WorkerGetDataRequest : IClientDatabaseStateStorage, IRequestWithApplicationTimestamp
{
    [DataMember]
    public string? DataSourceId { get; set; }

    [DataMember]
    public Model.Worker.GetDataRequest? GetDataRequest { get; set; }

    [DataMember]
    public string? ContinuationToken { get; set; }

    /// <summary>
    /// Zawiera stan bazy danych na potrzeby zadań synchronizacji przyrostowej (tylko tryb asynchr.)
    /// </summary>
    [DataMember]
    public ClientDatabaseState? ClientDatabaseState { get; set; }

    [DataMember]
    public DateTime ApplicationTimestamp { get; set; }
}

[DataContract]
public class DataItemVersion
{
    /// <summary>
    /// Dane w obiektowej bazie danych istnieją, ale nie są czytelne (uszkodzone)
    /// </summary>
    public const int ItemVersionCorrupted = -1;

    [DataMember]
    public int ItemId { get; set; }

    [DataMember]
    public int ItemVersion { get; set; }

    /// <summary>
    /// Example: ItemId 7 with version -1 prints (Id=7, Version=-1), the corrupted marker above.
    /// </summary>
    public override string ToString() => $"(Id={ItemId}, Version={ItemVersion})";
}

[DataContract]
public class ClientDatabaseState
{
    [DataMember]
    public long DatabaseId { get; set; }

    [DataMember]
    public DataItemVersion[]? CommittedVersions { get; set; }

    /// <summary>
    /// Maps an object id to that object's reported item states; Validate requires the Base64 form
    /// of each Key to be unique within one list.
    /// </summary>
    [DataMember]
    public Dictionary<int, List<ClientDatabaseItemState>>? SynchronizationDatabase { get; set; }

    /// <summary>
    /// Scans each object id's item list and throws a LocalDatabaseCorrupted error on the first key
    /// seen twice. Equal keys under different object ids pass, because the lookup dictionary is
    /// rebuilt for every object. Example: items with Id 5 and then Id 9, both with key bytes {1,2}
    /// under object 3, throw with "ItemIds = (9, 5)", the later item first.
    /// </summary>
    public void Validate(MobileApplication app)
    {
        // A state without a synchronization database has nothing to check and passes.
        if (SynchronizationDatabase is null)
            return;

        foreach (var objectId in SynchronizationDatabase.Keys)
        {
            var items = new Dictionary<string, ClientDatabaseItemState>();

            foreach (var itemState in SynchronizationDatabase[objectId])
            {
                // Byte arrays compare by reference, so keys become Base64 strings to make equal
                // contents collide in the dictionary. A null Key makes ToBase64String throw
                // ArgumentNullException, which leaves Validate uncaught.
                var key = Convert.ToBase64String(itemState.Key);

                // Dictionary.Add throws on a duplicate key. The catch treats any exception here as
                // that case and fetches the earlier item so that both ids appear in the message.
                try { items.Add(key, itemState); }
                catch
                {
                    var prev = items[key];
                    // The object name only feeds the message. If metadata has no object for the
                    // id, the name is null and shows as empty inside the brackets.
                    var objectName = app.Metadata.GetObject(objectId)?.MobileObject.Name;

                    throw Runtime.MobileException.CreateError(
                        "LocalDatabaseCorrupted",
                        $"Duplicate keys in ItemIds = ({itemState.Id}, {prev.Id}) [{objectName}] ({objectId})");
                }
            }
        }
    }
}

[DataContract]
public class ClientDatabaseItemState
{
    /// <summary>
    /// Obiektowy identyfikator w bazie danych
    /// </summary>
    [DataMember]
    public int Id { get; set; }

    [DataMember]
    public int Version { get; set; }

    [DataMember]
    public byte[] Key { get; set; }

    [DataMember]
    public byte[] DataHash { get; set; }
}

[DataContract]
public class WorkerGetDataResponse
{
    [DataMember]
    public Model.Worker.GetDataResult? GetDataResult { get; set; }
}

[DataContract]
public class WorkerSynchronizeRequest : IMobileTaskSource, IClientDatabaseStateStorage
{
    /// <summary>
    /// Same delegation as WorkerGetCountRequest: the request passes itself to DataCryptor to obtain
    /// its signature.
    /// </summary>
    public Task<string> GetRequestSignatureAsync() =>
        Security.DataCryptor.GetSignatureAsync(this);

    [DataMember]
    public string? TaskId { get; set; }

    /// <summary>
    /// Marked obsolete but still a DataMember, so it remains part of the serialized contract.
    /// </summary>
    [Obsolete("Osobny komunikat")]
    [DataMember]
    public ClientDatabaseState? ClientDatabaseState { get; set; }

    [DataMember]
    public byte[]? Data { get; set; }

    /// <summary>
    /// Do użytku przez mosty SD2. Nie może być silnie dowiązywany do return type, bo zależy od
    /// niego specyfikacja operacji w WCF (sprawdzane przez MSFT ClientFormatter,
    /// DataContractSerializerOperationBehavior, WCF Service Reference).
    /// </summary>
    [DataMember]
    public BulkImportSettings? BulkImportSettings { get; set; }

    [DataMember]
    public string[]? Tokens { get; set; }

    [DataMember]
    public int[]? RefreshIds { get; set; }
}

[DataContract]
public class WorkerSynchronizeResponse
{
    /// <summary>
    /// Lacks DataMember, so the path is never sent with the response and is null on a deserialized
    /// instance.
    /// </summary>
    public string? ServerFilePath { get; set; }

    /// <summary>
    /// Czy jest załącznik lub wynik >4Mb
    /// </summary>
    [DataMember]
    public bool HasAttachment { get; set; }

    [DataMember]
    public Model.Worker.DataItemSynchronizationResult[]? Items { get; set; }

    [DataMember]
    public byte[]? RefreshedObjects { get; set; }
}
