/*
 * Adds field lookup and display settings to PdfSharp AcroForm documents. GetField finds a field by
 * name; for text fields (/FT /Tx) it wraps the field dictionary in FormField, whose Text reads and
 * writes the /V entry directly, while other field types come from the form's own indexer.
 * SetFormValuesVisible sets /NeedAppearances so that viewers render the stored values.
 */
using System.Diagnostics;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Advanced;

namespace Evdanex.AppStudio.Extensions.Text
{
    public static class PdfSharpExtension
    {
        public class FormField : PdfAcroField
        {
            readonly string _fieldType;

            public FormField(PdfDictionary dict) : base(dict)
            {
                dict.Elements.TryGetString("/FT", out _fieldType);
            }

            /// <summary>
            /// Declared with new, so this accessor is used only when the field is typed as
            /// FormField; through a PdfAcroField reference the base member applies.
            /// </summary>
            public new string Text
            {
                get
                {
                    return Elements.GetString("/V");
                }
                set
                {
                    Elements.SetString("/V", value);
                }
            }
        }

        public static PdfAcroField GetField(this PdfDocument doc, string name)
        {
            var fields = doc.AcroForm.Fields;

            for (int i = 0; i < fields.Names.Length; i++)
            {
                if (fields.Names[i] != name) continue;
                // Relies on Names and the field array sharing indexes, so the i-th array entry is
                // the dictionary for the matching name. The first match wins, and null is returned
                // when no name matches.
                var dict = (PdfDictionary)((PdfReference)((PdfArray)fields).Elements.Items[i]).Value;
                dict.Elements.TryGetString("/FT", out var fieldType);
                if (fieldType == "/Tx") return new FormField(dict);
                return fields[name];
            }

            return null;
        }

        public static void SetFormValuesVisible(this PdfDocument doc)
        {
            doc.AcroForm.Elements["/NeedAppearances"] = new PdfBoolean(true);
        }

        [Conditional("DEBUG")]
        public static void Test()
        {

        }
    }
}
