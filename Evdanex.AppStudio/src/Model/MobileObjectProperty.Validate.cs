/*
 * Checks one property definition as part of an application-wide validation pass, collecting
 * problems as MobileApplicationValidationResultItem entries in mav.Items instead of throwing. It
 * first records itself in mav.MobileObjectProperty, which ReferencedObject.Validate reads for its
 * auto-repair message and action. It then checks each referenced object, its parameters, and the
 * queries of list views the owning object does not share, and flags an empty reference list. Next
 * it checks the default value for its DefaultValueSource, and finally the shape of the calculation
 * definition. Every item gets the owning object as root and this property as its object.
 */
using System.ComponentModel;
using System.Linq;
using System;
using Newtonsoft.Json;
using System.Resources;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Serialization;
using Evdanex.AppStudio.Model;
using System.Reactive.Linq;
using JetBrains.Annotations;
using NLog;
using Evdanex.AppStudio.Extensions;
using static Evdanex.AppStudio.Model.MobileObjectProperty.PropertyCalculationDefinition;

namespace Evdanex.AppStudio.Model
{
  public partial class MobileObjectProperty : ITemplate {

    public void Validate(MobileApplicationValidation mav, bool isFilter) {
      mav.MobileObjectProperty = this;
      MobileObjectProperty.ReferenceMetadata rm = ReferenceInfo;
      if (rm != null) {
        for (int index = rm.ReferencedObjects.Count - 1; index >= 0; --index) {
          ReferenceMetadata.ReferencedObject ro = rm.ReferencedObjects[index];
          ro.Validate(mav, vr => {
            vr.ObjectRoot = mav.MobileObject;
            vr.Object = this;
            mav.Items.Add(vr);
          }, isFilter);
          ro.Parameters?.Validate(mav, vr => {
            vr.ObjectRoot = mav.MobileObject;
            vr.Object = this;
            mav.Items.Add(vr);
          }, isFilter);
          foreach (MobileObjectListView listView in ro.ListViews) {
            // List views that also belong to the owning object's ListViews are skipped here.
            if (!mav.MobileObject.ListViews.Contains(listView)) {
              string roObjectName = ro.ObjectName;
              string navigationPath = ro.NavigationPath;
              // With a navigation path, the query is checked against the object at the end of that
              // path, or against a null name when the path cannot be resolved.
              if (navigationPath != null) {
                roObjectName = mav.MobileObject.GetNavigationPath(navigationPath)?.GetFinalObjectInfo()?.Name;
              }

              listView.Query.Validate(mav.Application, mav.MobileObject.Name, vr => {
                vr.ObjectRoot = mav.MobileObject;
                vr.Object = this;
                mav.Items.Add(vr);
              }, roObjectName);
            }
          }
        }
        if (rm.ReferencedObjects.Count == 0) {
          MobileApplicationValidationResultItem vri = new MobileApplicationValidationResultItem() {
            Code = MobileApplicationValidationCode.BadDefinition,
            Message = mav.Host.Translator["!Application.Validation.BadDefinition.Reference"],
            ObjectRoot = mav.MobileObject,
            Object = this
          };
          // The repair for an empty reference list removes the whole ReferenceInfo.
          if (mav.AutoRepair) {
            vri.AutoRepairMessage = mav.Host.Translator["Confirm.AutoRepair.Remove.EmptyReference{objectName,propertyName}", new object[] { mav.MobileObject.Name, Name }];
            vri.AutoRepairAction = () => {
              ReferenceInfo = null;
            };
          }
          mav.Items.Add(vri);
        }
      }

			switch(DefaultValueSource) {
        case DefaultValueSource.Sequence:
          if (DefaultValueSequence == null) {
            mav.Items.Add(new MobileApplicationValidationResultItem() {
              Code = MobileApplicationValidationCode.BadDefinition,
              Message = mav.Host.Translator["!Application.Validation.BadDefinition.Sequence"],
              ObjectRoot = mav.MobileObject,
              Object = this
            });
          }
          break;
        case DefaultValueSource.Constant:
          if(SerializedDefaultValue==null) {
            mav.Items.Add(new MobileApplicationValidationResultItem() {
              Code = MobileApplicationValidationCode.BadDefinition,
              Message = mav.Host.Translator["!Application.Validation.BadDefinition.DefaultValue"],
              ObjectRoot = mav.MobileObject,
              Object = this
            });
          } else {
            // The default text is parsed with the property Type, and any exception becomes an item
            // whose Details carry the message; for Boolean the parse never fails.
            try {
              DeserializeValue(SerializedDefaultValue);
            } catch (Exception ex) {
              mav.Items.Add(new MobileApplicationValidationResultItem() {
                Code = MobileApplicationValidationCode.BadDefinition,
                Message = mav.Host.Translator["!Application.Validation.BadDefinition.DefaultValue"],
                ObjectRoot = mav.MobileObject,
                Object = this,
								Details = "DefaultValue " + ex.Message
							});
            }
          }
          break;
        case DefaultValueSource.Function:
          // A missing function and an empty one are reported alike.
          if (DefaultValueFunction?.IsEmpty ?? true) {
            mav.Items.Add(new MobileApplicationValidationResultItem() {
              Code = MobileApplicationValidationCode.BadDefinition,
              Message = mav.Host.Translator["!Application.Validation.BadDefinition.DefaultValue"],
              ObjectRoot = mav.MobileObject,
              Object = this
            });
          }
          break;
      }

			// Properties that must have a correct CalculationDefinition definition
			PropertyCalculationDefinition pcd = CalculationDefinition;
      if (pcd != null) {
        // Stays false unless one of the branches below proves the definition, so a definition that
        // is neither aggregate nor object is always reported.
        bool isValid = false;
        if (pcd.IsAggregate) {
          if (!string.IsNullOrEmpty(pcd.AggregatePath) && !string.IsNullOrEmpty(pcd.AggregateName)) {
            int paramCount = GetAggregateParametersCount(pcd.AggregateName);
            // An unknown aggregate name gives -1 and accepts any count; a known one must match,
            // e.g. WeightedArithmeticMean needs two quoted values such as AggregateInit "'a','b'".
            if (paramCount<0 || paramCount==pcd.GetAggregateInitParameters().Length) {
              isValid = true;
            }
          }
          // Even a valid name and count fail when the aggregate path does not resolve on the
          // owning object.
          if (mav.MobileObject.GetNavigationPath(pcd.AggregatePath) == null) {
            isValid = false;
          }
        } else if (pcd.IsObject) {
          if (pcd.SourcePropertyNames!=null) {
            foreach (string spn in pcd.SourcePropertyNames) {
              mav.MobileObject.GetPropertyForValidate(spn, vr => {
                vr.ObjectRoot = mav.MobileObject;
                vr.Object = this;
                vr.Details = $"{vr.Details} Calculation.SourcePropertyName".Trim();
                mav.Items.Add(vr);
              }, isFilter);
            }
          }

          if (pcd.ValueFunction != null && !pcd.ValueFunction.IsEmpty) {
            // A reactive function must also list at least one source property other than this
            // property itself.
            if (!pcd.IsReactive) {
              isValid = true;
            } else {
              // Add 2018-07-05 / AttachmentsPanel
              if (pcd.SourcePropertyNames != null && pcd.SourcePropertyNames.Length != 0 && !pcd.SourcePropertyNames.Contains(Name)) {
                isValid = true;
              }
            }
          }
        }
        if (!isValid) {
					mav.Items.Add(new MobileApplicationValidationResultItem() {
						Code = MobileApplicationValidationCode.BadDefinition,
						Message = mav.Host.Translator["!Application.Validation.BadDefinition.CalculationDefinition"],
						ObjectRoot = mav.MobileObject,
						Object = this
					});
				}
			}

		}

	}
}
