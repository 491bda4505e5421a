/*
 * Parses scanned barcode text into a content type plus a key/value table, and exposes typed
 * readers for Wi-Fi, mail, URL, SMS, phone, geolocation, contact and calendar payloads. Assigning
 * Text runs Parse, which refills both ContentType and the shared _data dictionary. Each reader
 * then either looks a key up in _data or slices Text after its scheme prefix. Format is stored on
 * its own and parsing never touches it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Ical.Net.DataTypes;

namespace Evdanex.AppStudio.Runtime.Model
{
	[DebuggerDisplay("{Text}")]
	public class Barcode
	{
		#region Parsing

		public string Text
		{
			get { return _text; }
			// Assigning the same string again does nothing; any other value, null included,
			// reparses at once, so ContentType and the key table follow each new Text.
			set
			{
				if (_text == value)
					return;

				_text = value;

				Parse();
			}
		}

		string _text;

		public BarcodeFormat Format { get; set; }

		public string ContentType { get; set; }

		readonly Dictionary<string, string> _data = new Dictionary<string, string>();

		/// <summary>
		/// The text before the first colon becomes ContentType, and the rest is scanned one
		/// character at a time: a colon ends a key, and a semicolon or line break ends its value.
		/// For example, "WIFI:S:Home;P:abc;;" gives ContentType WIFI, S=Home and P=abc; the final
		/// empty segment is dropped because no key is pending.
		/// </summary>
		void Parse()
		{
			_data.Clear();

			var t = Text;
			var i = t?.IndexOf(":") ?? -1;

			if (i >= 0)
			{
				string key = null;
				var block = false;

				ContentType = t.Substring(0, i);

				// Block payloads restart the scan at index 0, so BEGIN itself is read as a key.
				// Their semicolons stay inside keys, which keeps names like DTSTART;VALUE=DATE
				// whole.
				if (ContentType == "BEGIN")
				{
					block = true;
					i = -1;
				}

				var sb = new StringBuilder();
				// A key ends only when none is pending, and a value is stored only when a key is
				// pending, so text with no key before it is discarded; both paths empty the
				// buffer.
				Action<bool> OnTerminate = isKey =>
				{
					if (isKey)
						key = sb.ToString();
					else if (key != null)
					{
						_data[key] = sb.ToString();
						key = null;
					}

					sb.Clear();
				};

				var quoted = false;

				for (var j = i + 1; j < t.Length; j++)
				{
					var c = t[j];

					switch (c)
					{
						// A backslash is dropped and makes the next character literal, so an
						// escaped colon or semicolon goes into the buffer instead of ending a
						// token; a doubled backslash yields one.
						case '\\':
							if (quoted)
								break;

							quoted = true;
							continue;
						case ':':
							// Once a key is pending, further colons belong to the value, which
							// keeps values such as URLs intact.
							if (quoted || key != null)
								break;

							OnTerminate(true);
							continue;
						case ';':
							if (quoted || block)
								break;

							OnTerminate(false);
							continue;
						case '\n':
						case '\r':
							OnTerminate(false);
							continue;
					}

					sb.Append(c);
					quoted = false;
				}

				OnTerminate(false);

				// Only a matching pair, such as BEGIN:VCARD with END:VCARD, upgrades ContentType
				// to "BEGIN:VCARD"; otherwise it stays plain BEGIN.
				if (block && _data.ContainsKey("BEGIN") && _data.ContainsKey("END") && _data["BEGIN"] == _data["END"])
					ContentType = "BEGIN:" + _data["BEGIN"];
			}
			else
				ContentType = null;
		}

		public bool IsQRCode => Format == BarcodeFormat.QR_CODE;

		#endregion

		string GetText(string n)
		{
			_data.TryGetValue(n, out var v);
			return v;
		}

		/// <summary>
		/// Accepts true or false in any letter case through bool.TryParse, plus 0 and 1; a missing
		/// key or any other text returns def.
		/// </summary>
		bool GetBoolean(string n, bool def)
		{
			var v = GetText(n);

			if (v == null)
				return def;

			if (bool.TryParse(v, out var result))
				return result;

			switch (v)
			{
				case "0": return false;
				case "1": return true;

				default: return def;
			}
		}

		#region Wi-Fi

		public bool IsWiFi => ContentType == "WIFI";

		public string WiFi_SSID => GetText("S");

		public string WiFi_Password => GetText("P");

		public string WiFi_NetworkType => GetText("T");

		public bool WiFi_Hidden => GetBoolean("H", false);

		#endregion

		#region Email

		const string ContentTypeEmail = "mailto";

		public bool IsEmail => ContentType == ContentTypeEmail;

		public string Email_Address
		{
			get
			{
				if (!IsEmail)
					return null;

				return Text.Substring(ContentTypeEmail.Length + 1);
			}
		}

		#endregion

		#region Url

		public bool IsUrl => ContentType?.ToUpper() == "HTTP" || ContentType?.ToUpper() == "HTTPS";

		public string Url_Address
		{
			get
			{
				if (!IsUrl)
					return null;

				return Text;
			}
		}

		#endregion

		#region Sms

		const string ContentTypeSms = "smsto";

		public bool IsSms => ContentType == ContentTypeSms;

		public string Sms_PhoneNumber
		{
			get
			{
				if (!IsSms)
					return null;

				// The text after "smsto:" is split at its first colon; if there is no message, the
				// whole remainder is the number.
				return Text.Substring(ContentTypeSms.Length + 1).Split(':').First();
			}
		}

		public string Sms_Message
		{
			get
			{
				if (!IsSms)
					return null;

				var s = Text.Substring(ContentTypeSms.Length + 1);
				var i = s.IndexOf(':');

				if (i < 0)
					return null;

				return s.Substring(i + 1);
			}
		}

		#endregion

		#region Phone

		const string ContentTypePhone = "tel";

		public bool IsPhone => ContentType == ContentTypePhone;

		public string Phone_Number
		{
			get
			{
				if (!IsPhone)
					return null;

				return Text.Substring(ContentTypePhone.Length + 1);
			}
		}

		#endregion

		#region Geolocation

		const string ContentTypeGeolocation = "geo";

		public bool IsGeolocation => ContentType == ContentTypeGeolocation;

		public double Geolocation_Latitude
		{
			get
			{
				if (!IsGeolocation)
					return double.NaN;

				// Keeps the part before any question mark, then the text before the first comma,
				// parsed with invariant culture so the decimal separator is a dot; for example,
				// geo:52.1,4.3?q=x gives 52.1.
				return double.Parse(Text.Substring(ContentTypeGeolocation.Length + 1).Split('?').First().Split(',').First(), CultureInfo.InvariantCulture);
			}
		}

		public double Geolocation_Longitude
		{
			get
			{
				if (!IsGeolocation)
					return double.NaN;

				return double.Parse(Text.Substring(ContentTypeGeolocation.Length + 1).Split('?').First().Split(',').Skip(1).First(), CultureInfo.InvariantCulture);
			}
		}

		public string Geolocation_Query
		{
			get
			{
				if (!IsGeolocation)
					return null;

				var s = Text.Substring(ContentTypeGeolocation.Length + 1);
				var i = s.IndexOf("?q=");

				if (i < 0)
					return null;

				return s.Substring(i + 3);
			}
		}

		#endregion

		#region Contact

		public bool IsContact => ContentType == "BEGIN:VCARD" || ContentType == "MECARD";

		public string Contact_Name => GetText("N");

		public string Contact_Company => GetText("ORG");

		public string Contact_Title => GetText("TITLE");

		public string Contact_PhoneNumber => GetText("TEL");

		public string Contact_Email => GetText("EMAIL");

		public string Contact_Address => GetText("ADR");

		public string Contact_Website => GetText("URL");

		public string Contact_Note => GetText("NOTE");

		#endregion

		#region CalendarEvent

		public bool IsCalendarEvent => ContentType == "BEGIN:VEVENT";

		public string CalendarEvent_Title => GetText("SUMMARY");

		public string CalendarEvent_Location => GetText("LOCATION");

		public string CalendarEvent_Description => GetText("DESCRIPTION");

		public DateTime CalendarEvent_Start => GetDateTime("DTSTART");

		public DateTime CalendarEvent_End => GetDateTime("DTEND");

		public bool CalendarEvent_IsAllDay => GetText("DTSTART;VALUE=DATE") != null;

		/// <summary>
		/// Tries the plain key first, then the key with ;VALUE=DATE appended for date-only values,
		/// and returns default(DateTime) when neither holds text; any text found is parsed by
		/// Ical.Net's CalDateTime.
		/// </summary>
		DateTime GetDateTime(string n)
		{
			var v = GetText(n);

			if (string.IsNullOrWhiteSpace(v))
				v = GetText(n + ";VALUE=DATE");

			if (string.IsNullOrWhiteSpace(v))
				return default(DateTime);

			var cdt = new CalDateTime(v);

			return cdt.Value;
		}

		#endregion
	}
}
