/*
 * Holds seven strings, Date, Type, Name, Message, Details, Parent and Item, as a serializable data
 * contract with no behaviour of its own.
 */
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model {
	
	[DataContract]
	public class LogBinding {
		
		[DataMember]
		public string Date { get; set; }
		
		[DataMember]
		public string Type { get; set; }
		
		[DataMember]
		public string Name { get; set; }
		
		[DataMember]
		public string Message { get; set; }
		
		[DataMember]
		public string Details { get; set; }
		
		[DataMember]
		public string Parent { get; set; }
		
		[DataMember]
		public string Item { get; set; }
	}
}
