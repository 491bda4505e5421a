/*
 * Holds a postal address and the phone and e-mail details, each copied from a DataItem field that
 * the contact configuration maps. A null item leaves every property untouched, and unmapped fields
 * also stay as they are. Only FlatNo is normalised: a blank value becomes null, while the other
 * fields keep whatever string was read.
 */
using System;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Runtime.Model
{
  /// <summary>
  /// The DocumentEntityContact class
  /// </summary>
  public class DocumentEntityContact
  {
    public string PostalCode { get; set; }
    public string City { get; set; }
    public string Street { get; set; }
    public string HouseNo { get; set; }
    public string FlatNo { get; set; }
    public string Phone { get; set; }
    public string MobilePhone { get; set; }
    public string Email { get; set; }
    public string Country { get; set; }
    public string PostCity { get; set; }

    public async Task FillAsync(AppStudio.Model.EntityContactConfiguration cfg, DataItem di)
    {
      // DocumentEntity passes null here when the referenced or child item is missing, which leaves
      // its fresh contact empty.
      if(di == null)
        return;
      string s;

      if(cfg.Country != null)
      {
        s = await di.GetStringAsync(cfg.Country).ConfigureAwait(false);
        Country = s;
      }

      if(cfg.PostalCode != null)
      {
        s = await di.GetStringAsync(cfg.PostalCode).ConfigureAwait(false);
        PostalCode = s;
      }
      if(cfg.PostCity != null)
      {
        s = await di.GetStringAsync(cfg.PostCity).ConfigureAwait(false);
        PostCity = s;
      }
      if(cfg.City != null)
      {
        s = await di.GetStringAsync(cfg.City).ConfigureAwait(false);
        City = s;
      }
      if(cfg.Street != null)
      {
        s = await di.GetStringAsync(cfg.Street).ConfigureAwait(false);
        Street = s;
      }
      if(cfg.HouseNo != null)
      {
        s = await di.GetStringAsync(cfg.HouseNo).ConfigureAwait(false);
        HouseNo = s;
      }
      if(cfg.FlatNo != null)
      {
        s = await di.GetStringAsync(cfg.FlatNo).ConfigureAwait(false);
        FlatNo = s;
        // Whitespace-only flat numbers such as " " become null, so later code can test FlatNo for
        // null alone.
        if(string.IsNullOrWhiteSpace(FlatNo))
          FlatNo = null;
      }
      if(cfg.Phone != null)
      {
        s = await di.GetStringAsync(cfg.Phone).ConfigureAwait(false);
        Phone = s;
      }
      if(cfg.MobilePhone != null)
      {
        s = await di.GetStringAsync(cfg.MobilePhone).ConfigureAwait(false);
        MobilePhone = s;
      }
      if(cfg.Email != null)
      {
        s = await di.GetStringAsync(cfg.Email).ConfigureAwait(false);
        Email = s;
      }
    }
  }
}
