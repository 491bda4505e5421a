/*
 * Builds a XAML RichTextBox fragment as text by writing through an XmlWriter into a StringBuilder.
 * The constructor opens RichTextBox, declares the Client namespace and opens the first Paragraph.
 * The Append methods add inline elements to the open paragraph, and AppendParagraph closes it and
 * opens the next one. ToString disposes the writer, which ends the still-open elements, and
 * returns the markup, so no appends may follow it.
 */
using System;
using System.Text;
using System.Xml;

namespace Evdanex.AppStudio.Extensions.Text
{
    public class RichTextBuilder : IDisposable
    {
        StringBuilder sbXaml;
        XmlWriter xwXaml;
        private bool isDisposed;
        string nsClient = "clr-namespace:Evdanex.AppStudio.Client;assembly=Evdanex.AppStudio.Client";

        public RichTextBuilder()
        {
            sbXaml = new StringBuilder();
            xwXaml = XmlWriter.Create(sbXaml, new XmlWriterSettings() { OmitXmlDeclaration = true });
            xwXaml.WriteStartElement("RichTextBox");
            // Maps the prefix Client to nsClient, so attributes written in that namespace, such as
            // Translator.Id, come out as Client:Translator.Id.
            xwXaml.WriteAttributeString("xmlns", "Client", null, nsClient);
            xwXaml.WriteStartElement("Paragraph");
        }

        public void AppendRunText(string Text, string FontStyle = null, string FontSize = null)
        {
            xwXaml.WriteStartElement("Run");
            if (FontStyle != null) xwXaml.WriteAttributeString("FontStyle", FontStyle);
            if (FontSize != null) xwXaml.WriteAttributeString("FontSize", FontSize);
            xwXaml.WriteAttributeString("Text", Text);
            xwXaml.WriteEndElement();
        }

        public void AppendTranslatedRunText(string Text, string FontStyle = null, string FontSize = null)
        {
            xwXaml.WriteStartElement("Run");
            if (FontStyle != null) xwXaml.WriteAttributeString("FontStyle", FontStyle);
            if (FontSize != null) xwXaml.WriteAttributeString("FontSize", FontSize);
            // Stores Text as a Translator.Id attribute in the Client namespace instead of as Text,
            // so the run carries a key rather than literal text.
            xwXaml.WriteAttributeString("Translator.Id", nsClient, Text);
            xwXaml.WriteEndElement();
        }

        public void AppendNavigateUri(string name, string uri)
        {
            // The button is wrapped in InlineUIContainer because a control can only sit among a
            // paragraph's inlines inside such a container.
            xwXaml.WriteStartElement("InlineUIContainer");
            xwXaml.WriteStartElement("HyperlinkButton");
            xwXaml.WriteAttributeString("NavigateUri", uri);
            xwXaml.WriteAttributeString("Content", name);
            xwXaml.WriteEndElement();
            xwXaml.WriteEndElement();
        }

        public void AppendParagraph()
        {
            xwXaml.WriteEndElement();
            xwXaml.WriteStartElement("Paragraph");
        }

        private void Dispose(bool disposing)
        {
            // The flag makes repeat calls, such as Dispose after ToString, do nothing, so the
            // writer is disposed only once.
            if (!this.isDisposed)
            {
                this.isDisposed = true;
                IDisposable dWrite = xwXaml;
                if (dWrite != null)
                    dWrite.Dispose();
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }

        public override string ToString()
        {
            // Disposing here flushes the writer and closes the open Paragraph and RichTextBox. A
            // second ToString returns the same text, because the repeated Dispose is skipped.
            Dispose(true);
            return sbXaml.ToString();
        }
    }
}
