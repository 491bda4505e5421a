/*
 * Gathers a support request and diagnostic context, then sends it as an e-mail. CreateAsync is the
 * only way to build an instance. It defines an in-memory "System.Support" object with Subject,
 * Type and Message fields plus read-only diagnostic fields, then creates Data from that object and
 * fills in the culture, client, controller, user and application details. FillExceptionAsync can
 * then add exception details, and SendEmail formats every non-empty property into a text body and
 * sends it through the browser host's task. Data exists only after CreateAsync completes, so both
 * of those calls depend on it.
 */
using System;
using System.Net.Mail;
using Evdanex.AppStudio.Model;
using System.Threading.Tasks;
using Evdanex.AppStudio.Net;
using System.Text;

namespace Evdanex.AppStudio.Runtime.Model
{
  /// <summary>
  /// The SupportData class
  /// </summary>
  public class SupportData
  {
    /// <summary>
    /// Source of the translator, the application service and the application details used while
    /// filling Data.
    /// </summary>
    private readonly MobileHost _mh;
    private MobileObject _obj;

    private SupportData(MobileHost mh)
    {
      _mh = mh;
    }

    /// <summary>
    /// The private constructor forces callers through this method, so Data is always initialised
    /// before use.
    /// </summary>
    public static async Task<SupportData> CreateAsync(MobileHost mh)
    {
      var sd = new SupportData(mh);
      await sd.InitializeAsync().ConfigureAwait(false);
      return sd;
    }

