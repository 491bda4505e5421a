using Evdanex.AppStudio.Model.Activities;

namespace Evdanex.AppStudio.Runtime.Model
{
  /// <summary>
  /// The MessagePromptSettings class
  /// </summary>
  public class MessagePromptSettings
  {
    /// <summary>
    /// Optional hook letting a caller validate the prompt and react to button presses.
    /// </summary>
    public interface IContext
    {
      bool CheckIsValid();
      void SetButtonClicked(int index);
    }

    /// <summary>
    /// Custom context that is used in Client.MobileHost.SetButtonClicked() method call, if specified.
    /// </summary>
    public IContext Context { get; set; }

    /// <summary>
    /// Message to be displayed near the items.
    /// </summary>
    public string Message { get; set; }

    public ActionItem[] ActionItems { get; set; }

    /// <summary>
    /// With no Context the click is ignored.
    /// </summary>
    public void SetButtonClicked(int index) => Context?.SetButtonClicked(index);

    /// <summary>
    /// With no Context the prompt counts as valid; only an explicit false from the context blocks
    /// it.
    /// </summary>
    internal bool CheckIsValid() => Context?.CheckIsValid() != false;
  }
}
