/*
 * Generates C# source statements that register serializer type metadata for a type and for the
 * types it reaches through arrays, supported collections and properties, and collects objects of a
 * chosen type from an object graph. FillTypeInfo appends each generated statement to the caller's
 * list and records handled types in the shared global_type2InfoCache, which ends recursion on
 * cyclic types and prevents duplicate output. NormalizeTypeForCSharp turns reflection type names
 * into C# spelling for property declarations. GetElements resets shared per-instance state under
 * _bsLock before running BudujSchemat.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Evdanex.AppStudio.Runtime.Serialization
{
	public partial class BinarySerializer : IDisposable
	{
		#region static

		/// <summary>
		/// Returns a TypeInfo for an ordinary class or struct, or null for arrays, the three
		/// supported collections and unsupported types. For collections, element types are emitted
		/// before the collection itself; a class block is emitted before its property types.
		/// </summary>
		private static TypeInfo FillTypeInfo(List<string> list, Type type)
		{
			TypeInfo ti;

			// ako je vec resen da bi se optimizovalo
			if (global_type2InfoCache.TryGetValue(type, out ti))
			{
				// A cached null means the array or collection was already emitted or failed, so it
				// is not generated twice.
				return ti;
			}

			var typeFullName = type.FullName;

			var typeInfo = type.GetTypeInfo();
			if (typeInfo.IsArray)
			{
				// Caching null before recursing marks the array as handled, so meeting it again
				// during or after recursion returns at the cache check instead of emitting a
				// second registration.
				global_type2InfoCache[type] = null;
				TypeInfo typeItemInfo = FillTypeInfo(list, typeInfo.GetElementType());
				if (typeItemInfo != null)
				{
					// The generated lambda receives a count and allocates the array; with element
					// CSharpName X the line reads TypeInfo<X[]>(c => new X[c]).
					list.Add(string.Format("BinarySerializer.RegisterTypeInfo(new BinarySerializer.TypeInfo<{0}[]>(c => new {0}[c]));", typeItemInfo.CSharpName));
				}
				else
				{
					return null;
				}

				return null;
			}

			if (typeInfo.IsGenericType)
			{
				var genericTypeDefinition = type.GetGenericTypeDefinition();
				if (genericTypeDefinition == typeof(List<>) ||
					genericTypeDefinition == typeof(Dictionary<,>) ||
					genericTypeDefinition == typeof(ObservableCollection<>))
				{
					// Same guard as for arrays, set before the element types are visited.
					global_type2InfoCache[type] = null;
					Type[] genericArguments = typeInfo.GenericTypeArguments;
					string typeNameForCSharp = null;
					string ctorArg = null;

					if (genericTypeDefinition == typeof(List<>))
					{
						TypeInfo tiUnutrašnji = FillTypeInfo(list, genericArguments[0]);
						if (tiUnutrašnji != null)
						{
							typeNameForCSharp = $"List<{tiUnutrašnji.CSharpName}>";
							// The {0} placeholder is not filled here; ctorArg is concatenated into
							// the format string below and {0} receives typeNameForCSharp, so
							// List<X> yields c => new List<X>(c), with c going to the capacity
							// constructor.
							ctorArg = @"c => new {0}(c)";
						}
						else
						{
							return null;
						}
					}
					else if (genericTypeDefinition == typeof(Dictionary<,>))
					{
						TypeInfo tiKey = FillTypeInfo(list, genericArguments[0]);
						TypeInfo tiValue = FillTypeInfo(list, genericArguments[1]);
						if (tiKey != null && tiValue != null)
						{
							typeNameForCSharp = $"Dictionary<{tiKey.CSharpName}, {tiValue.CSharpName}>";
							ctorArg = @"c => new {0}(c)";
						}
						else
						{
							return null;
						}
					}
					else if (genericTypeDefinition == typeof(ObservableCollection<>))
					{
						TypeInfo tiUnutrašnji = FillTypeInfo(list, genericArguments[0]);
						if (tiUnutrašnji != null)
						{
							typeNameForCSharp = $"ObservableCollection<{tiUnutrašnji.CSharpName}>";
							// ObservableCollection has no capacity constructor, so its factory
							// takes no count.
							ctorArg = @"() => new {0}()";
						}
						else
						{
							return null;
						}
					}

					list.Add(string.Format(@"BinarySerializer.RegisterTypeInfo(new BinarySerializer.TypeInfo<{0}>(" + ctorArg + "));", typeNameForCSharp));
					return null;
				}
			}
			// Reached by non-generic types and by generics other than List, Dictionary and
			// ObservableCollection; names containing "[" or "`" are skipped without caching, so
			// nothing is emitted for them.
			if (typeFullName == null ||
				typeFullName.Contains("[") ||
				typeFullName.Contains("`"))
			{
				return null;
			}

			// The TypeInfo is cached before its properties are visited, so a property type that
			// leads back to this class stops at the cache check.
			ti = new TypeInfo(type);
			global_type2InfoCache[type] = ti;

			// Reflection writes nested types as Outer+Inner, while C# needs Outer.Inner.
			typeFullName = typeFullName.Replace("+", ".");

			bool hasDefaultConstructor = false;
			// Only types under these two prefixes are checked for a parameterless constructor; any
			// other type gets a TypeInfo with no factory and no configured properties.
			if (typeFullName.StartsWith("Evdanex.") ||
				typeFullName.StartsWith("Evdanex_App_Studio."))
			{
				hasDefaultConstructor = type.GetTypeInfo()
					.DeclaredConstructors
					.Where(ci => ci.GetParameters().Length == 0)
					.FirstOrDefault() != null;
			}

			string ctorlam = "";
			if (hasDefaultConstructor)
			{
				ctorlam = string.Format("() => new {0}()", typeFullName);
			}

			StringBuilder siThisClass = new StringBuilder();
			siThisClass.AppendLine("{");
			// Without a default constructor ctorlam is empty, producing new
			// BinarySerializer.TypeInfo<T>().
			siThisClass.AppendFormat("var ti = new BinarySerializer.TypeInfo<{0}>({1});", typeFullName, ctorlam).AppendLine();

			if (hasDefaultConstructor)
				{
				// Sorting by name keeps the generated text the same regardless of reflection
				// order.
				var orderedKeysOfAllProperties = ti.AllProperties.Keys.OrderBy(n => n);
				foreach (var pn in orderedKeysOfAllProperties)
				{
					var pwpi = ti.AllProperties[pn];

					Type propertyType = pwpi.PropertyType;
					string typeForCSharp = propertyType.FullName;
					if (typeForCSharp != null)
					{
						typeForCSharp = NormalizeTypeForCSharp(propertyType);

						// "This type is not supported by this C# property expression"
						if (typeForCSharp.Contains("[["))
						{
							continue;
						}
						if (typeForCSharp.Contains("`"))
						{
							continue;
						}

						typeForCSharp = typeForCSharp.Replace("+", ".");

						// "Get the property getter and setter"
						var getMethod = pwpi.PropertyInfo.GetMethod;
						if (getMethod != null)
						{
							bool keepGetter = false;
							// Accepted getters are public or internal; protected, private and
							// protected internal ones are dropped.
							if (getMethod.IsPublic ||
							   (getMethod.IsAssembly && !getMethod.IsPrivate))
							{
								// "Don't consider static methods and methods with params"
								if (!getMethod.IsStatic && getMethod.GetParameters().Length == 0)
								{
									var attrs = pwpi.PropertyInfo.GetCustomAttributes(true);
									// A getter is kept only when the property does not carry
									// TJsonMemberIgnoreAttribute. Otherwise it is emitted as null.
									if (attrs.Where(o => o is TJsonMemberIgnoreAttribute).FirstOrDefault() == null)
									{
										keepGetter = true;
									}
								}
							}

							if (!keepGetter)
							{
								getMethod = null;
							}
						}

						var setMethod = pwpi.PropertyInfo.SetMethod;
						if (setMethod != null)
						{
							if (setMethod.IsPublic ||
							   (setMethod.IsAssembly && !setMethod.IsPrivate))
							{
								// A setter is kept only if it takes just the value parameter, so
								// indexer setters are dropped.
								if (setMethod.IsStatic || setMethod.GetParameters().Length != 1)
								{
									setMethod = null;
								}
							}
							else
							{
								setMethod = null;
							}
						}

						// A property with no usable accessor emits nothing; with one side
						// unusable, null is passed for it, e.g. public get and private set gives
						// ti.ConfigureProperty<T>(nameof(ti.TypeForName.P), o => o.P, null);
						if (getMethod != null || setMethod != null)
						{
							// Using nameof makes the generated code fail to compile if the
							// property no longer exists on the type.
							siThisClass.AppendFormat("ti.ConfigureProperty<{1}>(nameof(ti.TypeForName.{0}), ", pn, typeForCSharp);

							if (getMethod != null)
							{
								siThisClass.AppendFormat("o => o.{0}", pn);
							}
							else
							{
								siThisClass.Append("null");
							}

							siThisClass.Append(", ");

							if (setMethod != null)
							{
								siThisClass.AppendFormat("(o, v) => o.{0} = v", pn);
							}
							else
							{
								siThisClass.Append("null");
							}

							siThisClass.Append(");");
							siThisClass.AppendLine();
						}
					}
				}
			}

			siThisClass.AppendLine("BinarySerializer.RegisterTypeInfo(ti);");
			siThisClass.Append("}");
			list.Add(siThisClass.ToString());

			// Property types are visited after this class's block was added, so their
			// registrations follow it in the list.
			if (ti.Properties != null)
			{
				for (int i = 0; i < ti.Properties.Length; i++)
				{
					PropertyInfoWrapper pwpi = ti.Properties[i];
					FillTypeInfo(list, pwpi.PropertyType);
				}
			}

			return ti;
		}

		#endregion

		private static string NormalizeTypeForCSharp(Type piti)
		{
			// Example: a Nullable<int> FullName starts with System.Nullable`1[[ and becomes
			// System.Int32?; List<int[]> becomes System.Collections.Generic.List<System.Int32[]>.
			// Other types keep their FullName unchanged, including "+" for nested types, which the
			// caller replaces.
			string typeForCSharp = piti.FullName;
			Type[] gargs = piti.GenericTypeArguments;
			if (piti.IsArray)
			{
				typeForCSharp = NormalizeTypeForCSharp(piti.GetElementType()) + "[]";
			}
			else if (typeForCSharp.StartsWith("System.Collections.Generic.List`1[["))
			{
				typeForCSharp = $"System.Collections.Generic.List<{NormalizeTypeForCSharp(gargs[0])}>";
			}
			else if (typeForCSharp.StartsWith("System.Collections.ObjectModel.ObservableCollection`1[["))
			{
				typeForCSharp = $"System.Collections.ObjectModel.ObservableCollection<{NormalizeTypeForCSharp(gargs[0])}>";
			}
			else if (typeForCSharp.StartsWith("System.Collections.Generic.Dictionary`2[["))
			{
				typeForCSharp = $"System.Collections.Generic.Dictionary<{NormalizeTypeForCSharp(gargs[0])}, {NormalizeTypeForCSharp(gargs[1])}>";
			}
			else if (typeForCSharp.StartsWith("System.Nullable`1[["))
			{
				typeForCSharp = NormalizeTypeForCSharp(gargs[0]) + "?";
			}

			return typeForCSharp;
		}

		#region Serialize

		public List<T> GetElements<T>(object graph)
		{
			RestoreWriteObjectCache();
			Dane dane;
			lock (_bsLock)
			{
				// A fresh Dane replaces the shared field under the lock, so two calls through this
				// method do not collect into the same object; the local copy lets filtering run
				// after the lock is released.
				_bsDane = new Dane();

				BudujSchemat(graph, null, null);

				dane = _bsDane;
			}

			// OfType keeps only collected objects assignable to T and drops nulls.
			return dane.obiekty.OfType<T>().ToList();
		}

		public ObjectTree GetObjectTree(object graph)
		{
			return new ObjectTree(this, graph);
		}

        #endregion
    }
}
