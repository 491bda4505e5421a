using System;
using Evdanex.AppStudio.Client.Designer.Views;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Client.Designer
{
	partial class ViewDesigner
	{
        #region [====== EntityType ======]
        /// <summary>
        /// Type of entity.
        /// </summary>
        enum EntityType {
            /// <summary>
            /// Issuer
            /// </summary>
            Issuer,
            /// <summary>
            /// Intermediate
            /// </summary>
            PersonAuthorizedToIssue,
            /// <summary>
            /// Recipient
            /// </summary>
            Recipient,
            /// <summary>
            /// Payer
            /// </summary>
            Payer,
            /// <summary>
            /// Subject person
            /// </summary>
            SubjectPerson,
            /// <summary>
            /// Contractor
            /// </summary>
            Contractor
        }
		#endregion
    }
}
