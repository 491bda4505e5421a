using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.Serialization;
using Evdanex.AppStudio.Client.Designer.Views.Activities;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Evdanex.AppStudio.Client.Designer.Views
{
	/// <summary>
	/// Action design box.
	/// </summary>
	public partial class ActionDesignBox : ContentView
	{
		/// <summary>
		/// The mobile host.
		/// </summary>
		private readonly MobileHost _mh;
		/// <summary>
		/// Ali je interaktiven.
		/// </summary>
		private readonly bool _isInteractive;
		/// <summary>
		/// Properties.
		/// </summary>
		private readonly IList<MobileObjectProperty> _props;
		/// <summary>
		/// Activity editor.
		/// </summary>
		private readonly ActivityEditor _activityEditor;

        /// <summary>
        /// On content changed.
        /// </summary>
        public Action OnContentChanged;
        #region [====== Action ======]
        /// <summary>
        /// Get action.
        /// </summary>
        public string Action { get { return _activityEditor.GetAction(); } }
        #endregion
		#region [====== ActionDesignBox ======]
		/// <summary>
		/// Initializes a new instance of the <see cref="Evdanex.AppStudio.Client.Designer.Views.ActionDesignBox"/> class.
		/// </summary>
		/// <param name="mh">Mobile host.</param>
		/// <param name="props">Properties.</param>
		/// <param name="isInteractive">Ali je interaktiven.</param>
		/// <param name="action">Action.</param>
		/// <param name="variables">Variables.</param>
		/// <param name="actionName">Action name.</param>
		/// <param name="actionDescription">Action description.</param>
		public ActionDesignBox(MobileHost mh, IList<MobileObjectProperty> props, bool isInteractive,
			string action, List<ActivityVariableInfo> variables, string actionName, string actionDescription)
		{
			// Blank or whitespace-only action text is turned into null, so the editor is never
			// given an empty flow to parse and starts from nothing instead.
			if (String.IsNullOrWhiteSpace(action)) action = null;

			_mh = mh;
			_props = props;
			_isInteractive = isInteractive;

            // The editor is built after the fields are set, since it is given the stored host.
            _activityEditor = ActivityEditor.Create(_mh, action, variables, actionName, actionDescription);
            // Each save raises OnContentChanged; the null-conditional call lets the box run with
            // no listener attached, and the delegate is read at save time, so a handler set after
            // construction still fires.
            _activityEditor.SaveChanges += (s, e) => { OnContentChanged?.Invoke(); };


            // Scrolling both ways lets a flow wider or taller than the box stay reachable.
            var scrollView = new ScrollView
            {
                Orientation = ScrollOrientation.Both,
                Content = _activityEditor
            };
			Content = scrollView;
		}
        #endregion
	}
}
