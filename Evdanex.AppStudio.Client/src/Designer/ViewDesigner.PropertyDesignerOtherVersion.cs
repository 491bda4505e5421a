/*
 * Builds the property-settings panels of a view designer. Each method receives a vertical stack
 * layout and appends editors and pickers for the designed property's metadata (this.metadata), the
 * view item vi, or a calculation or deduplication definition. Local closures switch the IsVisible
 * of dependent sub-panels when a driving value changes, and most of them also run once right after
 * the controls are created, so the first render matches the stored state. The async methods await
 * action-editor or navigation helpers. DesignCalculationAsync and DesignDeduplicationAsync return
 * a completed task after wiring their handlers.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using ClientLayouts = Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime.Model;
using System;
using Xamarin.Forms;
using static Evdanex.AppStudio.Model.MobileObjectProperty;
using System.Collections.Generic;
using System.Linq;
using ClientViews = Evdanex.AppStudio.Client.Views;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Designer
{
	public partial class ViewDesigner : CommonDesigner
	{
		/// <summary>
		/// Picks validation editors by the runtime type of TypeInfo. The casts are separate ifs
		/// rather than else-ifs, so a metadata object matching several checks gets every matching
		/// group. When TypeInfo is null nothing is appended, not even the validation action editor
		/// at the end.
		/// </summary>
		private async System.Threading.Tasks.Task DesignValidationAsync(StackLayout p)
		{
			var metadata = this.metadata.TypeInfo;
			if (metadata != null)
			{
				AppendTidEditor(p, metadata, "tidValidationErrorMessage", "tidValidationErrorMessage");
				BinaryTypeMetadata bti = metadata as BinaryTypeMetadata;
				if (bti != null)
				{
					// The trailing delegate is handed a panel (pV2) into which the matching
					// error-message editor is placed. Binary metadata gets only the maximum-length
					// pair, while text metadata also gets minimum length, validator and
					// expression.
					AppendNumericIntegerEditor(p, bti, "MaximumLength", "MaximumLength", true, int.MaxValue, (pV2) => AppendTidEditor(pV2, bti, "tidErrorMessageForMaximumLength", "tidValidationErrorMessage"));
				}
				TextTypeMetadata tti = metadata as TextTypeMetadata;
				if (tti != null)
				{
					AppendNumericIntegerEditor(p, tti, "MaximumLength", "MaximumLength", true, int.MaxValue, (pV2) => AppendTidEditor(pV2, tti, "tidErrorMessageForMaximumLength", "tidValidationErrorMessage"));
					AppendNumericIntegerEditor(p, tti, "MinimumLength", "MinimumLength", true, 0, (pV2) => AppendTidEditor(pV2, tti, "tidErrorMessageForMinimumLength", "tidValidationErrorMessage"));
					AppendEnumEditor<ValidatorType>(p, tti, "Validator", "Validator", "Validator.", null, null, true, null, true);
					// The expression's error-message panel is created before the text editor so
					// that the editor's change callback can close over it and hide it whenever the
					// expression is null or empty.
					var pRegularExpression = new StackLayout() { Orientation = StackOrientation.Vertical };
					AppendTextEditor(p, tti, "RegularExpression", "RegularExpression", false, () =>
					{
						pRegularExpression.IsVisible = !string.IsNullOrEmpty(tti.RegularExpression);
					}, false, true, true);
					// Sets the starting visibility, because the callback above only runs on later
					// edits.
					pRegularExpression.IsVisible = !string.IsNullOrEmpty(tti.RegularExpression);
					// The panel is indented and added after the expression editor, so the error
					// message appears beneath it.
					p.Children.Add(CommonDesigner.CreateViewIndent(pRegularExpression));
					AppendTidEditor(pRegularExpression, tti, "tidErrorMessageForRegularExpression", "tidValidationErrorMessage");
				}
				INumberTypeMetadata ntm = metadata as INumberTypeMetadata;
				if (ntm != null)
				{
					// Only decimal, int and long number metadata get the digit-count limit. Any
					// other INumberTypeMetadata gets no digit editor here.
					if (metadata is NumberTypeMetadata<decimal> || metadata is NumberTypeMetadata<int> || metadata is NumberTypeMetadata<long>)
					{
						AppendNumericIntegerEditor(p, ntm, "MaximumNumberOfDigits", "MaximumNumberOfDigits", true, int.MaxValue,
							(pV2) => AppendTidEditor(pV2, ntm, "tidErrorMessageForMaximumNumberOfDigits", "tidValidationErrorMessage"));
					}
					if (metadata is NumberTypeMetadata<decimal>)
					{
						// Unlike the other limits, the decimal-places error message is appended
						// directly to p rather than through a delegate.
						AppendNumericIntegerEditor(p, ntm, "DecimalPlaces", "DecimalPlaces", false, 0);
						AppendTidEditor(p, ntm, "tidErrorMessageForDecimalPlaces", "tidValidationErrorMessage");
					}
				}
				// ComparableTypeMetadata<T> can only be cast with a concrete T, so each supported
				// element type gets its own block with identical maximum and minimum editors.
				var ctm_int = metadata as ComparableTypeMetadata<int>;
				if (ctm_int != null)
				{
					ShowDesignerSettings_NullableNumeric<int>(p, ctm_int, "MaximumValue", "MaximumValue",
						(pV2) => AppendTidEditor(pV2, ctm_int, "tidErrorMessageForMaximumValue", "tidValidationErrorMessage"));
					ShowDesignerSettings_NullableNumeric<int>(p, ctm_int, "MinimumValue", "MinimumValue",
						(pV2) => AppendTidEditor(pV2, ctm_int, "tidErrorMessageForMinimumValue", "tidValidationErrorMessage"));
				}

				var ctm_long = metadata as ComparableTypeMetadata<long>;
				if (ctm_long != null)
				{
					ShowDesignerSettings_NullableNumeric<long>(p, ctm_long, "MaximumValue", "MaximumValue",
						(pV2) => AppendTidEditor(pV2, ctm_long, "tidErrorMessageForMaximumValue", "tidValidationErrorMessage"));
					ShowDesignerSettings_NullableNumeric<long>(p, ctm_long, "MinimumValue", "MinimumValue",
						(pV2) => AppendTidEditor(pV2, ctm_long, "tidErrorMessageForMinimumValue", "tidValidationErrorMessage"));
				}

				var ctm_double = metadata as ComparableTypeMetadata<double>;
				if (ctm_double != null)
				{
					ShowDesignerSettings_NullableNumeric<double>(p, ctm_double, "MaximumValue", "MaximumValue",
						(pV2) => AppendTidEditor(pV2, ctm_double, "tidErrorMessageForMaximumValue", "tidValidationErrorMessage"));
					ShowDesignerSettings_NullableNumeric<double>(p, ctm_double, "MinimumValue", "MinimumValue",
						(pV2) => AppendTidEditor(pV2, ctm_double, "tidErrorMessageForMinimumValue", "tidValidationErrorMessage"));
				}

				var ctm_decimal = metadata as ComparableTypeMetadata<decimal>;
				if (ctm_decimal != null)
				{
					ShowDesignerSettings_NullableNumeric<decimal>(p, ctm_decimal, "MaximumValue", "MaximumValue",
						(pV2) => AppendTidEditor(pV2, ctm_decimal, "tidErrorMessageForMaximumValue", "tidValidationErrorMessage"));
					ShowDesignerSettings_NullableNumeric<decimal>(p, ctm_decimal, "MinimumValue", "MinimumValue",
						(pV2) => AppendTidEditor(pV2, ctm_decimal, "tidErrorMessageForMinimumValue", "tidValidationErrorMessage"));

				}

				// The action editor's template path is derived from the type metadata, so
				// validation actions are offered per data type.
				await this.AppendActionEditorAsync(p, this.DesignedApplication.GetTemplatePath(metadata), this.dataObject.Name, "ValidationAction", false, false, false, true, true);
			}
		}

		private async System.Threading.Tasks.Task DesignActionsAsync(StackLayout p)
		{
			// Whether the view is a filter type is passed on as the required-criteria flag.
			var isRequiredCriteria = Evdanex.AppStudio.Extensions.ClassExtensions.IsFilterType(this.MobileObjectView.ViewType);
			await this.NavigateToMADSAsync(this.dataObject.Name, this.metadata, isRequiredCriteria, "System.Dynamic:" + QueryString.Create()
				.SetValue("Name", "IsRequiredCriteria"));
		}

		private async System.Threading.Tasks.Task DesignDefaultValueAsync(StackLayout p)
		{
			var pEditFormat = new StackLayout() { Margin = 0, Spacing = 5, Orientation = StackOrientation.Horizontal };
			var bIsRequiredCriteria = new MobileButton() { TextTid = "IsRequiredCriteria" };
			void onDefaultValueSourceChanged()
			{
				pEditFormat.IsVisible = !this.metadata.IsReadOnly;
			}
			// Declared as null first so that the DefaultValueSource handler, created before it,
			// can call it through ?.Invoke. Source changes before the assignment further down only
			// update pEditFormat.
			Action redesignDefVal = null;
			this.AppendEnumEditor<DefaultValueSource>(p, metadata, "DefaultValueSource", mbNC => { onDefaultValueSourceChanged(); redesignDefVal?.Invoke(); });
			// Applies the read-only visibility once for the initial state.
			onDefaultValueSourceChanged();

			// A null IsReadOnly counts as false through GetValueOrDefault, so the button stays
			// visible.
			this.AppendBooleanEditor(p, metadata, "IsReadOnly", (isReadOnly) => bIsRequiredCriteria.IsVisible = !isReadOnly.GetValueOrDefault());

			var tbDefConst = this.AppendPropertyEditor(p, this.metadata, "DefaultValueConstant");
			var pDefValFunc = new StackLayout() { Orientation = StackOrientation.Horizontal };
			var bEditDefaultValue = new MobileButton();


			// Shows at most one control per source: the constant editor, the function panel or the
			// sequence button. Unknown sources hide all three.
			redesignDefVal = () =>
			{
				switch (metadata.DefaultValueSource)
				{
					case DefaultValueSource.Constant:
						tbDefConst.IsVisible = true;
						pDefValFunc.IsVisible = false;
						bEditDefaultValue.IsVisible = false;
						break;
					case DefaultValueSource.Function:
						tbDefConst.IsVisible = false;
						pDefValFunc.IsVisible = true;
						bEditDefaultValue.IsVisible = false;
						break;
					case DefaultValueSource.Sequence:
						tbDefConst.IsVisible = false;
						pDefValFunc.IsVisible = false;
						bEditDefaultValue.IsVisible = true;
						// A sequence source needs a sequence object, so one is created on the
						// first switch to Sequence and kept afterwards.
						if (metadata.DefaultValueSequence == null)
						{
							this.metadata.DefaultValueSequence = this.metadata.CreateDefaultValueSequence();
						}
						break;
					default:
						tbDefConst.IsVisible = false;
						pDefValFunc.IsVisible = false;
						bEditDefaultValue.IsVisible = false;
						break;
				}
			};
			var dictProperties = this.AppendPropertyEditor(pDefValFunc, metadata, "DefaultValueFunction");
			System.Threading.Tasks.Task onChangedDefaultValue()
			{
				return this.AppendActionEditorAsync(pDefValFunc, "System.Property.DefaultValueFunction", this.dataObject.Name, this.vi.PropertyName, false, Evdanex.AppStudio.Extensions.ClassExtensions.IsFilterType(this.MobileObjectView.ViewType), false, false, true);
			}
			;
			// Applies the stored source's visibility now that the controls and the delegate exist.
			redesignDefVal();
			bEditDefaultValue.MinimumWidthRequest = 175;
			bEditDefaultValue.HorizontalOptions = LayoutOptions.StartAndExpand;
			bEditDefaultValue.WidthRequest = 175;
			bEditDefaultValue.TextTid = "DefaultValueEditor";
		}

		/// <summary>
		/// The guard admits a null metadata, a multi-select reference, or a negative fast-lookup
		/// limit other than -3.
		/// </summary>
		private async System.Threading.Tasks.Task DesignReferencesAsync(StackLayout p)
		{
			if (this.metadata == null || this.metadata.ReferenceInfo.IsMultiSelect || (vi.FastLookupItemsCountLimit < 0 && vi.FastLookupItemsCountLimit != -3))
			{
				// Stays -1 when no reference-style picker is added; the lookup further down then
				// falls back to the last child.
				var referenceStyleIndex = -1;
				if (this.metadata == null || this.MobileObjectView.ViewType != MobileObjectViewType.OccurenceGeneratorForm)
				{
					// Without metadata the shorter title key is used.
					var titleTid = this.metadata == null ? "RefernceStyle" : "System.Property.Reference.RefernceStyle";
					var pickerReferenceStyle = ClientViews.Picker.Create(MARSCodesDictionary.ReferenceStyle, this, null, "DefaultReferenceStyleHint", "Small", "ReferenceStyle",
						titleTid, vi.PropertyName + "_Header", true, (val) => this.DesignedHost.Translator[nameof(MARSCodesDictionary.ReferenceStyle) + "." + val]).LabelView(this);

					if (this.metadata != null)
					{
						this.AppendPropertyEditor(p, this.metadata, "ReferenceInfo.ItemsPerPage");
					}
					// Captured before Add, so the index points at the picker just appended.
					referenceStyleIndex = p.Children.Count();
					p.Children.Add(pickerReferenceStyle);
				}

				// Check-box fast lookups skip the orientation and fast-mode pickers, unless there
				// is no metadata.
				var isLookupCheckBoxes = vi.UIModel != null && vi.UIModel.IsFastLookup && vi.UIModel.Options == ViaFastLookupItem.CheckBoxOption;
				if (this.metadata == null || !isLookupCheckBoxes)
				{
					// True when the referenced object's name matches an entry in ObjectDescribes.
					// It selects which orientation and limit dictionaries are offered.
					var isDetailObject = this.metadata != null && this.DesignedApplication.ObjectDescribes.Any(a => a.Name == this.metadata.ReferenceInfo.ReferenceObjectName);

					if (this.metadata == null || this.MobileObjectView.ViewType != MobileObjectViewType.OccurenceGeneratorForm)
					{
						var refsCustomOrientation = vi.CustomOrientation;
						ClientViews.Picker pOrientation = ClientViews.Picker.Create(GetOrientationDictionary(isDetailObject), this, refsCustomOrientation ?? Orientation.Default, "Default", "CustomOrientation", "Orientation", vi.PropertyName + "_Header");
						var pRefsOrientation = pOrientation.LabelView(this);
						void updateOrientationVisible()
						{
							// Orientation is shown without metadata, for multi-select references,
							// or when the limit is exactly -3.
							pRefsOrientation.IsVisible = this.metadata == null || this.metadata.ReferenceInfo.IsMultiSelect || vi.FastLookupItemsCountLimit == -3;
						}
						updateOrientationVisible();

						var pFastMode = ClientViews.Picker.Create(GetFastLookupItemsCountLimitDictionary(isDetailObject), this, vi.FastLookupItemsCountLimit, "Disabled", "FastLookupItemsCountLimit", "FastLookupItemsCountLimit", vi.PropertyName + "_Header",
							true, (val) => this.DesignedHost.Translator[val.ToString()], false, -102);

						Action<int> changeShowOrientation = (val) =>
						{
							// A selected value of 1 is stored as 30. For example, picking 1 writes
							// 30 to vi.FastLookupItemsCountLimit and then hides orientation unless
							// the reference is multi-select. Other values are stored unchanged.
							if (val == 1) val = 30;
							vi.FastLookupItemsCountLimit = val;
							updateOrientationVisible();
						};
						// Runs once immediately, so vi takes the picker's initial selection. This
						// can change the limit before the guard below re-tests it.
						changeShowOrientation(pFastMode.GetSelectedValue<int>());
						pFastMode.ValueChanged += (s, e) => changeShowOrientation(pFastMode.GetSelectedValue<int>());
						p.Children.Add(pRefsOrientation);
						p.Children.Add(pFastMode.LabelView(this));
					}
				}
				// Re-tests the outer condition because the line above may have changed the limit.
				// The MainForm branch is reached only when that change made the limit non-negative
				// or -3 for a single-select reference.
				if (this.metadata == null || this.metadata.ReferenceInfo.IsMultiSelect || (vi.FastLookupItemsCountLimit < 0 && vi.FastLookupItemsCountLimit != -3))
				{
					// Looks for the picker in the child holding the reference style picker, or in
					// the last child added when none was added above.
					var refStyle = (referenceStyleIndex >= 0 ? p.Children.ElementAt(referenceStyleIndex) : p.Children.Last()).SelectFirst<ClientViews.Picker>(item: null, this);
					// Only list forms without fast lookup restore the stored reference style. A
					// null UIModel counts as no fast lookup.
					if (MobileObjectView.ViewType == MobileObjectViewType.ListForm && !(vi.UIModel?.IsFastLookup ?? false))
						refStyle.SetSelectedValue(vi.ReferenceStyle);
				}
				else if (MobileObjectView.ViewType == MobileObjectViewType.MainForm)
				{
					// Groups both pickers in a zero-spacing sub-stack and forces the detail-object
					// dictionaries. No change handler is attached here.
					var p3 = new StackLayout() { Spacing = 0 };
					var refsCustomOrientation = vi.CustomOrientation;
					ClientViews.Picker pOrientation = ClientViews.Picker.Create(GetOrientationDictionary(true), this, refsCustomOrientation ?? Orientation.Default, "Default", "CustomOrientation", "Orientation", vi.PropertyName + "_Header");
					p3.Children.Add(pOrientation.LabelView(this));

					var pFastMode = ClientViews.Picker.Create(GetFastLookupItemsCountLimitDictionary(true), this, vi.FastLookupItemsCountLimit, "Disabled", "FastLookupItemsCountLimit", "FastLookupItemsCountLimit", vi.PropertyName + "_Header",
							true, (val) => this.DesignedHost.Translator[val.ToString()], false, -102).LabelView(this);
					p3.Children.Add(pFastMode);
					p.Children.Add(p3);
				}
			}
		}

		/// <summary>
		/// Only wires the type picker. pCalcContent is filled when the selection changes, not when
		/// the panel is built.
		/// </summary>
		private System.Threading.Tasks.Task DesignCalculationAsync(StackLayout p, PropertyCalculationDefinition pcd, StackLayout pCalcContent)
		{
			var cbCalcType = AppendAggregateType(p, pcd);
			cbCalcType.ValueChanged += async (s, e) =>
			{
				var progressCalcType = cbCalcType.SelectedIndex;
				// Index 0 turns the calculation into an object calculation and index 1 into an
				// aggregate. Any other index leaves the definition and content unchanged.
				if (progressCalcType == 0)
				{
					pcd.IsObject = true;
					pCalcContent.Children.Clear();
					await ShowDesignerSettings_FillCalcObjectAsync(pCalcContent, vi, pcd);
				}
				else if (progressCalcType == 1)
				{
					pcd.IsAggregate = true;
					// refill is passed into the aggregate helper so that it can clear and rebuild
					// the content panel itself.
					void refill()
					{
						pCalcContent.Children.Clear();
						ShowDesignerSettings_FillCalcAggregate(pCalcContent, vi, pcd, refill);
					}
					refill();
				}
			};
			return System.Threading.Tasks.Task.CompletedTask;
		}

		private System.Threading.Tasks.Task DesignDeduplicationAsync(StackLayout p, ContentTypeMetadata ctm)
		{
			this.AppendBooleanEditor(p, ctm, "IsUnique");
			// The binding pickers are built only if the property is unique when this method runs.
			if (ctm.IsUnique)
			{
				var dd = ctm.DeduplicationDefinition;
				// A missing definition is replaced by a new one, which is attached to ctm after
				// the pickers bound to it are created.
				if (dd == null)
				{
					dd = new DeduplicationDefinition();
				}
				var pDeduplication = new StackLayout() { Orientation = StackOrientation.Horizontal };
				// Candidate bindings are ManyOrNone relations pointing at the same object as this
				// property's reference, sorted by name.
				var relationObjects = (from item in this.DesignedApplication.DesignObject.Relations
									   where item.RelationType == RelationType.ManyOrNone && object.Equals(item.ReferenceObjectName, this.metadata.ReferenceInfo.ReferenceObjectName)
									   orderby item.Name
									   select item.Name).ToArray<string>();
				var pickerContentObject = ClientViews.Picker.Create(relationObjects, dd, "BindingBack", true, (val) => this.DesignedHost.Translator[val]);
				Action drawContent = () =>
				{
					// Clears and rebuilds the three property pickers. It returns early with an
					// empty panel when nothing is selected or the selected object cannot be found.
					pDeduplication.Children.Clear();
					var selectedObjectName = pickerContentObject.GetSelectedValue<string>();
					if (selectedObjectName == null)
					{
						return;
					}
					var contentObject = this.DesignedApplication.GetObject(selectedObjectName, false);
					if (contentObject == null)
					{
						return;
					}
					// Id candidates are integer properties, content candidates are Text or Byte
					// properties, and hash candidates are Byte properties only.
					var idPropertyList = from prop in contentObject.Properties where prop.IsIntegerNumber select prop.Name;
					var pickerContentPropsId = ClientViews.Picker.Create(idPropertyList, dd, "Id", true, (propName) => this.DesignedHost.Translator[
								ViewItemData.GetPropertyDefaultTidHeader(contentObject.GetProperty(propName, false))], true);
					this.RegisterEditor(pickerContentPropsId);
					pDeduplication.Children.Add(ClientViews.HeaderedView.Create(pickerContentPropsId, this.MobileHost.Translator["Deduplication.Id"]));
					var contentPropList = from prop in contentObject.Properties where prop.Type == MobileObjectType.Text || prop.Type == MobileObjectType.Byte select prop.Name;
					var pickerPropsContent = ClientViews.Picker.Create(contentPropList, dd, "Content", true, (propName) => this.DesignedHost.Translator[ViewItemData.GetPropertyDefaultTidHeader(
									contentObject.GetProperty(propName, false))], true);
					this.RegisterEditor(pickerPropsContent);
					pDeduplication.Children.Add(ClientViews.HeaderedView.Create(pickerPropsContent, this.MobileHost.Translator["Deduplication.Content"]));
					var hashPropertyList = from prop in contentObject.Properties where prop.Type == MobileObjectType.Byte select prop.Name;
					var pickerContentPropsHash = ClientViews.Picker.Create(hashPropertyList, dd, "Hash", true, (propName) => this.DesignedHost.Translator[
								ViewItemData.GetPropertyDefaultTidHeader(contentObject.GetProperty(propName, false))], true);
					this.RegisterEditor(pickerContentPropsHash);
					pDeduplication.Children.Add(ClientViews.HeaderedView.Create(pickerContentPropsHash, this.MobileHost.Translator["Deduplication.Hash"]));
				};
				pickerContentObject.ValueChanged += (s, e) => drawContent();
				this.RegisterEditor(pickerContentObject);
				p.Children.Add(ClientViews.HeaderedView.Create(pickerContentObject, this.MobileHost.Translator["Deduplication.Binding"]));
				// Draws the pickers for the stored binding before any change event fires.
				drawContent();
				p.Children.Add(pDeduplication);

				ctm.DeduplicationDefinition = dd;
			}
			else
			{
				// A non-unique property drops any existing deduplication definition.
				ctm.DeduplicationDefinition = null;
			}
			return System.Threading.Tasks.Task.CompletedTask;
		}

		private void DesignPicklistViewHint(StackLayout p)
		{
			var pvh = CommonDesigner.InitPictureHint(p, vi);

			var pPicture = AppendPictureEditor_Options(p, pvh, "PictureFile", "Hint.PictureFileComment");
			var stlPicture = CreateViewIndent(pPicture);
			var stlPicture1 = AppendEnumEditor<PicklistPictureType>(stlPicture, pvh, "PictureFileType");
			var stlPicture2 = AppendColorEditor(stlPicture, pvh, "PictureFileColor", isOptional: true);
			var gPicklistImage = CreateCellView_PicklistImage(pvh, CreateCellView(), true);
			p.Children.Add(gPicklistImage);
			Action refreshPictureFile = () =>
			{
				// The image cell is hidden for the pull-down menu appearance. The check is
				// evaluated once here, when the panel is built.
				gPicklistImage.IsVisible = pvh.Appearance != PicklistAppearance.PulldownMenu;
			};
			refreshPictureFile();
		}
	}
}
