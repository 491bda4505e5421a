/*
 * Plain container for an e-mail style message. SupportData fills Subject, Body and To and hands it
 * to the host task for sending.
 */
using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Runtime.Model
{
  /// <summary>
  /// The Message class
  /// </summary>
  public class Message
  {
    public string Subject { get; set; }
    public string Body { get; set; }
    public string From { get; set; }
    public string To { get; set; }
    public string CC { get; set; }
    public string BCC { get; set; }
  }
}
