/*
 * Collects validation result items for one MobileHost, with the Application, MobileObject and
 * MobileObjectProperty context set by the caller. ErrorsCount counts only the items flagged
 * IsError.
 */
namespace Evdanex.AppStudio.Model
{
    using System.Collections.Generic;
    using System.Linq;
    using Runtime;

    public class MobileApplicationValidation
    {
        public MobileHost Host { get; }
        public bool AutoRepair { get; set; }

        public MobileApplication Application { get; set; }
        public MobileObject MobileObject { get; set; }
        public MobileObjectProperty MobileObjectProperty { get; set; }

        public List<MobileApplicationValidationResultItem> Items { get; } = new List<MobileApplicationValidationResultItem>();
        public int ErrorsCount => Items.Count(i => i.IsError);

        public bool IsFullApplicationValidation { get; set; }

        public MobileApplicationValidation(MobileHost mh)
        {
            Host = mh;
        }

        public void AutoRepairAll()
        {
            // Runs the repair actions in list order, skipping items that have no action.
            foreach (var validationItem in Items)
                validationItem.AutoRepairAction?.Invoke();
        }
    }
}
