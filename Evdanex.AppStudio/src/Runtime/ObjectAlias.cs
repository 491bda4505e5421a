/*
 * Maps an alias to an object name and an SQL alias, with a default flag. Clone returns a shallow
 * copy of all four properties.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Net;

namespace Evdanex.AppStudio.Runtime
{
	public class ObjectAlias
	{
		public string Alias { get; set; }
		public string ObjectName { get; set; }
		public string SqlAlias { get; set; }
		public bool IsDefault { get; set; }

		public ObjectAlias Clone()
		{
			return (ObjectAlias)base.MemberwiseClone();
		}
	}
}
