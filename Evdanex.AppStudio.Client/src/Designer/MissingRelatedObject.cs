/*
 * Holds a name together with a list of relation names.
 */
using System.Collections.Generic;

namespace Evdanex.AppStudio.Client.Designer
{
	public class MissingRelatedObject
	{
		public string Name { get; set; }
		public List<string> Relations { get; set; }
	}
}