    private async Task InitializeAsync()
    {
      // The property names defined here are the same strings later used as keys in Data[...], so
      // renaming one means updating every lookup.
      _obj = new MobileObject { Name = "System.Support" };
      _obj.Properties.Add(new MobileObjectProperty
      {
        Name = "Subject",
        Type = MobileObjectType.Text,
        SerializedDefaultValue = _mh.Translator["!Support.Default.Subject"]
      });
      // nameof(Type) yields "Type", which is the key that SendEmail and FillExceptionAsync use.
      // The default is "Question", and FillExceptionAsync switches it to "Error".
      _obj.Properties.Add(new MobileObjectProperty
      {
        Name = nameof(Type),
        Type = MobileObjectType.Text,
        SerializedDefaultValue = "Question",
        PicklistInfo = new MobileObjectProperty.PicklistMetadata
        {
          Options =
          {
            new PicklistOption { tidDisplayName = "!Support.Type.Question", SerializedValue = "Question" },
            new PicklistOption { tidDisplayName = "!Support.Type.Error", SerializedValue = "Error" },
            new PicklistOption { tidDisplayName = "!Support.Type.Suggestion", SerializedValue = "Suggestion" }
          }
        }
      });
      // nameof(Message) yields "Message", the field that SendEmail prints at the top of the body.
      var pp = new MobileObjectProperty
      {
        Name = nameof(Message),
        Type = MobileObjectType.Text,
        SerializedDefaultValue = _mh.Translator["!Support.Default.Message"]
      };
      pp.TypeInfoAsText.IsMultiline = true;
      _obj.Properties.Add(pp);
      _obj.Properties.Add(new MobileObjectProperty { Name = "ControllerAddress", Type = MobileObjectType.Text });
      _obj.Properties.Add(new MobileObjectProperty { Name = "CultureName", Type = MobileObjectType.Text });
      _obj.Properties.Add(new MobileObjectProperty { Name = "UICultureName", Type = MobileObjectType.Text });
      _obj.Properties.Add(new MobileObjectProperty { Name = "Client.Version", Type = MobileObjectType.Text });
      _obj.Properties.Add(new MobileObjectProperty { Name = "Application.Id", Type = MobileObjectType.Guid });
      _obj.Properties.Add(new MobileObjectProperty { Name = "Application.Name", Type = MobileObjectType.Text });
      _obj.Properties.Add(new MobileObjectProperty { Name = "Application.DisplayName", Type = MobileObjectType.Text });
      _obj.Properties.Add(new MobileObjectProperty { Name = "Application.Version", Type = MobileObjectType.Text });
      _obj.Properties.Add(new MobileObjectProperty { Name = "Application.ModifiedDate", Type = MobileObjectType.DateTime });
      _obj.Properties.Add(new MobileObjectProperty { Name = "Application.UserName", Type = MobileObjectType.Text });
      _obj.Properties.Add(new MobileObjectProperty { Name = "Device.Id", Type = MobileObjectType.Text });
      _obj.Properties.Add(new MobileObjectProperty { Name = "Exception.Id", Type = MobileObjectType.Text });
      _obj.Properties.Add(new MobileObjectProperty { Name = "Exception.Type", Type = MobileObjectType.Text });
      _obj.Properties.Add(new MobileObjectProperty { Name = "Exception.Assertion", Type = MobileObjectType.Text });
      _obj.Properties.Add(new MobileObjectProperty { Name = "Exception.Message", Type = MobileObjectType.Text });
      _obj.Properties.Add(new MobileObjectProperty { Name = "Exception.Details", Type = MobileObjectType.Text });
      // Fills the new Data with environment values straight away.
      await ClearAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Each call replaces Data with a fresh item. Controller and user fields are set only when a
    /// service exists, and application fields only when an application is loaded. Unset fields
    /// serialise empty, so SendEmail leaves them out.
    /// </summary>
    private async Task ClearAsync()
    {
      var service = _mh.ApplicationService;
      Data = await _obj.CreateDataItemAsync(true, ApplicationService.Browser.MobileHost).ConfigureAwait(false);
      await Data["CultureName", false].SetValueAsync(Translator.CurrentCultureName).ConfigureAwait(false);
      await Data["UICultureName", false].SetValueAsync(Translator.CurrentUICultureName).ConfigureAwait(false);
      await Data["Client.Version", false].SetValueAsync(ServiceClient.Version.ToString()).ConfigureAwait(false);
      if(service != null)
      {
        await Data["ControllerAddress", false].SetValueAsync(service.ControllerAddress).ConfigureAwait(false);
        if(service.CurrentUserName != null)
          await Data["Application.UserName", false].SetValueAsync(service.CurrentUserName).ConfigureAwait(false);
      }
      var app = _mh.Application;
      if(app != null)
      {
        await Data["Application.Id", false].SetValueAsync(app.Id).ConfigureAwait(false);
        await Data["Application.Name", false].SetValueAsync(app.Name).ConfigureAwait(false);
        // The display name is stored translated rather than as the raw tid key.
        await Data["Application.DisplayName", false].SetValueAsync(_mh.Translator[app.tidDisplayName]).ConfigureAwait(false);
        await Data["Application.ModifiedDate", false].SetValueAsync(app.ModifiedDate).ConfigureAwait(false);
        await Data["Application.Version", false].SetValueAsync(app.Version?.ToString()).ConfigureAwait(false);
      }
    }

    /// <summary>
    /// Must run after CreateAsync. It overrides Type with "Error" and sets Exception.Assertion only
    /// for assertion errors.
    /// </summary>
    public async Task FillExceptionAsync(MobileException me)
    {
      await Data["Type", false].SetValueAsync("Error").ConfigureAwait(false);
      await Data["Exception.Id", false].SetValueAsync(me.Id).ConfigureAwait(false);
      await Data["Exception.Type", false].SetValueAsync(me.Type.ToString()).ConfigureAwait(false);
      if(me.Type == MobileExceptionType.AssertionError)
        await Data["Exception.Assertion", false].SetValueAsync(me.Assertion.ToString()).ConfigureAwait(false);
      await Data["Exception.Message", false].SetValueAsync(me.Message).ConfigureAwait(false);
      await Data["Device.Id", false].SetValueAsync(MobileHost.Configuration.DeviceId).ConfigureAwait(false);
      await Data["Exception.Details", false].SetValueAsync(me.Details).ConfigureAwait(false);
    }
    public string Message { get; set; }
    public DataItem Data { get; set; }

    /// <summary>
    /// Being async void, the caller cannot await completion or see a failure, and every exception
    /// is swallowed below.
    /// </summary>
    public async void SendEmail()
    {
      try
      {
        var type = await Data.GetStringAsync(nameof(Type)).ConfigureAwait(false);
        var sb = new StringBuilder();
        sb.AppendLine("Message:");
        sb.AppendLine();
        sb.AppendLine(await Data.GetStringAsync(nameof(Message)).ConfigureAwait(false));
        sb.AppendLine();
        // The loop lists all properties, Subject, Type and Message included, so the message text
        // appears both at the top and again in this list.
        foreach(DataItemProperty prop in Data.Properties)
        {
          var value = await prop.GetSerializedValueAsync().ConfigureAwait(false);
          if(!string.IsNullOrEmpty(value))
          {
            // Indents continuation lines under the property name. For example, "a\nb" becomes "a\n
            // b".
            value = value?.Replace("\n", "\n    ");
            sb.Append(prop.Metadata.Name).Append(": ").AppendLine(value);
          }
        }
        // Falls back to a fixed address when there is no application or its SupportEmail is empty.
        var eMail = _mh?.Application?.SupportEmail;
        if(string.IsNullOrEmpty(eMail))
          eMail = "support@helpdesk.example";
        // Sends through the static browser host's task, not through _mh.
        var host = ApplicationService.Browser.MobileHost;
        var pt = host.Task;
        // The subject gets the type appended. For example, "Crash" with type "Error" becomes
        // "Crash [Error]".
        await pt.SendMessageAsync(new Message
        {
          Subject = await Data.GetStringAsync("Subject").ConfigureAwait(false) + " [" + type + "]",
          Body = sb.ToString(),
          To = eMail
        }).ConfigureAwait(false);
      }
      catch { /* Too late to rescue anyway */}
    }
  }
}
