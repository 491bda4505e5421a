/*
 * Builds a flat document model from a DataItem tree, as directed by a DocumentConfiguration.
 * FillAsync copies each configured scalar, resolves the party entities through FillEntityAsync,
 * then walks the configured child collection to build DocumentItem rows, each with an optional
 * DocumentItemObject. Each configuration field holds the name of a property to read; a null name
 * leaves the matching model property untouched. All reads are awaited one after another, and
 * ConfigureAwait(false) means the assignments may run off the caller's synchronization context.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Runtime.Model
{
	public class Document
	{
		public DataItem DataItem { get; set; }

		public string Id { get; set; }

		public string ExternalId { get; set; }

		public DateTime? Date { get; set; }
		public DateTime? SignatureDate { get; set; }

		public DocumentEntity Issuer { get; set; }
		public DocumentEntity PersonAuthorizedToIssue { get; set; }
		public DocumentEntity Recipient { get; set; }
		public DocumentEntity Payer { get; set; }
		public DocumentEntity SubjectPerson { get; set; }
		public DocumentEntity Contractor { get; set; }

		public string Description { get; set; }

		public string ContractNumber { get; set; }

		public bool? IsHidden { get; set; }

		public DateTime? EffectiveDate { get; set; }
		public DateTime? ExpirationDate { get; set; }

		public string DocumentContent { get; set; }

		public string SourceDocument { get; set; }

		/// <summary>
		/// DataItem is set first, so the document points at its source even if a later read throws.
		/// Date and SignatureDate use the non-nullable date reader, while EffectiveDate and
		/// ExpirationDate use the nullable one.
		/// </summary>
		public async Task FillAsync(DocumentConfiguration cfg, DataItem di)
		{
			DataItem = di;

			if (cfg.Id != null) Id = await di.GetStringAsync(cfg.Id).ConfigureAwait(false);
			if (cfg.ExternalId != null) ExternalId = await di.GetStringAsync(cfg.ExternalId).ConfigureAwait(false);

			if (cfg.Date != null) Date = await di.GetDateTimeAsync(cfg.Date).ConfigureAwait(false);
			if (cfg.SignatureDate != null) SignatureDate = await di.GetDateTimeAsync(cfg.SignatureDate).ConfigureAwait(false);

			// IsHidden is nullable, so an unmapped flag stays null rather than false.
			if (cfg.IsHidden != null) IsHidden = await di.GetNullableBooleanAsync(cfg.IsHidden).ConfigureAwait(false);

			if (cfg.Description != null) Description = await di.GetStringAsync(cfg.Description).ConfigureAwait(false);

			if (cfg.ContractNumber != null) ContractNumber = await di.GetStringAsync(cfg.ContractNumber).ConfigureAwait(false);

			if (cfg.EffectiveDate != null) EffectiveDate = await di.GetNullableDateTimeAsync(cfg.EffectiveDate).ConfigureAwait(false);
			if (cfg.ExpirationDate != null) ExpirationDate = await di.GetNullableDateTimeAsync(cfg.ExpirationDate).ConfigureAwait(false);

			// The configuration's Document field fills DocumentContent, not a property named
			// Document.
			if (cfg.Document != null) DocumentContent = await di.GetStringAsync(cfg.Document).ConfigureAwait(false);

			if (cfg.SourceDocument != null) SourceDocument = await di.GetStringAsync(cfg.SourceDocument).ConfigureAwait(false);

			// SubjectPerson and Contractor fall back to the document's own data item when no
			// property is named; the other four parties stay unset in that case.
			await FillEntityAsync(cfg.IssuerConfiguration, di, cfg.Issuer, e => Issuer = e).ConfigureAwait(false);
			await FillEntityAsync(cfg.PersonAuthorizedToIssueConfiguration, di, cfg.PersonAuthorizedToIssue, e => PersonAuthorizedToIssue = e).ConfigureAwait(false);
			await FillEntityAsync(cfg.RecipientConfiguration, di, cfg.Recipient, e => Recipient = e).ConfigureAwait(false);
			await FillEntityAsync(cfg.PayerConfiguration, di, cfg.Payer, e => Payer = e).ConfigureAwait(false);
			await FillEntityAsync(cfg.SubjectPersonConfiguration, di, cfg.SubjectPerson, e => SubjectPerson = e, true).ConfigureAwait(false);
			await FillEntityAsync(cfg.ContractorConfiguration, di, cfg.Contractor, e => Contractor = e, true).ConfigureAwait(false);

			// When Items is set, ItemConfiguration must be non-null too. Items is only appended to
			// and never cleared, so a second FillAsync on the same instance lists each child
			// again.
			if (cfg.Items != null)
			{
				var icfg = cfg.ItemConfiguration;
				var list = await di.GetChildrenAsync(cfg.Items).ConfigureAwait(false);

				foreach (var itemDataItem in list)
				{
					var item = new DocumentItem { DataItem = itemDataItem };

					// The item joins the list before its fields are read, so a failing read leaves
					// a partly filled item in Items.
					Items.Add(item);

					if (icfg.Id != null) item.Id = await itemDataItem.GetStringAsync(icfg.Id).ConfigureAwait(false);
					if (icfg.ExternalId != null) item.ExternalId = await itemDataItem.GetStringAsync(icfg.ExternalId).ConfigureAwait(false);

					if (icfg.Description != null) item.Description = await itemDataItem.GetStringAsync(icfg.Description).ConfigureAwait(false);
					if (icfg.Date != null) item.Date = await itemDataItem.GetNullableDateTimeAsync(icfg.Date).ConfigureAwait(false);
					if (icfg.EffectiveDate != null) item.EffectiveDate = await itemDataItem.GetNullableDateTimeAsync(icfg.EffectiveDate).ConfigureAwait(false);
					if (icfg.ExpirationDate != null) item.ExpirationDate = await itemDataItem.GetNullableDateTimeAsync(icfg.ExpirationDate).ConfigureAwait(false);
					if (icfg.ActualEffectiveDate != null) item.ActualEffectiveDate = await itemDataItem.GetNullableDateTimeAsync(icfg.ActualEffectiveDate).ConfigureAwait(false);
					if (icfg.ActualExpirationDate != null) item.ActualExpirationDate = await itemDataItem.GetNullableDateTimeAsync(icfg.ActualExpirationDate).ConfigureAwait(false);
					// Position is a plain int, so an unmapped position stays 0.
					if (icfg.Position != null) item.Position = await itemDataItem.GetIntegerAsync(icfg.Position).ConfigureAwait(false);

					if (icfg.Amount != null) item.Amount = await itemDataItem.GetNullableDecimalAsync(icfg.Amount).ConfigureAwait(false);
					if (icfg.Unit != null) item.Unit = await itemDataItem.GetStringAsync(icfg.Unit).ConfigureAwait(false);

					if (icfg.Priority != null) item.Priority = await itemDataItem.GetNullableBooleanAsync(icfg.Priority).ConfigureAwait(false);
					if (icfg.IsFixed != null) item.IsFixed = await itemDataItem.GetNullableBooleanAsync(icfg.IsFixed).ConfigureAwait(false);

					if (icfg.Charge != null) item.Charge = await itemDataItem.GetStringAsync(icfg.Charge).ConfigureAwait(false);
					if (icfg.ChargeReason != null) item.ChargeReason = await itemDataItem.GetStringAsync(icfg.ChargeReason).ConfigureAwait(false);

					if (icfg.Document != null) item.Document = await itemDataItem.GetStringAsync(icfg.Document).ConfigureAwait(false);
					if (icfg.DocumentCopy != null) item.DocumentCopy = await itemDataItem.GetStringAsync(icfg.DocumentCopy).ConfigureAwait(false);

					if (icfg.ParentId != null) item.ParentId = await itemDataItem.GetStringAsync(icfg.ParentId).ConfigureAwait(false);
					if (icfg.RelatedId != null) item.RelatedId = await itemDataItem.GetStringAsync(icfg.RelatedId).ConfigureAwait(false);

					if (icfg.DosePeriod != null) item.DosePeriod = await itemDataItem.GetStringAsync(icfg.DosePeriod).ConfigureAwait(false);
					if (icfg.DosePeriodUnit != null) item.DosePeriodUnit = await itemDataItem.GetStringAsync(icfg.DosePeriodUnit).ConfigureAwait(false);
					if (icfg.DoseQuantity != null) item.DoseQuantity = await itemDataItem.GetStringAsync(icfg.DoseQuantity).ConfigureAwait(false);
					if (icfg.DoseQuantityUnit != null) item.DoseQuantityUnit = await itemDataItem.GetStringAsync(icfg.DoseQuantityUnit).ConfigureAwait(false);
					if (icfg.SpecialEntitlement != null) item.SpecialEntitlement = await itemDataItem.GetStringAsync(icfg.SpecialEntitlement).ConfigureAwait(false);
					if (icfg.SpecialEntitlementToken != null) item.SpecialEntitlementToken = await itemDataItem.GetStringAsync(icfg.SpecialEntitlementToken).ConfigureAwait(false);
					if (icfg.EntitlementDocumentType != null) item.EntitlementDocumentType = await itemDataItem.GetStringAsync(icfg.EntitlementDocumentType).ConfigureAwait(false);
					if (icfg.EntitlementDocument != null) item.EntitlementDocument = await itemDataItem.GetStringAsync(icfg.EntitlementDocument).ConfigureAwait(false);
					if (icfg.EntitlementDocumentText != null) item.EntitlementDocumentText = await itemDataItem.GetStringAsync(icfg.EntitlementDocumentText).ConfigureAwait(false);

					// Without an Object property, the item's own data item describes the object; a
					// named reference that resolves to null leaves item.Object null.
					var diObject = itemDataItem;

					if (icfg.Object != null)
						diObject = await itemDataItem.GetReferencedDataItemAsync(icfg.Object).ConfigureAwait(false);

					if (diObject != null)
					{
						var obj = new DocumentItemObject { DataItem = diObject };

						item.Object = obj;

						// ObjectConfiguration is read with no null check, so it must be set
						// whenever an object is built.
						var ocfg = icfg.ObjectConfiguration;

						if (ocfg.Id != null) obj.Id = await diObject.GetStringAsync(ocfg.Id).ConfigureAwait(false);
						if (ocfg.ExternalId != null) obj.ExternalId = await diObject.GetStringAsync(ocfg.ExternalId).ConfigureAwait(false);

						if (ocfg.Name != null) obj.Name = await diObject.GetStringAsync(ocfg.Name).ConfigureAwait(false);
						if (ocfg.ExternalName != null) obj.ExternalName = await diObject.GetStringAsync(ocfg.ExternalName).ConfigureAwait(false);
					}
				}
			}
		}

		/// <summary>
		/// Resolves the entity's data item from a named reference, or uses di itself when no name
		/// is given and defaultToCurrent is set. With no data item, setEntity is never called and
		/// the target keeps its previous value. The entity is handed to setEntity before it is
		/// filled, so the owner holds it even if filling fails partway.
		/// </summary>
		public static async Task FillEntityAsync(EntityConfiguration cfg, DataItem di, string propertyName, Action<DocumentEntity> setEntity, bool defaultToCurrent = false)
		{
			DataItem ndi = null;

			if (propertyName != null)
				ndi = await di.GetReferencedDataItemAsync(propertyName).ConfigureAwait(false);
			else if (defaultToCurrent)
				ndi = di;

			if (ndi != null)
			{
				var e = new DocumentEntity();

				setEntity(e);

				await e.FillAsync(cfg, ndi).ConfigureAwait(false);
			}
		}


		/// <summary>
		/// Created once and read-only, so each fill adds to the same list rather than replacing it.
		/// </summary>
		public List<DocumentItem> Items { get; } = new List<DocumentItem>();

		public List<DocumentAttachment> Attachments { get; } = new List<DocumentAttachment>();
	}

	/// <summary>
	/// One child row built by Document.FillAsync from a child data item; each property is read
	/// through the item configuration and keeps its default when unmapped.
	/// </summary>
	public class DocumentItem
	{
		public DataItem DataItem { get; set; }

		public string Id { get; set; }

		public string Description { get; set; }

		public DateTime? Date { get; set; }
		public DateTime? EffectiveDate { get; set; }
		public DateTime? ExpirationDate { get; set; }
		public DateTime? ActualEffectiveDate { get; set; }
		public DateTime? ActualExpirationDate { get; set; }

		public DocumentItemObject Object { get; set; }
		public decimal? Amount { get; set; }
		public string Unit { get; set; }

		public string ExternalId { get; set; }

		public string ParentId { get; set; }
		public string RelatedId { get; set; }

		public int Position { get; set; }

		public bool? Priority { get; set; }
		public bool? IsFixed { get; set; }

		public string Charge { get; set; }
		public string ChargeReason { get; set; }

		public string Document { get; set; }
		public string DocumentCopy { get; set; }

		public string DosePeriod { get; set; }
		public string DosePeriodUnit { get; set; }
		public string DoseQuantity { get; set; }
		public string DoseQuantityUnit { get; set; }
		public string SpecialEntitlement { get; set; }
		public string SpecialEntitlementToken { get; set; }
		public string EntitlementDocumentType { get; set; }
		public string EntitlementDocument { get; set; }
		public string EntitlementDocumentText { get; set; }
	}

	/// <summary>
	/// The thing an item refers to, read either from a referenced data item or from the item's own
	/// data item.
	/// </summary>
	public class DocumentItemObject
	{
		public DataItem DataItem { get; set; }

		public string Id { get; set; }

		public string ExternalId { get; set; }

		public string Name { get; set; }
		public string ExternalName { get; set; }
	}
}
