/*
 * Exposes styles by name as data items through the factory; editing and deleting have no effect on
 * the designed application.
 */
using System;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
	internal class ConvStyle : ConvBase
	{
		public async override Task<DataItem> ToDataItemAsync(DataItem diKey)
		{
			return await Factory.ConvertStyleToDataItemAsync(await diKey.GetStringAsync("Name").ConfigureAwait(false)).ConfigureAwait(false);
		}

		/// <summary>
		/// Saving an edited style does nothing.
		/// </summary>
		public override Task InternalEndEditAsync(DataItem di)
		{
			return Task.CompletedTask;
		}

		/// <summary>
		/// Deletes nothing, as styles are read-only here.
		/// </summary>
		public override Task InternalDeleteAsync(DataItem di)
		{
			return Task.CompletedTask;
		}

	} // class
} // namespace
