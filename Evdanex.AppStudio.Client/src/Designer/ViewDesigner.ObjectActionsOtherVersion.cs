/*
 * Builds the action-editor sections of a view's property panel by appending headers and action
 * editors, in order, to a StackLayout that the caller supplies. Two helpers do this, and each one
 * fills the same panel through the shared jes instance. Headers take translated titles from
 * jes.MobileHost.Translator. Each editor call is awaited before the next starts, so the controls
 * appear in exactly the order the code lists them.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Layouts;

namespace Evdanex.AppStudio.Client.Designer
{
    public partial class ViewDesigner : CommonDesigner
    {
        /// <summary>
        /// Appends the View, Data and Interactive sections in that order, and forwards
        /// isFilterProperty to every editor except the first.
        /// </summary>
        private async Task AppendBasicActionsAsync(StackLayout p, bool isFilterProperty)
        {
            AppendHeader(p, jes.MobileHost.Translator["Actions.View"], "Header");
            // This is the only editor keyed by a template path built from this.mov and bound to
            // the named "RightTapAction" slot. Its flag arguments also differ from the rest: it
            // passes false where the others pass isFilterProperty, and true in the eighth
            // position.
            await jes.AppendActionEditorAsync(p, jes.DesignedApplication.GetTemplatePath(this.mov), obj.Name, "RightTapAction", false, false, false, true, true);

            //Data ---------------------------------
            AppendHeader(p, jes.MobileHost.Translator["Actions.Data"], "Header");
            // Every Data editor passes false as the fifth argument, while the Interactive group
            // below passes true. That argument is the only difference between the two groups'
            // calls.
            await jes.AppendActionEditorAsync(p, "System.GetData", obj.Name, null, false, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.Deleting", obj.Name, null, false, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.Deleted", obj.Name, null, false, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.Undoing", obj.Name, null, false, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.Undone", obj.Name, null, false, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.BeforeEdit", obj.Name, null, false, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.BeginEdit", obj.Name, null, false, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.CancelEdit", obj.Name, null, false, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.Validating", obj.Name, null, false, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.Saving", obj.Name, null, false, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.Saved", obj.Name, null, false, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.FileUploading", obj.Name, null, false, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.FileOpening", obj.Name, null, false, isFilterProperty, false, false, true);

            //Interactiv ---------------------------------
            AppendHeader(p, jes.MobileHost.Translator["Actions.Interactive"], "Header");
            // "Seen" is the only event name here without the "System." prefix.
            await jes.AppendActionEditorAsync(p, "Seen", obj.Name, null, true, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.View", obj.Name, null, true, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.NavigatingToEdit", obj.Name, null, true, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.NavigatingBack", obj.Name, null, true, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.Edit", obj.Name, null, true, isFilterProperty, false, false, true);
            // "System.Deleting" also appears in the Data group, as does "System.Saved" at 45. The
            // same event name is therefore appended twice, once with false and once with true as
            // the fifth argument.
            await jes.AppendActionEditorAsync(p, "System.Deleting", obj.Name, null, true, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.Delete", obj.Name, null, true, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.Undo", obj.Name, null, true, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.Creating", obj.Name, null, true, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.Creating.Finalize", obj.Name, null, true, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.Canceled", obj.Name, null, true, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.Saved", obj.Name, null, true, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.MoveToDay", obj.Name, null, true, isFilterProperty, false, false, true);
        }

        /// <summary>
        /// Appends the Print and Other sections, then the custom-script settings.
        /// </summary>
        private async Task AppendBasicActionsPrintAndOtherAsync(StackLayout p, bool isFilterProperty)
        {
            AppendHeader(p, jes.MobileHost.Translator["Actions.Print"], "Header");
            // Six print slots, covering header and footer at the left, center and right. Each uses
            // the same argument pattern as the Data group.
            await jes.AppendActionEditorAsync(p, "System.Print.Header.Left", obj.Name, null, false, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.Print.Header.Center", obj.Name, null, false, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.Print.Header.Right", obj.Name, null, false, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.Print.Footer.Left", obj.Name, null, false, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.Print.Footer.Center", obj.Name, null, false, isFilterProperty, false, false, true);
            await jes.AppendActionEditorAsync(p, "System.Print.Footer.Right", obj.Name, null, false, isFilterProperty, false, false, true);

            AppendHeader(p, jes.MobileHost.Translator["Actions.Other"], "Header");
            // The four Other editors pass true as the fifth argument, which is the Interactive
            // group's pattern, as the trailing comments note.
            await jes.AppendActionEditorAsync(p, "System.ObjectListViewModel.Registered", obj.Name, null, true, isFilterProperty, false, false, true);//interactive
            await jes.AppendActionEditorAsync(p, "System.ObjectListViewModel.SelectionChanged", obj.Name, null, true, isFilterProperty, false, false, true);//interactive
            await jes.AppendActionEditorAsync(p, "System.Selected", obj.Name, null, true, isFilterProperty, false, false, true);//interactive
            await jes.AppendActionEditorAsync(p, "System.MediaPlayerChanged", obj.Name, null, true, isFilterProperty, false, false, true);//interactive
            // This call is not awaited, so it runs synchronously after the last editor has been
            // appended. The custom-script settings therefore always end the panel.
            jes.AppendDesignerSettings_CustomScript(p, obj.Name);
        }
    }
}
