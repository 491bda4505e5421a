/*
 * Builds the designer panel that edits a property's default-value sequence. The public entry point
 * makes sure the property has a sequence, then fills a vertical stack through the append method.
 * The append method resolves the lookup object and property and adds editors for the chosen
 * property type. It also adds an advanced section that stays hidden behind a button until it is
 * asked for or already in use, and a criteria editor. Changing either lookup name clears the stack
 * and runs the append method again, carrying the current advanced-settings flag forward.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Threading;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Client.Pages;
using Evdanex.AppStudio.Client.Views;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;
using Label = Evdanex.AppStudio.Client.Views.Label;
using Picker = Xamarin.Forms.Picker;

namespace Evdanex.AppStudio.Client.Designer
{
  //-----------------------------------------------------------------
  class SequenceDesigner : CommonDesigner
  {
    //-----------------------------------------------------------------
    public SequenceDesigner(MobileHost mh)
      : base(mh)
    { }

    //-----------------------------------------------------------------
    internal View BuildDesignDefaultValueSequenceView(string objName, MobileObjectProperty mopDesigned)
    {
      // The sequence is created on first use, so the editor never opens on null.
      if (mopDesigned.DefaultValueSequence == null)
        mopDesigned.DefaultValueSequence = mopDesigned.CreateDefaultValueSequence();
      var sp = new StackLayout { Orientation = StackOrientation.Vertical };
      BuildDesignDefaultValueSequenceView_Append(sp, objName, mopDesigned);
      return sp;
    }

    //-----------------------------------------------------------------
    void BuildDesignDefaultValueSequenceView_Append(StackLayout sp, string objName, MobileObjectProperty mopDesigned, bool showAdvancedSettings = false)
    {
      // The sequence is never null here: the entry point creates it, and each rebuild from the
      // lookup editors reuses the same property.
      var dvs = mopDesigned.DefaultValueSequence;
      var spAdvanced = new StackLayout { Orientation = StackOrientation.Vertical, Margin = new Thickness(0, 20, 0, 0) };

      // Get parent object and property
      var obj = DesignedApplication.GetObject(dvs.LookupObjectName ?? objName);
      if (obj != null)
      {
        var prop = obj.GetProperty(dvs.LookupPropertyName ?? mopDesigned.Name);
        if (prop != null)
        {
          // Text properties get a sequence type, prefix and suffix scripts, and a text mask. Any
          // other found type gets only a numeric start value.
          if (prop.Type == MobileObjectType.Text)
          {
            AppendEnumEditor<MobileSequenceType>(sp, dvs.Sequence, "SequenceType", "SequenceType", "SequenceType.");
            var spPrefixScript = new StackLayout { Orientation = StackOrientation.Vertical, MinimumWidthRequest = 200 };
            // The script editors are filled later through the dispatcher, after this method
            // returns. Their stacks are created and placed in the grid now, so the column order
            // stays fixed.
            SmartDispatcher.CallLaterAsync(async () => await AppendActionEditorAsync(spPrefixScript, "System.Property.Sequence.PrefixScript", objName, prop.Name, false));
            var spTextMask = new StackLayout { Orientation = StackOrientation.Vertical, MinimumWidthRequest = 200 };
            AppendTextEditor(spTextMask, dvs.Sequence, "TextMask", "Sequence.TextMask");
            var spSuffixScript = new StackLayout { Orientation = StackOrientation.Vertical, MinimumWidthRequest = 200 };
            SmartDispatcher.CallLaterAsync(async () => await AppendActionEditorAsync(spSuffixScript, "System.Property.Sequence.SuffixScript", objName, prop.Name, false));
            // The prefix and suffix columns share the leftover width equally as star columns, and
            // the middle mask column sizes to its content.
            var grid = new SmartGrid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(spPrefixScript);
            Grid.SetColumn(spTextMask, 1);
            grid.Children.Add(spTextMask);
            Grid.SetColumn(spSuffixScript, 2);
            grid.Children.Add(spSuffixScript);
            sp.Children.Add(grid);
          }
          else
          {
            AppendNumericIntegerEditor(sp, dvs.Sequence, "NumericStart", "Sequence.NumericStart");
          }
        }
        // Existing separator properties force the advanced section open so that settings already
        // in use are never hidden.
        if (dvs.SeparatedByProperties.Count > 0)
          showAdvancedSettings = true;
        if (!showAdvancedSettings)
        {
          spAdvanced.IsVisible = false;
          var bShowAdvancedSettings = new MobileButton() { SystemImage = SystemImage.Edit, Text = MobileHost.Translator["!ShowAdvancedSettings"], Margin = new Thickness(0, 20, 0, 0) };
          bShowAdvancedSettings.Command = DelegateCommand.CreateWeak(a =>
          {
            // This sets the captured flag as well, so a later rebuild from a lookup-name change
            // keeps the section open.
            showAdvancedSettings = true;
            spAdvanced.IsVisible = true;
            bShowAdvancedSettings.IsVisible = false;
          });
          sp.Children.Add(bShowAdvancedSettings);
        }
        sp.Children.Add(spAdvanced);
        AppendNumericIntegerEditor(spAdvanced, dvs.Sequence, "Increment", "Sequence.Increment");
        AppendBooleanEditor(spAdvanced, dvs.Sequence, "IsMultiTenant", "MultiTenant");
        // Each entry is shown as a label, and a new entry is picked from the resolved object's
        // property names in alphabetical order.
        AppendGenericList<String>(spAdvanced, dvs.SeparatedByProperties, MobileHost.Translator["Sequence.SeparatedByProperties"], v => { return new Label { TextStyle = "Data", Text = v, VerticalOptions = LayoutOptions.Center }; }, () =>
        {
          var cbProperties = new Picker
          {
            ItemsSource = obj.Properties.Select(p => p.Name).OrderBy(n => n).ToList(),
            MinimumWidthRequest = 200
          };
          // Preselecting the first name means the add action gets a value whenever the object has
          // properties. On an empty list the selected item stays null.
          if (cbProperties.Items.Count > 0)
            cbProperties.SelectedIndex = 0;
          return new ViewAndModel<String> { View = cbProperties, GetModelFunc = () => { return cbProperties.SelectedItem as String; } };
        });
        AppendEnumEditor<MobileHostSide>(spAdvanced, dvs, "MobileHostSide", "MobileHostSide");
      }
      else
      {
        sp.Children.Add(spAdvanced);
      }
      // These values are snapshots from build time. The lookup editors compare against them so
      // that an edit leaving both names unchanged does not rebuild the view.
      var orgObject = dvs.LookupObjectName;
      var orgProperty = dvs.LookupPropertyName;
      AppendTextEditor(spAdvanced, dvs, "LookupObjectName", "Sequence.LookupObjectName", false, () =>
      {
        if (orgObject == dvs.LookupObjectName && orgProperty == dvs.LookupPropertyName)
          return;
        // Clearing and rebuilding throws away every editor, including this one, and the new pass
        // takes fresh snapshots of the names.
        sp.Children.Clear();
        BuildDesignDefaultValueSequenceView_Append(sp, objName, mopDesigned, showAdvancedSettings);
      });
      AppendTextEditor(spAdvanced, dvs, "LookupPropertyName", "Sequence.LookupPropertyName", false, () =>
      {
        if (orgObject == dvs.LookupObjectName && orgProperty == dvs.LookupPropertyName)
          return;
        sp.Children.Clear();
        BuildDesignDefaultValueSequenceView_Append(sp, objName, mopDesigned, showAdvancedSettings);
      });
      // Criteria
      if (obj != null)
      {
        AppendHeader(spAdvanced, MobileHost.Translator["Sequence.Criteria"]);
        var fd = new FilterDesigner(MobileHost, true);
        // The filter editor reads and writes the sequence's criteria directly through this getter
        // and setter pair.
        spAdvanced.Children.Add(fd.BuildDesignCriteriaView(obj.Name, null,
          () => { return dvs.Criteria; },
          f => { dvs.Criteria = f; }
        ));
      }
    }
  }
}
