/*
 * Describes a stored file that is uploaded or read, with its path, its local copy and the hashes
 * that decide the transfer operation. Operation and IsModified are derived from IsUpload, Hash and
 * OriginalHash, which the file methods refresh from LocalPath. ResolvePathConflict renames the
 * path when a conflict suffix pattern is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using Evdanex.AppStudio.Extensions;
using System.Threading.Tasks;
using Evdanex.AppStudio.Security;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class MobileStream
    {
        /// <summary>
        /// A non-upload is Read; an upload with no Hash is Delete, with Hash but no OriginalHash is
        /// Create, and with both is Update.
        /// </summary>
        public MobileStreamOperation Operation
        {
            get
            {
                if (IsUpload)
                {
                    if (Hash == null)
                        return MobileStreamOperation.Delete;
                    if (OriginalHash == null)
                        return MobileStreamOperation.Create;
                    return MobileStreamOperation.Update;
                }
                return MobileStreamOperation.Read;
            }
        }

        /// <summary>
        /// Not a data member, so the local file location is not serialized.
        /// </summary>
        public string LocalPath { get; set; }

        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public bool IsContentAttached { get; set; } = true;

        [DataMember]
        public string Metadata { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool IsUpload { get; set; }

        [DataMember]
        public byte[] OriginalHash { get; set; }

        [DataMember]
        public byte[] Hash { get; set; }

        [DataMember]
        public long ContinuationPosition { get; set; }

        [DataMember]
        public long Length { get; set; }

        /// <summary>
        /// Makes Operation report Delete.
        /// </summary>
        public void Delete()
        {
            IsUpload = true;
            Hash = null;
        }

        public static async Task<MobileStream> CreateFromFileAsync(string path, bool isUpload, string localPath)
        {
            var ms = new MobileStream() { Path = path, IsUpload = isUpload, LocalPath = localPath };
            await ms.UpdateFilePropertiesAsync().ConfigureAwait(false);
            return ms;
        }

        /// <summary>
        /// A null LocalPath or a missing file clears Hash and Length, which for an upload turns
        /// Operation into Delete.
        /// </summary>
        public void UpdateFileProperties()
        {
            if (LocalPath != null)
            {
                var fi = new FileInfo(LocalPath);
                if (fi.Exists)
                {
                    using (var fs = fi.OpenRead())
                        Hash = DataCryptor.ComputeHash(fs);
                    Length = fi.Length;
                    return;
                }
            }
            Hash = null;
            Length = 0;
        }

        /// <summary>
        /// A preparedHash skips hashing, but the file must still exist for it to be kept.
        /// </summary>
        public async Task UpdateFilePropertiesAsync(byte[] preparedHash = null)
        {
            if (LocalPath != null)
            {
                var fi = new FileInfo(LocalPath);
                if (fi.Exists)
                {
                    using (var fs = fi.OpenRead())
                        Hash = preparedHash ?? await DataCryptor.ComputeHashAsync(fs).ConfigureAwait(false);
                    Length = fi.Length;
                    return;
                }
            }
            Hash = null;
            Length = 0;
        }

        /// <summary>
        /// Shallow copy: the clone shares the hash arrays.
        /// </summary>
        public MobileStream Clone()
        {
            return MemberwiseClone() as MobileStream;
        }

        /// <summary>
        /// False when both hashes are null, true when only Hash was cleared, otherwise decided by
        /// the Compare extension against OriginalHash.
        /// </summary>
        public bool IsModified
        {
            get
            {
                if ((Hash != null) || (OriginalHash != null))
                {
                    if ((Hash == null) || ((Hash != null) && (Hash.Compare(OriginalHash) != 0)))
                        return true;
                }

                return false;
            }
        }

        [DataMember]
        public string ConflictSuffix { get; set; }

        [DataMember]
        public string DataSourceId { get; set; }

        [DataMember]
        public string RequestId { get; set; }

        /// <summary>
        /// Afterwards the file methods find no local file and clear Hash and Length.
        /// </summary>
        public void SetIsActual()
        {
            LocalPath = null;
        }

        /// <summary>
        /// ConflictSuffix holds the text around a number, split at '?'. With " (?)" and Path
        /// "doc.txt" no numbered form is found, so the counter is raised to at least 2, Path
        /// becomes "doc (2).txt" and the counter 3; on "doc (2).txt" the matched 2 becomes 3 and
        /// the counter is untouched. Returns false without change when Path or ConflictSuffix is
        /// null.
        /// </summary>
        public bool ResolvePathConflict(ref int conflictCounter)
        {
            var p = Path;
            if ((p is null) || (ConflictSuffix is null))
                return false;

            var ext = System.IO.Path.GetExtension(p);
            var c = ConflictSuffix.Split(new char[] { '?' });
            int curixConflictIndex;
            var match = Regex.Match(p, Regex.Escape(c[0]) + "(?<num>[0-9]+)" + Regex.Escape(c[1]) + Regex.Escape(ext) + "$");
            if (match.Success && int.TryParse(match.Groups["num"].Value, out curixConflictIndex))
            {
                curixConflictIndex++;
                p = p.Substring(0, match.Index);
            }
            else
            {
                if (conflictCounter < 2)
                    conflictCounter = 2;

                curixConflictIndex = conflictCounter++;
                p = p.Substring(0, p.Length - ext.Length);
            }

            Path = $"{p}{c[0]}{curixConflictIndex}{c[1]}{ext}";
            return true;
        }
    }
}
