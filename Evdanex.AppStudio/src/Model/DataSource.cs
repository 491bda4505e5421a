using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class DataSource : ITemplate
    {
        private string[] _persistentParameterNames;

        private string[] _reEnteredParameterNames;

        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string WorkerAddress { get; set; }
        public static string ConvertWorkerAddressToPublic(string designWorkerAddress)
        {
            switch (designWorkerAddress)
            {
                case null:
                    return null;
                case "~":
                    return "worker://evdanex-asw-demo/";
                default:
                    Uri uri = new Uri(designWorkerAddress);

                    if (uri.Scheme == "worker" && uri.Host == "controller")
                    {
                        return "~";
                    }
                    else
                    {
                        return designWorkerAddress;
                    }
            }
        }
        [DataMember]
        public string AdapterId { get; set; }
        [DataMember]
        public string[] PersistentParameterNames
        {
            get
            {
                // Stores an empty array in place of null, so readers never get null even after
                // null was set.
                if (_persistentParameterNames == null)
                {
                    _persistentParameterNames = new string[] { };
                }
                return _persistentParameterNames;
            }
            set
            {
                _persistentParameterNames = value;
            }
        }
        private string _objectName;
        [DataMember]
        public string[] ReEnteredParameterNames
        {
            get
            {
                if (_reEnteredParameterNames == null)
                {
                    _reEnteredParameterNames = new string[] { };
                }
                return _reEnteredParameterNames;
            }
            set
            {
                _reEnteredParameterNames = value;
            }
        }
        [DataMember]
        public string UserNameParameterName { get; set; }

        private DataItemContract _persistentParameters = null;
        [DataMember]
        public DataItemContract PersistentParameters
        {
            get
            {
                // Created on first read with the current ObjectName. Serializing calls this
                // getter, so a cleared value goes out as an empty contract rather than null.
                if (_persistentParameters == null)
                {
                    _persistentParameters = new DataItemContract() { ObjectName = this.ObjectName };
                }
                return _persistentParameters;
            }
            set
            {
                _persistentParameters = value;
            }
        }
        [DataMember]
        public byte[] AdapterApplicationData { get; set; }

        [DataMember]
        public MobileApplication AdapterApplication { get; set; }

        [DataMember]
        public string MetadataTimestamp { get; set; }

        [DataMember]
        public string ObjectName
        {
            get
            {
                return this._objectName ?? _persistentParameters?.ObjectName;
            }

            set
            {
                this._objectName = value;
                //sievide design me jeste nepracuje s persistent parametrama, takze on tam takze davat ten object name ktery se pak nebude pouzivat
                if (_persistentParameters != null)
                    _persistentParameters.ObjectName = value;
            }
        }

        /// <summary>
        /// Drops adapter data before the source goes to a client; PersistentParameters is recreated
        /// empty on its next read.
        /// </summary>
        public void ClearDataForClient()
        {
            this.AdapterApplicationData = null;
            this.AdapterApplication = null;
            this.PersistentParameters = null;
        }

        /// <summary>
        /// Escapes Id for use inside a URI, e.g. "a b" becomes "a%20b". IsTemplateKeyEqual
        /// unescapes before comparing, so both "a b" and "a%20b" match. A null Id makes
        /// EscapeDataString throw.
        /// </summary>
        public string TemplateKey
        {
            get { return System.Uri.EscapeDataString(Id); }
        }

        public bool IsTemplateKeyEqual(string key)
        {
            return System.Uri.UnescapeDataString(key) == Id;
        }

        [DataMember]
        public bool IsPublic { get; set; }

        /// <summary>
        /// Merges the current names with the given ones, then removes duplicates, nulls and names
        /// starting with "System." and sorts the rest. For example, current {"b"} plus ("a", "b",
        /// null, "System.Id") gives {"a", "b"}.
        /// </summary>
        public void AddPersistentParameterNames(params string[] propertyNames)
        {
            List<string> names = new List<string>();
            if (PersistentParameterNames != null)
                names.AddRange(PersistentParameterNames);

            if (propertyNames != null)
                names.AddRange(propertyNames);

            PersistentParameterNames = names.Distinct()
                .Where(i => i != null && !i.StartsWith("System."))
                .OrderBy(i => i).ToArray();
        }

        /// <summary>
        /// Fce se zavola pokud misto Id workera se chce random worker/aplikace
        /// </summary>
        public static string GetRemoteWorkerId(string workerAddress)
        {
            if (workerAddress == "~" || workerAddress == null)
            {
                return null;
            }

            string remoteWorkerId = null;
            Uri uri = new Uri(workerAddress);
            if (uri.Scheme == "worker")
            {
                remoteWorkerId = uri.Host;
            }
            return remoteWorkerId;
        }
        /// <summary>
        /// With isPublic false, the stored address is converted to its public form first, so a
        /// controller address yields null and "~" yields the host of the fixed worker URI.
        /// </summary>
        public string GetRemoteWorkerId(bool isPublic = true)
        {
            //WorkerAddress muze mit ofset protoze je z design serveru
            return GetRemoteWorkerId(isPublic ?
                this.WorkerAddress : ConvertWorkerAddressToPublic(this.WorkerAddress));
        }

        public static string GetRemoteWorkerAddress(string workerId)
        {
            if (workerId == null)
            {
                return "~";
            }
            else
            {
                return "worker://" + System.Uri.EscapeUriString(workerId);
            }
        }
    }
}
