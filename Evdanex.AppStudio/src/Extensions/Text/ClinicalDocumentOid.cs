/*
 * Holds an identifier as a Root OID plus an Extension value and builds such pairs from pwz and
 * pesel values, country codes, card ids and registry place records. Factory methods fix or compute
 * the Root and pass the given value on as Extension. GetUserOid and GetPlaceOid choose among these
 * by a code or record type. ToString and the parsing constructor convert to and from the
 * "Root:Extension" text.
 */
using System;
using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Extensions.Text {
  public class ClinicalDocumentOid {
    public string Root { get; set; }
    public string Extension { get; set; }

    public ClinicalDocumentOid() {
    }

    public ClinicalDocumentOid(string root, string extension) {
      Root = root;
      Extension = extension;
    }

    /*
      2.16.840.1.113883.3.4424.1.1.616:2341232
    */
    public const string RootPodmiot = "2.16.840.1.113883.3.4424.2.3.1";
    public const string RootJednostka = "2.16.840.1.113883.3.4424.2.3.2";
    public const string RootKomórka = "2.16.840.1.113883.3.4424.2.3.3";

    /// <summary>
    /// Splits at the first separator and trims both halves: "1.2.3 : 45" gives Root "1.2.3" and
    /// Extension "45". A missing separator, or one at index 0, throws. Any later separators stay
    /// inside Extension.
    /// </summary>
    public ClinicalDocumentOid(string rootExtension, char separator = ':') {
      var i = rootExtension.IndexOf(separator);

      if(i > 0) {
        Root = rootExtension.Substring(0, i).Trim();
        Extension = rootExtension.Substring(i + 1).Trim();
      } else
        throw new Exception("Invalid rootExtension '" + rootExtension + "'");
    }

    // http://www.hl7.pl/elnur/cda/dokumentacja
    // https://ezdrowie.gov.pl/oid#/
    // Z: 2.16.840.1.113883.3.4424.1.6
    public static ClinicalDocumentOid CreateFromPwzFarmaceuta(string pwz) {
      return new ClinicalDocumentOid {Root = "2.16.840.1.113883.3.4424.1.6.1", Extension = pwz};
    }

    public static ClinicalDocumentOid CreateFromPwzLekarz(string pwz) {
      return new ClinicalDocumentOid {Root = "2.16.840.1.113883.3.4424.1.6.2", Extension = pwz};
    }

    public static ClinicalDocumentOid CreateFromPwzPielęgniarka(string pwz) {
      return new ClinicalDocumentOid {Root = "2.16.840.1.113883.3.4424.1.6.3", Extension = pwz};
    }

    public static ClinicalDocumentOid CreateFromPwzDiagnostaLaboratoryjny(string pwz) {
      return new ClinicalDocumentOid {Root = "2.16.840.1.113883.3.4424.1.6.4", Extension = pwz};
    }

    public static ClinicalDocumentOid CreateFromPesel(string pesel) {
      return CreateFromCountryId(616, pesel);
    }

    /// <summary>
    /// The root is normally the fixed prefix with the country code appended, so 616 gives
    /// "2.16.840.1.113883.3.4424.1.1.616". Codes 528 and 578 get their own separate roots instead.
    /// id is stored unchanged.
    /// </summary>
    public static ClinicalDocumentOid CreateFromCountryId(int countryCode, string id) {
      var s = $"2.16.840.1.113883.3.4424.1.1.{countryCode}";

      switch(countryCode) {
        case 528: s = "2.16.840.1.113883.2.4.6.3"; break;
        case 578: s = "2.16.578.1.12.4.1.4.1"; break;
      }
         
      return new ClinicalDocumentOid {
        Root = s
        , Extension = id
      };
    }

    /// <summary>
    /// ext and countryCode are spliced into the root, and all spaces are removed from id. For
    /// example, ext "1", code 10 and id "12 34" give "2.16.840.1.113883.1.10:1234".
    /// </summary>
    public static ClinicalDocumentOid CreateFromHl7CardId(string ext, int countryCode, string id) {
      return new ClinicalDocumentOid {
        Root = $"2.16.840.1.113883.{ext}.{countryCode}"
        , Extension = id.Replace(" ", "")
      };
    }

    /// <summary>
    /// Prefixes ext with "3.4424." before delegating, so ext "5" yields a root that begins
    /// "2.16.840.1.113883.3.4424.5.".
    /// </summary>
    public static ClinicalDocumentOid CreateFromCezCardId(string ext, int countryCode, string id)
    {
      return CreateFromHl7CardId("3.4424." + ext, countryCode, id);
    }

    /// <summary>
    /// Each function code maps to one factory. Only "TFARM" uses pesel; the rest use pwz. An
    /// unknown or null code throws IndexOutOfRangeException.
    /// </summary>
    public static ClinicalDocumentOid GetUserOid(string function, string pwz, string pesel) {
      switch(function) {
        case "LEK":
        case "FEL":
        case "LEKD":
          return CreateFromPwzLekarz(pwz);
        case "PIEL":
        case "POL":
          return CreateFromPwzPielęgniarka(pwz);
        case "FARM":
          return CreateFromPwzFarmaceuta(pwz);
        case "TFARM":
          return CreateFromPesel(pesel);
        case "DLAB":
          return CreateFromPwzDiagnostaLaboratoryjny(pwz);
        default:
          throw new IndexOutOfRangeException("Invalid function '" + function + "'");
      }
    }

    /// <summary>
    /// Chooses the root by dicPlace.ObjectName and reads that record's code field as Extension,
    /// after checking that idPodmiotu has a compatible root. A practice place needs one of two
    /// practice prefixes and gets idPodmiotu.Root plus ".1". Unit and cell records need RootPodmiot
    /// exactly.
    /// </summary>
    public static ClinicalDocumentOid GetPlaceOid(ClinicalDocumentOid idPodmiotu, DataItemContract dicPlace
      , bool dodajNumerKsięgi) {
      ClinicalDocumentOid r;

      switch(dicPlace.ObjectName) {
        case "Api.RejestrPodmiotówWykonującychDziałalnośćLeczniczą.MiejsceSwiadczenPraktyki":
          if(! idPodmiotu.Root.StartsWith("2.16.840.1.113883.3.4424.2.4.")
            && ! idPodmiotu.Root.StartsWith("2.16.840.1.113883.3.4424.2.5."))
            throw new Exception("Podmiot nie jest praktyką, a miejsce tak");

          r = new ClinicalDocumentOid {
            Root = idPodmiotu.Root + ".1",
            Extension = dicPlace["KodIdentyfikujacyMiejsceSwiadczenPraktyki"]
          };
          break;
        case "Api.RejestrPodmiotówWykonującychDziałalnośćLeczniczą.Jednostka":
          AssertPodmiot(idPodmiotu);

          r = new ClinicalDocumentOid {
            Root = RootJednostka,
            Extension = dicPlace["KodIdentyfikujacyJednostke"]
          };
          break;
        case "Api.RejestrPodmiotówWykonującychDziałalnośćLeczniczą.Komorka":
          AssertPodmiot(idPodmiotu);

          r = new ClinicalDocumentOid {
            Root = RootKomórka,
            Extension = dicPlace["KodIdentyfikujacyKomorke"]
          };
          break;
        default:
          throw new IndexOutOfRangeException("Invalid place object '" + dicPlace.ObjectName + "', expected: '"
            + "Api.RejestrPodmiotówWykonującychDziałalnośćLeczniczą.MiejsceSwiadczenPraktyki"
            + "', '" + "Api.RejestrPodmiotówWykonującychDziałalnośćLeczniczą.Jednostka"
            + "', '" + "Api.RejestrPodmiotówWykonującychDziałalnośćLeczniczą.Komorka" + "'");
      }

      // Every accepted place must carry a NumerKsiegi equal to idPodmiotu.Extension. The check
      // runs after the switch, so it covers all three kinds.
      AssertNumerKsięgi(idPodmiotu, dicPlace);

      // With dodajNumerKsięgi, the extension is prefixed by that number, so "000123" and code "01"
      // give "000123-01".
      if(dodajNumerKsięgi)
        r.Extension = idPodmiotu.Extension + "-" + r.Extension;
      
      return r;
    }

    static void AssertNumerKsięgi(ClinicalDocumentOid idPodmiotu, DataItemContract dicPlace) {
      var s = dicPlace["NumerKsiegi"];

      if(s != idPodmiotu.Extension)
        throw new InvalidOperationException("Niezgodny numer księgi miejsca '" + s + "' i podmiotu '"
          + idPodmiotu.Extension + "'");
    }

    static void AssertPodmiot(ClinicalDocumentOid idPodmiotu) {
      if(idPodmiotu.Root != RootPodmiot)
        throw new Exception("Podmiot nie jest podmiotem leczniczym, a miejsce tak");
    }

    // !!! UWAGA Tępe - mylące nazewnictwo 
    public static ClinicalDocumentOid CreateFromPayerNFZ(string id) {
      return new ClinicalDocumentOid {
        Root = "2.16.840.1.113883.3.4424.3.1",
        Extension = id
      };
    }

    public static ClinicalDocumentOid CreateFromCountryIso3166Alpha2(string id) {
      return new ClinicalDocumentOid {
        Root = "1.0.3166.1",
        Extension = id
      };
    }

    /// <summary>
    /// Produces the text form the parsing constructor reads with its default separator; a null part
    /// becomes an empty string.
    /// </summary>
    public override string ToString() {
      return Root + ":" + Extension;
    }
    
  }
}
