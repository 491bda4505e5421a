/*
 * Implements the Xamarin.Forms IDeserializer with no storage behind it: loading yields a new empty
 * dictionary each time, and saving ignores the dictionary it is given and completes at once.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Evdanex.AppStudio.Platform.Extensions
{
    class MockXamarinDeserializer : IDeserializer
    {
        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            return Task.FromResult<IDictionary<string, object>>(new Dictionary<string, object>());
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            return Task.FromResult(false);
        }
    }
}
