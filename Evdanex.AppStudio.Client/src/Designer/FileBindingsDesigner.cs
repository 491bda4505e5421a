/*
 * Builds the designer panel for a single file binding of a mobile object, working on the object's
 * FileBindings through the TabBindingsDesigner base. GetId and CreateBinding tell the base how to
 * identify and create bindings. BuildPanel stacks editors vertically: content type and data
 * source, file name parts, read-only and required flags, and storage path settings. It adds
 * pickers that map binding fields to the object's properties filtered by type, a thumbnail section
 * that rebuilds itself when the chosen thumbnail property changes, and a horizontal row of history
 * event editors. Picker choices come from MobileObject.Properties at build time, so they reflect
 * the properties as they were when the panel was built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;
using Border = Evdanex.AppStudio.Client.Views.Border;
using Label = Evdanex.AppStudio.Client.Views.Label;

namespace Evdanex.AppStudio.Client.Designer {
    internal class FileBindingsDesigner : TabBindingsDesigner<FileBinding> {
        public FileBindingsDesigner(MobileHost mh, MobileObject obj) : base(mh, obj) {
            Bindings = obj.FileBindings;
            DefaultId = "Default";
        }

        protected override string GetId(FileBinding binding) {
            return binding.Id;
        }

        /// <summary>
        /// Only Id is filled, so every other setting of a new binding keeps its FileBinding
        /// default.
        /// </summary>
        protected override FileBinding CreateBinding(string id) {
            return new FileBinding() { Id = id };
        }

        protected override View BuildPanel(FileBinding binding) {
            // The permission name is built from the binding id; for example, id "Default" gives
            // "DiscardCheckOut.OtherUser:Default". It is set to true on the object every time this
            // panel is built, not only when the binding is created.
            string checkoutSpecialPermissionName = "DiscardCheckOut.OtherUser:" + binding.Id;
            MobileObject.SetSpecialPermission(checkoutSpecialPermissionName, true);

            StackLayout spMain;
            spMain = new StackLayout() {
                Orientation = StackOrientation.Vertical
            };

            AppendParameterEditor(spMain, binding.ContentType, MobileObject.Name, "ContentType", ContentTypeInfo.KnownNames);

            List<string> lDataSources;
            // The data source choices are the ids of the other data sources plus the main one,
            // with nulls dropped, duplicates merged and the result sorted. For example, other ids
            // "B", "A", "B" and main "A" give "A", "B".
            lDataSources = DesignedApplication.OtherDataSources.Select(ds => ds.Id).ToList();
            lDataSources.Add(DesignedApplication.DataSource.Id);
            lDataSources.RemoveAll(ds => ds == null);
            lDataSources = lDataSources.Distinct().ToList();
            lDataSources.Sort();
            AppendParameterEditor(spMain, binding.DataSourceId, MobileObject.Name, "DataSource", lDataSources);

            AppendParameterEditor(spMain, binding.FileName, MobileObject.Name, "Property.FileName");
            AppendParameterEditor(spMain, binding.FileNameWithoutExtension, MobileObject.Name, "Property.FileNameWithoutExtension");
            AppendParameterEditor(spMain, binding.FileExtension, MobileObject.Name, "Property.FileExtension");
            // IsReadOnly is a parameter editor limited to the two choices "0" and "1".
            AppendParameterEditor(spMain, binding.IsReadOnly, MobileObject.Name, "Property.ViewItem.IsReadOnly", new List<string>() { "0", "1" });
            AppendBooleanEditor(spMain, binding, nameof(binding.IsRequired), "File.IsRequired");

            AppendTextEditor(spMain, binding, nameof(binding.RootPath), "File.RootPath", false, null, false, false, true);
            List<string> lProperties;
            List<string> lStringProperties;

            // These are the text properties, sorted by name, and the list is reused below for both
            // the Path and AntiVirusMessage pickers. Path is the only picker here marked
            // mandatory.
            lStringProperties = MobileObject.Properties.Where(p => p.Type == MobileObjectType.Text).Select(p => p.Name).OrderBy(p => p).ToList();
            AppendPickerEditor(spMain, binding, nameof(binding.Path), lStringProperties, "File.Path", isMandatory: true);

            AppendParameterEditor(spMain, binding.DefaultPath, MobileObject.Name, "File.DefaultPath");

            List<string> lConflictSuffixes;

            // A fixed set of three suffix patterns is offered as the only choices for
            // ConflictSuffix.
            lConflictSuffixes = new List<string>() { ".?", "_?", " (?)" };
            AppendPickerEditor(spMain, binding, nameof(binding.ConflictSuffix), lConflictSuffixes, "File.ConflictSuffix");

            // Only non-persistent properties can hold the local modified date, and only integer
            // properties can hold the file size. lProperties is reassigned before each picker that
            // uses it.
            lProperties = MobileObject.Properties.Where(p => p.IsPersistent == false).Select(p => p.Name).OrderBy(p => p).ToList();
            AppendPickerEditor(spMain, binding, nameof(binding.LocalModifiedDate), lProperties, "File.LocalModifiedDate");

            lProperties = MobileObject.Properties.Where(p => p.IsIntegerNumber).Select(p => p.Name).OrderBy(p => p).ToList();
            AppendPickerEditor(spMain, binding, nameof(binding.FileSize), lProperties, "File.FileSize");

            StackLayout spThumbnail;
            spThumbnail = new StackLayout() {
                Orientation = StackOrientation.Vertical
            };

            // Rebuilds the thumbnail options in place. It clears spThumbnail, then adds width,
            // height and binary parameter editors only when Thumbnail names an existing property
            // with binary type info. An empty or unknown name leaves the section empty. It runs
            // once here and again on every change of the Thumbnail picker, so the options follow
            // the chosen property.
            void BuilSpThumbnail() {
                spThumbnail.Children.Clear();

                MobileObjectProperty mobileObjectProperty;
                mobileObjectProperty = MobileObject.GetProperty(binding.Thumbnail, false);
                if (mobileObjectProperty?.TypeInfoAsBinary == null) { return; }

                AppendNumericIntegerEditor(spThumbnail, binding, nameof(binding.ThumbnailWidth), "Property.ViewItem.Width", true);
                AppendNumericIntegerEditor(spThumbnail, binding, nameof(binding.ThumbnailHeight), "Property.ViewItem.Height", true);
                AppendBinaryParametersEditor(spThumbnail, mobileObjectProperty.TypeInfoAsBinary, MobileObject.Name);
            }

            BuilSpThumbnail();

            lProperties = MobileObject.Properties.Where(p => p.Type == MobileObjectType.Binary).Select(p => p.Name).OrderBy(p => p).ToList();
            AppendPickerEditor(spMain, binding, nameof(binding.Thumbnail), lProperties, "File.Thumbnail", onChange: o => BuilSpThumbnail());
            // The thumbnail section goes right after its picker and is indented under it.
            spMain.Children.Add(CommonDesigner.CreateViewIndent(spThumbnail));

            lProperties = MobileObject.Properties.Where(p => p.Type == MobileObjectType.Boolean).Select(p => p.Name).OrderBy(p => p).ToList();
            AppendPickerEditor(spMain, binding, nameof(binding.AntiVirusIsSafe), lProperties, "File.AntiVirusIsSafe");

            AppendPickerEditor(spMain, binding, nameof(binding.AntiVirusMessage), lStringProperties, "File.AntiVirusMessage");

            StackLayout spFILEHistory;

            // The history row holds the create, update, delete and check-out columns side by side,
            // each with a translated section header above its event editor.
            spFILEHistory = new StackLayout() { Orientation = StackOrientation.Horizontal };
            spMain.Children.Add(spFILEHistory);

            StackLayout spID_EV_CREATE;

            spID_EV_CREATE = new StackLayout() { Orientation = StackOrientation.Vertical };
            spFILEHistory.Children.Add(spID_EV_CREATE);
            spID_EV_CREATE.Children.Add(new Border() {
                Content = new Label() {
                    Text = MobileHost.Translator["Permission.Create"],
                    TextStyle = "SectionHeader"
                }
            });
            AppendHistoryEventEditor(spID_EV_CREATE, binding.HistoryCreateEventBinding, MobileObject, false, false);

            // A 20-wide spacer follows each of the first three columns only, so the check-out
            // column sits directly after delete.
            spFILEHistory.Children.Add(new Border() {
                WidthRequest = 20d,
                HeightRequest = 0d //workaround per evitare un bug grafico
            });

            StackLayout spID_EV_UPDATED;

            spID_EV_UPDATED = new StackLayout() { Orientation = StackOrientation.Vertical };
            spFILEHistory.Children.Add(spID_EV_UPDATED);
            spID_EV_UPDATED.Children.Add(new Border() {
                Content = new Label() {
                    Text = MobileHost.Translator["Permission.Update"],
                    TextStyle = "SectionHeader"
                }
            });
            AppendHistoryEventEditor(spID_EV_UPDATED, binding.HistoryUpdateEventBinding, MobileObject, false, false);

            spFILEHistory.Children.Add(new Border() {
                WidthRequest = 20d,
                HeightRequest = 0d //workaround per evitare un bug grafico
            });

            StackLayout spID_EV_DELETED;

            spID_EV_DELETED = new StackLayout() { Orientation = StackOrientation.Vertical };
            spFILEHistory.Children.Add(spID_EV_DELETED);
            spID_EV_DELETED.Children.Add(new Border() {
                Content = new Label() {
                    Text = MobileHost.Translator["Permission.Delete"],
                    TextStyle = "SectionHeader"
                }
            });
            AppendHistoryEventEditor(spID_EV_DELETED, binding.HistoryDeleteEventBinding, MobileObject, false, false);

            StackLayout spFILE_CheckOutHistory;

            spFILE_CheckOutHistory = new StackLayout() { Orientation = StackOrientation.Vertical };
            spFILEHistory.Children.Add(spFILE_CheckOutHistory);
            spFILE_CheckOutHistory.Children.Add(new Border() {
                Content = new Label() {
                    Text = MobileHost.Translator["File.CheckingOut"],
                    TextStyle = "SectionHeader"
                }
            });
            // The check-out editor alone passes true as the last argument, and its column also
            // receives the CheckedOutToken picker below.
            AppendHistoryEventEditor(spFILE_CheckOutHistory, binding.HistoryCheckOutEventBinding, MobileObject, false, true);

            // Token candidates are the non-virtual text properties, left in property order
            // because, unlike every other picker list here, no sorting is applied.
            lProperties = MobileObject.Properties.Where(p => p.IsVirtual == false && p.Type == MobileObjectType.Text).Select(p => p.Name).ToList();
            AppendPickerEditor(spFILE_CheckOutHistory, binding, nameof(binding.CheckedOutToken), lProperties, "File.CheckedOutToken");

            // spThumbnail stays referenced by the Thumbnail picker's callback, so later rebuilds
            // change this same returned view.
            return spMain;
        }
    }
}
