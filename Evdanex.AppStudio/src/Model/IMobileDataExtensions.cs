using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model
{
	public static class IMobileDataExtensions
	{

		/// <summary>
		/// Gets all the data items of the details of <paramref name="di"/> along <paramref name="nav"/>.
		/// Completes when all pages have been read.
		/// </summary>
		/// <param name="data"></param>
		/// <param name="di"></param>
		/// <param name="nav"></param>
		/// <param name="parameters"></param>
		/// <param name="online"></param>
		/// <param name="count"></param>
		/// <param name="forceIsDirect"></param>
		/// <param name="filter"></param>
		/// <param name="pageMaxCount"></param>
		/// <returns></returns>
		public static Task<List<DataItem>> GetChildrenAsync(this MobileData data, DataItem di, NavigationPath nav,
			Dictionary<string, string> parameters = null, bool? online = null, int count = -1, bool forceIsDirect = false,
			Filter filter = null, int pageMaxCount = 100)
		{
			// Without a filter the query is used as built. With a filter, the criteria are added
			// to a clone.
			MobileQueryForDetails mqfd = new MobileQueryForDetails(di, nav, null, null, null);
			if (filter != null)
			{
				mqfd = (MobileQueryForDetails)mqfd.Clone();
				mqfd.AddCriteria(filter);
			}
			if (forceIsDirect) mqfd.ForceIsDirect = true;
			return data.GetAllDataAsync(mqfd, parameters, online, null, count, pageMaxCount);
		}

		/// <summary>
		/// Reads pages until no continuation token is returned. isValid is checked before each page
		/// and each item; once it returns false, the items gathered so far are returned. Null and
		/// duplicate items are skipped.
		/// </summary>
		public static async Task<List<DataItem>> GetAllDataAsync(this MobileData data, MobileQuery mq,
			Dictionary<string, string> parameters = null, bool? online = null, Func<bool> isValid = null, int count = -1, int pageMaxCount = 100)
		{

			List<DataItem> result = new List<DataItem>();

			Worker.GetDataRequest gdr = new Worker.GetDataRequest
			{
				Query = mq,
				Count = count,
				PageMaxCount = pageMaxCount,
				Parameters = parameters,
				Filter = new DataItemContract { ObjectName = mq.ObjectName }
			};

			string token = null;
			do
			{
				if (isValid != null && !isValid()) return result;
				var r = await data.GetDataAsync(gdr, token, online, false).ConfigureAwait(false);

				for (int i = 0; i < r.Count; i++)
				{
					if (isValid != null && !isValid()) return result;
					var di = await r.GetItemAsync(i).ConfigureAwait(false);
					// List.Contains is linear, so deduplication grows quadratically with the total
					// item count.
					if (di != null && !result.Contains(di))
					{
						result.Add(di);
					}
				}

				token = r.ContinuationToken;
			} while (token != null);

			return result;
		}



		/// <summary>
		/// Gets the number of data items of the details of <paramref name="di"/> along <paramref name="nav"/>.
		/// </summary>
		public static Task<int> GetChildrenCountAsync(this MobileData data, DataItem di, NavigationPath nav,
			Dictionary<string, string> parameters = null, bool? online = null, string quickFindCriteria = null)
		{
			MobileQueryForDetails mqfd = new MobileQueryForDetails(di, nav, null, null, null);
			return data.GetAllDataCountAsync(mqfd, parameters, online, quickFindCriteria);
		}

		public static async Task<int> GetAllDataCountAsync(this MobileData data, MobileQuery mq,
			Dictionary<string, string> parameters = null, bool? online = null, string quickFindCriteria = null, DataItemContract filter = null) 
		{
			// Asks only for the total count, with a page size of 1.
			Worker.GetDataRequest gdr = new Worker.GetDataRequest
			{
				Type = Worker.GetDataRequestType.TotalCount,
				Query = mq,
				PageMaxCount = 1,
				Parameters = parameters,
				QuickFindCriteria = quickFindCriteria,
				Filter = filter
			};

			var result = await data.GetDataAsync(gdr, null, online, false).ConfigureAwait(false);
			return result.TotalCount;
		}

		/// <summary>
		/// Gets the first item and completes, or null if the list is empty.
		/// </summary>
		public static async Task<DataItem> FirstOrDefaultAsync(this IGetDataContext gdc)
		{
			if (gdc.Count == 0)
				return null;

			return await gdc.GetItemAsync(0).ConfigureAwait(false);
		}

		public static async Task<List<DataItem>> ToListAsync(this IGetDataContext gdc)
		{
			// Pre-sized to the known count; items are fetched one at a time in row order.
			var result = new List<DataItem>(gdc.Count);
			for (int row = 0; row < gdc.Count; row++)
				result.Add(await gdc.GetItemAsync(row).ConfigureAwait(false));
			return result;
		}

	}
}
