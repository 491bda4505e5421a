using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
    /// <summary>
    /// Records of objects that relations name but the designed application lacks. They are
    /// worked out from the relations, so they are rebuilt from their key and store nothing.
    /// </summary>
    class ConvMissingRelatedObject : ConvBase
    {
        public override async Task<DataItem> ToDataItemAsync(DataItem diKey)
        {
            var relations = await diKey.GetStringAsync("Relations").ConfigureAwait(false);
            var item = new MissingRelatedObject
            {
                Name = await diKey.GetStringAsync("Name").ConfigureAwait(false),
                Relations = (relations ?? string.Empty).Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries).ToList(),
            };
            return await Factory.ConvertToDataItemAsync(item).ConfigureAwait(false);
        }

        public override Task InternalEndEditAsync(DataItem di) => Task.CompletedTask;

        public override Task InternalDeleteAsync(DataItem di) => Task.CompletedTask;
    }
}
