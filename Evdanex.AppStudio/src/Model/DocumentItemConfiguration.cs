/*
 * Data-contract model of one document item, holding every field as a raw string, with a nested
 * object reference the getter creates on demand. Nothing is parsed or checked here, so dates,
 * amounts, flags and quantities keep whatever text the source supplied.
 */
using System.Runtime.Serialization;
using System.Threading;

namespace Evdanex.AppStudio.Model
{
	[DataContract]
	public class DocumentItemConfiguration
	{
		private ObjectConfiguration _objectConfiguration;

		[DataMember]
		public string Object { get; set; }

		[DataMember]
		public ObjectConfiguration ObjectConfiguration
		{
			// A null field, whether left by deserialization without this member or by assigning
			// null, becomes an empty ObjectConfiguration on read, so serializing always writes
			// one.
			get => LazyInitializer.EnsureInitialized(ref _objectConfiguration);
			set => _objectConfiguration = value;
		}

		/// <summary>
		/// Dates are plain text with no format enforced, and nothing here compares the planned
		/// dates with their Actual counterparts.
		/// </summary>
		[DataMember]
		public string Date { get; set; }

		[DataMember]
		public string EffectiveDate { get; set; }

		[DataMember]
		public string ExpirationDate { get; set; }

		[DataMember]
		public string ActualEffectiveDate { get; set; }

		[DataMember]
		public string ActualExpirationDate { get; set; }

		[DataMember]
		public string Id { get; set; }
		
		[DataMember]
		public string ExternalId { get; set; }

		[DataMember]
		public string Position { get; set; }
		
		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public string SavingAction { get; set; }
		
		[DataMember]
		public string Amount { get; set; }

		[DataMember]
		public string Unit { get; set; }

		[DataMember]
		public string Priority { get; set; }

		/// <summary>
		/// Kept as a string rather than a bool, so any text, including null, round-trips unchanged.
		/// </summary>
		[DataMember]
		public string IsFixed { get; set; }

		[DataMember]
		public string Charge { get; set; }

		[DataMember]
		public string ChargeReason { get; set; }

		[DataMember]
		public string Document { get; set; }

		[DataMember]
		public string DocumentCopy { get; set; }
		
		[DataMember]
		public string ParentId { get; set; }

		[DataMember]
		public string RelatedId { get; set; }

		/// <summary>
		/// Each dose value has its own unit string, and they are paired only by name, not by
		/// anything the code enforces.
		/// </summary>
		[DataMember]
		public string DosePeriod { get; set; }

		[DataMember]
		public string DosePeriodUnit { get; set; }

		[DataMember]
		public string DoseQuantity { get; set; }

		[DataMember]
		public string DoseQuantityUnit { get; set; }

		[DataMember]
		public string SpecialEntitlement { get; set; }

		[DataMember]
		public string SpecialEntitlementToken { get; set; }

		[DataMember]
		public string EntitlementDocumentType { get; set; }

		[DataMember]
		public string EntitlementDocument { get; set; }

		[DataMember]
		public string EntitlementDocumentText { get; set; }
	}
}
