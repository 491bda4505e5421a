/*
 * Declares an empty serializable data-contract class with only a parameterless constructor.
 */
using Evdanex.AppStudio.Model.Database;
using Evdanex.AppStudio.Runtime;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Evdanex.AppStudio.Model
{
	[DataContract]
	public class Layout
	{
		public Layout()
		{ }
	}
}
