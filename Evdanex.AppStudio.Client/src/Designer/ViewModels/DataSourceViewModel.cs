/*
 * Lazily builds a data source's persistent parameters as a data item and keeps it, so later calls
 * reuse the first result.
 */
using System.Threading.Tasks;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Client.Designer.ViewModels
{
	public class DataSourceViewModel
	{
		public DataSource DataSource { get; set; }

		public DataItem PersistentParameters { get; set; }

		public async Task PreparePersistentParametersAsync(DesignerService service)
		{
			if ( null == PersistentParameters)
			{
				// Falls back to the designer's application when the data source has no adapter
				// application.
				var application = DataSource.AdapterApplication ?? service.DesignedApplication;

				var item = await this.DataSource.PersistentParameters.ToDataItemAsync(application, service.DesignedHost ).ConfigureAwait(false);

				PersistentParameters = item;
			}
		}
	}
}
