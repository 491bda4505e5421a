/*
 * Runs a menu item's workflow against the data items gathered in Items. With EnabledForEach, the
 * action is wrapped in an Iterator that walks the "selectedItems" variable and reports progress.
 * With EnabledForAll, the action runs once. Both paths start a single WorkflowApplication with
 * "di" bound to the first item and "selectedItems" bound to the whole list.
 */
using System;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using System.Collections.Generic;
using Evdanex.AppStudio.Model.Activities;
using System.Linq;

namespace Evdanex.AppStudio.Runtime.Model
{
  /// <summary>
  /// The MultipleActionItem class
  /// </summary>
  public class MultipleActionItem
  {
    private readonly List<DataItem> _items = new List<DataItem>();

    public List<DataItem> Items => _items;

    public ActionItem ActionItem { get; set; }

    public MobileMenuItem MenuItem { get; }

    public string Status { get; set; }

    public MultipleActionItem(MobileMenuItem mi)
    {
      // Rejects a null menu item, because RunAsync reads its Action and MultipleMode.
      MenuItem = mi ?? throw new ArgumentNullException(nameof(mi));
    }

    Activity CreateIterator(Activity action)
    {
      var iterator = new Iterator { Name = "di" };
      // "selectedItems" must match the variable key set in RunAsync.
      iterator.AddItem("Source", "selectedItems");
      iterator.AddItem("Activities", action);
      // Status is captured when the iterator is built, so it must be set before RunAsync is
      // called.
      iterator.AddItem("Host.Progress.Status", Status);
      iterator.AddItem("Host.Progress.Value", "0");
      iterator.AddItem("Host.Progress.Value.Span", "100");
      return iterator;
    }

    /// <summary>
    /// Executes selected menu item workflow against selected items.
    /// </summary>
    /// <param name="variables">Dictionary of custom variables that is initialized before the workflow is executed.
    /// Dictionary can containt references of undefined variables.</param>
    public async Task RunAsync(MobileHost mh, Dictionary<string, object> variables = null)
    {
      var action = Activity.Create(MenuItem.Action);
      switch(MenuItem.MultipleMode)
      {
        case MobileMenuItem.MultipleModeEnum.EnabledForEach:
          action = CreateIterator(action);
          // Falls through, so the wrapped iterator runs with the same variable set as the
          // all-at-once case.
          goto case MobileMenuItem.MultipleModeEnum.EnabledForAll;

        case MobileMenuItem.MultipleModeEnum.EnabledForAll:
          // Copies the caller's dictionary so it is not changed. "di" and "selectedItems"
          // overwrite any entries the caller gave under those keys.
          var vars = variables != null
              ? new Dictionary<string, object>(variables)
              : new Dictionary<string, object>();
          // First() throws InvalidOperationException when Items is empty, so at least one item is
          // required.
          vars["di"] = _items.First();
          vars["selectedItems"] = _items;
          var wfApp = new WorkflowApplication(mh, action);
          await wfApp.RunAsync(vars).ConfigureAwait(false);
          break;

        default:
          throw new ArgumentOutOfRangeException($@"MenuItem.MultipleMode='{MenuItem.MultipleMode}' not allowed");
      }
    }
  }
}
