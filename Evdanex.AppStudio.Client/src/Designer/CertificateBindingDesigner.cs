/*
 * Edits which properties of a mobile object feed its certificate binding, on top of the generic
 * configuration designer. The binding exists only while IsConfigured is true, and the content
 * builder reads it back from the object to add one picker per binding field.
 */
using System.Collections.Generic;
using System.Linq;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Client.Designer
{
  internal class CertificateBindingDesigner : GenericConfigurationDesigner<MobileObject>
  {
    public CertificateBindingDesigner(MobileHost mh) : base(mh, mh.Translator["Certificate.Binding.Create"], mh.Translator["Certificate.Binding.Delete"]) {}

    protected override bool IsConfigured
    {
      get { return ConfigurationObject.CertificateBinding != null; }
      // Assigning true always installs a fresh empty binding, so setting it again while already
      // configured discards the chosen mappings; false removes the binding entirely.
      set { ConfigurationObject.CertificateBinding = value ? new CertificateBinding() : null; }
    }

    protected override void BuildBinding_Content(MobileObject obj, StackLayout sp)
    {
      CertificateBinding binding = obj.CertificateBinding;

      // Each list holds the names of the object's properties of matching type; if none match, that
      // list is empty and its pickers offer no choices.
      List<string> stringProps = obj.Properties.Where(prop => (prop.Type == MobileObjectType.Text)).Select(prop => prop.Name).ToList();
      // Both DateTime and DateTimeOffset properties qualify as date sources.
      List<string> dateProps = obj.Properties.Where(prop => (prop.Type == MobileObjectType.DateTime || prop.Type == MobileObjectType.DateTimeOffset)).Select(prop => prop.Name).ToList();
      List<string> byteArrayProps = obj.Properties.Where(prop => (prop.Type == MobileObjectType.Binary)).Select(prop => prop.Name).ToList();

      // Each binding field is offered only type-compatible properties: binary ones for Content,
      // date ones for NotBefore and NotAfter, and text ones for the rest.
      AppendPickerEditor(sp, binding, "Content", byteArrayProps, "Certificate", false, null, null, true);
      AppendPickerEditor(sp, binding, "Password", stringProps, "CertificatePassword", false, null, null, true);
      AppendPickerEditor(sp, binding, "FriendlyName", stringProps, "Name", false, null, null, true);
      AppendPickerEditor(sp, binding, "Subject", stringProps, "!Subject", false, null, null, true);
      AppendPickerEditor(sp, binding, "Issuer", stringProps, "!Issuer", false, null, null, true);
      AppendPickerEditor(sp, binding, "NotBefore", dateProps, "!EffectiveDate", false, null, null, true);
      AppendPickerEditor(sp, binding, "NotAfter", dateProps, "!ExpirationDate", false, null, null, true);
      AppendPickerEditor(sp, binding, "Thumbprint", stringProps, "!Thumbprint", false, null, null, true);
      AppendPickerEditor(sp, binding, "KeyAlias", stringProps, "KeyAlias", false, null, null, true);
      AppendPickerEditor(sp, binding, "KeyPassword", stringProps, "KeyPassword", false, null, null, true);
    }
  }
}
