using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime.Model;

namespace Evdanex.AppStudio.Platform.Extensions
{
  internal partial class UserExperience
  {
    /// <summary>
    /// Hands the message to the phone's mail app as a mailto: link (to, cc, bcc, subject and
    /// body), which the user sends from their own account. The phone sends through no server of
    /// its own, so the server configuration is not read.
    /// </summary>
    public Task SendMessageAsync(Message message, EmailServerConfiguration serverConfiguration = null)
    {
      var query = new List<string>();
      void Add(string name, string value)
      {
        if (!string.IsNullOrEmpty(value))
          query.Add(name + "=" + Uri.EscapeDataString(value));
      }
      Add("cc", message.CC);
      Add("bcc", message.BCC);
      Add("subject", message.Subject);
      Add("body", message.Body);
      var uri = "mailto:" + message.To?.Trim();
      if (query.Count > 0)
        uri += "?" + string.Join("&", query);
      OpenUri(new Uri(uri));
      return Task.CompletedTask;
    }
  }
}
