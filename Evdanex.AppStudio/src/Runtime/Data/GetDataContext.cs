/*
 * Wraps one GetDataResult for item-by-item reading. CreateAsync collects the ids of
 * deferred-import items with a nonzero id and passes them to the service to add references.
 * Dispose recomputes the same ids and passes them to be released, so a context should be disposed
 * once its items are no longer needed. GetItemAsync resolves each index through the service on
 * first access and caches the result.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Worker;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Runtime.Data
{
    public class GetDataContext : IGetDataContext, IDisposable
    {
        private readonly ApplicationService _service = null;
        private readonly GetDataResult _gdr;

        public string ContinuationToken { get { return _gdr.ContinuationToken; } }
        public int TotalCount { get { return _gdr.TotalCount; } }
        public GetDataResultType Type { get { return _gdr.Type; } }
        public bool EndOfData { get { return _gdr.EndOfData; } }
        private readonly Dictionary<int, DataItem> _cache = new Dictionary<int, DataItem>();

        private GetDataContext(ApplicationService applicationService, GetDataResult gdr)
        {
            this._service = applicationService;
            this._gdr = gdr;
        }
        public static Task<GetDataContext> CreateAsync(ApplicationService service, GetDataResult gdr)
        {
            GetDataContext gdc = new GetDataContext(service, gdr);

            List<int> toBeAdded = new List<int>();
            foreach (var di in gdr.Items)
            {
                if (di.IsDelayedImport && di.Id != 0)
                    toBeAdded.Add(di.Id);
            }
            if (toBeAdded.Count > 0)
                service.LocalCache_AddReferenceToDelayedImport(toBeAdded.ToArray());

            // Completes synchronously, since nothing here is awaited.
            return Task.FromResult(gdc);
        }

        public async Task<DataItem> GetItemAsync(int index)
        {
            // Each index is resolved at most once; later calls return the cached item, including a
            // null one.
            if (_cache.TryGetValue(index, out DataItem di))
                return di;

            di = _gdr.Items[index];

            if (di != null)
            {
                // The service's imported item replaces the raw one when it is non-null; otherwise
                // the raw item is kept.
                DataItem di2 = await _service.GetImportedDataItemAsync(di).ConfigureAwait(false);
                if (di2 != null)
                    di = di2;
            }

            this._cache[index] = di;
            return di;
        }

        public int Count
        {
            get
            {
                return _gdr.Items.Count;
            }
        }

        public void Dispose()
        {
            // A context missing either its result or its service has nothing to release.
            if (_gdr == null) return;
            if (_service == null) return;

            // Releases only the deferred item ids referenced in CreateAsync.
            var toBeReleased = _gdr.Items.Where(di => di.IsDelayedImport && di.Id != 0).Select(di => di.Id).ToList();
            if (toBeReleased.Count > 0)
                _service.LocalCache_ReleaseDelayedImport(toBeReleased.ToArray());
        }
    }
}
