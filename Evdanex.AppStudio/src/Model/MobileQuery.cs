/*
 * Defines serializable query descriptions that name an object, filter it with Criteria, extend it
 * with Joins and sort it with Orders, plus a details variant that reads related items through a
 * navigation path from a parent DataItem. Parameters are pushed down with ApplyParameters, and a
 * copy ready to run comes from GetPreparedQueryAsync, which clones the query and then applies
 * settings so the stored definition stays unchanged. For details queries, SolveNavigationAsync
 * must run on that clone before settings are applied, because it chooses between the direct and
 * reverse relation and rewrites Criteria, Joins and Alias to match. ProcessDataAsync and
 * CompareItemsAsync evaluate the same Criteria and Orders against items already in memory.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Newtonsoft.Json;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;
using System.Text;
using Evdanex.AppStudio.Security;

namespace Evdanex.AppStudio.Model
{
	[DataContract]
	[System.Diagnostics.DebuggerDisplay("ObjectName: {ObjectName}")]
	public class MobileQuery
	{
		[DataMember]
		public string ObjectName { get; set; }

		/// <summary>
		/// When AggregateObjectName is set it wins; e.g. ObjectName "Order" with
		/// AggregateObjectName "OrderTotals" gives "OrderTotals".
		/// </summary>
		public string FinalObjectName => AggregateObjectName != null ? AggregateObjectName : ObjectName;

		[DataMember]
		public string ObjectNameParameterName { get; set; }

		[DataMember]
		public string[] SkippedProperties { get; set; }

		[DataMember]
		public Filter Criteria { get; set; }

		[DataMember]
		public string Option { get; set; }

		public MobileQuery()
		{
		}

		public MobileQuery(string objectName, Filter criteria = null)
		{
			this.ObjectName = objectName;
			this.Criteria = criteria;
		}

		public void AddCriteria(Filter f)
		{
			// Filter.Combine with And joins the new filter to any existing Criteria, so repeated
			// calls narrow the result instead of replacing it.
			this.Criteria = Filter.Combine(FilterType.And, this.Criteria, f);
		}

		public void AddCriteria(FilterCondition fc)
		{
			this.AddCriteria(fc.ToFilter());
		}

		/// <summary>
		/// Backing list created on first read, so Orders never returns null even when the field was
		/// set to null or left unset by deserialization.
		/// </summary>
		List<ViewOrder> _orders;
		[DataMember]
		public List<ViewOrder> Orders { 
			get
			{
				return LazyInitializer.EnsureInitialized(ref _orders, () => new List<ViewOrder>());
			}
			set
			{
				_orders = value;
			}
		}

		/// <summary>
		/// Same lazy pattern as _orders: assigning null only empties the query's joins, and the
		/// next read creates a fresh list.
		/// </summary>
		List<MobileJoin> _joins;
		[DataMember]
		public List<MobileJoin> Joins
		{
			get
			{
				return LazyInitializer.EnsureInitialized(ref _joins, () => new List<MobileJoin>());
			}
			set
			{
				_joins = value;
			}
		}

		/// <summary>
		/// Not a DataMember, so it is not serialized; Clone copies the reference rather than a copy
		/// of the group query.
		/// </summary>
		public MobileQuery GroupQuery {get; set;}

		public bool IsValidForQuickFind
		{
			get
			{
				// True when either the main Criteria or any single join can take a quick-find
				// search.
				if (Criteria?.IsValidForQuickFind ?? false) return true;
				foreach (var join in this.Joins)
					if (join.IsValidForQuickFind) return true;
				return false;
			}
		}

		[DataMember]
		public string AggregateObjectName { get; set; }

		[DataMember]
		public string[] Properties { get; set; }
		[DataMember]
		public string Alias { get; set; }
		[DataMember]
		public string[] Distinct { get; set; } //field names which will be distinct


		/// <summary>
		/// Ukoliko postoje parametri u drugim dijelovima query-ja replaceaju se parametri s 
		/// stvarnim vrijednostima.
		/// </summary>
		/// <param name="search">Parametar 'search'</param>
		/// <param name="parameters">Svi ostali parametri</param>
		public virtual void ApplyParameters(string search, Dictionary<string, string> parameters = null)
		{
			string objectName;
			// ObjectName is swapped only when a parameter with the configured name is present;
			// otherwise it keeps its current value.
			if (this.ObjectNameParameterName != null && parameters != null && parameters.TryGetValue(this.ObjectNameParameterName, out objectName))
				this.ObjectName = objectName;

			Criteria?.ApplyParameters(search, parameters);
			foreach (var join in this.Joins)
				join.ApplyParameters(search, parameters);
		}

		public virtual List<MobileParameter> GetParameters()
		{
			var list = new List<MobileParameter>();
			if (this.Criteria != null) list.AddRange(this.Criteria.GetParameters());
			foreach (var join in this.Joins)
				list.AddRange(join.GetParameters());

			// Criteria parameters are added before join parameters, and entries that share a Name
			// are reduced to one.
			return list.DistinctBy(item => item.Name).ToList();
		}

		public void ApplyParameters(Worker.GetDataRequest request)
		{
			// A null request still runs ApplyParameters with no search and no parameters, so
			// criteria and joins are resolved with empty input.
			if (request != null)
				this.ApplyParameters(request.QuickFindCriteria, request.Parameters);
			else
				this.ApplyParameters((string)null, null);
		}

		/// <summary>
		/// Arrays, GroupQuery and the rest of the scalar members are copied by reference, while
		/// Criteria, each join and each order are cloned. Joins and Orders are appended to, so obj
		/// must start with empty lists.
		/// </summary>
		protected void CloneProperties(MobileQuery obj)
		{
			obj.ObjectName = this.ObjectName;
			obj.ObjectNameParameterName = this.ObjectNameParameterName;
			obj.SkippedProperties = this.SkippedProperties;
			obj.GroupQuery = this.GroupQuery;
			obj.Option = this.Option;
			obj.Properties = this.Properties;
			obj.AggregateObjectName = this.AggregateObjectName;
			obj.Alias = this.Alias;
			obj.Distinct = this.Distinct;
			obj.Criteria = this.Criteria?.Clone();
			foreach (var j1 in this.Joins) obj.Joins.Add(j1.Clone());
			foreach (var o1 in this.Orders) obj.Orders.Add(o1.Clone());
		}

		public MobileQuery Clone()
		{
			// CloneObject is virtual, so the result keeps the runtime type, e.g. a
			// MobileQueryForDetails for a details query.
			var obj = CloneObject();
			return obj as MobileQuery;
		}

		protected virtual object CloneObject()
		{
			var obj = new MobileQuery();
			CloneProperties(obj);
			return obj;
		}

		/// <summary>
		/// Vraca true ukoliko DataItem di zadovoljava ovaj MobileQuery
		/// </summary>
		public async Task<bool> ResolveAsync(DataItem di, bool onlyPersistent = false)
		{
			if (this.Criteria != null)
			{
				// With Criteria present, only the filter decides; the object-name check below is
				// not applied.
				return await this.Criteria.ResolveAsync(di, di.MobileHost.Application.GetObject(ObjectName, false), onlyPersistent).ConfigureAwait(false);
			}

			// Without Criteria an item matches when it is the queried object itself or one of its
			// sub-objects.
			if (!String.Equals(di.ObjectName, this.ObjectName))
			{
				if (di.MobileHost.Application.GetObject(ObjectName, false).GetSubObject(di.ObjectName) != null)
					return true;

				return false;
			}
			else
				return true;
		}

		public override string ToString()
		{
			var sb = new StringBuilder();
			// Readable summary rather than executable SQL: joins appear only as a count. E.g.
			// "Order" with orders Date desc and Id gives "select * from Order order by Date desc,
			// Id".
			sb.Append("select * from ").Append(this.ObjectName);
			if (Criteria != null) sb.Append(" where ").Append(Criteria);
			if (this.Joins.Count > 0)
			{
				sb.Append(" joins ").Append(this.Joins.Count);
			}

			AppendOrderBy(sb);

			return sb.ToString();
		}

		protected void AppendOrderBy(StringBuilder sb)
		{
			if (this.Orders.Count > 0)
			{
				sb.Append(" order by ");

				for (int i = 0; i < this.Orders.Count; i++)
				{
					if (i > 0) sb.Append(", ");

					var order = this.Orders[i];
					sb.Append(order.PropertyName);
					if (order.Descending) sb.Append(" desc");
				}
			}
		}

		public virtual async Task<MobileQuery> GetPreparedQueryAsync(MobileHost mh, DataItemContract filter = null)
		{
			// Working on a clone keeps settings applied for one host or filter out of this stored
			// query.
			var q = this.Clone();
			await q.ApplySettingsAsync(new InApplySettings(mh, null, filter)).ConfigureAwait(false);

			return q;
		}

		public void SetMobileHost(MobileHost mh)
		{
			if (mh == null)
				return;

			// Only a details query with a Parent carries a host to update; for any other query
			// this does nothing.
			var mqfd = this as MobileQueryForDetails;
			if (mqfd?.Parent != null)
				mqfd.Parent.MobileHost = mh;
		}

		/// <summary>
		/// Compares two DataItems for sorting, according to Order
		/// </summary>
		/// <param name="di1">first DataItem</param>
		/// <param name="di2">second DataItem</param>
		public async Task<int> CompareItemsAsync(DataItem di1, DataItem di2)
		{
			// Id is the final tie-breaker, so two different items never compare equal unless their
			// Ids match.
			var comp = await CompareValuesAsync(di1, di2).ConfigureAwait(false);
			return comp != 0 ? comp : di1.Id.CompareTo(di2.Id);
		}

		/// <summary>
		/// Compares two DataItems by the values of the Orders only.
		/// </summary>
		private async Task<int> CompareValuesAsync(DataItem di1, DataItem di2)
		{
			// Pairs where either value is null or not IComparable are skipped.
			foreach (var o in this.Orders)
			{
				// Values are read per order property; a pair where either side is null or not
				// IComparable falls through to the next order.
				var v1 = await di1.GetValueAsync(o.PropertyName).ConfigureAwait(false) as IComparable;
				var v2 = await di2.GetValueAsync(o.PropertyName).ConfigureAwait(false) as IComparable;
				if (v1 != null && v2 != null)
				{
					// Descending swaps the operands; e.g. values 3 and 5 give -1 ascending but 1
					// descending, so item two sorts first.
					var comp = o.Descending ? v2.CompareTo(v1) : v1.CompareTo(v2);
					if (comp != 0) return comp;
				}
			}

			return 0;
		}

		/// <summary>
		/// Vraca filtrane i sortane DataItems prema Criteria i Orders
		/// </summary>
		/// <param name="items">Lista DataItems za processiranje</param>
		/// <param name="sort">Define da li se lista i sortira ili ne</param>
		/// <param name="isMemoryDataSet">Items held only in memory need not have their Ids set, so
		/// where the orders tie they keep the order they were given in.</param>
		public async Task<List<DataItem>> ProcessDataAsync(List<DataItem> items, bool sort = true, bool isMemoryDataSet = false)
		{
			var result = new List<DataItem>();
			foreach (var di in items)
			{
				// Items are filtered first and only the survivors are sorted; with no Criteria
				// every item passes.
				if (this.Criteria == null || await this.Criteria.ResolveAsync(di).ConfigureAwait(false))
				{
					result.Add(di);
				}
			}
			if (sort)
				await result.SortAsync(isMemoryDataSet ? (Func<DataItem, DataItem, Task<int>>)this.CompareValuesAsync : this.CompareItemsAsync).ConfigureAwait(false);
			return result;
		}

		public Task<byte[]> GetQueryHashAsync()
		{
			// The byte form comes from serializing this query, so only what DataCryptor serializes
			// can make two hashes differ.
			return DataCryptor.SerializeAsync(this);
		}

		protected virtual async Task ApplySettingsAsync(InApplySettings par)
		{
			// Settings go to the main Criteria first and then to each join in list order.
			if (this.Criteria != null)
				await this.Criteria.ApplySettingsAsync(par).ConfigureAwait(false);

			foreach (var join in this.Joins)
				await join.ApplySettingsAsync(par).ConfigureAwait(false);
		}

		public virtual string[] GetDependentObjectNames()
		{
			var list = new List<string>();

			if (this.Criteria != null)
				list.AddRange(this.Criteria.GetDependentObjectNames());

			foreach (var join in this.Joins)
				list.AddRange(join.GetDependentObjectNames());

			// Names gathered from criteria and joins are deduplicated before returning.
			return list.Distinct().ToArray();
		}

		public ObjectAlias GetObjectAlias(bool isDefault)
		{
			// A query without an Alias yields no alias, and Validate drops that null from its
			// alias list.
			if (this.Alias == null) return null;

			var alias = new ObjectAlias();
			alias.Alias = this.Alias;
			alias.ObjectName = this.ObjectName;
			alias.IsDefault = isDefault;

			return alias;
		}

		public void Validate(MobileApplication app, string filterObjectName, Action<MobileApplicationValidationResultItem> action, string objectName)
		{
			//korigiraj ObjectName tako da bude u skladu s definicijom view-a; 
			//JS klijenti ponekad napunu pogresan ObjectName u Query objektu 
			//(npr. DataGrid sa promijenjenim view-om, Kanban, Calendar i sl.)
			if (objectName != null && this.ObjectName != objectName)
			{
				action(new MobileApplicationValidationResultItem()
				{
					Code = MobileApplicationValidationCode.BadDefinition,
					Details = "Query.Object '" + ObjectName + "' <> '" + objectName + "'",
					AutoRepairAction = () =>
					{
						this.ObjectName = objectName;
					},
					AutoRepairMessage = "Query.Object = '" + objectName + "'"
				});
			}

			// The query's own alias is the default one; the filter object is always reachable as
			// "f".
			var thisAlias = GetObjectAlias(true);
			var aliases = new ObjectAlias[] {
				thisAlias,
				//filterObjectName je uvijek alias 'f'
				new ObjectAlias()
				{
					Alias = "f",
					ObjectName = filterObjectName
				}
				}.Where(i => i != null).ToArray();

			Criteria?.Validate(app, aliases, ObjectName, action);

			foreach (var join in this.Joins)
			{
				// Each join gets an alias set derived from the outer aliases before it validates
				// itself.
				var joinAliases = join.GetAliases(aliases);
				join.Validate(app, joinAliases, action);
			}
		}

		public IEnumerable<MobileJoin> GetAllJoins()
		{
			// Depth first: each join comes before its nested joins, and joins referenced inside
			// Criteria come last. The iterator is lazy, so it reflects the lists at enumeration
			// time.
			foreach (var join in this.Joins)
			{
				yield return join;
				foreach (var j in join.GetAllJoins())
					yield return j;
			}

			if (this.Criteria != null)
			{
				foreach (var j in this.Criteria.GetAllJoins())
					yield return j;
			}
		}
	}

	/// <summary>
	/// Query for related items of a Parent along a NavigationPath. Only ParentContract, not Parent,
	/// is a DataMember, so a deserialized instance has the parent only as a contract.
	/// </summary>
	[DataContract]
	public class MobileQueryForDetails : MobileQuery
	{
		/// <summary>
		/// Za DetailsView; objekt koji je pozicioniran
		/// </summary>
		public DataItem Parent { get; set; }

		/// <summary>
		/// Za DetailsView; objekt koji je pozicioniran; client will send object here
		/// </summary>
		[DataMember]
		public DataItemContract ParentContract { get; set; }

		/// <summary>
		/// Definira na čemu se radi:
		/// true - direct because Parent == null or !Parent.IsCreated,
		/// false - reverse because Parent != null and Parent.IsCreated
		/// </summary>
		public bool? UseDirectRelation { get; set; }

		/// <summary>
		/// Ovim se relacija forsira kao direct i state objekta se ne provjerava.
		/// </summary>
		public bool ForceIsDirect { get; set; }

		/// <summary>
		/// The navigation path is read by Initialize, SolveNavigationAsync and
		/// SubscribeToQueryChanged; a null value makes SolveNavigationAsync throw.
		/// </summary>
		[DataMember]
		public NavigationPath NavigationPath { get; set; }

		/// <summary>
		/// Kept apart from Criteria until SolveNavigationAsync merges the two for the chosen
		/// relation.
		/// </summary>
		[DataMember]
		public Filter NavigationCriteria { get; set; }

		[DataMember]
		public List<MobileJoin> NavigationJoins { get; set; }

		public MobileQueryForDetails()
		{ }

		/// <summary>
		/// Creates MobileQuery for detail view
		/// </summary>
		/// <param name="parent"></param>
		/// <param name="navigationPathName"></param>
		public MobileQueryForDetails(DataItem parent, string navigationPathName, Filter navigationCriteria = null, List<MobileJoin> navigationJoins = null)
		{
			// Lookup by name on the parent's object; an unknown name throws instead of building an
			// empty query.
			var navigationPath = parent.MobileObject.GetNavigationPath(navigationPathName);
			if (navigationPath == null)
				throw MobileException.CreateError("NavigationPath '" + navigationPathName + "' not found in object '" + parent.ObjectName + "'");

			this.Initialize(parent, navigationPath, navigationCriteria, navigationJoins);
		}

		/// <summary>
		/// mq's Criteria and Joins are passed along as they are, so this query's NavigationCriteria
		/// and NavigationJoins point at mq's objects.
		/// </summary>
		public MobileQueryForDetails(DataItem parent, string navigationPathName, MobileQuery mq)
			: this(parent, navigationPathName, mq.Criteria, mq.Joins)
		{ }

		public MobileQueryForDetails(DataItem parent, NavigationPath navigationPath, Filter navigationCriteria = null, List<MobileJoin> navigationJoins = null, List<ViewOrder> orders = null)
		{
			this.Initialize(parent, navigationPath, navigationCriteria, navigationJoins, orders);
		}

		public MobileQueryForDetails(DataItem parent, NavigationPath navigationPath, MobileQuery mq)
			: this(parent, navigationPath, mq.Criteria, mq.Joins, null)
		{ }

		/// <summary>
		/// Order matters: orders and criteria come from the default list view, explicit orders then
		/// override them, and ObjectName is set last from the relation.
		/// </summary>
		void Initialize(DataItem parent, NavigationPath navigationPath, Filter navigationCriteria, List<MobileJoin> navigationJoins, List<ViewOrder> orders = null)
		{
			this.Parent = parent;
			this.NavigationPath = navigationPath ?? throw new ArgumentNullException(nameof(navigationPath));
			this.NavigationCriteria = navigationCriteria;
			this.NavigationJoins = navigationJoins;

			bool isNavigationDefaultView = false;
			// The path's own default view is tried first; only that one may supply
			// NavigationCriteria below, while the application-level fallback supplies orders only.
			var lvw = navigationPath.GetDefaultListView();
			if (lvw != null)
				isNavigationDefaultView = true;
			else
				lvw = navigationPath.GetDefaultListView(parent.MobileHost?.Application);

			var seedMq = (MobileQuery)this;
			// For a grouped path the view's orders and criteria go into a separate GroupQuery on
			// the final object, not into this query.
			if (navigationPath.Group != null)
			{
				var finalObj = navigationPath.GetFinalObjectInfo();
				var q = new MobileQuery()
				{
					ObjectName = finalObj.Name,
					ObjectNameParameterName = finalObj.ParameterName
				};
				this.GroupQuery = q;
				seedMq = q;
			}

			if (lvw!= null)
			{
				var lvw_query = lvw.Query;
				if (lvw_query == null) throw new NullReferenceException("query");
				// View orders replace existing ones instead of adding to them.
				seedMq.Orders.Clear();
				seedMq.Orders.AddRange(lvw_query.Orders);

				if (seedMq == this)
				{
					if (isNavigationDefaultView)
					{
						// A caller-supplied NavigationCriteria takes precedence over the view's
						// criteria.
						if (this.NavigationCriteria == null)
							this.NavigationCriteria = lvw_query.Criteria;
					}
				}
				else
					seedMq.Criteria = lvw_query.Criteria;
			}

			// Explicit orders replace whatever the view put on the same target query.
			if (orders != null)
			{
				seedMq.Orders.Clear();
				seedMq.Orders.AddRange(orders);
			}

			// ObjectName always comes from the relation's final object, even when a GroupQuery was
			// created for the group's object.
			var finalInfo = navigationPath.Relation.GetFinalObjectInfo();
			this.ObjectName = finalInfo.Name;
			this.ObjectNameParameterName = finalInfo.ParameterName;
		}

		public IDisposable SubscribeToQueryChanged(Action a)
		{
			// Disposing the returned composite removes every subscription added here; with no
			// parent or no join it is returned empty.
			var cd = new System.Reactive.Disposables.CompositeDisposable();

			if (this.Parent == null)
				return cd;

			var join = this.NavigationPath.Relation?.Join;
			if (join == null)
				return cd;

			// The parent's IsCreated state and its join-side values are what decide the relation
			// and its filter, so a change to either calls a.
			cd.Add(this.Parent.SubscribeToPropertyChanged(nameof(this.Parent.IsCreated), a));
			foreach (var pj in join.PropertyJoins)
			{
				var prop = this.Parent.GetProperty(pj.LeftPropertyName, false);
				if (prop != null)
					cd.Add(prop.SubscribeToValueChanged(a));
			}

			return cd;
		}

		private async Task SolveNavigationAsync()
		{
			if (this.NavigationPath == null)
				throw new NullReferenceException(nameof(NavigationPath));
			if (this.NavigationPath.Relation == null)
				throw new NullReferenceException("NavigationPath.Relation");
			if (this.NavigationPath.Relation.Join == null)
				throw new NullReferenceException("NavigationPath.Relation.Join");
			// With no parent the relation is forced to direct and none of the criteria merging
			// below runs.
			if (this.Parent == null)
			{
				this.UseDirectRelation = true;
				return;
			}
			else
			{
				// A parent without a host leaves UseDirectRelation unset and the query unchanged.
				if (this.Parent.MobileHost == null)
				{
					//Validira se pri radu job-a
					return;
				}
			}

			// An uncreated parent, or ForceIsDirect, means direct. A created parent also counts as
			// direct when every left join property has a value, e.g. CustomerId = 5; a null in any
			// of them leaves it reverse.
			var isDirect = !this.Parent.IsCreated || ForceIsDirect;
			if (!isDirect)
			{
				var rel = this.NavigationPath.Relation;
				var isOk = true;
				foreach (var pj in rel.Join.PropertyJoins)
				{
					if (await this.Parent.IsDBNullAsync(pj.LeftPropertyName).ConfigureAwait(false))
					{
						isOk = false;
						break;
					}
				}

				if (isOk) isDirect = true;

				if (!isDirect)
				{
					// On the server side a created parent with an empty join property stops with
					// an error instead of producing a reverse query.
					if (MobileAction.DefaultMobileHostSide == MobileHostSide.Server)
						throw MobileException.CreateError("Wrong object state. Parent must be filled when fetching related data at server side. Parent=" + this.Parent.ObjectName + ", relation=" + this.NavigationPath.Name);
				}
			}

			// A value already present is kept, so criteria are merged only on the first solve of
			// this instance; CloneObject does not copy it.
			if (!this.UseDirectRelation.HasValue)
			{
				this.UseDirectRelation = isDirect;

				if (isDirect)
				{
					var newCrit = Filter.Combine(FilterType.And, this.Criteria, this.NavigationCriteria);
					// The navigation path builds the real query from the parent and the merged
					// criteria; its joins, criteria and alias then replace this query's.
					var navMq = await this.NavigationPath.CreateQueryAsync(this.Parent, newCrit, this.NavigationJoins).ConfigureAwait(false);
					navMq = navMq.Clone();
					this.Joins.Clear();
					this.Joins.AddRange(navMq.Joins);
					this.Criteria = navMq.Criteria;
					this.Alias = navMq.Alias;
				}
				else
				{
					// Reverse many-to-many uses an always-false condition, so the query returns
					// nothing.
					if (this.NavigationPath.Relation.IsManyToMany)
						this.Criteria = new FilterCondition() { Operator = FilterConditionOperator.False }.ToFilter();
					else
						this.Criteria = Filter.Combine(FilterType.And, this.Criteria, this.NavigationCriteria);
				}
			}
		}

		protected override object CloneObject()
		{
			// Parent and NavigationPath are shared with the copy, while navigation criteria and
			// joins are cloned; UseDirectRelation stays null so the copy solves its relation
			// again.
			var obj = new MobileQueryForDetails()
			{
				Parent = this.Parent,
				ParentContract = this.ParentContract,
				NavigationPath = this.NavigationPath,
				ForceIsDirect = ForceIsDirect

			};
			if (NavigationCriteria != null)
				obj.NavigationCriteria = NavigationCriteria.Clone();
			if (NavigationJoins != null)
				obj.NavigationJoins = NavigationJoins.Select(nj => nj.Clone()).ToList();

			CloneProperties(obj);

			return obj;
		}

		public override async Task<MobileQuery> GetPreparedQueryAsync(MobileHost mh, DataItemContract filter = null)
		{
			var q = this.Clone() as MobileQueryForDetails;

			await q.SolveNavigationAsync().ConfigureAwait(false);

			// The original parent is kept for ApplySettingsAsync even after q.Parent is cleared or
			// replaced below.
			var origParent = q.Parent;
			if (q.NavigationPath?.DrillDownNavigationPath == null)
			{
				if (q.NavigationPath?.Group == null)
				{
					// For a direct relation the parent's values are already inside Criteria, so
					// the parent and its contract are dropped from the prepared query.
					if (q.UseDirectRelation == true)
					{
						q.Parent = null;
						q.ParentContract = null;
					}
					else
					{
						//u slucaju reverse relacije kreiraj kopiju parenta
						//i napravi sve ref property-je neovisnim
						var diNew = await q.Parent.MobileObject.CreateDataItemAsync(false, q.Parent.MobileHost).ConfigureAwait(false);
						// The copy takes the parent's Id and IsCreated but only the join-side
						// property values, and only where the parent's value is not DB null.
						diNew.Id = q.Parent.Id;
						diNew.IsCreated = q.Parent.IsCreated;

						var pns = new List<string>();
						var rel = q.NavigationPath.Relation;
						foreach (var pj in rel.Join.PropertyJoins)
						{
							var pn = pj.LeftPropertyName;
							var propNew = diNew.GetProperty(pn, false);
							var propOld = q.Parent.GetProperty(pn, false);
							if (propOld != null && propNew != null)
							{
								pns.Add(pn);
								if (!await q.Parent.IsDBNullAsync(pn).ConfigureAwait(false))
									await propNew.SetSerializedValueAsync(await propOld.GetSerializedValueAsync().ConfigureAwait(false)).ConfigureAwait(false);

								// Calculated references are copied as a new list, so the copy's
								// references stay separate from the parent's property.
								if (propOld.Metadata.IsReference && propOld.HasCalculatedReferences)
								{
									var refs = await propOld.GetReferencesAsync(true).ConfigureAwait(false);
									var listOfRefs = new List<DataItemReference>();
									if (refs != null)
										listOfRefs.AddRange(refs);

									propNew.SetReferences(listOfRefs);
								}
							}
						}

						q.Parent = diNew;
						// The contract is built for the copied join property names only.
						var diNewContract = await diNew.ToDataItemContractAsync(true, false, false, pns.ToArray()).ConfigureAwait(false);
						q.ParentContract = diNewContract;
					}
				}
			}

			await q.ApplySettingsAsync(new InApplySettings(mh, origParent, filter)).ConfigureAwait(false);

			return q;
		}

		public override void ApplyParameters(string quickFindCriteria, Dictionary<string, string> parameters = null)
		{
			base.ApplyParameters(quickFindCriteria, parameters);

			// Navigation criteria receive the same search and parameters as the base criteria and
			// joins.
			NavigationCriteria?.ApplyParameters(quickFindCriteria, parameters);
		}

		public override List<MobileParameter> GetParameters()
		{
			var list = new List<MobileParameter>();
			list.AddRange(base.GetParameters());
			if (this.NavigationCriteria != null) list.AddRange(this.NavigationCriteria.GetParameters());

			// Base parameters come first, and a navigation parameter sharing a Name with one of
			// them is deduplicated.
			return list.DistinctBy(item => item.Name).ToList();
		}

		/// <summary>
		/// Na temelju liste odabranih parent objekata kreira query koji preko prvog join-a
		/// dohvaca povezane objekte za sve parente iz liste.
		/// </summary>
		/// <param name="list">Lista odabranih parent objekata</param>
		public async Task<MobileQueryForDetails> LevelUpAsync(List<DataItem> list)
		{
			if (list.Count > 0 && this.Joins.Count > 0)
			{
				// The work happens on a serialization copy, leaving this query's joins and
				// criteria untouched.
				var mq = this.CloneUsingSerialization();
				var fj = mq.Joins.First();
				var pjs = fj.PropertyJoins;
				var mainFilter = new Filter() { Type = FilterType.Or };
				foreach (var di in list)
				{
					// Each parent gives an And of right = left value per join pair, and the
					// parents are Or-ed together; e.g. parents with CustomerId 5 and 7 give (Id =
					// 5) or (Id = 7).
					var f = new Filter() { Type = FilterType.And };
					foreach (var pj in pjs)
					{
						var prop = di.GetProperty(pj.LeftPropertyName, false);
						if (prop != null)
							f.Conditions.Add(new FilterCondition(pj.RightPropertyName, await prop.GetSerializedValueAsync().ConfigureAwait(false)));
					}
					// A parent with none of the left properties adds no branch; if no parent adds
					// one, the method returns null.
					if (f.Conditions.Count > 0)
						mainFilter.Filters.Add(f);
				}

				if (mainFilter.Filters.Count > 0)
				{
					mainFilter.Compress();
					mq.Joins.Clear();
					// The first join's right object becomes the queried object, its nested joins
					// become the top-level joins, and its own criteria are And-ed with the parent
					// filter.
					mq.Joins.AddRange(fj.Joins);
					mq.ObjectName = fj.RightObjectName;
					mq.NavigationCriteria = null;
					mq.NavigationJoins = null;
					mq.Orders.Clear();
					mq.Criteria = Filter.Combine(FilterType.And, fj.Criteria, mainFilter);
					return mq;
				}
			}

			// Null also covers an empty list or a query without joins.
			return null;
		}

		protected override async Task ApplySettingsAsync(InApplySettings par)
		{
			// Base criteria and joins are processed before the navigation criteria and navigation
			// joins.
			await base.ApplySettingsAsync(par).ConfigureAwait(false);

			if (this.NavigationCriteria != null)
				await this.NavigationCriteria.ApplySettingsAsync(par).ConfigureAwait(false);

			if (this.NavigationJoins != null)
			{
				foreach (var join in NavigationJoins)
					await join.ApplySettingsAsync(par).ConfigureAwait(false);
			}
		}

		public override string[] GetDependentObjectNames()
		{
			// Names from the base query, navigation criteria and navigation joins are merged and
			// deduplicated.
			var list = new List<string>(base.GetDependentObjectNames());

			if (this.NavigationCriteria != null)
				list.AddRange(this.NavigationCriteria.GetDependentObjectNames());

			if (this.NavigationJoins != null)
			{
				foreach (var join in this.NavigationJoins)
					list.AddRange(join.GetDependentObjectNames());
			}

			return list.Distinct().ToArray();
		}
	}
}
