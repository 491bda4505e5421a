/*
 * Carries the host and optional parent record for an apply operation, with an optional filter
 * contract. GetFilterAsync converts the contract into a DataItem on its first call and returns
 * that same cached item afterwards; with no contract it returns null.
 */
namespace Evdanex.AppStudio.Model
{
    using Evdanex.AppStudio.Runtime;

    using System.Threading.Tasks;

    public class InApplySettings
    {
        readonly DataItemContract _filterContract;

        DataItem _filter;

        public InApplySettings(MobileHost mh, DataItem parent = null
            , DataItemContract filter = null)
        {
            _filterContract = filter;
            Host = mh;
            Parent = parent;
        }

        public MobileHost Host { get; set; }

        public DataItem Parent { get; set; }

        public async Task<DataItem> GetFilterAsync()
        {
            // Once built, the filter is reused, so every caller shares one DataItem and any change
            // made to it.
            if (this._filter != null)
            {
                return this._filter;
            }

            if (this._filterContract == null)
            {
                return null;
            }

            this._filter = await this._filterContract.ToDataItemAsync(this.Host).ConfigureAwait(false);

            return this._filter;
        }
    }
}
