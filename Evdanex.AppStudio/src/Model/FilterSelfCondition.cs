using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model
{
	/// <summary>
	/// Defines a search criterion which tests whether the <see cref="LeftPropertyName"/> property matches the
	/// <see cref="RightPropertyName"/> property.
	/// </summary>
	[DataContract]
	public class FilterSelfCondition
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="FilterSelfCondition"/> class.
		/// </summary>
		public FilterSelfCondition()
		{ }

		/// <summary>
		/// Creates a condition with no alias, so the left property is read from the record itself.
		/// </summary>
		public FilterSelfCondition(string leftProperty, FilterSelfConditionOperator @operator, string rightProperty)
		{
			LeftPropertyName = leftProperty;
			Operator = @operator;
			RightPropertyName = rightProperty;
		}

		/// <summary>
		/// The alias of the left property. Valid values: null or 's' (for settings)
		/// </summary>
		[DataMember]
		public string Alias { get; set; }

		/// <summary>
		/// The name of the left property.
		/// </summary>
		[DataMember]
		public string LeftPropertyName { get; set; }

		/// <summary>
		/// The match operator.
		/// </summary>
		[DataMember]
		public FilterSelfConditionOperator Operator { get; set; }

		/// <summary>
		/// The name of the right property.
		/// </summary>
		[DataMember]
		public string RightPropertyName { get; set; }

		/// <summary>
		/// Converts this <see cref="FilterSelfCondition" />, which must be the contents of the <see cref="Filter.SelfConditions" />
		/// property of a <see cref="Filter" />, to that <see cref="Filter"/>.
		/// </summary>
		/// <returns>
		/// The new <see cref="Filter"/>.
		/// </returns>
		public Filter ToFilter()
		{
			var filter = new Filter();
			filter.SelfConditions = new List<FilterSelfCondition> { this };
			return filter;
		}

		/// <summary>
		/// Evaluates the condition against di. Equality and list operators compare serialized
		/// values. Ordering operators compare the real values and return false when either side is
		/// null.
		/// </summary>
		internal async Task<bool> ResolveAsync(DataItem di)
		{
			DataItemProperty propLeft;
			string svLeft;

			// Alias "s" reads the left property from the settings record. Any alias other than "s"
			// or null throws.
			if (Alias == "s")
			{
				var diSettings = await di.MobileHost.GetSettingsAsync().ConfigureAwait(false);
				if (diSettings == null) throw new NullReferenceException("Settings not found");
				propLeft = diSettings.GetProperty(LeftPropertyName);
				svLeft = propLeft != null ? await propLeft.GetSerializedValueAsync().ConfigureAwait(false) : null;
			}
			else if (Alias == null)
			{
				propLeft = di.GetProperty(LeftPropertyName);
				svLeft = propLeft != null ? await propLeft.GetSerializedValueAsync().ConfigureAwait(false) : null;
			}
			else
			{
				throw new InvalidOperationException("Unknown alias " + Alias);
			}

			// The right property is always read from di, whatever the alias.
			var propRight = di.GetProperty(RightPropertyName);
			string svRight = propRight != null ? await propRight.GetSerializedValueAsync().ConfigureAwait(false) : null;

			switch (Operator)
			{
				case FilterSelfConditionOperator.Equal:
					// A missing property gives a null serialized value, so two missing properties
					// compare as equal.
					return svLeft == svRight;
				case FilterSelfConditionOperator.NotEqual:
					return svLeft != svRight;
				case FilterSelfConditionOperator.In:
					// In tests whether the left value is an element of the right list. Contains
					// below swaps the roles.
					return IsSeparatedListContains(propLeft?.Metadata, svLeft, propRight?.Metadata, svRight);
				case FilterSelfConditionOperator.NotIn:
					return !IsSeparatedListContains(propLeft?.Metadata, svLeft, propRight?.Metadata, svRight);
				case FilterSelfConditionOperator.Contains:
					return IsSeparatedListContains(propRight?.Metadata, svRight, propLeft?.Metadata, svLeft);
				case FilterSelfConditionOperator.DoesNotContain:
					return !IsSeparatedListContains(propRight?.Metadata, svRight, propLeft?.Metadata, svLeft);
			}

			// for the manipulations we need the real value
			object vLeft = null, vRight = null;
			if (propLeft != null) vLeft = await propLeft.GetValueAsync().ConfigureAwait(false);
			// A null on either side makes every ordering operator false instead of throwing.
			if (vLeft == null) return false;

			if (propRight != null) vRight = await propRight.GetValueAsync().ConfigureAwait(false);
			if (vRight == null) return false;

			// Operators not handled above, or values that are not IComparable, fall through to the
			// exception.
			if ((vLeft is IComparable) && (vRight is IComparable))
			{
				switch (Operator)
				{
					case FilterSelfConditionOperator.LessThan:
						return Expression.Compare(vLeft, vRight) < 0;
					case FilterSelfConditionOperator.LessEqual:
						return Expression.Compare(vLeft, vRight) <= 0;
					case FilterSelfConditionOperator.GreaterEqual:
						return Expression.Compare(vLeft, vRight) >= 0;
					case FilterSelfConditionOperator.GreaterThan:
						return Expression.Compare(vLeft, vRight) > 0;
				}
			}
			throw new NotImplementedException(string.Format("SelfOperator not implemented: {0}", Operator));
		}

		/// <summary>
		/// Creates a shallow copy of this <see cref="FilterSelfCondition"/>.
		/// </summary>
		/// <returns>The copy</returns>
		public FilterSelfCondition Clone()
		{
			return new FilterSelfCondition
			{
				Alias = Alias,
				LeftPropertyName = LeftPropertyName,
				Operator = Operator,
				RightPropertyName = RightPropertyName
			};
		}

		/// <summary>
		/// Serves as a hash function for a particular type.
		/// </summary>
		public override int GetHashCode()
		{
			// XOR of the same four members that Equals compares, so equal conditions hash alike.
			int result = 0;
			if (Alias != null) result ^= Alias.GetHashCode();
			if (LeftPropertyName != null) result ^= LeftPropertyName.GetHashCode();
			result ^= Operator.GetHashCode();
			if (RightPropertyName != null) result ^= RightPropertyName.GetHashCode();
			return result;
		}

		/// <summary>
		/// Determines whether the specified <see cref="System.Object"/> is equal to the current <see cref="System.Object"/>.
		/// </summary>
		public override bool Equals(object obj)
		{
			var fsc = obj as FilterSelfCondition;
			if (fsc == null) return false;

			if (fsc.Alias != Alias) return false;
			if (fsc.LeftPropertyName != LeftPropertyName) return false;
			if (fsc.Operator != Operator) return false;
			if (fsc.RightPropertyName != RightPropertyName) return false;
			return true;
		}

		/// <summary>
		/// Returns a string that represents the current object.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			if (Alias != null) sb.Append(Alias).Append(' ');
			if (LeftPropertyName != null) sb.Append(LeftPropertyName).Append(' ');
			sb.Append(Operator.ToString());
			if (RightPropertyName != null) sb.Append(' ').Append(RightPropertyName);
			return sb.ToString();
		}

		/// <summary>
		/// Tests whether valueSingle is one element of the separated list valueMulti. Both sides
		/// are wrapped in separators so partial matches fail. With ";", "a;bc" becomes ";a;bc;",
		/// which contains ";bc;" but not ";b;".
		/// </summary>
		internal static bool IsSeparatedListContains(MobileObjectProperty mSingle, string valueSingle, MobileObjectProperty mMulti, string valueMulti)
		{
			// The separator is taken from the list side and defaults to ";".
			var listSeparator = mMulti?.ReferenceInfo?.ListSeparator ?? ";";

			if (mMulti?.ReferenceInfo?.SerializeObjectNames == true && mSingle?.ReferenceInfo?.SerializeObjectNames != true)
			{
				// multi property contains serialized object names, single does not
				// the single property does not contain the object name but the referenced one does
				// escape if contains colon
				var oName = mSingle?.ReferenceInfo?.ReferencedObjects?.FirstOrDefault()?.ObjectName ?? "";
				// Prefixes the escaped object name so the value matches list entries stored as
				// name:value. Escaping stops a colon in the name from splitting the prefix.
				valueSingle = Uri.EscapeDataString(oName) + ":" + valueSingle;
			}

			// A null or empty list becomes ";;" and so matches only a null or empty single value.
			return (listSeparator + valueMulti + listSeparator).Contains(listSeparator + valueSingle + listSeparator);
		}
	}
}
