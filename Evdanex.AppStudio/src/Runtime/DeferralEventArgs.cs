using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Runtime
{
    /// <summary>
    /// Lets event handlers hold back the code that raised the event. Each GetDeferral call adds a
    /// Deferral, and WhenCompleted finishes once every one of them is completed. The list exists
    /// only after the first GetDeferral, so check IsDeferred before reading WhenCompleted.
    /// </summary>
    public class DeferralEventArgs : EventArgs
    {
        List<Deferral> _deferrals;

        public bool Handled { get; set; }

        public Deferral GetDeferral()
        {
            var deferrals = _deferrals;
            if (deferrals == null)
                deferrals = _deferrals = new List<Deferral>();
            var deferral = new Deferral();
            deferrals.Add(deferral);
            return deferral;
        }

        public bool IsDeferred
        {
            get { return _deferrals != null; }
        }

        public Task WhenCompleted
        {
            get { return Task.WhenAll(_deferrals.Select(i => i.WhenCompleted)); }
        }
    }
}
