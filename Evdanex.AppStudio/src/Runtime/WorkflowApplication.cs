/*
 * Runs one activity workflow against a mobile host. RunAsync builds a fresh ActivityContext
 * carrying the host, the optional change context and the given parameters, then returns whatever
 * the root activity's ExecuteAsync yields.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;

namespace Evdanex.AppStudio.Runtime
{
    public class WorkflowApplication
    {
        private readonly MobileHost _mh;

        /// <summary>
        /// Shared by all instances; when false, RunAsync throws InvalidOperationException.
        /// </summary>
        public static bool IsEnabled { get; set; } = true;

        public WorkflowApplication(MobileHost mh, Activity workflowDefinition)
        {
            this._mh = mh;
            this._workflowDefinition = workflowDefinition;
        }

        private readonly Activity _workflowDefinition;

        public async Task<object> RunAsync(Dictionary<string, object> parameters = null, DataItemProperty.ChangeContext changeContext = null)
        {
            // A missing definition returns null before the IsEnabled check is made.
            if (this._workflowDefinition == null)
                return null;

            if (!IsEnabled)
                throw new System.InvalidOperationException("Workflow execution is disabled.");

            var ac = new ActivityContext() {MobileHost = this._mh, ChangeContext = changeContext};

            if (parameters != null)
            {
                foreach (var k in parameters.Keys)
                    ac.SetValue(k, parameters[k]);
            }

            return await this._workflowDefinition.ExecuteAsync(ac).ConfigureAwait(false);
        }
    }
}
