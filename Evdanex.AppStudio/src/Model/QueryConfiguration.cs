/*
 * Turns a list of source objects into one SQL Server select and maps rows of that query back onto
 * the underlying objects. GetSql walks the source objects in order: each Union entry starts a new
 * sub-select, and the entries after it join into that sub-select until the next Union. Properties
 * are matched across sub-selects by alias, and the first sub-select fixes the column order. For
 * writing back, ConvertToSourceDataItemAsync uses each object's constant columns to find the
 * single source object a row came from. It then copies the row's values onto a new or fetched item
 * of that object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Data;
using System.Threading;
using static Evdanex.AppStudio.Data.SqlBuilder;
using System.Threading.Tasks;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
	[DataContract]
	public class QueryConfiguration
	{
		[DataMember]
		public bool FetchSourceObjects { get; set; }


		/// <summary>
		/// Order matters: GetSql groups consecutive entries after each Union entry into one
		/// sub-select. The getter supplies an empty list when none was set or deserialized.
		/// </summary>
		[DataMember]
		public List<SourceObject> SourceObjects
		{
			get
			{
				return LazyInitializer.EnsureInitialized(ref _sourceObjects, () => new List<SourceObject>());
			}
			set
			{
				_sourceObjects = value;
			}
		}

		List<SourceObject> _sourceObjects;

		[DataContract]
		public class SourceObject
		{
			[DataMember]
			public string Alias { get; set; }

			[DataMember]
			public string Name { get; set; }


			[DataMember]
			public List<Property> Properties
			{
				get
				{
					return LazyInitializer.EnsureInitialized(ref _properties, () => new List<Property>());
				}
				set
				{
					_properties = value;
				}
			}

			List<Property> _properties;


			/// <summary>
			/// Union is also the enum's zero value, so an object with no join type set starts a new
			/// sub-select.
			/// </summary>
			[DataMember, DefaultValue(JoinType.Union)]
			public JoinType JoinType { get; set; }
			
			[DataMember]
			public List<Join> Joins
			{
				get
				{
					return LazyInitializer.EnsureInitialized(ref _joins, () => new List<Join>());
				}
				set
				{
					_joins = value;
				}
			}

			List<Join> _joins;
		}

		[DataContract]
		public enum JoinType
		{
			[EnumMember]
			Union,

			[EnumMember]
			Inner,

			[EnumMember]
			LeftOuter,

			[EnumMember]
			RightOuter,

			[EnumMember]
			FullOuter
		}

		[DataContract]
		public class Property
		{
			[DataMember]
			public string Alias { get; set; }

			[DataMember, DefaultValue(MobileParameterType.DataItem)]
			public MobileParameterType Source { get; set; } = MobileParameterType.DataItem;

			[DataMember]
			public MobileObjectType Type { get; set; }

			/// <summary>
			/// For a constant, Name carries the serialized value rather than a property name. This
			/// getter deserializes it by Type, and GetProp inlines the same text as a SQL literal.
			/// </summary>
			public object ConstantValue
			{
				get
				{
					if (this.Source != MobileParameterType.Constant)
					{
						return null;
					}

					return MobileObjectProperty.DeserializeValue(Type, this.Name, null);
				}
			}


			[DataMember]
			public string Name { get; set; }


			/// <summary>
			/// When set, the column's text is split on ';' and each part becomes its own row in the
			/// query output.
			/// </summary>
			[DataMember, DefaultValue(false)]
			public bool SplitMultiSelectDictionary { get; set; }

			/// <summary>
			/// When set, only values starting with this escaped text plus ':' are kept, and that
			/// prefix is removed from the output.
			/// </summary>
			[DataMember]
			public string DictionaryObjectFilter { get; set; }

			/// <summary>
			/// Copies every data member; ConstantValue is derived from Source, Type and Name, so it
			/// follows automatically.
			/// </summary>
			public void FillFrom(Property src)
			{
				this.Source = src.Source;
				this.Type = src.Type;
				this.Name = src.Name;
				this.Alias = src.Alias;
				this.SplitMultiSelectDictionary = src.SplitMultiSelectDictionary;
				this.DictionaryObjectFilter = src.DictionaryObjectFilter;
			}
		}


		/// <summary>
		/// Yields the condition ownAlias.PropertyName = ObjectAlias2.PropertyName2. Several joins
		/// on one object are combined with and.
		/// </summary>
		[DataContract]
		public class Join
		{
			[DataMember]
			public string PropertyName { get; set; }

			[DataMember]
			public string ObjectAlias2 { get; set; }

			[DataMember]
			public string PropertyName2 { get; set; }
		}

		/// <summary>
		/// Fails on an empty source list and on any syntax other than SQL Server. Duplicate aliases
		/// in the first sub-select, or aliases absent from it, throw while building.
		/// </summary>
		public string GetSql(MobileApplication app, SqlSyntaxType st, string objectName)
		{
			if (SourceObjects.Count == 0)
			{
				throw new InvalidOperationException($"No source objects in query object '{objectName}'");
			}

			if (st == SqlSyntaxType.MicrosoftSQLServer)
			{
				var sb = new StringBuilder();
				var joinObjects = new List<SourceObject>();
				// Set from the first sub-select only and reused for all later ones, so every union
				// part lists its columns in the same order.
				List<string> propertyOrder = null;


				foreach (var o in this.SourceObjects)
				{
					// A Union entry closes the group collected so far before starting its own
					// group.
					if (o.JoinType == JoinType.Union)
					{
						EndJoins();
					}

					joinObjects.Add(o);
				}

				// Flushes the last group, which no following Union entry would close.
				EndJoins();

				return sb.ToString();

				// Appends one select for the collected group, then empties the group so the next
				// one starts clean.
				void EndJoins()
				{
					if (joinObjects.Count == 0)
					{
						return;
					}

					// add Union keyword if not the first join
					if (sb.Length > 0)
					{
						sb.Append(" union ");
					}

					// select clause
					sb.Append(" select distinct ");

					// Maps an object alias to a derived-table select; such objects are read from
					// that subquery instead of their table.
					var dictObjs = new Dictionary<string, string>();

					foreach (SourceObject so in joinObjects)
					{
						// A derived table is needed because splitting adds cross applies and
						// prefix filters add where conditions, which must apply to this object
						// alone.
						if (so.Properties.Any(p => p.SplitMultiSelectDictionary || p.DictionaryObjectFilter != null))
						{
							var sbProps = new StringBuilder();
							var sbFrom = new StringBuilder();
							var sbWhere = new StringBuilder();

							// Inside the derived table the object is read under this fixed alias.
							// GetProp then yields column references such as [t].[Name].
							const string tableAlias = "t";

							int i = 1;
							foreach (Property p in so.Properties)
							{
								// Constant properties get no column in the derived table; the
								// outer select inlines them as literals instead.
								if (p.Source != MobileParameterType.Constant)
								{
									if (sbProps.Length > 0)
									{
										sbProps.Append(", ");
									}

									var propSql = GetProp(tableAlias, so.Name, p);

									var dictPrefix = p.DictionaryObjectFilter;
									if (dictPrefix != null)
									{
										// For example, if escaping leaves "Color" unchanged, the
										// prefix becomes "Color:" with length 6.
										dictPrefix = DataItemKey.EscapeData(dictPrefix) + ":";
									}

									string exp;
									if (p.SplitMultiSelectDictionary)
									{
										// Each split property gets its own numbered apply alias
										// (s1, s2, …), so two split columns do not clash.
										var tableName = SqlBuilder.EscapeName(st, $"s{i++}");
										sbFrom.Append($" CROSS APPLY STRING_SPLIT({propSql},';') as {tableName}");
										exp = Exp(tableName + ".[value]", true);
									}
									else
									{
										exp = Exp(propSql, true);
									}

									sbProps.Append(exp);

									string Exp(string prop, bool isAliasRequired)
									{
										// escaped property name
										var escPropName = SqlBuilder.EscapeName(st, p.Name);

										// Every column gets an explicit alias, since a split value
										// or an inlined default literal has no name of its own.
										if (dictPrefix == null)
										{
											if (isAliasRequired)
											{
												return prop + " as " + escPropName;
											}
											else
											{
												return prop;
											}
										}

										// Continuing the example, this adds left(col,6)='Color:',
										// which keeps only values carrying that prefix and drops
										// the rest.
										sbWhere.Append(sbWhere.Length == 0 ? " where " : " and ");
										sbWhere.Append($"left({prop},{dictPrefix.Length})='{dictPrefix.Replace("'", "''")}'");

										// It starts at position 7, so "Color:Red" yields "Red".
										// The int.MaxValue length takes the remainder of the
										// string whatever its size.
										return $"substring({prop},{dictPrefix.Length + 1},{int.MaxValue}) as {escPropName}";
									}
								}
							}

							// The derived table exposes columns named after each property's Name.
							// The outer select's alias.Name references therefore resolve against
							// it as they would against the real table.
							dictObjs[so.Alias] = $"select {sbProps} from {SqlBuilder.EscapeName(st, so.Name)} {SqlBuilder.EscapeName(st, tableAlias)} {sbFrom}{sbWhere}";
						}
					}




					// collect order of all properties from all join objects
					if (propertyOrder == null)
					{
						// Runs only for the first group; any alias appearing twice in it throws.
						propertyOrder = new List<string>();

						foreach (var p in joinObjects.SelectMany(o => o.Properties))
						{
							if (propertyOrder.Contains(p.Alias))
							{
								throw new InvalidOperationException($"Query error: Alias '{p.Alias}' duplicate in query object '{objectName}'");
							}

							propertyOrder.Add(p.Alias);
						}
					}



					// build alias projection array

					var propDict = new Dictionary<string, string>();
					foreach (var o in joinObjects)
					{
						foreach (var p in o.Properties)
						{
							if (!propertyOrder.Contains(p.Alias))
							{
								throw new InvalidOperationException($"Query error: Alias '{p.Alias}' missing in the first sub-query in query object '{objectName}'");
							}

							// Within a later group, a repeated alias silently replaces the earlier
							// expression for that alias.
							propDict[p.Alias] = GetProp(o.Alias, o.Name, p) + " as " + SqlBuilder.EscapeName(st, p.Alias);
						}
					}


					var zeroWrite = true;
					// Columns are written in the first group's order, so each union part lines up
					// position by position.
					foreach (var alias in propertyOrder)
					{
						if (!propDict.TryGetValue(alias, out string propExp))
						{
							// A later group that lacks one of the first group's aliases would give
							// a union part too few columns, so it throws.
							throw new InvalidOperationException($"Query error: Alias '{alias}' missing in sub-query in query object '{objectName}'");
						}

						if (zeroWrite)
						{
							zeroWrite = false;
						}
						else
						{
							sb.Append(", ");
						}

						sb.Append(propExp);
					}


					// join clauses

					foreach (var o in joinObjects)
					{
						// The Union entry opens the from clause; each later entry in the group
						// adds its join keyword.
						switch (o.JoinType)
						{
							case JoinType.Union:
								sb.Append(" from ");
								break;

							case JoinType.Inner:
								sb.Append(" join ");
								break;

							case JoinType.LeftOuter:
								sb.Append(" left join ");
								break;

							case JoinType.RightOuter:
								sb.Append(" right join ");
								break;

							case JoinType.FullOuter:
								sb.Append(" full join ");
								break;

							default:
								break;
						}

						// Objects with split or prefix-filtered properties are read from their
						// parenthesized derived table, the rest from their own table.
						string sourceName = dictObjs.TryGetValue(o.Alias, out string dictObjName) ? $"({dictObjName})" : SqlBuilder.EscapeName(st, o.Name);

						sb.Append(sourceName + " " + SqlBuilder.EscapeName(st, o.Alias));

						// The Union entry never gets an on clause, and a joined object with no
						// Join entries gets none either.
						if (o.JoinType != JoinType.Union && o.Joins.Count > 0)
						{
							sb.Append(" on ");

							var fistWrite = true;
							foreach (var j in o.Joins)
							{
								if (fistWrite)
								{
									fistWrite = false;
								}
								else
								{
									sb.Append(" and ");
								}

								sb.Append(SqlBuilder.EscapeName(st, o.Alias) + "." + SqlBuilder.EscapeName(st, j.PropertyName) + " = " + SqlBuilder.EscapeName(st, j.ObjectAlias2) + "." + SqlBuilder.EscapeName(st, j.PropertyName2));
							}
						}
					}

					// Empties the group so that the next Union entry starts a new group.
					joinObjects.Clear();
				}

				// Returns the SQL for one column. Constants become literals, and virtual data
				// properties with a constant default become that default as a literal. Any other
				// allowed property becomes alias.name.
				string GetProp(string objectAlias, string oName, Property p)
				{
					switch (p.Source)
					{
						case MobileParameterType.Constant:
							var str = MobileObjectProperty.SerializeValue(p.Type, p.Name);
							return SqlBuilder.SerializeSql(st, str);

						case MobileParameterType.DataItem:

							// Looks up both the object and the property without throwing; either
							// one missing leads to the exception below.
							var mop = app.GetObject(oName, false)?.GetProperty(p.Name, false);
							if (mop == null)
							{
								throw new InvalidOperationException($"QueryConfiguration - property '{oName}'.'{p.Name}' not found");
							}

							if (mop.IsAllowedInQueryConfiguration)
							{
								// A virtual property has no table column, so its constant default
								// is inlined; the ANSI flag shapes the literal form.
								if (mop.IsVirtual && mop.DefaultValueSource == DefaultValueSource.Constant)
								{
									return SqlBuilder.SerializeSql(st, mop.DefaultValue, mop.TypeInfoAsText?.IsAnsiString ?? false);
								}
							}
							else
							{
								throw new InvalidOperationException($"QueryConfiguration - property '{oName}'.'{p.Name}' not allowed in query. It must be non-virtual or virtual with constant default value");
							}

							return SqlBuilder.EscapeName(st, objectAlias) + "." + SqlBuilder.EscapeName(st, p.Name);
					}

					// Reached for any source other than Constant or DataItem.
					throw new IndexOutOfRangeException($"Property.Source is out of range '{p.Source}'");
				}
			}

			// Only SQL Server output exists; every other syntax ends here.
			throw new NotImplementedException($"Syntax not implemented '{st}' in query object '{objectName}'");
		}

		/// <summary>
		/// Deleted rows are returned as the fetched item, only marked deleted and without values
		/// copied. A null from getItemsAsync also returns null, and a row with no state flag
		/// throws.
		/// </summary>
		public async Task<DataItem> ConvertToSourceDataItemAsync(DataItem diSource, Func<DataItemKey, Task<DataItem>> getItemsAsync)
		{
			var matchingObject = await GetMatchingObjectAsync(diSource).ConfigureAwait(false);
			var host = diSource.MobileHost;


			DataItem di;
			if (diSource.IsUpdated || diSource.IsDeleted)
			{
				// Existing items are found through a key built from the row's key-column values.
				var key = await ConvertToDataItemKeyAsync(matchingObject, diSource).ConfigureAwait(false);

				di = await getItemsAsync(key).ConfigureAwait(false);
				if (di == null)
				{
					return null;
				}

				if (diSource.IsDeleted)
				{
					di.IsDeleted = true;
					return di;
				}

				// Begins an edit before the copied values below are written.
				await di.BeginEditAsync(false).ConfigureAwait(false);
			}
			else if (diSource.IsCreated)
			{
				// A created row becomes a new item of the matching object, created with the row's
				// host.
				di = await host.Application.GetObject(matchingObject.Name, false).CreateDataItemAsync(true, host).ConfigureAwait(false);
			}
			else
			{
				throw new InvalidOperationException("Invalid diSource state");
			}

			// Only data columns are copied, each from the row's alias onto the object's property
			// name; constant columns have no target property.
			foreach (var p in matchingObject.Properties)
			{
				if (p.Source == MobileParameterType.DataItem)
				{
					var val = await diSource[p.Alias].GetInternalValueAsync().ConfigureAwait(false);
					await di[p.Name].SetInternalValueAsync(val).ConfigureAwait(false);
				}
			}

			// The new item takes all three state flags from the row, so it is saved the same way
			// the row was changed.
			di.IsCreated = diSource.IsCreated;
			di.IsDeleted = diSource.IsDeleted;
			di.IsUpdated = diSource.IsUpdated;

			return di;
		}

		/// <summary>
		/// Builds the key in the object's key-property order. Each key property must be present as
		/// a data column, because its value is read from the row through that column's alias.
		/// </summary>
		private async Task<DataItemKey> ConvertToDataItemKeyAsync(SourceObject matchingObject, DataItem diSource)
		{
			var host = diSource.MobileHost;
			var values = new List<string>();

			var keys = host.Application.GetObject(matchingObject.Name, false).KeyProperties;
			for (var i = 0; i < keys.Length; i++)
			{
				var kp = keys[i];
				var k = matchingObject.Properties.FirstOrDefault(p => p.Source == MobileParameterType.DataItem && p.Name == kp.Name);

				if (k == null)
				{
					throw new InvalidOperationException($"Missing key property '{matchingObject.Name}'.'{kp.Name}'");
				}

				var str = await diSource[k.Alias].GetSerializedValueAsync().ConfigureAwait(false);
				values.Add(str);
			}

			return new DataItemKey(matchingObject.Name, values.ToArray());
		}

		/// <summary>
		/// Exactly one source object must match, and every object must use Union, because
		/// write-back treats each object as one union part.
		/// </summary>
		private async Task<SourceObject> GetMatchingObjectAsync(DataItem di)
		{
			DataItem diOriginal = null;
			if (di.IsUpdated)
			{
				diOriginal = await di.GetOriginalAsync().ConfigureAwait(false);
			}


			var matchingSourceObjects = new List<SourceObject>();

			foreach (var so in this.SourceObjects)
			{
				if (so.JoinType != JoinType.Union)
				{
					throw new InvalidOperationException("Only Union join allowed");
				}

				var isOk = true;

				// Objects are told apart by their constant columns. With parts having Kind = 'A'
				// and Kind = 'B', a row with Kind 'B' matches only the second part.
				foreach (var p in so.Properties.Where(p => p.Source == MobileParameterType.Constant))
				{
					if (!Expression.SafeEquals(await di.GetValueAsync(p.Alias).ConfigureAwait(false), p.ConstantValue))
					{
						isOk = false;
						break;
					}

					// For updates the original values must match as well, so an update that
					// changes a constant column matches no object and throws.
					if (diOriginal != null)
					{
						if (!Expression.SafeEquals(await diOriginal.GetValueAsync(p.Alias).ConfigureAwait(false), p.ConstantValue))
						{
							isOk = false;
							break;
						}
					}
				}

				if (isOk)
				{
					matchingSourceObjects.Add(so);
				}
			}

			if (matchingSourceObjects.Count == 0)
			{
				throw new InvalidOperationException("Matching object not found");
			}

			// Overlapping constants would make the target ambiguous, so more than one match throws
			// with the names listed.
			if (matchingSourceObjects.Count > 1)
			{
				throw new InvalidOperationException($"Found too many matching object ('{string.Join("', '", matchingSourceObjects.Select(mo => mo.Name))}')");
			}

			return matchingSourceObjects[0];
		}
	}
}
