/*
 * Download key: an item type plus a string-to-string parameter map that never reads as null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
	[DataContract]
	public class DownloadId
	{
		[DataMember]
		public string ItemType { get; set; }

		private Dictionary<string, string> _parameters;
		[DataMember]
		public Dictionary<string, string> Parameters
		{
			get
			{
				// This also covers a null assigned through the setter.
				if (_parameters == null)
				{
					_parameters = new Dictionary<string, string>();
				}
				return _parameters;
			}
			set => _parameters = value;
		}
	}
}
