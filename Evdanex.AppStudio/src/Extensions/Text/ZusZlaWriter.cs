namespace Evdanex.AppStudio.Extensions.Text {
  using System;
  using System.Linq;
  using System.Text;
  using System.Text.RegularExpressions;
  using System.Xml;
  using System.Xml.Schema;
  using System.Threading.Tasks;
  using Evdanex.AppStudio.Model;
  using Evdanex.AppStudio.Runtime;
  using Evdanex.AppStudio.Runtime.Model;

  public class ZusZlaWriter {

    // type of document in the form code
    private enum TypPozycji {
      /// <summary>
      /// The item's Position is cast to these values: 1 and 2 produce a full form, 3 and 4 a
      /// cancellation, and any other value, including 5, writes nothing.
      /// </summary>
      Zla = 1,
      ZlaWsteczny = 2,
      Azla = 3,
      AzlaWsteczny = 4,
      ZlaBłędny = 5
    }

    /// <summary>
    /// Holds a document id split into a two-letter series and a numeric part; Parse returns null
    /// for null or empty input instead of an instance.
    /// </summary>
    private class SeriaNumer {
      public string Seria { get; }
      public string Numer { get; }

      private SeriaNumer(string seriaNumer) {
        if(string.IsNullOrEmpty(seriaNumer)) {
          return;
        }
        // The whole string must be exactly two ASCII letters followed by one or more digits, e.g.
        // "AB1234567" gives Seria "AB" and Numer "1234567"; "AB12X" or a leading space throws.
        var match = Regex.Match(seriaNumer, "^(?<seria>[a-zA-Z]{2})(?<numer>[0-9]+)$");
        if(match.Success) {
          Seria = match.Groups["seria"].Value;
          Numer = match.Groups["numer"].Value;
        } else {
          throw new InvalidOperationException("Błędny numer dokumentu '" + seriaNumer + "'");
        }
      }

      public static SeriaNumer Parse(string seriaNumer) {
        if(string.IsNullOrEmpty(seriaNumer)) {
          return null;
        }
        return new SeriaNumer(seriaNumer);
      }

    }

    /// <summary>
    /// _xdw collects original forms and _xdwc their copies; both keep their KEDU root open for the
    /// writer's lifetime.
    /// </summary>
    private readonly XmlDocumentWriter _xdw;
    private readonly XmlDocumentWriter _xdwc;

    private XmlWriter _xw => _xdw.XmlWriter;
    private XmlWriter _xwc => _xdwc.XmlWriter;

    private const string NsZla = "http://www.zus.pl/2015/KED_ZLA_1.1";
    private const string NsXsi = "http://www.w3.org/2001/XMLSchema-instance";

    /// <summary>
    /// Set on each WriteDocumentAsync call and read there only for PlaceOfIssue.
    /// </summary>
    private DocumentConfiguration _cfg;

    /// <summary>
    /// Both headers are written here, so every document appended later lands inside each writer's
    /// KEDU root.
    /// </summary>
    public ZusZlaWriter() {
      _xdw = new XmlDocumentWriter(Encoding.UTF8);
      _xdwc = new XmlDocumentWriter(Encoding.UTF8);

      WriteHeader(_xw);
      WriteHeader(_xwc);
    }

    /// <summary>
    /// Closes the header but leaves KEDU open, so documents are appended as its children.
    /// </summary>
    private static void WriteHeader(XmlWriter xw) {
      xw.WriteStartElement("KEDU", NsZla);
      xw.WriteAttributeString("xmlns", "xsi", null, NsXsi);
      xw.WriteAttributeString("wersja_schematu", "1.1");
      xw.WriteAttributeString("xsi", "schemaLocation", null, NsZla + " ked_zla_1.1.xsd");
      xw.WriteStartElement("naglowek.KEDU", NsZla);
      xw.WriteStartElement("program", NsZla);
      xw.WriteElementString("producent", NsZla, "Evdanex Group");
      xw.WriteElementString("symbol", NsZla, "eZLA");
      xw.WriteElementString("wersja", NsZla, "1.0");
      xw.WriteEndElement();
      xw.WriteEndElement();
    }

    /// <summary>
    /// Returns what the original writer holds so far; GetXmlCopy does the same for the copies.
    /// </summary>
    public string GetXml() {
      return _xdw.GetXml();
    }

    public string GetXmlCopy() {
      return _xdwc.GetXml();
    }

    /// <summary>
    /// itemIndex must be a valid index into the loaded Items. The checks up to the place of issue
    /// all run before any XML is written for this item.
    /// </summary>
    public async Task WriteDocumentAsync(DocumentConfiguration cfg, DataItem di, int itemIndex) {
      _cfg = cfg;

      var dokument = new Document();

      await dokument.FillAsync(cfg, di).ConfigureAwait(false);

      var pozycja = dokument.Items[itemIndex];

      if(!dokument.Date.HasValue) {
        throw new InvalidOperationException("Brak daty dokumentu");
      }
      if(!pozycja.EffectiveDate.HasValue) {
        throw new InvalidOperationException("Brak daty efektywnej w dokumencie");
      }

      if(dokument.Recipient == null) {
        throw new InvalidOperationException("Brak pacjenta");
      }
      if(dokument.PersonAuthorizedToIssue == null) {
        throw new InvalidOperationException("Brak lekarza");
      }
      if(dokument.Issuer == null) {
        throw new InvalidOperationException("Brak wystawcy");
      }
      if(string.IsNullOrEmpty(dokument.Issuer.ExternalId)) {
        throw new InvalidOperationException("Brak identyfikatora usługodawcy nadanego przez P1");
      }

      if(_cfg.PlaceOfIssue == null) {
        throw new InvalidOperationException("Brak definicji miejsca wystawienia recepty");
      }

      // Only requires that at least one referenced place-of-issue item exists; its data is not
      // written.
      var placeOfIssue = await dokument.DataItem[_cfg.PlaceOfIssue, false].GetReferencedDataItemsAsync().ConfigureAwait(false);
      if(placeOfIssue.FirstOrDefault() == null) {
        throw new NullReferenceException("Brak miejsca wystawienia recepty");
      }

      TypPozycji typPozycji = (TypPozycji)pozycja.Position;
      switch(typPozycji) {
        case TypPozycji.Zla:
        case TypPozycji.ZlaWsteczny:
          foreach(var xw in new[] { _xw, _xwc }) {
            var oryginał = (xw == _xw);
            SeriaNumer snId = SeriaNumer.Parse(pozycja.Id);
            // ExternalId must hold exactly two ids separated by ';', e.g. "111;222" gives
            // id_dokumentu "111" for the original and "222" for the copy; null or any other count
            // throws.
            var links = pozycja.ExternalId?.Split(';');
            if(links == null || links.Length != 2) {
              throw new InvalidOperationException("Błędny numer wewnętrzny dokumentu '" + pozycja.ExternalId + "'");
            }
            var id_dokumentu = links[oryginał ? 0 : 1];
            WriteBlokI(id_dokumentu, snId, oryginał);
            WriteBlokII(xw, dokument.Recipient.PESEL, dokument.Recipient.FirstName, dokument.Recipient.LastName, dokument.Recipient.InsuranceCompany, dokument.Recipient.PassportNumber, dokument.Recipient.DateOfBirth);
            var contact = dokument.Recipient.Contact;
            // The upper-cased country is used as both code (p6) and name (p7), so "de" writes DE
            // twice. No country, or PL in any case, is domestic: the postal code goes to p1
            // without dashes. Otherwise the code goes unchanged to p8 and p1 is omitted.
            var kodKraju = contact.Country?.ToUpperInvariant();
            var nazwaKraju = contact.Country;
            if(kodKraju != null) {
              nazwaKraju = kodKraju;
            }
            string kodPocztowy = contact.PostalCode;
            string zagranicznyKodPocztowy = contact.PostalCode;
            if(kodKraju == null || kodKraju == "PL") {
              kodPocztowy = contact.PostalCode;
              zagranicznyKodPocztowy = null;
            } else {
              kodPocztowy = null;
              zagranicznyKodPocztowy = contact.PostalCode;
            }
            WriteBlokIII(xw, FormatPostalCode(kodPocztowy), contact.City, contact.Street, contact.HouseNo, contact.FlatNo, kodKraju, nazwaKraju, zagranicznyKodPocztowy);
            var osobaPodOpieką = dokument.SubjectPerson;
            // A cared-for person needs ExternalId and DateOfBirth set; block IV then writes its
            // Function and DateOfBirth as p9. Without such a person, p9 is omitted.
            if(osobaPodOpieką != null) {
              if(osobaPodOpieką.ExternalId == null) {
                throw new InvalidOperationException("Brak: kod pokrewieństwa osoby pod opieką");
              }
              if(osobaPodOpieką.DateOfBirth == null) {
                throw new InvalidOperationException("Brak: data urodzenia osoby pod opieka");
              }
            }
            WriteBlokIV(xw, pozycja.EffectiveDate, pozycja.ExpirationDate, pozycja.ActualEffectiveDate, pozycja.ActualExpirationDate, pozycja.Charge, pozycja.Unit, pozycja.ChargeReason, osobaPodOpieką?.Function, osobaPodOpieką?.DateOfBirth);
            var płatnik = dokument.Payer;
            var cforpl = płatnik.Contact;
            string rodzajPłatnika = null;
            string idPłatnika = null;
            // The payer id is chosen by priority: NIP (type 1), then PESEL (2), then passport
            // number (3); a payer with none of these throws.
            if(!string.IsNullOrEmpty(płatnik.NIP)) {
              rodzajPłatnika = "1";
              idPłatnika = płatnik.NIP;
            } else if(!string.IsNullOrEmpty(płatnik.PESEL)) {
              rodzajPłatnika = "2";
              idPłatnika = płatnik.PESEL;
            } else if(!string.IsNullOrEmpty(płatnik.PassportNumber)) {
              rodzajPłatnika = "3";
              idPłatnika = płatnik.PassportNumber;
            }
            if(string.IsNullOrEmpty(idPłatnika)) {
              throw new InvalidOperationException("Nie podano danych identyfikacyjnych płatnika (NIP, PESEL lub paszport)");
            }
            WriteBlokV(xw, rodzajPłatnika, idPłatnika);
            WriteBlokVI(xw, płatnik.Name, FormatPostalCode(cforpl.PostalCode), cforpl.City, cforpl.Street, cforpl.HouseNo, cforpl.FlatNo);
            var lekarz = dokument.PersonAuthorizedToIssue;
            WriteBlokVII(xw, lekarz.NumerPrawaWykonywaniaZawodu, lekarz.FirstName, lekarz.LastName);
            var wystawca = dokument.Issuer;
            // A null IsHidden is written as false, so p7 always appears. ParentId and RelatedId
            // are parsed, and an empty one omits p4 or p5.
            WriteBlokVIII(xw, dokument.Date.Value, dokument.SignatureDate, pozycja.Description, SeriaNumer.Parse(pozycja.ParentId), SeriaNumer.Parse(pozycja.RelatedId), pozycja.IsFixed, dokument.IsHidden ?? false, wystawca.NIP);
            // Closes the ZUSZLA element opened in WriteBlokI.
            xw.WriteEndElement();
          }
          break;
        // A cancellation goes to the original writer only, and its blocks are written directly
        // under KEDU with no ZUSZLA element.
        case TypPozycji.Azla:
        case TypPozycji.AzlaWsteczny:
          var pa = dokument.PersonAuthorizedToIssue;
          WriteAnulowanieBlokI(_xw, pa.NumerPrawaWykonywaniaZawodu, pa.FirstName, pa.LastName);
          var anId = SeriaNumer.Parse(pozycja.Id);
          // The item's Charge serves as the reason code and Description as the reason text.
          WriteAnulowanieBlokII(_xw, anId, pozycja.Charge, pozycja.Description, dokument.Date.Value);
          break;
      }
    }

    /// <summary>
    /// Removes dashes, e.g. "00-950" becomes "00950"; null stays null.
    /// </summary>
    private static string FormatPostalCode(string kodPocztowy) {
      return kodPocztowy?.Replace("-", "");
    }

    /// <summary>
    /// Opens ZUSZLA and leaves it open for the following blocks; WriteDocumentAsync closes it after
    /// block VIII.
    /// </summary>
    private void WriteBlokI(string id_dokumentu, SeriaNumer id, bool oryginał) {
      var w = oryginał ? _xw : _xwc;
      w.WriteStartElement("ZUSZLA", NsZla);
      w.WriteAttributeString("id_dokumentu", id_dokumentu);
      w.WriteStartElement("I", NsZla);
      WriteSeriaNumer(w, "p1", id);
      WriteString(w, "p2", oryginał ? "ORYGINAŁ" : "KOPIA");
      w.WriteEndElement();
    }

    /// <summary>
    /// A null id writes nothing, which makes every element built here optional.
    /// </summary>
    private static void WriteSeriaNumer(XmlWriter xw, string name, SeriaNumer sn) {
      if(sn != null) {
        xw.WriteStartElement(name, NsZla);
        WriteString(xw, "p1", sn.Seria);
        WriteString(xw, "p2", sn.Numer);
        xw.WriteEndElement();
      }
    }

    /// <summary>
    /// The insurer is required, but the check runs only after p1 to p3 are written; PESEL, passport
    /// and birth date are optional.
    /// </summary>
    private void WriteBlokII(XmlWriter xw, string pesel, string imię, string nazwisko, string instytucjaUbezpieczająca, string paszport, DateTime? dataUrodzenia) {
      xw.WriteStartElement("II", NsZla);
      WriteString(xw, "p1", pesel);
      WriteString(xw, "p2", imię);
      WriteString(xw, "p3", nazwisko);
      if(instytucjaUbezpieczająca == null) {
        throw new InvalidOperationException("Nie podano instytucji ubezpieczającej");
      }
      WriteString(xw, "p4", instytucjaUbezpieczająca);
      WriteString(xw, "p5", paszport);
      WriteDate(xw, "p6", dataUrodzenia);
      xw.WriteEndElement();
    }

    /// <summary>
    /// Null text omits the element, which is how every optional field is left out; an empty string
    /// still writes an empty element.
    /// </summary>
    private static void WriteString(XmlWriter xw, string name, string text) {
      if(text != null) {
        xw.WriteElementString(name, NsZla, text);
      }
    }

    /// <summary>
    /// Writes the date as yyyy-MM-dd with no time part.
    /// </summary>
    private static void WriteDate(XmlWriter xw, string name, DateTime? date) {
      if(date != null) {
        xw.WriteElementString(name, NsZla, date.Value.ToString("yyyy-MM-dd"));
      }
    }

    /// <summary>
    /// The house number is the only required address field; it is checked after the III element is
    /// started.
    /// </summary>
    private void WriteBlokIII(XmlWriter xw, string kodPocztowy, string miejscowość, string ulica, string nrDomu, string nrMieszkania, string kodPaństwa, string nazwaPaństwa, string zagranicznyKodPocztowy) {
      xw.WriteStartElement("III", NsZla);
      if(nrDomu == null) {
        throw new InvalidOperationException("Nie podano numeru domu (III)");
      }
      WriteString(xw, "p1", kodPocztowy);
      WriteString(xw, "p2", miejscowość);
      WriteString(xw, "p3", ulica);
      WriteString(xw, "p4", nrDomu);
      WriteString(xw, "p5", nrMieszkania);
      WriteString(xw, "p6", kodPaństwa);
      WriteString(xw, "p7", nazwaPaństwa);
      WriteString(xw, "p8", zagranicznyKodPocztowy);
      xw.WriteEndElement();
    }

    /// <summary>
    /// oryginał comes from comparing the writer with _xw by reference, so callers must pass one of
    /// the two writers.
    /// </summary>
    private void WriteBlokIV(XmlWriter xw, DateTime? niezdolnośćDoPracyOd, DateTime? niezdolnośćDoPracyDo, DateTime? szpitalOd, DateTime? szpitalDo, string wskazanie, string kody, string numerStatystyczny, string opiekaKodPokrewieństwa, DateTime? opiekaDataUrodzenia) {
      var oryginał = (xw == _xw);
      xw.WriteStartElement("IV", NsZla);
      // A period is written only when both ends are known; if either end is missing, the whole
      // group is omitted.
      if(niezdolnośćDoPracyOd != null && niezdolnośćDoPracyDo != null) {
        xw.WriteStartElement("p1", NsZla);
        WriteDate(xw, "p1", niezdolnośćDoPracyOd);
        WriteDate(xw, "p2", niezdolnośćDoPracyDo);
        xw.WriteEndElement();
      }
      if(szpitalOd != null && szpitalDo != null) {
        xw.WriteStartElement("p2", NsZla);
        WriteDate(xw, "p1", szpitalOd);
        WriteDate(xw, "p2", szpitalDo);
        xw.WriteEndElement();
      }
      WriteString(xw, "p3", wskazanie);
      int p = 4;
      // Codes form a ';'-separated list of single letters A to E that fill p4 to p7 in order,
      // skipping empty entries. "A;;C" gives p4 A and p5 C; a fifth code or any other value
      // throws.
      foreach(var s in kody.Split(';')) {
        if(s.Length == 0) {
          continue;
        }
        if(s.Length > 1 || !"ABCDE".Contains(s)) {
          throw new InvalidOperationException("Błędny kod '" + s + "'");
        }
        if(p > 7) {
          throw new InvalidOperationException("Za dużo kodów w '" + kody + "'");
        }
        WriteString(xw, $"p{p}", s);
        p++;
      }
      // The statistical number p8 is written only in the original.
      if(oryginał) {
        WriteString(xw, "p8", numerStatystyczny);
      }
      if(opiekaKodPokrewieństwa != null && opiekaDataUrodzenia != null) {
        xw.WriteStartElement("p9", NsZla);
        WriteString(xw, "p1", opiekaKodPokrewieństwa);
        WriteDate(xw, "p2", opiekaDataUrodzenia);
        xw.WriteEndElement();
      }
      xw.WriteEndElement();
    }

    private void WriteBlokV(XmlWriter xw, string rodzajPłatnika, string idPłatnika) {
      xw.WriteStartElement("V", NsZla);
      WriteString(xw, "p1", rodzajPłatnika);
      WriteString(xw, "p2", idPłatnika);
      xw.WriteEndElement();
    }

    /// <summary>
    /// As in block III, only the house number is required; the postal code arrives already without
    /// dashes.
    /// </summary>
    private void WriteBlokVI(XmlWriter xw, string nazwaSkrócona, string kodPocztowy, string miejscowość, string ulica, string nrDomu, string nrMieszkania) {
      xw.WriteStartElement("VI", NsZla);
      if(nrDomu == null) {
        throw new InvalidOperationException("Nie podano numeru domu (VI)");
      }
      WriteString(xw, "p1", nazwaSkrócona);
      WriteString(xw, "p2", kodPocztowy);
      WriteString(xw, "p3", miejscowość);
      WriteString(xw, "p4", ulica);
      WriteString(xw, "p5", nrDomu);
      WriteString(xw, "p6", nrMieszkania);
      xw.WriteEndElement();
    }

    private void WriteBlokVII(XmlWriter xw, string npwz, string imię, string nazwisko) {
      xw.WriteStartElement("VII", NsZla);
      WriteLekarz(xw, npwz, imię, nazwisko);
      xw.WriteEndElement();
    }

    /// <summary>
    /// Shared by block VII and cancellation block I. All three values are validated before any of
    /// them is written.
    /// </summary>
    private static void WriteLekarz(XmlWriter xw, string npwz, string imię, string nazwisko) {
      if(npwz == null) {
        throw new InvalidOperationException("Nie podano NPWZ");
      }
      if(imię == null) {
        throw new InvalidOperationException("Nie podano imienia lekarza");
      }
      if(nazwisko == null) {
        throw new InvalidOperationException("Nie podano nazwiska lekarza");
      }
      WriteString(xw, "p1", npwz);
      WriteString(xw, "p2", imię);
      WriteString(xw, "p3", nazwisko);
    }

    private void WriteBlokVIII(XmlWriter xw, DateTime dataBadania, DateTime? dataPodpisu, string uzasadnienieWstecznego, SeriaNumer idAnulowanego, SeriaNumer idPowiązanego, bool? pobytWStacjonarnymZoz, bool niePrzesyłaj, string nipPwdl) {
      xw.WriteStartElement("VIII", NsZla);
      WriteDate(xw, "p1", dataBadania);
      WriteDate(xw, "p2", dataPodpisu);
      WriteString(xw, "p3", uzasadnienieWstecznego);
      WriteSeriaNumer(xw, "p4", idAnulowanego);
      WriteSeriaNumer(xw, "p5", idPowiązanego);
      WriteBool(xw, "p6", pobytWStacjonarnymZoz);
      WriteBool(xw, "p7", niePrzesyłaj);
      WriteString(xw, "p8", nipPwdl);
      xw.WriteEndElement();
    }

    /// <summary>
    /// Writes lower-case true or false, the XML Schema boolean form; null omits the element.
    /// </summary>
    private void WriteBool(XmlWriter xw, string name, bool? b) {
      if(b != null) {
        WriteString(xw, name, b.Value ? "true" : "false");
      }
    }

    private void WriteAnulowanieBlokI(XmlWriter xw, string npwz, string imię, string nazwisko) {
      xw.WriteStartElement("I", NsZla);
      WriteLekarz(xw, npwz, imię, nazwisko);
      xw.WriteEndElement();
    }

    /// <summary>
    /// Validation runs before II is started, so a missing value throws before any of the block is
    /// written; the reason code and text are nested in p2.
    /// </summary>
    private void WriteAnulowanieBlokII(XmlWriter xw, SeriaNumer id, string kodPrzyczyny, string opisPrzyczyny, DateTime dataWystawienia) {
      if(id == null) {
        throw new InvalidOperationException("Nie podano serii i numeru");
      }
      if(kodPrzyczyny == null) {
        throw new InvalidOperationException("Nie podano kodPrzyczyny");
      }
      if(opisPrzyczyny == null) {
        throw new InvalidOperationException("Nie podano opisPrzyczyny");
      }
      xw.WriteStartElement("II", NsZla);
      WriteSeriaNumer(xw, "p1", id);
      xw.WriteStartElement("p2", NsZla);
      WriteString(xw, "p1", kodPrzyczyny);
      WriteString(xw, "p2", opisPrzyczyny);
      xw.WriteEndElement();
      WriteDate(xw, "p3", dataWystawienia);
      xw.WriteEndElement();
    }

  }

}
