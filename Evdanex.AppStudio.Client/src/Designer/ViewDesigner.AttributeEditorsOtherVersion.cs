/*
 * Builds the designer panels for a view item and the property metadata behind it. Each Append
 * method adds editors to a StackLayout, and those editors write straight to metadata, vi,
 * dataObject or a view hint. Local Refresh functions and state-change subscriptions re-evaluate
 * which sub-panels are visible when a related setting changes. The sections shown depend on the
 * property's kind (binary, date/time, number, reference, picklist, text, content) and on whether
 * metadata exists, since AppendViewAttributes and AppendViewType also handle view items without
 * metadata. The reference combo box built in AppendAttributeType_ReferenceType is stored in
 * cbEdit, and the deferred default-value picker reads its SelectedIndex when that callback runs.
 */
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using TimeZoneConverter;
using Xamarin.Forms;
using Entry = Evdanex.AppStudio.Client.Views.Entry;
using Label = Evdanex.AppStudio.Client.Views.Label;
using Picker = Evdanex.AppStudio.Client.Views.Picker;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Designer
{
  /// <summary>
  /// Central place for creating designer view for attributes
  /// </summary>
  public partial class ViewDesigner : CommonDesigner
  {
    /// <summary>
    /// details of attribute editor
    /// </summary>
    private void AppendViewData(StackLayout p)
    {
      // Holds the EditFormat editors so the whole group can be hidden at once while the property
      // is read-only.
      StackLayout pEditFormat = new StackLayout();
      // IsReadOnly
      this.AppendBooleanEditor(p, metadata, nameof(MobileObjectProperty.IsReadOnly), "Property.ViewItem.IsReadOnly")
        .WhenStateChanged.Subscribe((b) => { pEditFormat.IsVisible = !b.GetValueOrDefault(); }).Stick(p);
      // Format
      AppendDesignerSettings_Format(p, metadata, metadata.TypeInfo, "Format", "Format");
      // The panel is added to p before it is filled, so the EditFormat editors appear directly
      // below the Format editors.
      p.Children.Add(pEditFormat);
      AppendDesignerSettings_Format(pEditFormat, metadata, metadata.TypeInfo, "EditFormat", "EditFormat");
      // Sets the initial visibility from the stored IsReadOnly value, because the subscription
      // above only reacts to later changes.
      RefreshEditFormat();

      void RefreshEditFormat()
      {
        // Se mora dinamično spreminjati EditFormat
        pEditFormat.IsVisible = !metadata.IsReadOnly;
      }
      // BinaryType special settings
      if (metadata.Type == MobileObjectType.Binary)
      {
        // Binary properties get extra parameter editors, scoped by the data object's name.
        AppendBinaryParametersEditor(p, metadata.TypeInfoAsBinary, dataObject.Name);
      }
      // DateTimeType special settings
      if (metadata.Type == MobileObjectType.DateTime)
      {
        // The storage time zone is chosen from the IANA zone names that the TimeZoneConverter
        // library knows.
        AppendPickerEditor(p, metadata.TypeInfoAsDateTime, nameof(MobileObjectProperty.DateTimeTypeMetadata.StorageTimeZone),
          TZConvert.KnownIanaTimeZoneNames, "StorageTimeZone");
      }
      //IsRequired
      var bRequired = AppendBooleanEditor(p, metadata, nameof(MobileObjectProperty.IsRequired), "Property.ViewItem.IsRequired");
      // Required criteria
      var bIsRequiredCriteria = new Client.Views.MobileButton()
      {
        Text = MobileHost.Translator["!Criteria"],
        Command = DelegateCommand.CreateWeak(async (d) =>
        {
          // The criteria are edited against the data object's filter properties; mp is the same
          // object that the expression is built from afterwards.
          MobileParameters mp = dataObject.FilterProperties;
          // The criteria dialog result is passed through AddOptimizedOperatorsAsync with the
          // master database connection before the code checks whether the user confirmed.
          var handler = await HandleCriteria(metadata, mp, true)
            .AddOptimizedOperatorsAsync(dataObject, MobileHost.Translator.MasterDatabaseConnection);
          if (handler)
          {
            // The expression is stored only when the handler reports success, so cancelling leaves
            // the existing IsRequiredCriteria untouched.
            metadata.IsRequiredCriteria = metadata.GetCriteriaExpression(mp, false, true);
          }
        }),
        Margin = new Thickness(20.0, 0, 0, 0)
      };
      // The flag tells the button whether a criteria expression already exists.
      ConfigureAddEditButton(bIsRequiredCriteria, metadata.IsRequiredCriteria != null);
      p.Children.Add(bIsRequiredCriteria);
      // Conditional requirement only matters when the property is not always required, so the
      // criteria button starts hidden if IsRequired is set.
      if (metadata.IsRequired)
      {
        bIsRequiredCriteria.IsVisible = false;
      }

      if (!IsReadOnly)
      {
        // In an editable designer, toggling IsRequired keeps the criteria button visible exactly
        // when IsRequired is off; a null state counts as off.
        bRequired.WhenStateChanged.Subscribe((b) => { bIsRequiredCriteria.IsVisible = !b.GetValueOrDefault(); }).Stick(bRequired);
      }
      //IsAffectingHistory
      if (metadata.IsPersistent)
      {
        // Persistent properties get IsAffectingHistory and non-persistent ones get
        // IsAlwaysEditable, so exactly one of the two switches appears.
        this.AppendBooleanEditor(p, metadata, nameof(MobileObjectProperty.IsAffectingHistory), "Property.ViewItem.IsAffectingHistory");
      }
      //IsAlwaysEditable
      if (!metadata.IsPersistent)
      {
        this.AppendBooleanEditor(p, metadata, nameof(MobileObjectProperty.IsAlwaysEditable), "Property.ViewItem.IsAlwaysEditable");
      }
      //tidDisplayName
      this.AppendTidEditor(p, metadata, nameof(MobileObjectProperty.tidDisplayName), "Property.ViewItem.tidHeader");
    }

    /// <summary>
    /// details of attribute editor
    /// </summary>
    private void AppendViewAttributes(StackLayout p)
    {
      //StyleName
      AppendDesignerSettings_Style(p, vi, nameof(ViewItem.StyleName));
      // Format
      if (metadata != null)
      {
        // Format is bound to the view item vi, not to the property, and needs metadata for the
        // type-dependent choices, so it is skipped when there is none.
        AppendDesignerSettings_Format(p, metadata, vi, nameof(MobileObjectViewAttributes.Format), "Format");
      }
      // tidToolTip
      this.AppendTidEditor(p, vi, nameof(MobileObjectViewAttributes.tidToolTip), "Property.ViewItem.tidToolTip");
    }

    /// <summary>
    /// details of view editor
    /// </summary>
    private void AppendViewProperties(StackLayout p)
    {
      // Style
      this.AppendDesignerSettings_StylePanel(p, this.vi.Style, true, true);

      //LeaveOnEditView
      this.AppendLeaveOnEditView(p, vi);
      // Hide panel when empty
      this.AppendBooleanEditor(p, vi, nameof(MobileObjectViewAttributes.IsHiddenWhenEmpty), "Property.ViewItem.IsHiddenWhenEmpty");
      // IsScrollable
      this.AppendBooleanEditor(p, vi, nameof(MobileObjectViewAttributes.IsScrollable), "Property.ViewItem.IsScrollable");
      // IsDataTextSelectionEnabled
      this.AppendBooleanEditor(p, vi, nameof(MobileObjectViewAttributes.IsDataTextSelectionEnabled), "Property.IsTextSelectionEnabled");
      // IsDownloadingAllowed
      if (metadata is object && metadata.Type == MobileObjectType.Binary)
      {
        // The download switch is offered only when the view item shows a binary property.
        this.AppendBooleanEditor(p, vi, nameof(MobileObjectViewAttributes.IsDownloadingAllowed), "Property.ViewItem.IsDownloadingAllowed");
      }
      //ContextMenu
      MobileObject objectToListContextMenu = dataObject;
      if (metadata != null)
      {
        // Takes the first referenced object, if any. The context-menu list then comes from the
        // referenced object instead of the data object itself.
        string referencedObjectName = metadata.ReferenceInfo?.ReferencedObjects.FirstOrDefault()?.ObjectName;
        if (referencedObjectName != null)
        {
          objectToListContextMenu = DesignedApplication.GetObject(referencedObjectName, false);
        }
      }
      // Uses dataObject when there is no metadata or no reference.
      this.AppendDesignerSettings_ContextMenu(p, vi, objectToListContextMenu);
      //ImageName
      this.AppendImageNameEditor(p, vi, nameof(vi.ImageName), "Property.ViewItem.Image");
    }

    /// <summary>
    /// details of reference editor
    /// </summary>
    private void AppendViewType(StackLayout p)
    {
      if (metadata != null)
      {
        // The data type can be changed here only for virtual, non-persistent properties.
        if (metadata.IsVirtual && !metadata.IsPersistent)
        {
          this.AppendEnumEditor<MobileObjectType>(p, metadata, nameof(metadata.Type), "Property.Type", "Property.Type.");
        }
        // Unit type and unit name editors appear only when the type info implements
        // INumberTypeMetadata.
        if (metadata.TypeInfoAsINumberTypeMetadata is MobileObjectProperty.INumberTypeMetadata typeInfo)
        {
          this.AppendEnumEditor<UnitType>(p, typeInfo, nameof(typeInfo.UnitType), "Property.UnitType", "Property.UnitType.");
          this.AppendParameterEditor(p, typeInfo.UnitName, dataObject.Name, "Property.UnitName");
        }
        {
          //DefaultValue
          SmartGrid pDefaultValue = new SmartGrid()
          {
            RowDefinitions = new RowDefinitionCollection
            {
              new RowDefinition
              {
                // One auto-height row: column 0 takes the remaining width for the source enum
                // editor, and column 1 is sized to the gear button.
                Height = GridLength.Auto
              }
            },
            ColumnDefinitions = new ColumnDefinitionCollection
            {
              new ColumnDefinition
              {
                Width = new GridLength(1.0, GridUnitType.Star)
              },
              new ColumnDefinition
              {
                Width = GridLength.Auto
              }
            }
          };
          p.Children.Add(pDefaultValue);

          StackLayout pEditDef = new StackLayout()
          {
            Orientation = StackOrientation.Vertical
          };
          // pEditDef stays in the grid's default column 0 and later receives the
          // DefaultValueSource enum editor.
          pDefaultValue.Children.Add(pEditDef);

          MobileButton bEditDefaultValue = new MobileButton
          {
            SystemImage = SystemImage.Gear,
            IsSquare = true,
            VerticalOptions = LayoutOptions.Center
          };
          // Puts the gear button in the auto-width second column, to the right of the enum editor.
          Grid.SetColumn(bEditDefaultValue, 1);
          pDefaultValue.Children.Add(bEditDefaultValue);

          // Second name for the same button, used in RefreshControls.
          var bEditMADS = bEditDefaultValue;

          Entry tbDefConst = new Entry()
          {
            IsVisible = false,
            IsReadOnly = IsReadOnly
          };
          // One-way binding: the entry displays SerializedDefaultValue, but text typed into it is
          // not written back through this binding.
          tbDefConst.SetBinding(Xamarin.Forms.Entry.TextProperty, new Binding { Source = metadata, Path = nameof(metadata.SerializedDefaultValue), Mode = BindingMode.OneWay });
          p.Children.Add(tbDefConst);

          var pDefValFunc = new StackLayout()
          {
            Orientation = StackOrientation.Vertical,
            IsVisible = false
          };
          // The function picker is built later because the custom view list has to be fetched
          // asynchronously. pDefValFunc is added to p right away and filled when the callback
          // runs.
          SmartDispatcher.CallLaterAsync(async () =>
          {
            // Candidate views are the application's views plus custom views and swimlane views.
            // defObject is the first application view whose name matches the current view type, or
            // null.
            List<ViewDefinition> viewList = DesignedApplication.Views.ToList();
            ViewDefinition defObject = viewList.FirstOrDefault((ViewDefinition e) => e.ViewName == MobileObjectView.ViewType);
            viewList.AddRange(await MobileObjectView.ActionCollector.GetCustomViewsAsync(DesignedApplication.Name));
            viewList.AddRange(MobileObjectView.ActionCollector.GetSwimlaneViews(DesignedApplication, defObject));
            // A local ViewItem for this property, shadowing the field vi. Its DoItem command
            // drives the edit button below.
            var vi = new ViewItem()
            {
              Property = metadata.Name
            };
            var om = new MobileObjectReference(dataObject, true);
            // Items pair each function name with its readable name and are sorted by the readable
            // name. The initial selection is copied from cbEdit's current index.
            var pickerUserFunctions = new Picker
            {
              ItemsSource = MobileObjectProperty.DefaultValue.GetListOfFunctions(om, metadata.Type, viewList)
              .Select(e => new { Name = e, DisplayName = e.ReadableFunctionName() })
              .OrderBy(e => e.DisplayName).ToList(),
              ItemDisplayBinding = new Binding("DisplayName"),
              Title = MobileHost.Translator["DefaultValue.UserFunction.Select"],
              SelectedIndex = this.cbEdit.SelectedIndex
            };
            pDefValFunc.Children.Add(pickerUserFunctions);
            MobileButton bEditUserFunction = new MobileButton { Text = MobileHost.Translator["DefaultValue.UserFunction.Edit"] };
            bEditUserFunction.BindCommand(vi, nameof(vi.DoItem));
            pDefValFunc.Children.Add(bEditUserFunction);
          });
          p.Children.Add(pDefValFunc);

          // The gear button acts only while the source is MAD. It creates the default value
          // sequence on first use and then opens it through NavigateToMADSAsync.
          bEditDefaultValue.Command = DelegateCommand.CreateWeak((_) =>
          {
            if (metadata.DefaultValueSource != DefaultValueSource.MAD)
            {
              return;
            }

            if (metadata.DefaultValueSequence == null)
            {
              metadata.DefaultValueSequence = metadata.CreateDefaultValueSequence();
            }

            NavigateToMADSAsync(this.dataObject.Name, this.metadata, this.MobileObjectView.ViewType.IsFilterType(), "DefaultValueSequence");
          });

          #region RefreshControls implementation

          // Shows at most one of the three editors: the constant entry for Serialized, the gear
          // button for MAD, and the function panel for UserFunction. For any other source, such as
          // None or StandardFunction, all three are hidden.
          Action RefreshControls = new Action(() =>
          {
            tbDefConst.IsVisible = (metadata.DefaultValueSource == DefaultValueSource.Serialized);
            bEditMADS.IsVisible = (metadata.DefaultValueSource == DefaultValueSource.MAD);
            pDefValFunc.IsVisible = (metadata.DefaultValueSource == DefaultValueSource.UserFunction);
          });
          #endregion

          // The predicate runs per DefaultValueSource value and returns false for values it
          // rejects. RefreshControls is passed in so the visibility follows later changes of the
          // source.
          this.AppendEnumEditor<DefaultValueSource>(pEditDef, metadata, nameof(MobileObjectProperty.DefaultValueSource), "DefaultValue", "DefaultValueSource.",
            (DefaultValueSource val) =>
            {
              // MAD is rejected for types placed after Decimal in MobileObjectType, except Double,
              // which is still allowed.
              if (val == DefaultValueSource.MAD
                && this.metadata.Type > MobileObjectType.Decimal
                && this.metadata.Type != MobileObjectType.Double)
              {
                return false;
              }

              // For the System.Settings object, only Serialized, StandardFunction and None pass;
              // every other source returns false.
              if (dataObject.Name == "System.Settings")
              {
                switch (val)
                {
                  case DefaultValueSource.Serialized:
                  case DefaultValueSource.StandardFunction:
                    return true;
                  default:
                    return val == DefaultValueSource.None;
                }
              }
              return true;
            }, RefreshControls);

          // Applies the visibility for the source value loaded from metadata.
          RefreshControls();
        }
      }

      // The reference section appears when there is no metadata or when the property has
      // ReferenceInfo.
      if (metadata == null || metadata.ReferenceInfo is object)
      {
        //Reference
        p.Children.Add(new Label
        {
          TextStyle = "Header",
          Text = MobileHost.Translator["Property.Reference"]
        });
        // pRefs collects all reference settings and is indented as one block at the end.
        StackLayout pRefs = new StackLayout
        {
          Orientation = StackOrientation.Vertical
        };
        // pRefsOrientation groups the list orientation and separator editors so
        // RefreshReferenceOrientation can hide them together.
        var pRefsOrientation = new StackLayout
        {
          Orientation = StackOrientation.Vertical
        };
        // Navigation, deletion, inline-editing and orientation editors appear only for real
        // references, or when there is no metadata.
        if (metadata == null || metadata.IsReference)
        {
          this.AppendBooleanEditor(pRefs, vi, nameof(MobileObjectViewAttributes.IsReferenceNavigable), "Property.ViewItem.IsReferenceNavigable");
          this.AppendBooleanEditor(pRefs, vi, nameof(MobileObjectViewAttributes.IsReferenceDeletable), "Property.ViewItem.IsReferenceDeletable");
          this.AppendBooleanEditor(pRefs, vi, nameof(MobileObjectViewAttributes.IsReferenceInlineEditing), "IsInlineEditing");
          pRefs.Children.Add(pRefsOrientation);

          //ReferenceListOrientation
          this.AppendEnumEditor<MobileObjectViewOrientation>(pRefsOrientation, vi, nameof(MobileObjectViewAttributes.ReferenceListOrientation), "Property.PanelLayout.Orientation", "MobileObjectViewOrientation.");
          //ReferenceListHorizontalSeparator
          this.AppendTidEditor(pRefsOrientation, vi, nameof(MobileObjectViewAttributes.tidReferenceHorizontalListSeparator), "Property.ViewItem.tidReferenceHorizontalListSeparator");
        }

        // The orientation editors are visible when inline editing is on. Otherwise they are
        // visible only when the linked object has more than one inline-editing-visible property;
        // for example, a count of 1 hides them and a count of 2 shows them.
        void RefreshReferenceOrientation()
        {
          var isInlineEditing = vi.IsReferenceInlineEditing;
          var isOrientationVisible = isInlineEditing;
          if (!isOrientationVisible)
          {
            // The object name may be null when metadata or ReferenceInfo is missing.
            var referencedObject = DesignedApplication.GetObject(metadata?.ReferenceInfo?.GetLinkedObjectName(), false);
            if (referencedObject?.InlineEditingVisiblePropertyCount > 1)
            {
              isOrientationVisible = true;
            }
          }
          pRefsOrientation.IsVisible = isOrientationVisible;
          vi.ReferenceListOrientation = vi.ReferenceListOrientation;
        }

        // Called once here to set the initial visibility.
        RefreshReferenceOrientation();

        // Negative values are fixed modes: -1 disabled, -2 enabled, -3 the data-item list view
        // hint. Value 1 stands for any positive count limit.
        var itemsCountLimitItemSource = new List<PickerItem<int>>
        {
          new PickerItem<int> { Value = -1, DisplayText = MobileHost.Translator["!Disabled"] },
          new PickerItem<int> { Value = -2, DisplayText = MobileHost.Translator["!Enabled"] },
          new PickerItem<int> { Value = -3, DisplayText = MobileHost.Translator["ViewHint.DataItemListViewHint"] },
          new PickerItem<int> { Value = 1, DisplayText = MobileHost.Translator["CountLimit"] }
        };
        AppendHeader(pRefs, MobileHost.Translator["Property.ViewItem.FastLookupItemsCountLimit"]);
        // The getter folds every positive limit into item 1; for example, a stored limit of 25
        // selects the CountLimit item. The detail builder then adds an integer editor bound to
        // FastLookupItemsCountLimit, where the actual number is edited.
        AppendPickerWithDetails(pRefs, itemsCountLimitItemSource,
          () => { return vi.FastLookupItemsCountLimit > 0 ? 1 : vi.FastLookupItemsCountLimit; },
          val =>
          {
            if (val > 0)
            {
              vi.FastLookupItemsCountLimit = val;
              return;
            }
            vi.FastLookupItemsCountLimit = val;
          },
          0,
          v =>
          {
            AppendIntegerEditor(v, vi, nameof(MobileObjectViewAttributes.FastLookupItemsCountLimit), "CountLimit");
          });
        if (metadata is object)
        {
          // Each referenced object found in the designed application gets a header with its name
          // and its own style editors. Names that cannot be resolved are skipped.
          foreach (var o in metadata.ReferenceInfo.ReferencedObjects)
          {
            string name = o.ObjectName;
            MobileObject item = DesignedApplication.GetObject(name, false);
            if (item is object)
            {
              //ReferencedObject
              pRefs.Children.Add(new Label
              {
                TextStyle = "Header",
                Text = item.Name
              });
              AppendReferencedObjectStyle(pRefs, vi, item);
            }
          }
        }
        // The collected reference settings are added to p as one indented block after all of them
        // are built.
        p.Children.Add(CreateViewIndent(pRefs));
      }

      if (metadata is object)
      {
        if (metadata.PicklistInfo is object)
        {
          //Picklist
          var pvh = vi.GetViewHint<PicklistViewHint>(true);
          var gPicklistImage = new StackLayout
          {
            Orientation = StackOrientation.Vertical
          };
          View pPicklistImage = CreateViewIndent(gPicklistImage);

          // Image size settings matter only when the picklist is not shown as plain text, so they
          // are hidden for the Text appearance.
          void RefreshPicklistImage()
          {
            pPicklistImage.IsVisible = pvh.Appearance != PicklistAppearance.Text;
          }

          // No value filter is passed; RefreshPicklistImage runs after the appearance changes.
          this.AppendEnumEditor<PicklistAppearance>(p, pvh, nameof(PicklistViewHint.Appearance), "PicklistAppearance", "PicklistAppearance.", null, RefreshPicklistImage);
          // Called once here to set the initial visibility of the image settings.
          RefreshPicklistImage();

          // The image editors go into gPicklistImage, which was wrapped in the indented
          // pPicklistImage that RefreshPicklistImage hides.
          this.AppendNumericDoubleEditor(gPicklistImage, pvh, nameof(PicklistViewHint.ImageWidth), "Property.ViewItem.Width");
          this.AppendNumericDoubleEditor(gPicklistImage, pvh, nameof(PicklistViewHint.ImageHeight), "Property.ViewItem.Height");
          this.AppendBooleanEditor(gPicklistImage, pvh, nameof(PicklistViewHint.IsImageSizeFixed), "Style.IsSizeFixed");

          p.Children.Add(pPicklistImage);
        }
      }
      if (metadata is object)
      {
        //Dictionary
        var bEditDictionary = new MobileButton
        {
          Text = MobileHost.Translator["Dictionary"],
          Command = DelegateCommand.CreateWeak((a) =>
          {
            // The view item's template path is stored under a fixed runtime variable key before
            // NavigateToMADSAsync is called.
            MobileHost.ApplicationService.RuntimeVariables["AppStudio:Dictionary.ViewItemData"] = DesignedApplication.GetTemplatePath(vi);
            NavigateToMADSAsync(this.dataObject.Name, this.metadata, this.MobileObjectView.ViewType.IsFilterType(), "Dictionary");
          })
        };
        // The flag is true when the property already has a reference or picklist.
        ConfigureAddEditButton(bEditDictionary, metadata.ReferenceInfo != null || metadata.PicklistInfo != null);
        p.Children.Add(bEditDictionary);
        //CalculationDefinition
        ShowDesignerSettings_AppendOptionalItem<MobileObjectProperty.PropertyCalculationDefinition>(p,
          metadata.CalculationDefinition,
          MobileHost.Translator["Property.CalculationDefinition"],
          () => new MobileObjectProperty.PropertyCalculationDefinition(),
          (item) => { metadata.CalculationDefinition = item; },
          (item) => { metadata.CalculationDefinition = null; },
          CreateCalcDefinition);

        {
          //typeinfo
          MobileObjectProperty.TypeMetadata meta = metadata.TypeInfo;
          // Deduplication is offered only when the type info is ContentTypeMetadata.
          var ctm = meta as MobileObjectProperty.ContentTypeMetadata;
          if (ctm is object)
          {
            ShowDesignerSettings_AppendOptionalItem<MobileObjectProperty.DeduplicationDefinition>(p,
              ctm.DeduplicationDefinition,
              MobileHost.Translator["Property.DeduplicationDefinition"],
              () => new MobileObjectProperty.DeduplicationDefinition(),
              (item) =>
              {
                // A new deduplication definition is marked enabled before it is attached to the
                // content type info.
                item.Enabled = true;
                ctm.DeduplicationDefinition = item;
              },
              (item) =>
              {
                ctm.DeduplicationDefinition = null;
              },
              CreateDeduplicationDefinition);
          }
          // The text-specific switches and the two property pickers appear only for text
          // properties.
          var ttm = metadata.TypeInfoAsText;
          if (ttm != null)
          {
            this.AppendBooleanEditor(p, ttm, nameof(MobileObjectProperty.TextTypeMetadata.IsMultiline), "Property.IsMultiline");
            this.AppendBooleanEditor(p, ttm, nameof(MobileObjectProperty.TextTypeMetadata.IsSecure), "Property.IsSecure");
            this.AppendBooleanEditor(p, ttm, nameof(MobileObjectProperty.TextTypeMetadata.IsPhone), "Property.IsPhone");
            this.AppendBooleanEditor(p, ttm, nameof(MobileObjectProperty.TextTypeMetadata.IsHtml), "Property.IsHtml");
            this.AppendBooleanEditor(p, ttm, nameof(MobileObjectProperty.TextTypeMetadata.IsJavaScriptNotifyEnabled), "Property.IsJavaScriptNotifyEnabled");
            this.AppendBooleanEditor(p, ttm, nameof(MobileObjectProperty.TextTypeMetadata.IsXaml), "Property.IsXaml");
            this.AppendBooleanEditor(p, ttm, nameof(MobileObjectProperty.TextTypeMetadata.IsCaseInsensitive), "Property.IsCaseInsensitive");
            this.AppendBooleanEditor(p, ttm, nameof(MobileObjectProperty.TextTypeMetadata.IsCursorVisibleIfReadOnly), "Property.IsCursorVisibleIfReadOnly");
            this.AppendPickerEditor(p, vi, nameof(MobileObjectViewAttributes.CurrentWordPropertyName), listaPól, "Property.CurrentWordPropertyName");
            this.AppendPickerEditor(p, vi, nameof(MobileObjectViewAttributes.ContextPropertyName), listaPól, "Property.ContextPropertyName");
          }
          // When isFilter is set, source properties are resolved among the filter properties
          // instead of the regular ones.
          var properties = isFilter ? this.dataObject.FilterProperties : this.dataObject.Properties;
          var sourceFields = metadata.GetSourcePropertyNames(properties);
          if (sourceFields.Count > 0)
          {
            // Builds one header text: the translated title, then one line per source property. For
            // example, sources A and B give the title, "- A" and "- B" on separate lines.
            StringBuilder sb = new StringBuilder(MobileHost.Translator["Calculation.SourcePropertyNames"]);
            sb.AppendLine();
            foreach (var sf in sourceFields)
            {
              sb.AppendLine($"- {sf}");
            }
            AppendHeader(p, sb.ToString());
          }
        }
      }
      // These two editors are added for every view item, with or without metadata.
      this.AppendBooleanEditor(p, vi, nameof(MobileObjectViewAttributes.IsTapActionWhenEmpty), "Property.ViewItem.IsTapActionWhenEmpty");
      this.AppendDesignerSettings_BorderAndCorner(p, vi.DataStyle);
    }

    /// <summary>
    /// details of deduplication editor
    /// </summary>
    private View CreateDeduplicationDefinition(MobileObjectProperty.DeduplicationDefinition dd)
    {
      StackLayout pDeduplication = new StackLayout
      {
        Orientation = StackOrientation.Vertical
      };
      // Content IDs can only be integer-number properties of the data object. Their display text
      // comes from GetPropertyHeader.
      Picker pickerContentId = Picker.Create<string>(
        dataObject.Properties.Where(prop => prop.IsIntegerNumber).Select(prop => prop.Name),
        dd, "ContentId", true, GetPropertyHeader, true);
      // Both pickers are registered as editors in addition to being added to the layout.
      RegisterEditor(pickerContentId);
      pDeduplication.Children.Add(HeaderedView.Create(pickerContentId, MobileHost.Translator["Deduplication.ContentId"], HeaderLocation.Top, null, "Header", null, null, null, null, true, false));
      // Candidate content objects are the non-system objects whose CanGetData is true.
      Picker pickerContentObject = Picker.Create<string>(
        DesignedApplication.Objects.Where(item => !item.IsSystem && item.CanGetData).Select(item => item.Name),
        dd, "ContentObjectName", true, null, true);
      RegisterEditor(pickerContentObject);
      pDeduplication.Children.Add(HeaderedView.Create(pickerContentObject, MobileHost.Translator["Deduplication.ContentObjectName"], HeaderLocation.Top, null, "Header", null, null, null, null, true, false));
      StackLayout pDeduplicationContent = new StackLayout
      {
        Orientation = StackOrientation.Vertical
      };
      pDeduplication.Children.Add(pDeduplicationContent);
      // The content panel visibility is updated whenever the content object selection changes.
      pickerContentObject.SelectedIndexChanged += (s, e) => RefreshDeduplicationContent();
      RefreshDeduplicationContent();
      return pDeduplication;

      void RefreshDeduplicationContent()
      {
        // The content panel is shown only while a content object is selected; index -1 means no
        // selection.
        pDeduplicationContent.IsVisible = pickerContentObject.SelectedIndex >= 0;
      }
    }

    private string GetPropertyHeader(string propName)
    {
      // Resolves the property by name, takes its default header text id, and translates it with
      // the designed application's translator.
      return DesignedHost.Translator[ViewItemData.GetPropertyDefaultTidHeader(dataObject.GetProperty(propName, false))];
    }

    /// <summary>
    /// details of reference editor
    /// </summary>
    private async Task AppendAttributeType_ReferenceType(StackLayout p)
    {
      if (metadata is object)
      {
        if (metadata.IsReference)
        {
          //ReferenceType
          p.Children.Add(new Label
          {
            TextStyle = "Header",
            Text = MobileHost.Translator["MobileObjectProperty.MobileObjectReference"]
          });
          //String list to picker control
          List<string> sList = new List<string>();
          // iSel is the position of the currently linked object in sList, or -1 if none matches.
          int iSel = -1;
          foreach (var o in DesignedApplication.Objects.Where(m => !m.IsSystem))
          {
            // The object's own name is excluded, compared without regard to case.
            if (string.Equals(o.Name, dataObject.Name, StringComparison.OrdinalIgnoreCase))
            {
              continue;
            }
            if (o.IsAssociation)
            {
              // Associations are excluded when either role text id matches the data object's
              // tidName.
              if (string.Equals(o.tidRole1, dataObject.tidName, StringComparison.OrdinalIgnoreCase))
              {
                continue;
              }
              if (string.Equals(o.tidRole2, dataObject.tidName, StringComparison.OrdinalIgnoreCase))
              {
                continue;
              }
            }

            if (string.Equals(o.Name, metadata.ReferenceInfo?.GetLinkedObjectName(), StringComparison.OrdinalIgnoreCase))
            {
              iSel = sList.Count;
            }
            sList.Add(o.Name);
          }

          // "None" takes index 0, which moves every object one position down.
          sList.Insert(0, MobileHost.Translator["None"]); //Set None Reference
          // A matched index is shifted by one to account for the "None" entry; no match selects
          // "None". For example, if the list holds Customer and Order and the link is Order, iSel
          // goes from 1 to 2.
          if (iSel == -1)
          {
            iSel = 0;
          }
          else
          {
            iSel++;
          }
          // The combo box is kept in cbEdit, where the change handler and the default-value
          // function picker read its SelectedIndex.
          this.cbEdit = this.AppendComboBox(p, sList, iSel, string.Empty);
          this.cbEdit.SelectedIndexChanged += new EventHandler((s, e) =>
          {
            // Any edit in progress is cancelled before the reference changes.
            EditCancel_Click(s, null);
            if (cbEdit.SelectedIndex == 0)
            {
              // Choosing "None" removes the reference info, then dissolves the implicit references
              // for this property and resolves the data object's implicit references again.
              metadata.ReferenceInfo = null;
              dataObject.DissolveImplicitReferences(metadata, false, false);
              dataObject.ResolveImplicitReferences(false);
            }
            else
            {
              // New reference metadata is created only when the current reference does not already
              // name the chosen object, so choosing the same object again keeps its existing
              // settings.
              if (!(metadata.ReferenceInfo?.HasObjectName(sList[cbEdit.SelectedIndex]) ?? false))
              {
                metadata.ReferenceInfo = new MobileObjectProperty.ReferenceMetadata(DesignedApplication, sList[cbEdit.SelectedIndex]);
              }

            }
            // A cancel option is appended to p after the change, then SaveCancel stores the new
            // reference right away.
            AppendCancel(p, ViewHintFileReference_Cancel, null);
            SaveCancel(); //Force save of Reference
          });
        }
        else
        {
          p.Children.Add(new Label
          {
            TextStyle = "Header",
            Text = MobileObjectElement.LocalizedValue(dataObject.DataObjectType)
          });
        }
      }
      // Skip records
      int iValue = vi.GetDataSkipRecords(metadata);
      // The entry is constructed with vi and the "SkipRecords" member name; its text starts with
      // the value read above.
      Entry t = new Entry(vi, "SkipRecords", true)
      {
        Key = "Property.SkipRecords.Label",
        Text = iValue.ToString()
      };
      this.AppendLabeledView(p, t, "Property.SkipRecords.Label");
    }

    /// <summary>
    /// details of field editor
    /// </summary>
    private void AppendViewTypeField(StackLayout p)
    {
      #region Property name
      //Property combo
      this.AppendPickerEditor(p, this.vi, "PropertyName", this.listaPól, "!PropertyName", true);
      #endregion
    }
  }
}
