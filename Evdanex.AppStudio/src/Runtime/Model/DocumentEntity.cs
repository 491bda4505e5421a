/*
 * Holds the identity data of one party (names, sex, birth date, document numbers and a contact
 * address) read from a DataItem. FillAsync reads only the fields that the entity configuration
 * maps, so fields that are not mapped keep their previous values. While filling, it records
 * whether the configuration maps both ExternalId and ExternalIdType. The PESEL getter then uses
 * that record to fall back to ExternalId when no explicit value is set. Last, the contact is
 * filled from this same item, from a referenced item or from a child item, depending on the
 * contact configuration.
 */
using System;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Runtime.Model
{
  /// <summary>
  /// The DocumentEntity class
  /// </summary>
  public class DocumentEntity
  {
    /// <summary>
    /// Explicitly assigned value. A null or whitespace value here counts as absent, so the getter
    /// may fall back to ExternalId.
    /// </summary>
    private string _pesel;

    public string Id { get; set; }
    public string ExternalId { get; set; }
    public string ExternalIdType { get; set; }
    public string ExternalIdCountry { get; set; }
    public string Prefix { get; set; }
    public string Suffix { get; set; }
    public string Name { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public DocumentEntitySex? Sex { get; set; }
    public DateTime? DateOfBirth { get; set; }
    public string NIP { get; set; }
    /// <summary>
    /// Starts false, so an entity that FillAsync never filled returns _pesel unchanged. FillAsync
    /// sets it from the configuration alone, not from the values it reads.
    /// </summary>
    private bool AllowExternalIdAsPESEL { get; set; }
    public string PESEL
    {
      // An explicit non-blank value wins, and so does any value when fallback is disabled.
      // Otherwise ExternalId is returned if it is non-blank and both its country and type match,
      // where null counts as matching. Example: _pesel null, ExternalId "123", country null, type
      // "1" gives "123". The same with type "2" gives null.
      get => !string.IsNullOrWhiteSpace(_pesel) || !AllowExternalIdAsPESEL
        ? _pesel
        : !string.IsNullOrWhiteSpace(ExternalId) && (ExternalIdCountry ?? "PL") == "PL" &&
            (ExternalIdType ?? "1") == "1"
          ? ExternalId
          : null;
      // Stores the value as given, blanks included. A blank stored here still lets the getter fall
      // back.
      set => _pesel = value;
    }
    public string REGON { get; set; }
    public string IdentityCardNumber { get; set; }
    public string PassportNumber { get; set; }
    public string DriversLicenseNumber { get; set; }
    public string SeamansBookNumber { get; set; }
    public DocumentEntityContact Contact { get; set; }

    public string NumerPrawaWykonywaniaZawodu { get; set; }
    public string InsuranceCompany { get; set; }
    public string Function { get; set; }
    /// <summary>
    /// The flag is set before PESEL is assigned. Because of that, a mapped PESEL that reads as
    /// blank still falls back to ExternalId, provided the external id mapping is present.
    /// </summary>
    public async Task FillAsync(AppStudio.Model.EntityConfiguration cfg, DataItem di)
    {
      if(cfg.Id != null)
        Id = await di.GetStringAsync(cfg.Id).ConfigureAwait(false);
      if(cfg.ExternalIdType != null)
        ExternalIdType = await di.GetStringAsync(cfg.ExternalIdType).ConfigureAwait(false);
      if(cfg.ExternalIdCountry != null)
        ExternalIdCountry = await di.GetStringAsync(cfg.ExternalIdCountry).ConfigureAwait(false);
      if(cfg.ExternalId != null)
        ExternalId = await di.GetStringAsync(cfg.ExternalId).ConfigureAwait(false);
      // Needs both mappings. When ExternalIdType is mapped but reads as null, it still passes the
      // getter's type check through the "1" default.
      AllowExternalIdAsPESEL = cfg.ExternalId != null && cfg.ExternalIdType != null;
      if(cfg.Name != null)
        Name = await di.GetStringAsync(cfg.Name).ConfigureAwait(false);
      if(cfg.Prefix != null)
        Prefix = await di.GetStringAsync(cfg.Prefix).ConfigureAwait(false);
      if(cfg.FirstName != null)
        FirstName = await di.GetStringAsync(cfg.FirstName).ConfigureAwait(false);
      if(cfg.LastName != null)
        LastName = await di.GetStringAsync(cfg.LastName).ConfigureAwait(false);
      if(cfg.Suffix != null)
        Suffix = await di.GetStringAsync(cfg.Suffix).ConfigureAwait(false);
      // SEX
      var sex = await cfg.Sex.GetNullableIntegerAsync(di).ConfigureAwait(false);
      Sex = sex.HasValue
          ? (DocumentEntitySex?)sex : null;
      // DATE OF BIRTH
      if(cfg.DateOfBirth != null)
      {
        // Assigned only when mapped. A null read from the item clears any earlier date.
        var dateOfBirth = await di.GetNullableDateTimeAsync(cfg.DateOfBirth).ConfigureAwait(false);
        DateOfBirth = dateOfBirth;
      }
      // DOCUMENTS
      if(cfg.NIP != null)
        NIP = await di.GetStringAsync(cfg.NIP).ConfigureAwait(false);
      if(cfg.PESEL != null)
        PESEL = await di.GetStringAsync(cfg.PESEL).ConfigureAwait(false);
      if(cfg.REGON != null)
        REGON = await di.GetStringAsync(cfg.REGON).ConfigureAwait(false);
      if(cfg.IdentityCardNumber != null)
        IdentityCardNumber = await di.GetStringAsync(cfg.IdentityCardNumber).ConfigureAwait(false);
      if(cfg.PassportNumber != null)
        PassportNumber = await di.GetStringAsync(cfg.PassportNumber).ConfigureAwait(false);
      if(cfg.DriversLicenseNumber != null)
        DriversLicenseNumber = await di.GetStringAsync(cfg.DriversLicenseNumber).ConfigureAwait(false);
      if(cfg.SeamansBookNumber != null)
        SeamansBookNumber = await di.GetStringAsync(cfg.SeamansBookNumber).ConfigureAwait(false);
      if(cfg.Function != null)
        Function = await di.GetStringAsync(cfg.Function).ConfigureAwait(false);
      if(cfg.NumerPrawaWykonywaniaZawodu != null)
        NumerPrawaWykonywaniaZawodu = await di.GetStringAsync(cfg.NumerPrawaWykonywaniaZawodu).ConfigureAwait(false);
      if(cfg.InsuranceCompany != null)
        InsuranceCompany = await di.GetStringAsync(cfg.InsuranceCompany).ConfigureAwait(false);
      // The contact source defaults to this item. Property takes precedence over Relation when
      // both are set.
      var item = di;
      if(cfg.Contact.Property != null)
      {
        item = await di.GetReferencedDataItemAsync(cfg.Contact.Property).ConfigureAwait(false);
      }
      else if(cfg.Contact.Relation != null)
      {
        item = await di.GetChildAsync(cfg.Contact.Relation).ConfigureAwait(false);
      }
      // A new contact replaces the old one on every call. If the referenced or child item is null,
      // the contact stays with all fields null.
      Contact = new DocumentEntityContact();
      await Contact.FillAsync(cfg.ContactConfiguration, item).ConfigureAwait(false);
    }
  }
}
