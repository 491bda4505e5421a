using Evdanex.AppStudio.Model;
using System;

namespace Evdanex.AppStudio.Runtime.Data
{
    public class DataItemInfo
    {
        public int Id { get; set; }
        public int ObjectId { get; set; }
        public string Name { get; set; }
        public bool IsFilled { get; set; }
        public int Version { get; set; }
    }
    /// <summary>
    /// Tracks a pending local change and how far its synchronization has got.
    /// </summary>
    public class DataItemChange
    {
        public int ItemId { get; set; }
        public int Version { get; set; }
        /// <summary>
        /// Version holds the record's version and ClientVersion the local one.
        /// </summary>
        public int ClientVersion { get; set; }
        /// <summary>
        /// Serialized record as it was before the change was made.
        /// </summary>
        public byte[] Original { get; set; }
        /// <summary>
        /// The record as last packaged for the server (in memory only); once the server confirms
        /// that package while a newer local change waits, it is the server's copy: the Original.
        /// </summary>
        public byte[] Sent { get; set; }

        public SynchronizationState SynchronizationState { get; set; }
        public string SynchronizationMessage { get; set; }
        public byte[] SynchronizationData { get; set; }
        public bool DuringSynchronization { get; set; }
        public bool ToBeDeleted { get; set; }
        public string[] Tokens { get; set; }
    }
    public class ExternalReference
    {
        public int ItemId { get; set; }
        public int PropertyId { get; set; }
        /// <summary>
        /// Links a property of one item to a property of a referenced item, both by id.
        /// </summary>
        public int ReferencedItemId { get; set; }
        public int ReferencedPropertyId { get; set; }
    }
    /// <summary>
    /// Ordinal fixes the position of the call within an item's sequence of calls.
    /// </summary>
    public class SystemCall
    {
        public int Id { get; set; }

        public int ItemId { get; set; }
        public int Ordinal { get; set; }
        public bool IsInitial { get; set; }
        public string Name { get; set; }
        public byte[] Parameters { get; set; }
        public string Result { get; set; }
    }
}
