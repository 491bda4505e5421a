/*
 * Holds thirteen strings, from Name and Info through address fields, Latitude and Longitude to
 * Label, IconUrl and ActionMenuName, as a serializable data contract.
 */
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model {
	
	[DataContract]
	public class MapBinding {
		
		[DataMember]
		public string Name { get; set; }
		
		[DataMember]
		public string Info { get; set; }
		
		[DataMember]
		public string Street { get; set; }
		
		[DataMember]
		public string HouseNo { get; set; }
		
		[DataMember]
		public string PostalCode { get; set; }
		
		[DataMember]
		public string City { get; set; }
		
		[DataMember]
		public string StateOrProvince { get; set; }
		
		[DataMember]
		public string Country { get; set; }
		
		/// <summary>
		/// Latitude and Longitude are strings too, so nothing here checks that they hold numbers.
		/// </summary>
		[DataMember]
		public string Latitude { get; set; }
		
		[DataMember]
		public string Longitude { get; set; }
		
		[DataMember]
		public string Label { get; set; }
		
		[DataMember]
		public string IconUrl { get; set; }
		
		[DataMember]
		public string ActionMenuName { get; set; }
	}
}
