/*
 * Turns a MobileQuery (select, count or filtered delete) or a modified DataItem (insert, update or
 * key-based delete) into dialect-specific SQL text plus a list of DbParameters. A Create or
 * CreateAsync factory fixes the command type and the data source. GetCommandTextAsync then builds
 * the FROM part (a table, a registered view, or a UNION over sub-objects), WHERE from the filter
 * tree, ORDER BY and paging, and caches the text. Values become parameters as conditions are
 * rendered, or inline literals when no parameter constructor is given. After execution, the row
 * readers rely on the leading ObjectId and row id columns that the select emitted.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Database;
using Evdanex.AppStudio.Runtime;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Data
{
  /// <summary>
  /// Klasa pozwalająca na utworzenie zapytania SQL dla obiektu mobilnego.
  /// Zasady parametryzacji zapytań i <see cref="SqlSyntaxType"/>:
  /// 1. Za wszystkie wyrzażenia typu date,datetime,time odpowiada metoda <see cref="SerializeSql"/>
  /// 2. Liczby są serializowane za pomocą InvariantCulture. Używanie '{0}'.
  /// </summary>
  public class SqlBuilder
  {
    /// <summary>
    /// Source of every metadata lookup and SQL name translation the builder does. The builder never
    /// derives table or column names itself: it asks GetSqlObjectName and GetSqlPropertyName, then
    /// escapes the result for the dialect.
    /// </summary>
    public interface IMetadataBinding
    {
      /// <summary>Obiekt metadanych</summary>
      Metadata Metadata { get; }

      /// <summary>Zwraca nazwę obiektu (jako wyrażenie sql - pry czym to co się zwraca, jest takie samo jak parametry, ponieważ bywa, że wewnątrz metody sam musi nadać nazwę które sam zwraca)</summary>
      /// <param name="objectName">Nazwa obiektu mobilnego</param>
      /// <returns>Nazwa sql</returns>
      string GetSqlObjectName(string objectName);

      /// <summary>Zwraca nazwę właściwości obiektu (jako wyrażenie sql - pry czym to co się zwraca, jest takie samo jak parametry, ponieważ bywa, że wewnątrz metody sam musi nadać nazwę które sam zwraca)</summary>
      /// <param name="objectName">Nazwa obiektu mobilnego</param>
      /// <param name="propertyName">Nazwa właściwości obiektu mobilnego</param>
      /// <param name="allowNotPersistent">Czy może zwrócić również właściwości nie persystentne</param>
      /// <returns>Nazwa sql</returns>
      string GetSqlPropertyName(string objectName, string propertyName, bool allowNotPersistent = false);

      /// <summary>Identyfikator użytkownika oraz wszelkie typy wynikających z właściwości 'Id'</summary>
      object UserId { get; }
      /// <summary>Identyfikator użytkownika oraz wszelkie typy wynikających z właściwości 'ExternalId'</summary>
      object UserExternalId { get; }

      /// <summary>
      /// Used by ConditionBuilder for the current user's role names (InUserRoleId, NotInUserRoleId)
      /// and for DeviceId in the EqualDeviceId and NotEqualDeviceId operators.
      /// </summary>
      MobileHost MobileHost { get; }

      /// <summary>
      /// Converts a serialized filter string into the value bound to a parameter.
      /// InsertSerializedParameter calls it for every literal taken from a filter condition,
      /// including LIKE patterns that already carry their % wildcards.
      /// </summary>
      object GetParameterValue(MobileObjectProperty mop, string value);
    }

    /// <summary>
    /// Typ polecenia
    /// </summary>
    public enum SqlCommandType
    {
      /// <summary>not selected</summary>
      None = 0,

      /// <summary>Zapytanie o dane</summary>
      Select = 1,

      /// <summary>Zapytanie o liczbę pozycji</summary>
      Count = 2,

      /// <summary>Zapytanie tworzenie pozycji</summary>
      Create = 3,

      /// <summary>Zapytanie o aktualizację pozycji</summary>
      Update = 4,

      /// <summary>Zapytanie o usunięcie pozycji</summary>
      Delete = 5
    }

    /// <summary>
    /// Składnia SQL
    /// </summary>
    public enum SqlSyntaxType
    {
      SQLite = 0,
      MicrosoftSQLServer = 1,
      MySQL = 2,
      PostgreSQL = 3
    }

    /// <summary>
    /// Select after Initialize, or chosen from the DataItem state by CreateAsync. None means there
    /// is nothing to send: ConfigureCommandAsync returns false and LogCommand does nothing. The
    /// query branch of GetCommandTextAsync serves Select, Count, and a Delete without a DataItem;
    /// every other value takes the DataItem branch.
    /// </summary>
    public SqlCommandType CommandType { get; private set; }

    /// <summary>
    /// Zmienia CommandType na Count (jeśli wcześniej nie został ustanowiony)
    /// </summary>
    public void SwitchToCount()
    {
      // Only a Select can become a Count; builders in any other state are left unchanged.
      // GetCommandTextAsync caches its result, so the switch must happen before the text is first
      // built.
      if (CommandType == SqlCommandType.Select)
        CommandType = SqlCommandType.Count;
    }

    /// <summary>
    /// Zmienia CommandType na Delete w przypadku gdy obsługiwana jest asocjacja (<see cref="MobileQueryForDetails"/>)
    /// </summary>
    public void SwitchToDelete()
    {
      // A Delete built from a query, with no DataItem, takes the query branch of
      // GetCommandTextAsync. It produces DELETE FROM <source> WHERE ..., without a table alias and
      // without ORDER BY or LIMIT.
      if (CommandType == SqlCommandType.Select)
        CommandType = SqlCommandType.Delete;
    }

    private readonly Dictionary<DbType, Dictionary<object, string>> _parametersCache = new Dictionary<DbType, Dictionary<object, string>>();

    /// <summary>
    /// Factory for provider-specific parameters. When it is null, InsertParameter inlines every
    /// value as a SQL literal via SerializeSql and adds nothing to CommandParameters.
    /// </summary>
    private Func<DbParameter> _parameterConstructor;

    public SqlBuilder.IMetadataBinding MetadataBinding { get; set; }

    private int _conditionBuilderCounter;
    private int _tableAliasCounter;

    /// <summary>
    /// Captured once when the query text is built. Every relative date condition in the same
    /// command (NextXDaysNoYear, time-of-day comparisons, GetDateRange) therefore measures against
    /// the same moment.
    /// </summary>
    private DateTime _prepareDate;

    /// <summary>
    /// Create fills _mq and leaves _di null; CreateAsync does the reverse. Code shared by both
    /// paths reaches _mq with null-conditional access.
    /// </summary>
    private MobileQuery _mq;
    private readonly DataItem _di;

    /// <summary>
    /// Set by GetFieldListForSelect once a leading ObjectId column is emitted. The readers then
    /// take the ObjectId from column 0 and shift the row id and the first data column by one.
    /// </summary>
    private bool _returnsObjectId;
    /// <summary>
    /// True for non-function objects that have sub-objects. For these, GetFromPart turns the FROM
    /// part into a UNION that carries ObjectId and row id columns.
    /// </summary>
    private bool _hasSubObjects;
    /// <summary>
    /// Name of the single parameter shared by every null value in the command. It is created on
    /// first use and reset in Initialize.
    /// </summary>
    private string _nullParameterName;
    /// <summary>
    /// Cached result of GetCommandTextAsync. Once set, later calls return it unchanged, so
    /// criteria, limit or command type changes made afterwards are not reflected.
    /// </summary>
    private string _commandText;

    /// <summary>
    /// Edited data-source properties captured by CreateAsync for an Update. The SET list and the
    /// concurrency conditions of the UPDATE's WHERE clause are built from this list only.
    /// </summary>
    private List<DataItemProperty> _editedProperties;

    /// <summary>
    /// Gets or sets the name of the row id field.
    /// If row id is present then <see cref="SelectedFields"/> doesn't need to contain row id field.
    /// </summary>
    /// <value>The name of the row id field.</value>
    public string RowIdFieldName { get; set; }

    /// <summary>
    /// True, if RowIdFieldName was included or created in SELECT statement.
    /// </summary>
    public bool ReturnsRowId { get; private set; }

    /// <summary>
    /// True, if RowIdFieldName will be included in SELECT statement returned by GetCommandText call.
    /// </summary>
    public bool ReturnsRowIdForUnion => _hasSubObjects && RegisteredViews?.ContainsKey(_mq.ObjectName) != true;

    /// <summary>
    /// Maps an object name to SQL text that replaces the object's table, wrapped in parentheses as
    /// a derived table. This applies both to the main FROM part and to EXISTS subqueries, and the
    /// object name serves as the alias when none is given.
    /// </summary>
    public Dictionary<string, string> RegisteredViews { get; set; }

    /// <summary>
    /// Query-side factory: sets the dialect, then Initialize resolves the MobileQuery against the
    /// metadata. It throws if the object, or any aggregate property, cannot be resolved.
    /// </summary>
    public static SqlBuilder Create(SqlSyntaxType sst, MobileQuery mq, IMetadataBinding metadataBinding, Func<DbParameter> parameterConstructor = null)
    {
      SqlBuilder sqlBuilder = new SqlBuilder(sst);
      sqlBuilder.Initialize(mq, metadataBinding, parameterConstructor);
      return sqlBuilder;
    }

    /// <summary>
    /// Resets per-query state and, when the query names an aggregate object, builds the aggregate
    /// select list. It then checks that the queried object exists and appends its key properties to
    /// the query's ordering. No parameters are created here; they appear while GetCommandTextAsync
    /// renders conditions.
    /// </summary>
    private void Initialize(MobileQuery mq, IMetadataBinding metadataBinding, Func<DbParameter> parameterConstructor)
    {
      this._parameterConstructor = parameterConstructor;

      this._mq = mq;
      this.CommandType = SqlCommandType.Select;
      this.MetadataBinding = metadataBinding;
      this.CommandParameters = new List<DbParameter>();
      this._parametersCache.Clear();
      this._nullParameterName = null;

      this.SkippedFields = mq.SkippedProperties;

      // The aggregate properties belong to AggregateObjectName, while the columns they aggregate,
      // named by GetAggregateInitParameters, are columns of mq.ObjectName. A null or empty
      // property list is rejected because the select would have no columns.
      var binding = mq.AggregateObjectName;
      if (binding != null)
      {
        // Aggregate checks run before the main object is resolved. Each problem throws with the
        // object and property names in the message.
        var o = metadataBinding.Metadata.GetObject(binding);
        if (o == null)
          throw new NullReferenceException("Object '" + binding + "' not found");
        if (mq.Properties == null)
          throw new NullReferenceException("Properties '" + binding + "' - null");
        if (mq.Properties.Length == 0)
          throw new InvalidOperationException("Properties '" + binding + "' - empty");

        var r = new StringBuilder();
        var resultProperties = new List<String>();
        //pętla
        {
          foreach (var pn in mq.Properties)
          {
            var p = o.GetProperty(pn)?.MobileObjectProperty;
            if (p == null)
            {
              // The error lists both the metadata property names and the mobile object property
              // names, which shows where the two lists disagree.
              var metadataProperties = String.Join("','", o.Properties.Select(p1 => p1.Name));
              var objectProperties = String.Join("','", o.MobileObject.Properties.Select(p1 => p1.Name));
              throw new NullReferenceException("Property '" + binding + "'.'" + pn + "' not found. (metadata='" + metadataProperties + "', object='" + objectProperties + "')");
            }

            var cd = p.CalculationDefinition;
            if (cd == null)
              throw new NullReferenceException("Property '" + binding + "'.'" + pn + "' - missing CalculationDefinition");
            if (!cd.IsAggregate)
              throw new InvalidOperationException("Property '" + binding + "'.'" + pn + "' - CalculationDefinition is not Aggregate");

            string aggregateOperation;

            string[] aggCalcProp = cd.GetAggregateInitParameters();
            // Maps the index-th aggregate input to the escaped SQL column of the queried object.
            // Index 1 is read only by WeightedArithmeticMean, for the weight column.
            string GetSqlAggregatePropertyName(int index)
            {
              var name = aggCalcProp[index];
              name = MetadataBinding.GetSqlPropertyName(mq.ObjectName, name, false);
              return EscapeSqlName(name);
            }

            switch (cd.AggregateName)
            {
              case "Sum":
                aggregateOperation = "sum(" + GetSqlAggregatePropertyName(0) + ")";
                break;
              case "Min":
                aggregateOperation = "min(" + GetSqlAggregatePropertyName(0) + ")";
                break;
              case "Max":
                aggregateOperation = "max(" + GetSqlAggregatePropertyName(0) + ")";
                break;

              case "Average":
                aggregateOperation = "avg(" + GetSqlAggregatePropertyName(0) + ")";
                break;
              case "WeightedArithmeticMean":
                var value = GetSqlAggregatePropertyName(0);
                var weight = GetSqlAggregatePropertyName(1);
                // Weighted mean: for value 10 with weight 1 and value 20 with weight 3 this gives
                // (10 + 60) / (1 + 3) = 17.5. NULLIF turns a zero total weight into NULL, so the
                // result is NULL instead of a division-by-zero error.
                aggregateOperation = "(sum(" + value + " * " + weight + ") / NULLIF(sum(" + weight + "), 0))";
                break;
              default:
                throw new InvalidOperationException("Property '" + binding + "'.'" + pn + "' - unknown Aggregate '" + cd.AggregateName + "'");
            }
            // Columns are comma-separated in the order of mq.Properties, each written as
            // <expression> as <escaped result name>.
            if (r.Length > 0)
              r.Append(", ");

            // The result column is named after the aggregate property's SQL name on the aggregate
            // object, and non-persistent properties are allowed. These names also become
            // SelectedFields.
            var resultName = MetadataBinding.GetSqlPropertyName(binding, p.Name, true);
            r.Append(aggregateOperation).Append(" as ").Append(EscapeSqlName(resultName));
            resultProperties.Add(resultName);
          }
        }

        // GetCommandTextAsync emits this text in place of the normal field list and writes no
        // ORDER BY for such a select.
        AggregateSelectPart = r.ToString();
        SelectedFields = resultProperties.ToArray();
      }

      // Resolved for every query, aggregate or not; a missing object raises a NotFound assertion
      // error.
      var metaObj = metadataBinding.Metadata.GetObject(this._mq.ObjectName);

      if (metaObj == null)
        throw MobileException.CreateAssertionError(AssertionErrorType.NotFound, "Object " + this._mq.ObjectName + " not found.");

      MobileObject obj = metaObj.MobileObject;
      // Mutates the query's own Orders list, so after Initialize every key property appears in
      // _mq.Orders. GetContinuationCriteriaAsync builds its conditions from this list, so the keys
      // make each continuation point unique.
      SupplementOrders(_mq.Orders, obj);

      // Function objects are excluded, so they never get the sub-object UNION even when they list
      // sub-objects.
      _hasSubObjects = obj.Type != "Function" && obj.SubObjects.Count > 0;

      // A details query with a parent must have a parent MobileHost, because GetWherePartAsync
      // applies join-criteria settings through it.
      if (mq is MobileQueryForDetails dmq)
      {
        if (dmq.Parent != null && dmq.Parent.MobileHost == null)
          throw new NullReferenceException("Parent.MobileHost is null");
      }
    }

    /// <summary>
    /// Appends each key property missing from the ordering, all with the direction of the last
    /// existing order, or ascending when there is none. The direction is read once, before the
    /// first append, so appended keys do not copy each other. Example: orders [Name desc] with keys
    /// Id and Version become Name desc, Id desc, Version desc.
    /// </summary>
    private static void SupplementOrders(List<ViewOrder> mqOrders, MobileObject obj)
    {
      bool? descending = null;
      foreach (MobileObjectProperty kp in obj.KeyProperties)
      {
        if (!mqOrders.Any(o => o.PropertyName == kp.Name))
        {
          if (descending == null)
          {
            descending = mqOrders.LastOrDefault()?.Descending ?? false;
          }
          mqOrders.Add(new ViewOrder
          {
            PropertyName = kp.Name,
            Descending = descending.Value
          });
        }
      }
    }

    public string AggregateSelectPart { get; set; }

    /// <summary>
    /// Both default to true. The InsertReturnsData and UpdateReturnsData getters also require
    /// MicrosoftSQLServer or PostgreSQL, and GetCommandTextAsync turns both off for System.User.
    /// </summary>
    private bool _insertReturnsData = true;
    private bool _updateReturnsData = true;

    /// <summary>
    /// Sets only the dialect and leaves _mq, _di and CommandParameters unset; Create and
    /// CreateAsync supply them.
    /// </summary>
    public SqlBuilder(SqlSyntaxType sst)
    {
      SqlSyntax = sst;
    }

    /// <summary>
    /// Called only by CreateAsync, which sets the command type, the edited properties and the
    /// parameter list right after construction.
    /// </summary>
    private SqlBuilder(SqlSyntaxType sst, DataItem di, IMetadataBinding metadataBinding, Func<DbParameter> parameterConstructor) : this(sst)
    {
      this._parameterConstructor = parameterConstructor;
      this.MetadataBinding = metadataBinding;
      _di = di;
    }

    /// <summary>
    /// The DataItem's flags choose the command in a fixed priority: deleted beats created, and
    /// created beats updated. An update counts only when the item is also editing, and only its
    /// data-source properties are considered; if none were edited the type is None and no SQL is
    /// produced. An unmodified item throws.
    /// </summary>
    public static async Task<SqlBuilder> CreateAsync(SqlSyntaxType sst, DataItem di, IMetadataBinding metadataBinding, Func<DbParameter> parameterConstructor)
    {
      List<DataItemProperty> editedProperties = null;

      SqlCommandType commandType;
      if (di.IsDeleted)
      {
        commandType = SqlCommandType.Delete;
      }
      else if (di.IsCreated)
      {
        commandType = SqlCommandType.Create;
      }
      else if (di.IsUpdated && di.IsEditing)
      {
        editedProperties = (await di.GetEditedPropertiesAsync(p => p.Metadata.IsDataSource).ConfigureAwait(false)).ToList();
        commandType = editedProperties.Any() ? SqlCommandType.Update : SqlCommandType.None;
      }
      else
      {
        throw new InvalidOperationException("DataItem is not modified");
      }

      return new SqlBuilder(sst, di, metadataBinding, parameterConstructor)
      {
        CommandType = commandType,
        _editedProperties = editedProperties,
        CommandParameters = new List<DbParameter>()
      };
    }

    public SqlSyntaxType SqlSyntax { get; }

    /// <summary>
    /// Raw SQL text ANDed, in parentheses, onto the query's WHERE clause after the filter-derived
    /// part. It is inserted as given, without parameters.
    /// </summary>
    public string SqlCriteria { get; set; }

    private Filter _continuationCriteria;
    /// <summary>
    /// Stores the extra filter that continues a paged read. It invalidates the cached Criteria and
    /// function parameters, so the next Criteria read ANDs it with the query's own criteria.
    /// </summary>
    public void SetContinuationCriteria(Filter continuationCriteria)
    {
      _continuationCriteria = continuationCriteria;
      InvalidateCriteria();
    }

    /// <summary>
    /// Builds a keyset-paging filter that selects rows after lastItem in _mq.Orders order. The
    /// result is an OR of branches: branch k requires equality on the orders before k and a strict
    /// comparison on order k. Example for A asc, B desc with last values A=5 and B=7: (A&gt;5) OR
    /// (A=5 AND B&lt;7).
    /// </summary>
    public async Task<Filter> GetContinuationCriteriaAsync(DataItem lastItem)
    {
      var obj = this.MetadataBinding.Metadata.GetObject(this._mq.ObjectName).MobileObject;

      var cc = new Filter { Type = FilterType.Or };
      for (var iWar = 0; iWar < _mq.Orders.Count; iWar++)
      {
        var condWar = new Filter { Type = FilterType.And };
        var allowCondition = true;
        for (var i = 0; i <= iWar; i++)
        {
          var op = FilterConditionOperator.Equal;

          var ord = _mq.Orders[i];
          string v;
          // Values come from lastItem directly when it belongs to the queried object. For an item
          // of a sub-object, the order property is mapped through that sub-object's
          // PropertyBinding, and an unmapped property is treated as null.
          if (lastItem.ObjectName == obj.Name)
          {
            v = await lastItem[ord.PropertyName, false].GetSerializedValueAsync().ConfigureAwait(false);
          }
          else if (obj.GetSubObject(lastItem.ObjectName).PropertyBinding.TryGetValue(ord.PropertyName, out string pn2))
          {
            v = await lastItem[pn2, false].GetSerializedValueAsync().ConfigureAwait(false);
          }
          else
          {
            v = null;
          }

          if (i == iWar)
          {
            // On a descending column with a null value there is nothing "after" the row, so this
            // whole OR branch is dropped; an ascending null becomes IS NOT NULL.
            if (ord.Descending)
            {
              if (v == null)
                allowCondition = false;
              else
                op = FilterConditionOperator.LessThan;
            }
            else if (v == null)
            {
              op = FilterConditionOperator.NotNull;
            }
            else
            {
              op = FilterConditionOperator.GreaterThan;
            }
          }
          else if (v == null)
          {
            // Earlier columns whose value is null must match with IS NULL, because an equality
            // test against NULL matches nothing in SQL.
            op = FilterConditionOperator.Null;
          }
          // Null values produce a condition without a value (Null or NotNull). Others carry the
          // serialized value, which ConditionBuilder later binds as a parameter.
          condWar.Conditions.Add(v != null ? new FilterCondition(ord.PropertyName, op, v) : new FilterCondition(ord.PropertyName, op));
        }

        if (allowCondition)
          cc.Filters.Add(condWar);
      }

      return cc;
    }

    /// <summary>
    /// Renders only Exists and NotExists joins, each as [NOT] EXISTS (SELECT 1 FROM &lt;right&gt;
    /// &lt;alias&gt; WHERE ...), joined by OR or AND according to filterType. Inside, the WHERE
    /// clause links the property pairs, then adds the join's own criteria, then the nested joins by
    /// recursion, with the right alias as the new left side. Other join types are ignored here, and
    /// when no join qualifies the result is an empty string.
    /// </summary>
    private string GetData_PrepareQueryJoins(string leftObjectAlias, IList<MobileJoin> joins, FilterType filterType, IReadOnlyList<ObjectAlias> aliases)
    {
      string joinsConcatenation = filterType == FilterType.Or ? " OR " : " AND ";
      var result = new StringBuilder();

      bool isFirst = true;
      foreach (MobileJoin j in joins.Where(j => j.Type == MobileJoinType.Exists || j.Type == MobileJoinType.NotExists))
      {
        if (isFirst)
          isFirst = false;
        else
          result.Append(joinsConcatenation);
        result.Append(j.Type == MobileJoinType.NotExists ? "NOT EXISTS " : "EXISTS ");

        string objName = j.RightObjectName;
        // Non-function objects yield null, so AppendTable adds no argument list. A function object
        // gets its '@' parameters pulled from the join criteria.
        var functionParameters = ExtractFunctionParameters(objName, j.Criteria);

        result.Append("(SELECT 1 FROM ");
        // Each subquery takes a fresh alias from the shared counter, so nested EXISTS blocks and
        // the outer query never reuse an alias.
        var rightObjectAlias = AppendTable(result, objName, GetTableAlias(), functionParameters);

        //joins - where
        {
          // f records whether WHERE was already written, and multitableJoins whether the next
          // piece needs AND. The same pair guards the property links, the criteria and the nested
          // joins.
          var f = true;
          var multitableJoins = false;
          foreach (var pj in j.PropertyJoins)
          {
            if (f)
              result.Append(" WHERE ");

            f = false;
            if (multitableJoins)
              result.Append(" AND ");
            var rp = MetadataBinding.Metadata.GetMobileObjectProperty(objName, pj.RightPropertyName);
            var lp = MetadataBinding.Metadata.GetMobileObjectProperty(j.LeftObjectName, pj.LeftPropertyName);
            var rmsr = rp.ReferenceInfo?.IsMultiSelect == true; //rightMultiSelectReference
            var lmsr = lp.ReferenceInfo?.IsMultiSelect == true; //leftMultiSelectReference
            // A pair where both sides are multi-select lists throws. When exactly one side is a
            // list, the single side must appear as an element of it; otherwise a plain equality is
            // written.
            if (lmsr && rmsr)
            {
              throw new NotImplementedException("Join on multi select properties is not possible (" + j.LeftObjectName + "." + pj.LeftPropertyName + " = " + objName + "." + pj.RightPropertyName + ")");
            }
            else if (lmsr || rmsr)
            {
              var ljo = GetFieldName(leftObjectAlias, j.LeftObjectName, pj.LeftPropertyName);
              var rjo = GetFieldName(rightObjectAlias, objName, pj.RightPropertyName);
              MobileObjectProperty Multi;
              MobileObjectProperty Single;
              string DataMulti;
              string DataSingle;
              if (lmsr)
              {
                DataMulti = ljo;
                DataSingle = rjo;
                Multi = lp;
                Single = rp;
              }
              else
              {
                DataSingle = ljo;
                DataMulti = rjo;
                Multi = rp;
                Single = lp;
              }
              var separator = Multi.ReferenceInfo.ListSeparator;
              string nameSingle = null;
              // When the list stores entries prefixed with object names but the single side does
              // not, the single value is prefixed with its first referenced object's name so the
              // substring search can match.
              if (Multi?.ReferenceInfo?.SerializeObjectNames == true && Single?.ReferenceInfo?.SerializeObjectNames != true)
              {
                nameSingle = Single?.ReferenceInfo?.ReferencedObjects.FirstOrDefault()?.ObjectName;
              }
              ConditionBuilder_AppendMultiSelectSingleCheckOnFields(result, separator, DataSingle, DataMulti, nameSingle);
            }
            else
            {
              AppendField(result, rightObjectAlias, MetadataBinding.GetSqlPropertyName(objName, pj.RightPropertyName));
              result.Append("=");
              AppendField(result, leftObjectAlias, MetadataBinding.GetSqlPropertyName(j.LeftObjectName, pj.LeftPropertyName));
            }

            multitableJoins = true;
          }

          //where part of join
          var aliasesInFilter = new List<ObjectAlias>(aliases)
          {
            new ObjectAlias { Alias = j.Alias, ObjectName = objName, SqlAlias = rightObjectAlias }
          };
          // The join's alias is added to the inherited aliases. Self-conditions inside its
          // criteria, and deeper joins, can then refer to this subquery or to any outer object.
          var filterWhereJ = FilterBuilder(objName, j.Criteria, aliasesInFilter, rightObjectAlias);
          if (filterWhereJ.Length > 0)
          {
            if (f)
              result.Append(" WHERE ");

            f = false;
            if (multitableJoins)
              result.Append(" AND ");
            result.Append("(").Append(filterWhereJ).Append(")");
            multitableJoins = true;
          }

          // Nested joins are always ANDed together, whatever filterType is, and their left side is
          // this subquery's table.
          var filterWhereJ2 = GetData_PrepareQueryJoins(rightObjectAlias, j.Joins, FilterType.And, aliasesInFilter);
          if (filterWhereJ2.Length > 0)
          {
            if (f)
              result.Append(" WHERE ");

            f = false;
            if (multitableJoins)
              result.Append(" AND ");
            result.Append("(").Append(filterWhereJ2).Append(")");
            multitableJoins = true;
          }
        }
        result.Append(")");
      }

      return result.ToString();
    }

    /// <summary>
    /// Appends either a registered view as a parenthesised derived table or the escaped,
    /// schema-qualified table name. Function arguments follow when given, then the alias, and the
    /// alias actually used is returned. For a view without an alias, the object name becomes the
    /// alias.
    /// </summary>
    private string AppendTable(StringBuilder sb, string objectName, string tabAlias, List<FilterCondition> functionParameters = null)
    {
      if (RegisteredViews?.TryGetValue(objectName, out var viewDefinition) == true)
      {
        sb.Append("(").Append(viewDefinition).Append(")");
        if (tabAlias == null)
          tabAlias = objectName;
      }
      else
      {
        sb.Append(GenerateSqlSchemaTableName(MetadataBinding.GetSqlObjectName(objectName)));
      }

      if (functionParameters != null)
        AppendFunctionParameters(sb, objectName, functionParameters);

      sb.Append(" ").Append(EscapeName(tabAlias));
      return tabAlias;
    }

    /// <summary>
    /// Produces t1, t2, ... from the counter reset in GetCommandTextAsync.
    /// </summary>
    private string GetTableAlias()
    {
      return $"t{_tableAliasCounter++}";
    }

    /// <summary>
    /// Combines two WHERE fragments. Both present gives (a) AND (b), one present gives it
    /// unchanged, and none gives an empty string. Example: x=1 and y=2 become (x=1) AND (y=2).
    /// </summary>
    private string GetWherePart_JoinFilters(string filter1, string filter2)
    {
      if (string.IsNullOrEmpty(filter1))
        return filter2 ?? "";

      if (!string.IsNullOrEmpty(filter2))
      {
        return "(" + filter1 + ") AND (" + filter2 + ")";
      }
      else
      {
        return filter1;
      }
    }

    /// <summary>
    /// Assembles the WHERE text of the main query in this order: Criteria, the query's EXISTS
    /// joins, the optional RowIdAsInt32Filter, and, for a details query, the link to the parent
    /// through the References table. Each step is ANDed onto the previous result, and an empty
    /// string means no filter.
    /// </summary>
    private async Task<string> GetWherePartAsync(MobileObject mo, string tabAlias = null)
    {
      var filterWhere = FilterBuilder(mo, Criteria, tabAlias);
      var aliases = GetMainAliases(tabAlias, mo.Name);
      var filterWhere2 = GetData_PrepareQueryJoins(tabAlias, _mq.Joins, FilterType.And, aliases);
      filterWhere = GetWherePart_JoinFilters(filterWhere, filterWhere2);

      // The integer row ids are written directly into an IN list on RowIdFieldName, without
      // parameters. For [3, 8] this yields <alias>.<RowIdFieldName> IN(3,8).
      if (RowIdAsInt32Filter != null)
      {
        var filterRowId = new StringBuilder();
        AppendField(filterRowId, tabAlias, RowIdFieldName);
        filterRowId.Append(" IN(");
        for (var iFilter = 0; iFilter < RowIdAsInt32Filter.Count; iFilter++)
        {
          if (iFilter > 0)
            filterRowId.Append(',');

          filterRowId.Append(RowIdAsInt32Filter[iFilter]);
        }
        filterRowId.Append(')');
        filterWhere = GetWherePart_JoinFilters(filterWhere, filterRowId.ToString());
      }

      if (_mq is MobileQueryForDetails queryForDetails)
      {
        // Only one-to-many navigation without a direct relation is resolved here. Detail rows are
        // those whose Id appears in [References] rows pointing from the detail's right property to
        // the parent's left property.
        if (queryForDetails.UseDirectRelation == false)
        {
          var direction = queryForDetails.NavigationPath.Relation;
          if (direction.IsOneToMany)
          {
            var parent = queryForDetails.Parent;
            var mj = direction.Join;
            var leftObject = this.MetadataBinding.Metadata.GetObject(mj.LeftObjectName);
            var rightObject = this.MetadataBinding.Metadata.GetObject(mj.RightObjectName);
            var parentJoinWhere = new StringBuilder();
            for (int iJoin = 0; iJoin < mj.PropertyJoins.Count; iJoin++)
            {
              if (iJoin > 0)
              {
                parentJoinWhere.Append(" AND ");
              }

              var pj = mj.PropertyJoins[iJoin];

              // Zero property ids are rejected because [References] rows are matched by property
              // id.
              var leftPropId = leftObject.GetProperty(pj.LeftPropertyName).Id;
              if (leftPropId == 0)
                throw new InvalidOperationException("PropertyId equals 0 (left)");

              var rightPropId = rightObject.GetProperty(pj.RightPropertyName).Id;
              if (rightPropId == 0)
                throw new InvalidOperationException("PropertyId equals 0 (right)");

              var dip = parent.GetProperty(pj.LeftPropertyName, false);

              var redirectionAdded = false;

              List<DataItemReference> dirRefs = null;

              // If the parent's left property is a calculated reference that resolves to exactly
              // one item, rows referencing that item and property are accepted as well. That test
              // is ORed with the parent's own references, and the two are wrapped in an extra pair
              // of parentheses.
              if (dip.Metadata.IsReference && (dip.HasCalculatedReferences))
              {
                dirRefs = await dip.GetSafeReferencesAsync(false).ConfigureAwait(false);
              }

              if (dirRefs != null && dirRefs.Count == 1)
              {
                DataItemReference dr = dirRefs.First();
                if (dr.ItemId != 0 && dr.PropertyId != 0)
                {
                  redirectionAdded = true;
                  parentJoinWhere.Append("(");
                  parentJoinWhere.Append("Id IN (SELECT [ItemId] FROM [References] WHERE [ReferencedItemId]=").Append(dr.ItemId);
                  parentJoinWhere.Append(" AND [ReferencedPropertyId]=").Append(dr.PropertyId);
                  parentJoinWhere.Append(" AND [PropertyId]=").Append(rightPropId);
                  parentJoinWhere.Append(")");
                  parentJoinWhere.Append(" OR ");
                }
              }
              parentJoinWhere.Append("Id IN (SELECT [ItemId] FROM [References] WHERE [ReferencedItemId]=").Append(parent.Id);
              parentJoinWhere.Append(" AND [ReferencedPropertyId]=").Append(leftPropId);
              parentJoinWhere.Append(" AND [PropertyId]=").Append(rightPropId);
              // For a cyclic navigation path, the parent's own Id is added to the subquery by
              // UNION, so the parent appears among its own details.
              if (queryForDetails.NavigationPath.IsCyclic(parent))
              {
                parentJoinWhere.Append(" UNION SELECT ")
                  .Append(parent.Id).Append(" AS [ItemId]");
              }
              parentJoinWhere.Append(")");
              if (redirectionAdded)
              {
                parentJoinWhere.Append(")");
              }
            }

            // The ordinary filter text is ANDed after the parent link, in parentheses, and the
            // combined text replaces filterWhere entirely.
            AppendWhereWithAnd(parentJoinWhere, filterWhere);

            if (mj.Criteria != null)
            {
              // The join criteria is cloned before parameters and settings are applied, so the
              // shared relation definition is not changed from query to query.
              var joinCriteria = mj.Criteria.Clone();
              joinCriteria.ApplyParameters(QuickFindCriteria, Parameters);
              await joinCriteria.ApplySettingsAsync(new InApplySettings(parent.MobileHost, parent)).ConfigureAwait(false);
              AppendWhereWithAnd(parentJoinWhere, FilterBuilder(rightObject.MobileObject, joinCriteria));
            }

            // Columns in this parent link are written without a table alias.
            filterWhere = parentJoinWhere.ToString();
          }
        }
      }

      return filterWhere;
    }

    /// <summary>
    /// Adds AND (filter) only when the filter is non-empty; the builder must already hold a
    /// condition.
    /// </summary>
    private static void AppendWhereWithAnd(StringBuilder parentJoinWhere, string filterWhere)
    {
      if (filterWhere.Length > 0)
      {
        parentJoinWhere.Append(" AND (").Append(filterWhere).Append(")");
      }
    }

    /// <summary>
    /// An object that cannot get data treats all of its properties as data sources; otherwise only
    /// properties flagged IsDataSource count.
    /// </summary>
    public static bool GetIsDataSourceProperty(MobileObject obj, MobileObjectProperty p) =>
      p.IsDataSource || !obj.CanGetData;

    /// <summary>
    /// Select-list candidates are the data-source properties. On MicrosoftSQLServer, function
    /// objects also drop properties starting with '@', which serve as function arguments.
    /// </summary>
    private List<string> GetSelectablePropertyNames(MobileObject obj)
    {
      return obj.Properties.Where(p => GetIsDataSourceProperty(obj, p) && AcceptProperty(p)).Select(p => p.Name).ToList();

      bool AcceptProperty(MobileObjectProperty prop)
      {
        if (SqlSyntax == SqlSyntaxType.MicrosoftSQLServer)
        {
          if (obj.Type == "Function" && prop.Name.StartsWith("@"))
            return false;
        }

        return true;
      }
    }

    /// <summary>
    /// Properties allowed in filters. ConditionBuilder silently drops a condition on any other
    /// property instead of raising an error.
    /// </summary>
    public static List<string> GetFilterablePropertyNames(MobileObject obj) => obj.Properties.Where(p => GetIsDataSourceProperty(obj, p) && p.IsFilterable).Select(p => p.Name).ToList();

    /// <summary>
    /// Entry point for the main object: conditions are restricted to filterable properties, and the
    /// query alias is registered so self-conditions can name the main object.
    /// </summary>
    private string FilterBuilder(MobileObject obj, Filter filter, string tabAlias = null)
    {
      string objName = obj.Name;
      var aliases = GetMainAliases(tabAlias, objName);
      return FilterBuilder(objName, filter, aliases, tabAlias, GetFilterablePropertyNames(obj));
    }

    /// <summary>
    /// Only a query with an alias registers one. Its SQL alias falls back to the object name when
    /// there is no table alias.
    /// </summary>
    private ObjectAlias[] GetMainAliases(string tabAlias, string objectName)
    {
      if (_mq?.Alias == null)
        return new ObjectAlias[0];

      return new[] { new ObjectAlias { Alias = _mq.Alias, ObjectName = objectName, SqlAlias = tabAlias ?? objectName } };
    }

    /// <summary>
    /// Joins the pieces of one filter level with AND or OR, in this order: plain conditions,
    /// property-to-property conditions, sub-filters in parentheses, then EXISTS joins. Pieces
    /// rendered as null or empty are skipped, so a filter whose conditions are all dropped yields
    /// an empty string and adds no restriction. A null filter also yields an empty string.
    /// </summary>
    private string FilterBuilder(string objectName, Filter filter, IReadOnlyList<ObjectAlias> aliases, string tabAlias = null, List<string> validPropertyNames = null, Dictionary<string, string> propertyBinding = null)
    {
      var sb = new StringBuilder();
      if (filter == null)
        return sb.ToString();
      var filterSeparator = filter.Type == FilterType.Or ? " OR " : " AND ";
      foreach (FilterCondition fc in filter.Conditions)
      {
        var pw = ConditionBuilder(objectName, tabAlias, fc, validPropertyNames, propertyBinding);
        if (string.IsNullOrEmpty(pw))
          continue;
        if (sb.Length > 0)
          sb.Append(filterSeparator);
        sb.Append(pw);
      }

      foreach (FilterSelfCondition inCondition in filter.SelfConditions)
      {
        var pw = SelfConditionBuilder(objectName, aliases, tabAlias, inCondition, validPropertyNames, propertyBinding);
        if (string.IsNullOrEmpty(pw))
          continue;
        if (sb.Length > 0)
          sb.Append(filterSeparator);
        sb.Append(pw);
      }

      foreach (Filter f in filter.Filters)
      {
        var pw = FilterBuilder(objectName, f, aliases, tabAlias, validPropertyNames, propertyBinding);
        if (string.IsNullOrEmpty(pw))
          continue;
        if (sb.Length > 0)
          sb.Append(filterSeparator);
        sb.Append("(").Append(pw).Append(")");
      }

      var pw2 = GetData_PrepareQueryJoins(tabAlias, filter.Joins, filter.Type, aliases);
      if (!string.IsNullOrEmpty(pw2))
      {
        if (sb.Length > 0)
          sb.Append(filterSeparator);
        sb.Append(pw2);
      }

      return sb.ToString();
    }

    private string GetParameterName()
    {
      return $"@x{_conditionBuilderCounter++}";
    }

    /// <summary>
    /// Resolves the property metadata from the object and property names, then converts the
    /// serialized value through MetadataBinding.GetParameterValue before binding it.
    /// </summary>
    private string InsertSerializedParameter(string objectName, string propertyName, string value)
    {
      var mop = MetadataBinding.Metadata.GetMobileObjectProperty(objectName, propertyName);
      return InsertSerializedParameter(mop, value);
    }

    /// <summary>
    /// Binds an already typed value, using the property metadata only to choose the DbType.
    /// </summary>
    private string InsertParameter(string objectName, string propertyName, object obj)
    {
      var mop = MetadataBinding.Metadata.GetMobileObjectProperty(objectName, propertyName);
      return InsertParameter(obj, mop);
    }

    private string InsertSerializedParameter(MobileObjectProperty mop, string value)
    {
      var obj = MetadataBinding.GetParameterValue(mop, value);
      return InsertParameter(obj, mop);
    }

    /// <summary>
    /// Reads the DataItem property's current value and binds it with that property's metadata; used
    /// for INSERT values and UPDATE SET.
    /// </summary>
    private async Task<string> InsertParameterAsync(DataItemProperty dip)
    {
      var value = await dip.GetValueAsync().ConfigureAwait(false);
      return InsertParameter(value, dip.Metadata);
    }

    /// <param name="obj">Obiekt będący wartością</param>
    /// <param name="mop">Typ danych dla obiektu</param>
    private string InsertParameter(object obj, MobileObjectProperty mop = null)
    {
      var isAnsiString = mop?.TypeInfoAsText?.IsAnsiString ?? false;

      if (this._parameterConstructor == null) // old value parameters
      {
        return SerializeSql(SqlSyntax, obj, isAnsiString);
      }

      if (obj == null)
      {
        if (_nullParameterName != null)
          return _nullParameterName;

        _nullParameterName = "@xNull";
        var parameter = this._parameterConstructor();
        parameter.ParameterName = _nullParameterName;
        // SQLite parameters get a plain null; the other dialects get DBNull.Value.
        parameter.Value = (object)(SqlSyntax == SqlSyntaxType.SQLite ? null : DBNull.Value);
        CommandParameters.Add(parameter);
        return _nullParameterName;
      }

      var dbParameter = this._parameterConstructor();
      if (mop?.TypeInfoAsBinary != null)
      {
        dbParameter.DbType = DbType.Binary;
      }
      else if (isAnsiString)
      {
        dbParameter.DbType = DbType.AnsiString;
      }
      dbParameter.Value = obj;

      // The DbType used as the cache key is read after Value is assigned, so it reflects the
      // explicit type or whatever the provider reports for the value. A string bound as AnsiString
      // and the same string bound with another type therefore get separate parameters. On a cache
      // hit the newly constructed parameter is discarded.
      if (!_parametersCache.TryGetValue(dbParameter.DbType, out var dictForDbType))
      {
        dictForDbType = new Dictionary<object, string>();
        _parametersCache[dbParameter.DbType] = dictForDbType;
      }

      if (dictForDbType.TryGetValue(obj, out var parameterName))
        return parameterName;

      parameterName = GetParameterName();
      dbParameter.ParameterName = parameterName;
      CommandParameters.Add(dbParameter);
      dictForDbType[obj] = parameterName;

      return parameterName;
    }

    /// <param name="sqlSyntax">SqlSyntaxType</param>
    /// <param name="isAnsiString"> MobileObjectProperty.TypeInfoAsText.IsAnsiString </param>
    public static string SerializeSql(SqlSyntaxType sqlSyntax, object obj, bool isAnsiString = false)
    {
      // Produces inline literals. Null becomes NULL. Strings are single-quoted with inner quotes
      // doubled, and on MicrosoftSQLServer they get an N prefix unless the column is ANSI.
      // DateTime uses a fixed millisecond format, and other types go through
      // SerializeValueAutomatic. Example: O'Brien becomes N'O''Brien'.
      if (obj == null)
        return "NULL";

      if (obj is string s)
      {
        if (sqlSyntax == SqlSyntaxType.MicrosoftSQLServer && !isAnsiString)
          return "N'" + s.Replace("'", "''") + "'";
        else
          return "'" + s.Replace("'", "''") + "'";
      }

      if (obj is DateTime d)
      {
        return $"'{d:yyyy-MM-dd HH:mm:ss.fff}'";
      }
      else
      {
        return MobileObjectProperty.SerializeValueAutomatic(obj);
      }
    }

    /// <summary>
    /// Renders one condition into SQL, or returns null to drop it. The order matters: constant
    /// operators, property resolution, null detection, casts for legacy types, year-agnostic day
    /// windows, time-of-day checks, multi-select list operators, then comparison, IN and BETWEEN
    /// forms.
    /// </summary>
    private string ConditionBuilder(string objectName, string tabAlias, FilterCondition fc, List<string> validPropertyNames, Dictionary<string, string> propertyBinding = null)
    {
      try
      {
        var sb = new StringBuilder();
        var propertyName = fc.PropertyName;
        if (this.MetadataBinding != null)
        {
          var fOperator = fc.Operator;
          var values = fc.Values;
          switch (fOperator)
          {
            // True and False need no property. An In with no values can never match, so it becomes
            // 1=2.
            case FilterConditionOperator.True:
              return "1=1";
            case FilterConditionOperator.False:
            case FilterConditionOperator.In when values == null || values.Length == 0:
              return "1=2";
            // Role operators are rewritten as In or NotIn over the current user's role names, and
            // then follow the ordinary path.
            case FilterConditionOperator.InUserRoleId:
            case FilterConditionOperator.NotInUserRoleId:
              {
                values = MetadataBinding.MobileHost.CurrentUser.Roles.Select(r => r.RoleName).ToArray();
                switch (fOperator)
                {
                  case FilterConditionOperator.InUserRoleId:
                    fOperator = FilterConditionOperator.In;
                    break;
                  case FilterConditionOperator.NotInUserRoleId:
                    fOperator = FilterConditionOperator.NotIn;
                    break;
                }
                break;
              }
          }

          // A property that is not filterable, or that has no entry in the binding, drops the
          // whole condition silently.
          var mop = GetMobileObjectProperty(objectName, validPropertyNames, propertyBinding, ref propertyName);
          if (mop == null)
            return null;

          var isNull = false;
          var isNotNull = false;
          switch (fOperator)
          {
            case FilterConditionOperator.Null:
              isNull = true;
              break;
            case FilterConditionOperator.NotNull:
              isNotNull = true;
              break;
            default:
              // A single null value, or an empty string on a non-text property, means "no value".
              // Equal then becomes IS NULL, and every other operator drops the condition. Example:
              // Integer property Equal "" gives IS NULL, while GreaterThan "" adds nothing.
              if (values != null && values.Length == 1 && (values[0] == null || (mop.Type != MobileObjectType.Text && values[0].Length == 0)))
              {
                if (fOperator == FilterConditionOperator.Equal)
                {
                  isNull = true;
                }
                else
                {
                  return null;
                }
              }
              break;
          }

          string extTypeCast = null;
          if (SqlSyntax == SqlSyntaxType.MicrosoftSQLServer)
          {
            // MicrosoftSQLServer cannot compare ntext, text or image columns directly. They are
            // converted to their max-length counterparts for every test except IS NOT NULL.
            if (isNull || !isNotNull)
            {
              if (mop.ExternalType == "ntext")
              {
                extTypeCast = "nvarchar(max)";
              }
              else if (mop.ExternalType == "text")
              {
                extTypeCast = "varchar(max)";
              }
              else if (mop.ExternalType == "image")
              {
                extTypeCast = "varbinary(max)";
              }
            }
          }

          // Matches a day window regardless of year. One range is ORed in for each year from 1900
          // through the current year plus 15, each the same window moved into that year.
          // NextXDaysNoYear runs from now to midnight X days ahead; LastXDaysNoYear runs from
          // midnight X days back to now.
          if (fOperator == FilterConditionOperator.NextXDaysNoYear || fOperator == FilterConditionOperator.LastXDaysNoYear)
          {
            var aprop = new StringBuilder();
            AppendField(aprop, tabAlias, MetadataBinding.GetSqlPropertyName(objectName, propertyName, false), extTypeCast);
            // A non-numeric day count throws here and is reported through the wrapping exception
            // below.
            var days = int.Parse(values[0]);
            var filterDone = true;
            sb.Append("(");
            const int minYear = 1900;
            int yearCount = 15;
            for (int iYear = _prepareDate.Year + yearCount, i = minYear; i <= iYear; i++)
            {
              // AddYears moves the captured moment to the same calendar day in year i; a 29
              // February moment falls back to 28 February in common years.
              var dateC = _prepareDate.AddYears(i - _prepareDate.Year);
              long dateMax;
              long dateMin;
              if (fOperator == FilterConditionOperator.LastXDaysNoYear)
              {
                dateMin = dateC.AddDays(-days).Date.Ticks;
                dateMax = dateC.Ticks;
              }
              else
              {
                dateMin = dateC.Ticks;
                dateMax = dateC.AddDays(days).Date.Ticks;
              }

              if (filterDone)
                filterDone = false;
              else
                sb.Append(" OR ");

              sb.Append(aprop);
              ConditionBuilder_DateRange(sb, mop, new Tuple<long, long>(dateMin, dateMax));
            }
            sb.Append(")");
            return sb.ToString();
          }

          // The SQLite form treats the column as ticks, so the column value modulo ticks per day
          // is compared with the tick count of now's time of day. The MicrosoftSQLServer form
          // converts both sides to TIME. Other dialects continue to the general operator handling
          // below.
          if (fc.Operator == FilterConditionOperator.TimeOfDayBeforeNow || fc.Operator == FilterConditionOperator.TimeOfDayAfterNow)
          {
            var compareSign = fc.Operator == FilterConditionOperator.TimeOfDayBeforeNow ? "<" : ">";
            switch (SqlSyntax)
            {
              case SqlSyntaxType.SQLite:
                AppendField(sb, tabAlias, MetadataBinding.GetSqlPropertyName(objectName, propertyName, false));
                sb.Append(string.Format(" % {0} {1} {2}", TimeSpan.TicksPerDay, compareSign, _prepareDate.TimeOfDay.Ticks));
                return sb.ToString();

              case SqlSyntaxType.MicrosoftSQLServer:
                {
                  AppendField(sb, tabAlias, MetadataBinding.GetSqlPropertyName(objectName, propertyName, false), "TIME");
                  sb.Append(compareSign);
                  // The current time is inlined with microsecond precision instead of being bound
                  // as a parameter.
                  sb.Append(string.Format("CONVERT(TIME, '{0:HH:mm:ss.ffffff}')", this._prepareDate));
                  return sb.ToString();
                }
            }
          }

          // NotIn with no values excludes nothing, so it becomes 1=1, the counterpart of In with
          // no values.
          if (fOperator == FilterConditionOperator.NotIn && (values == null || values.Length == 0))
            return "1=1";

          var hasInvertedValue = false;
          // kosheruje operatory dla multi select
          if (CommandType != SqlCommandType.Delete && CommandType != SqlCommandType.Update && (mop.ReferenceInfo ?? (MobileObjectProperty.IMobileDictionary)mop.PicklistInfo) is MobileObjectProperty.IMobileDictionary p && p.IsMultiSelect == true)
          {
            switch (fOperator)
            {
              case FilterConditionOperator.Contains:
              case FilterConditionOperator.Equal:
              case FilterConditionOperator.In:
              case FilterConditionOperator.DoesNotContain:
              case FilterConditionOperator.NotEqual:
              case FilterConditionOperator.NotIn:
                {
                  //podmiana operatora na obądorotny jeśli tak

                  var separator = p.ListSeparator;
                  var DataMulti = GetFieldName(tabAlias, objectName, propertyName, extTypeCast);

                  hasInvertedValue = true;
                  switch (fOperator)
                  {
                    case FilterConditionOperator.NotEqual:
                      fOperator = FilterConditionOperator.Equal;
                      break;
                    case FilterConditionOperator.NotIn:
                      fOperator = FilterConditionOperator.In;
                      break;
                    default:
                      if (fOperator == FilterConditionOperator.DoesNotContain)
                      {
                        fOperator = FilterConditionOperator.Contains;
                      }
                      else
                      {
                        hasInvertedValue = false;
                      }
                      break;
                  }

                  if (hasInvertedValue)
                    sb.Append("NOT ");
                  // len totals the values plus one separator between each pair, which equals the
                  // stored list's length when it holds exactly those values. Example with
                  // separator ';' and values a and bc: len = 1 + 1 + 2 = 4, which matches a;bc or
                  // bc;a.
                  var len = 0;
                  sb.Append("(");
                  for (var i = 0; i < values.Length; i++)
                  {
                    if (i > 0)
                    {
                      switch (fOperator)
                      {
                        case FilterConditionOperator.Equal:
                        case FilterConditionOperator.In:
                          sb.Append(" AND ");
                          break;
                        case FilterConditionOperator.Contains:
                          sb.Append(" OR ");
                          break;
                      }
                      len += separator.Length;
                    }

                    var DataSingle = values[i];
                    if (mop.ReferenceInfo is MobileObjectProperty.ReferenceMetadata rm && rm.IsMultiSelect && !rm.SerializeObjectNames && rm.ReferencedObjects.Count == 1)
                    {
                      // A list referencing exactly one object without stored object names holds
                      // escaped keys, so the value is escaped with the same DataItemKey rules
                      // before the search.
                      DataSingle = DataItemKey.EscapeData(values[i]);
                    }
                    else
                    {
                      DataSingle = DataSingle ?? "";
                    }

                    ConditionBuilder_AppendMultiSelectSingleCheck(sb, separator, DataSingle, DataMulti);
                    len += DataSingle.Length;
                  }

                  // Only Equal adds the length test, so a list with extra elements fails Equal but
                  // can still pass In.
                  if (fOperator == FilterConditionOperator.Equal)
                  {
                    sb.Append(" AND ");
                    ConditionBuilder_AppendMultiSelectSingleCheckLength(sb, DataMulti, len);
                  }
                  sb.Append(")");
                  return sb.ToString();
                }
            }
          }

          // The generic NotIn is written as NOT (field IN (...)), reusing the In branch below.
          if (fOperator == FilterConditionOperator.NotIn)
          {
            fOperator = FilterConditionOperator.In;
            hasInvertedValue = true;
          }

          if (hasInvertedValue)
          {
            sb.Append("NOT (");
          }
          AppendField(sb, tabAlias, MetadataBinding.GetSqlPropertyName(objectName, propertyName, false), extTypeCast);

          bool done = true;
          if (isNull)
            sb.Append(" IS NULL");
          else if (isNotNull)
            sb.Append(" IS NOT NULL");
          else
            done = false;

          if (!done)
          {
            // Relative date operators resolve here to a tick range, measured from _prepareDate in
            // the property's storage time zone. A null range, or a property that is neither Date
            // nor DateTime, falls through to the comparisons below.
            var range = fc.GetDateRange(_prepareDate, mop.TypeInfoAsDateTime?.StorageTimeZone);
            if (range != null)
            {
              done = ConditionBuilder_DateRange(sb, mop, range);
            }
          }

          if (!done)
          {
            // A 10-character value, deserialized as a date, would otherwise mean midnight on a
            // DateTime column. LessEqual therefore becomes LessThan the next day, and a Between
            // upper bound is pushed to the last tick of its day, so the whole day is included.
            if (mop.Type == MobileObjectType.DateTime && values != null)
            {
              if (fOperator == FilterConditionOperator.LessEqual)
              {
                var valuesLength = values.Length;
                if (valuesLength == 1 && values[0].Length == 10)
                {
                  var date = (DateTime)MobileObjectProperty.DeserializeValue(MobileObjectType.Date, values[0]);
                  fOperator = FilterConditionOperator.LessThan;
                  values = new[] { MobileObjectProperty.SerializeValue(MobileObjectType.Date, date.AddDays(1)) };
                }
              }
              else if (fOperator == FilterConditionOperator.Between || fOperator == FilterConditionOperator.NotBetween)
              {
                var valuesLength = values.Length;
                if (valuesLength == 2 && values[1].Length == 10)
                {
                  values = new[] { values[0], values[1] + "T23:59:59.9999999" };
                }
              }
            }
          }

          // Single-value comparisons: pick the SQL operator, then the right-hand side. User and
          // device operators compare with the current identity values, LIKE variants get % around
          // the value, and everything else binds values[0] as given.
          if (!done)
          {
            done = true;
            switch (fOperator)
            {
              case FilterConditionOperator.Equal:
              case FilterConditionOperator.EqualUserId:
              case FilterConditionOperator.EqualUserExternalId:
              case FilterConditionOperator.EqualDeviceId:
                sb.Append("=");
                break;
              case FilterConditionOperator.NotEqual:
              case FilterConditionOperator.NotEqualUserId:
              case FilterConditionOperator.NotEqualUserExternalId:
              case FilterConditionOperator.NotEqualDeviceId:
                sb.Append("<>");
                break;
              case FilterConditionOperator.GreaterThan:
                sb.Append(">");
                break;
              case FilterConditionOperator.LessThan:
                sb.Append("<");
                break;
              case FilterConditionOperator.GreaterEqual:
                sb.Append(">=");
                break;
              case FilterConditionOperator.LessEqual:
                sb.Append("<=");
                break;
              case FilterConditionOperator.Like:
              case FilterConditionOperator.BeginsWith:
              case FilterConditionOperator.EndsWith:
              case FilterConditionOperator.Contains:
                sb.Append(" LIKE ");
                break;
              case FilterConditionOperator.NotLike:
              case FilterConditionOperator.DoesNotBeginWith:
              case FilterConditionOperator.DoesNotEndWith:
              case FilterConditionOperator.DoesNotContain:
                sb.Append(" NOT LIKE ");
                break;
              default:
                done = false;
                break;
            }
            if (done)
            {
              switch (fOperator)
              {
                case FilterConditionOperator.EqualUserId:
                case FilterConditionOperator.NotEqualUserId:
                  sb.Append(InsertParameter(this.MetadataBinding.UserId));
                  break;
                case FilterConditionOperator.EqualUserExternalId:
                case FilterConditionOperator.NotEqualUserExternalId:
                  sb.Append(InsertParameter(this.MetadataBinding.UserExternalId));
                  break;
                case FilterConditionOperator.BeginsWith:
                case FilterConditionOperator.DoesNotBeginWith:
                  // Example: BeginsWith Ab binds Ab%, EndsWith binds %Ab, and Contains binds %Ab%.
                  // Characters such as % or _ inside the value keep their LIKE meaning.
                  sb.Append(InsertSerializedParameter(mop, values[0] + "%"));
                  break;
                case FilterConditionOperator.EndsWith:
                case FilterConditionOperator.DoesNotEndWith:
                  sb.Append(InsertSerializedParameter(mop, "%" + values[0]));
                  break;
                case FilterConditionOperator.Contains:
                case FilterConditionOperator.DoesNotContain:
                  sb.Append(InsertSerializedParameter(mop, "%" + values[0] + "%"));
                  break;
                case FilterConditionOperator.EqualDeviceId:
                case FilterConditionOperator.NotEqualDeviceId:
                  sb.Append(InsertParameter(this.MetadataBinding.MobileHost.DeviceId));
                  break;
                default:
                  sb.Append(InsertSerializedParameter(mop, values[0]));
                  break;
              }
            }
          }

          if (!done)
          {
            done = true;
            // IN list: each remaining value is bound as its own parameter.
            if (fOperator == FilterConditionOperator.In)
            {
              sb.Append(" IN (");
            }
            else
            {
              done = false;
            }
            if (done)
            {
              bool f = false;
              // Null values, and empty strings on non-text properties, are left out of the IN
              // list.
              foreach (string val in values)
              {
                if (val == null)
                  continue;
                if (mop.Type != MobileObjectType.Text && val.Length == 0)
                  continue;
                if (f)
                  sb.Append(",");
                else
                  f = true;
                sb.Append(InsertSerializedParameter(mop, val));
              }
              sb.Append(")");
            }
          }
          if (!done)
          {
            done = true;
            switch (fOperator)
            {
              case FilterConditionOperator.Between:
                sb.Append(" BETWEEN ");
                break;
              case FilterConditionOperator.NotBetween:
                sb.Append(" NOT BETWEEN ");
                break;
              default:
                done = false;
                break;
            }
            if (done)
            {
              // Between takes values[0] as the lower and values[1] as the upper bound; SQL BETWEEN
              // includes both ends.
              sb.Append(InsertSerializedParameter(mop, values[0]));
              sb.Append(" AND ");
              sb.Append(InsertSerializedParameter(mop, values[1]));
            }
          }
          if (!done)
          {
            // Any operator not handled by the branches above ends here.
            throw MobileException.CreateError("Unknown: " + fOperator);
          }

          if (hasInvertedValue)
            sb.Append(")");
        }
        else // no MetadataBinding
        {
          // Without metadata, the condition is written as plain text: property, the operator's
          // enum name, and each value quoted with inner quotes doubled, with no parameters.
          sb.Append(propertyName);
          sb.Append(" ");
          sb.Append(fc.Operator);
          sb.Append(" ");
          if (fc.Values != null)
          {
            foreach (string val in fc.Values)
            {
              sb.Append('\'');
              sb.Append(val.Replace("'", "''"));
              sb.Append('\'');
            }
          }
        }
        return sb.ToString();
      }
      catch (Exception ex)
      {
        // Any failure above, including parse errors and unknown operators, is rethrown as a
        // MobileException naming the object, property and operator, with the original exception
        // attached.
        throw MobileException.CreateException($"Condition: '{objectName}'.'{fc?.PropertyName}' {fc?.Operator}", ex);
      }
    }

    /// <summary>
    /// Returns the aliased, escaped and optionally cast column expression as a string instead of
    /// appending it.
    /// </summary>
    private string GetFieldName(string tabAlias, string objectName, string propertyName, string targetType = null)
    {
      var sb = new StringBuilder();
      AppendField(sb, tabAlias, MetadataBinding.GetSqlPropertyName(objectName, propertyName, false), targetType);
      return sb.ToString();
    }

    /// <summary>
    /// Writes the comparison for a tick range whose open ends are long.MinValue and long.MaxValue.
    /// A closed range gives BETWEEN, a start only gives &gt;=, and an end only gives &lt;. Date
    /// columns compare whole day numbers, DateTime columns compare ticks, and other types return
    /// false so the caller continues.
    /// </summary>
    private bool ConditionBuilder_DateRange(StringBuilder sb, MobileObjectProperty mop, Tuple<long, long> dateRange)
    {
      var done = true;
      if (mop.Type == MobileObjectType.Date)
      {
        int? dateMin = null;
        int? dateMax = null;
        if (dateRange.Item1 > long.MinValue)
        {
          // Integer division by ticks per day gives the day number counted from DateTime.MinValue;
          // for example, 3 * TicksPerDay + 5 ticks gives day 3.
          dateMin = (int)(dateRange.Item1 / TimeSpan.TicksPerDay);
        }
        if (dateRange.Item2 < long.MaxValue)
        {
          dateMax = (int)(dateRange.Item2 / TimeSpan.TicksPerDay);
        }
        if (dateMin != null)
        {
          if (dateMax != null)
          {
            sb.Append(" BETWEEN ").Append(InsertParameter(SqlDateParameter(dateMin.Value))).Append(" AND ").Append(InsertParameter(SqlDateParameter(dateMax.Value)));
          }
          else
          {
            sb.Append(">=").Append(InsertParameter(SqlDateParameter(dateMin.Value)));
          }
        }
        else
        {
          sb.Append("<").Append(InsertParameter(SqlDateParameter(dateMax.Value)));
        }
      }
      else if (mop.Type == MobileObjectType.DateTime)
      {
        if (dateRange.Item1 > long.MinValue)
        {
          if (dateRange.Item2 < long.MaxValue)
          {
            sb.Append(" BETWEEN ").Append(InsertParameter(SqlDateTimeParameter(dateRange.Item1))).Append(" AND ").Append(InsertParameter(SqlDateTimeParameter(dateRange.Item2)));
          }
          else
          {
            sb.Append(">=").Append(InsertParameter(SqlDateTimeParameter(dateRange.Item1)));
          }
        }
        else
        {
          sb.Append("<").Append(InsertParameter(SqlDateTimeParameter(dateRange.Item2)));
        }
      }
      else
      {
        done = false;
      }

      return done;
    }

    /// <summary>
    /// Tests whether one value is an element of a separator-joined list column by wrapping both in
    /// separators and searching. Example with ';': the list a;bc becomes ;a;bc;, so the value bc
    /// searches for ;bc; and is found, while b searches for ;b; and is not. The separator and value
    /// are inlined as quoted literals with inner quotes doubled.
    /// </summary>
    private void ConditionBuilder_AppendMultiSelectSingleCheck(StringBuilder sb, string separator, string valueSingle, string dataMulti)
    {
      //'&' + CONVERT(TEXT, ISNULL(CONVERT(VARCHAR(MAX), Users.UserId), '')) + '&'
      string s;
      if (SqlSyntax == SqlSyntaxType.MicrosoftSQLServer)
      {
        // In an interpolated string {{ and }} produce single braces, so s holds {0}, {1} and {2}
        // placeholders for the AppendFormat call below.
        s = $"(CHARINDEX(N'{{0}}{{1}}{{0}}', (N'{{0}}' + ISNULL(CONVERT(NVARCHAR(MAX), {{2}}), '') + N'{{0}}')) > 0)";
      }
      else
      {
        s = $"(instr(('{{0}}' || {{2}} || '{{0}}'), '{{0}}{{1}}{{0}}') > 0)";
      }
      sb.AppendFormat(s, separator.Replace("'", "''"), valueSingle.Replace("'", "''"), dataMulti);
    }

    /// <summary>
    /// Compares the list column's length with the expected total computed by the caller.
    /// </summary>
    private void ConditionBuilder_AppendMultiSelectSingleCheckLength(StringBuilder sb, string data, int length)
    {
      string s;
      if (SqlSyntax == SqlSyntaxType.MicrosoftSQLServer)
      {
        s = "(LEN({0}) = {1})";
      }
      else
      {
        s = "(length({0}) = {1})";
      }
      sb.AppendFormat(s, data, length);
    }

    /// <summary>
    /// Same element test, but the single side is a column expression. objNameSingle, when given, is
    /// URI-escaped and followed by ':' so the single value matches list entries that carry object
    /// names.
    /// </summary>
    private void ConditionBuilder_AppendMultiSelectSingleCheckOnFields(StringBuilder sb, string separator, string dataSingle, string dataMulti, string objNameSingle = null)
    {
      if (objNameSingle != null)
        objNameSingle = Uri.EscapeDataString(objNameSingle) + ":";

      string s;
      if (SqlSyntax == SqlSyntaxType.MicrosoftSQLServer)
      {
        s = $"(CHARINDEX((N'{{0}}' + N'{{3}}' + ISNULL(CONVERT(NVARCHAR(MAX), {{1}}), '') + N'{{0}}'), (N'{{0}}' + ISNULL(CONVERT(NVARCHAR(MAX), {{2}}), '') + N'{{0}}')) > 0)";
      }
      else
      {
        s = $"(instr(('{{0}}' || {{2}} || '{{0}}'), ('{{0}}' || '{{3}}' || {{1}} || '{{0}}')) > 0)";
      }
      sb.AppendFormat(
        s,
        separator.Replace("'", "''"),
        dataSingle,
        dataMulti,
        objNameSingle?.Replace("'", "''"));
    }

    /// <summary>
    /// Returns the metadata of a property usable in a filter, or null. The original name is checked
    /// against validPropertyNames first, then mapped through propertyBinding; a name with no
    /// binding entry becomes null through TryGetValue, which drops the condition. propertyName is
    /// updated to the mapped name for the caller.
    /// </summary>
    private MobileObjectProperty GetMobileObjectProperty(string objectName, List<string> validPropertyNames, Dictionary<string, string> propertyBinding, ref string propertyName)
    {
      MobileObjectProperty mop = null;
      if (validPropertyNames == null || validPropertyNames.Contains(propertyName))
      {
        propertyBinding?.TryGetValue(propertyName, out propertyName);
        if (propertyName != null)
        {
          mop = MetadataBinding.Metadata.GetMobileObjectProperty(objectName, propertyName);
        }
      }
      return mop;
    }

    /// <summary>
    /// Renders a condition comparing two properties. The left one may belong to another object
    /// named by an alias, from the main query or an enclosing join; the right one always belongs to
    /// the current object. List operators become element-in-list checks, other operators become
    /// plain comparisons, and unresolvable properties drop the condition.
    /// </summary>
    private string SelfConditionBuilder(string objectName, IReadOnlyList<ObjectAlias> aliases, string tabAlias, FilterSelfCondition inCondition, List<string> validPropertyNames, Dictionary<string, string> propertyBinding = null)
    {
      var sb = new StringBuilder();
      var leftName = inCondition.LeftPropertyName;
      var rightName = inCondition.RightPropertyName;
      var fOperator = inCondition.Operator;
      if (this.MetadataBinding != null)
      {
        var liboName = objectName;
        var libTabAlias = tabAlias;
        if (inCondition.Alias != null)
        {
          // An alias not registered by the main query or an enclosing join throws.
          var alias = aliases.FirstOrDefault(a => a.Alias == inCondition.Alias);
          if (alias == null)
            throw new InvalidOperationException("Alias '" + inCondition.Alias + "' not found");
          liboName = alias.ObjectName;
          libTabAlias = alias.SqlAlias;
        }
        var libo = GetMobileObjectProperty(liboName, validPropertyNames, propertyBinding, ref leftName);
        if (libo == null)
          return null;

        var ribo = GetMobileObjectProperty(objectName, validPropertyNames, propertyBinding, ref rightName);
        if (ribo == null)
          return null;

        var done = false;
        if (fOperator == FilterSelfConditionOperator.In || fOperator == FilterSelfConditionOperator.NotIn || fOperator == FilterSelfConditionOperator.Contains || fOperator == FilterSelfConditionOperator.DoesNotContain)
        {
          done = true;
          var hasInvertedValue = true;
          switch (fOperator)
          {
            case FilterSelfConditionOperator.NotIn:
              fOperator = FilterSelfConditionOperator.In;
              break;
            case FilterSelfConditionOperator.DoesNotContain:
              fOperator = FilterSelfConditionOperator.Contains;
              break;
            default:
              hasInvertedValue = false;
              break;
          }
          if (hasInvertedValue)
            sb.Append("NOT ");

          string DataSingle = null;
          string DataMulti = null;
          MobileObjectProperty Multi = null;
          MobileObjectProperty Single = null;
          var leftField = GetFieldName(libTabAlias, liboName, leftName);
          var rightField = GetFieldName(tabAlias, objectName, rightName);
          // For Contains, the left property is the list and the right one the single value; for In
          // it is the other way round.
          if (fOperator == FilterSelfConditionOperator.Contains)
          {
            DataSingle = rightField;
            DataMulti = leftField;
            Multi = libo;
            Single = ribo;
          }
          else
          {
            DataSingle = leftField;
            DataMulti = rightField;
            Multi = ribo;
            Single = libo;
          }
          // The separator defaults to ';' when the list side has no reference metadata.
          var separator = Multi?.ReferenceInfo?.ListSeparator ?? ";";
          string nameSingle = null;
          if (Multi?.ReferenceInfo?.SerializeObjectNames == true && Single?.ReferenceInfo?.SerializeObjectNames != true)
          {
            nameSingle = Single?.ReferenceInfo?.ReferencedObjects.FirstOrDefault()?.ObjectName;
          }
          ConditionBuilder_AppendMultiSelectSingleCheckOnFields(sb, separator, DataSingle, DataMulti, nameSingle);
        }

        if (!done)
        {
          done = true;
          AppendField(sb, libTabAlias, MetadataBinding.GetSqlPropertyName(liboName, leftName));
          switch (fOperator)
          {
            case FilterSelfConditionOperator.Equal:
              sb.Append("=");
              break;
            case FilterSelfConditionOperator.NotEqual:
              sb.Append("<>");
              break;
            case FilterSelfConditionOperator.GreaterThan:
              sb.Append(">");
              break;
            case FilterSelfConditionOperator.LessThan:
              sb.Append("<");
              break;
            case FilterSelfConditionOperator.GreaterEqual:
              sb.Append(">=");
              break;
            case FilterSelfConditionOperator.LessEqual:
              sb.Append("<=");
              break;
            default:
              done = false;
              break;
          }
          if (done)
          {
            AppendField(sb, tabAlias, MetadataBinding.GetSqlPropertyName(objectName, rightName));
          }
        }

        if (!done)
          throw MobileException.CreateError("Unknown: " + fOperator);
      }
      else // no MetadataBinding
      {
        sb.Append(leftName);
        sb.Append(" ");
        sb.Append(fOperator);
        sb.Append(" ");
        sb.Append(rightName);
      }

      return sb.ToString();
    }

    /// <summary>
    /// Date parameters: MicrosoftSQLServer and MySQL receive a DateTime at midnight of the day
    /// number, and other dialects receive the day number itself. The cast to long comes before the
    /// multiplication, so large day numbers do not overflow int.
    /// </summary>
    private object SqlDateParameter(int ticks)
    {
      if (SqlSyntax == SqlSyntaxType.MicrosoftSQLServer || SqlSyntax == SqlSyntaxType.MySQL)
      {
        return new DateTime((long)ticks * TimeSpan.TicksPerDay);
      }
      else
      {
        return ticks;
      }
    }

    /// <summary>
    /// DateTime parameters: MicrosoftSQLServer and MySQL receive a DateTime built from the ticks,
    /// and other dialects receive the raw ticks.
    /// </summary>
    private object SqlDateTimeParameter(long ticks)
    {
      if (SqlSyntax == SqlSyntaxType.MicrosoftSQLServer || SqlSyntax == SqlSyntaxType.MySQL)
      {
        return new DateTime(ticks);
      }
      else
      {
        return ticks;
      }
    }

    private void AppendField(StringBuilder sb, string propertyName)
    {
      AppendField(sb, null, propertyName);
    }

    /// <summary>
    /// Writes [alias.]column escaped for the dialect, optionally cast. Examples for type TIME:
    /// CONVERT(TIME,[t1].[Start]) on MicrosoftSQLServer, CONVERT(`t1`.`Start`,TIME) on MySQL, and
    /// CAST(("t1"."Start") AS TIME) on PostgreSQL.
    /// </summary>
    private void AppendField(StringBuilder sb, string tabAlias, string propertyName, string targetType = null)
    {
      if (targetType != null)
      {
        if (SqlSyntax == SqlSyntaxType.PostgreSQL)
        {
          sb.Append("CAST((");
        }
        else
        {
          sb.Append("CONVERT(");
          if (SqlSyntax != SqlSyntaxType.MySQL)
            sb.Append(targetType).Append(",");
        }
      }

      if (!string.IsNullOrEmpty(tabAlias))
        sb.Append(EscapeName(tabAlias)).Append(".");

      sb.Append(EscapeName(propertyName));

      if (targetType != null)
      {
        if (SqlSyntax == SqlSyntaxType.PostgreSQL)
        {
          // https://www.w3schools.com/sql/func_postgresql_cast.asp
          // select CAST(25.65 AS int);
          sb.Append(") AS ").Append(targetType).Append(")");
        }
        else
        {
          if (SqlSyntax == SqlSyntaxType.MySQL)
            sb.Append(",").Append(targetType);
          sb.Append(")");
        }
      }
    }

    /// <summary>
    /// Null, or an array containing '*', selects every selectable property; otherwise only the
    /// listed names are selected. Aggregate queries set it to the aggregate result names.
    /// </summary>
    public string[] SelectedFields { get; set; }
    public string[] SkippedFields { get; set; }

    /// <summary>
    /// Emitted as TOP on MicrosoftSQLServer and as LIMIT on SQLite. Offset is emitted only for
    /// SQLite, and only together with a limit.
    /// </summary>
    public int? Limit { get; set; }

    public int Offset { get; set; }

    /// <summary>
    /// Decides when MicrosoftSQLServer table references get WITH (ROWLOCK): single-row selects,
    /// inserts, updates, and deletes of one DataItem.
    /// </summary>
    private bool UseRowLock =>
      (CommandType == SqlCommandType.Select && Limit != null && Limit.Value == 1) ||
      CommandType == SqlCommandType.Update ||
      CommandType == SqlCommandType.Create ||
      (CommandType == SqlCommandType.Delete && _di != null);

    private static readonly Logger Log = LogManager.GetLogger(nameof(SqlBuilder));

    /// <summary>
    /// Builds the SQL once and caches it. The query path builds WHERE first, then FROM, the select
    /// list, an optional DISTINCT wrapper, ORDER BY and paging. The DataItem path builds a DELETE
    /// by key, an UPDATE with concurrency conditions, or an INSERT, optionally returning the stored
    /// row. Parameters are added to CommandParameters as a side effect, so they belong to this
    /// text.
    /// </summary>
    public async Task<string> GetCommandTextAsync()
    {
      if (_commandText != null)
        return _commandText;

      // Quick-find text and named parameters are applied to the query's criteria before anything
      // reads Criteria.
      _mq?.ApplyParameters(QuickFindCriteria, Parameters);

      string ct = null;
      if (CommandType == SqlCommandType.Select || CommandType == SqlCommandType.Count || (CommandType == SqlCommandType.Delete && _di == null))
      {
        _prepareDate = DateTime.Now;
        _conditionBuilderCounter = 1;
        _tableAliasCounter = 1;
        var objectName = _mq.ObjectName;
        var mo = MetadataBinding.Metadata.GetObject(objectName).MobileObject;
        // A query-side DELETE has no alias; selects and counts alias the main source as t1.
        var tabAliasMain = CommandType == SqlCommandType.Delete ? null : GetTableAlias();

        // DISTINCT on chosen columns is emulated only for MicrosoftSQLServer selects, by numbering
        // rows within each distinct key and keeping row number 1.
        var distinct = CommandType == SqlCommandType.Select && _mq.Distinct?.Length > 0 && SqlSyntax == SqlSyntaxType.MicrosoftSQLServer ? _mq.Distinct : null;

        // The WHERE part is built before the FROM part. Both draw aliases and parameter names from
        // the same counters, so this order decides which names each part receives.
        var filterWhere = await GetWherePartAsync(mo, tabAliasMain).ConfigureAwait(false);

        string fieldSqlNameForObjectId;
        string fieldSqlNameForRowId;
        var dataFrom = GetFromPart(objectName, tabAliasMain, out fieldSqlNameForObjectId, out fieldSqlNameForRowId);
        if (dataFrom.Length > 0)
        {
          string distinctFieldAlias = null;
          var sb = new StringBuilder();
          if (CommandType == SqlCommandType.Delete)
          {
            sb.Append("DELETE ");
          }
          else
          {
            sb.Append("SELECT ");
            if (CommandType == SqlCommandType.Count)
            {
              if (_mq.Distinct?.Length > 0 && SqlSyntax == SqlSyntaxType.MicrosoftSQLServer)
              {
                // https://docs.microsoft.com/en-us/sql/t-sql/functions/count-transact-sql
                // COUNT ( { [ ALL | DISTINCT ] expression | *  } )
                // COUNT(DISTINCT Column1, Column2, Column3)
                // If *, returns the number of rows in the table.
                // If a specific column name is specified instead of *, the number of rows returned is the number of rows except that COUNT eliminates null values found in the specific column.
                // COUNT(DISTINCT expression) evaluates the expression for each row in a group and returns the number of unique, nonnull values.
                string[] nazwyPolSql = _mq.Distinct.Select(name => this.MetadataBinding.GetSqlPropertyName(objectName, name)).ToArray();
                // Written with the SQL names returned by the binding, without a table alias.
                sb.Append("COUNT(DISTINCT " + string.Join(",", nazwyPolSql) + ")");
              }
              else
              {
                sb.Append("COUNT(1)");
              }
            }
            else
            {
              if (AggregateSelectPart != null)
              {
                sb.Append(AggregateSelectPart);
              }
              else
              {
                if (distinct == null)
                {
                  // TOP is written here only without the distinct wrapper; with the wrapper, TOP
                  // goes on the outer query.
                  if (SqlSyntax == SqlSyntaxType.MicrosoftSQLServer)
                  {
                    //"SELECT DISTINCT TOP 20 column_name FROM table_name"
                    if (Limit != null)
                      sb.Append("TOP ").Append(Limit.Value).Append(" ");
                  }
                }


                bool hasSelectAll = SelectedFields == null || this.SelectedFields.Contains("*");
                bool hasSkippedField = this.SkippedFields != null && this.SkippedFields.Length > 0;
                // Fields are the selectable properties, limited to SelectedFields unless all are
                // selected, minus any SkippedFields.
                var ncl = this.GetSelectablePropertyNames(mo).Where(pn => (hasSelectAll || this.SelectedFields.Contains(pn)) && (!hasSkippedField || !this.SkippedFields.Contains(pn))).ToArray();
                string[] nazwyPolSql = ncl.Select(name => this.MetadataBinding.GetSqlPropertyName(objectName, name)).ToArray();

                string nameForObjectId = null;
                string nameForRowId = null;

                // Whenever a row id is wanted, the ObjectId and Id column names are made unique
                // against the data columns. For example, if a property is already called Id, the
                // row id column becomes Id1.
                if (this.RowIdFieldName != null || fieldSqlNameForObjectId != null || fieldSqlNameForRowId != null)
                {
                  nameForObjectId = GetUniqueName("ObjectId", nazwyPolSql);
                  nameForRowId = GetUniqueName("Id", nazwyPolSql);
                }

                var fieldList = GetFieldListForSelect(mo, ncl, nazwyPolSql, tabAliasMain, nameForObjectId, nameForRowId, fieldSqlNameForObjectId, fieldSqlNameForRowId);
                sb.Append(fieldList);

                // Each row is numbered within its distinct key, ordered like the final query, and
                // the wrapper below keeps one row per key. Example: three rows sharing Code=A get
                // numbers 1, 2 and 3, and only the first survives.
                if (distinct != null)
                {
                  distinctFieldAlias = GetUniqueName("RowNumber", nazwyPolSql);
                  string[] nazwyPolSql2 = _mq.Distinct.Select(name => this.MetadataBinding.GetSqlPropertyName(objectName, name)).ToArray();
                  StringBuilder orderBy = new StringBuilder();
                  AppendOrderByPart(orderBy);
                  sb.Append($", ROW_NUMBER() OVER (PARTITION BY {String.Join(",", nazwyPolSql2)} {orderBy}) as {distinctFieldAlias}");
                }
              }
            }
          }

          sb.Append(" FROM ").Append(dataFrom);

          // SqlCriteria is added last, after the filter-derived WHERE.
          filterWhere = GetWherePart_JoinFilters(filterWhere, SqlCriteria);

          if (filterWhere.Length > 0)
            sb.Append(" WHERE ").Append(filterWhere);

          // The wrapper selects everything from the numbered query, keeps row number 1 and applies
          // TOP there.
          if (distinct != null)
          {
            // Switching the main alias makes the ORDER BY below refer to the wrapper's columns.
            tabAliasMain = "tDistinct";
            var sb2 = new StringBuilder();
            sb2.Append("SELECT ");
            if (Limit != null)
              sb2.Append("TOP ").Append(Limit.Value).Append(" ");
            sb2.Append("* FROM (");
            sb2.Append(sb);
            sb2.Append(") [" + tabAliasMain + "] WHERE [" + tabAliasMain + "].[" + distinctFieldAlias + "]=1");
            sb = sb2;
          }

          if (CommandType == SqlCommandType.Select)
          {
            // Aggregate selects get no ORDER BY, and Count and Delete never reach this point.
            if (AggregateSelectPart == null)
            {
              AppendOrderByPart(sb);
            }

            if (SqlSyntax == SqlSyntaxType.SQLite)
            {
              if (Limit != null)
              {
                sb.Append(" LIMIT ").Append(Limit.Value);
                if (Offset > 0)
                  sb.Append(" OFFSET ").Append(Offset);
              }
            }
          }
          ct = sb.ToString();
        }

        // Orders by a copy of the query's orders, supplemented with the keys again. Properties
        // without a SQL name are skipped, as are repeated names compared case-insensitively.
        // RowIdFieldName is appended as a final tie-breaker unless it is already used.
        void AppendOrderByPart(StringBuilder stringBuilder)
        {
          var orders = _mq.Orders.ToList();
          SupplementOrders(orders, mo);
          var usedNames = new List<string>();
          var count = 0;
          foreach (var order in orders)
          {
            var sqlName = MetadataBinding.GetSqlPropertyName(objectName, order.PropertyName, false);
            if (sqlName == null)
              continue;

            var lowerName = sqlName.ToLowerInvariant();
            if (usedNames.Contains(lowerName))
              continue;

            usedNames.Add(lowerName);
            stringBuilder.Append(count == 0 ? " ORDER BY " : ", ");
            AppendField(stringBuilder, tabAliasMain, sqlName);
            if (order.Descending)
              stringBuilder.Append(" DESC");
            count++;
          }

          if (RowIdFieldName != null && !usedNames.Contains(RowIdFieldName.ToLowerInvariant()))
          {
            stringBuilder.Append(count == 0 ? " ORDER BY " : ", ");
            AppendField(stringBuilder, tabAliasMain, RowIdFieldName);
          }
        }
      }
      else
      {
        // DataItem path: a key-based DELETE, an UPDATE or an INSERT for _di.
        var di = _di;
        var obj = MetadataBinding.Metadata.GetObject(di.ObjectName).MobileObject;
        // Rows of System.User are written without reading data back.
        if (obj.Name == "System.User")
        {
          InsertReturnsData = false;
          UpdateReturnsData = false;
        }
        var sb = new StringBuilder();
        if (CommandType == SqlCommandType.Delete)
        {
          sb.Append("DELETE FROM ");
          sb.Append(GenerateSqlSchemaTableName(MetadataBinding.GetSqlObjectName(obj.Name)));
          AppendTableHint(sb);
          // The item's key-value filter decides which row is deleted.
          var filter = await _di.GetFilterForKeyValuesAsync().ConfigureAwait(false);
          sb.Append(" WHERE ").Append(FilterBuilder(obj, filter));
        }
        else if (CommandType == SqlCommandType.Update)
        {
          // On MicrosoftSQLServer, returning the updated row needs a table variable declared
          // before the UPDATE and an OUTPUT clause before WHERE.
          if (UpdateReturnsData && SqlSyntax == SqlSyntaxType.MicrosoftSQLServer)
          {
            AppendMicrosoftSQLServerOutputInserted_Prepare(sb, di);
          }

          sb.Append("UPDATE ");
          sb.Append(GenerateSqlSchemaTableName(MetadataBinding.GetSqlObjectName(obj.Name)));
          AppendTableHint(sb);
          sb.Append(" SET ");

          // The original values drive a concurrency check. The WHERE requires the keys, and every
          // edited property except Double and Binary ones, to still hold their original values, so
          // a row changed in the meantime is not updated. Example: editing Name from A to B adds
          // Name = A to the key filter.
          using (var diOriginal = await di.GetOriginalDataAsDataItemAsync().ConfigureAwait(false))
          {
            var editedPropConditions = new List<FilterCondition>();
            var isFirst = true;
            foreach (var dip in _editedProperties)
            {
              if (dip.Metadata.IsDataSource)
              {
                if (isFirst)
                  isFirst = false;
                else
                  sb.Append(", ");
                var propName = GetPropertyName(dip);
                AppendField(sb, propName);
                sb.Append(" = ").Append(await InsertParameterAsync(dip).ConfigureAwait(false));
                if (dip.Metadata.Type != MobileObjectType.Double && dip.Metadata.Type != MobileObjectType.Binary)
                {
                  editedPropConditions.Add(new FilterCondition(dip.Metadata.Name, await diOriginal.GetProperty(dip.Metadata.Name, false).GetSerializedValueAsync().ConfigureAwait(false)));
                }
              }
            }

            // No data-source property was edited, so the text becomes empty and
            // ConfigureCommandAsync returns false without touching the command.
            if (isFirst)
            {
              _commandText = "";
              return _commandText;
            }

            var filter = new Filter
            {
              Type = FilterType.And,
              Filters = { await diOriginal.GetFilterForKeyValuesAsync().ConfigureAwait(false) },
              Conditions = editedPropConditions,
            };

            // In T-SQL the OUTPUT clause goes between SET and WHERE.
            if (SqlSyntax == SqlSyntaxType.MicrosoftSQLServer && UpdateReturnsData)
            {
              AppendMicrosoftSqlServerOutputInserted(sb);
            }

            sb.Append(" WHERE ").Append(FilterBuilder(obj, filter));
          }

          if (UpdateReturnsData)
          {
            switch (SqlSyntax)
            {
              case SqlSyntaxType.MicrosoftSQLServer:
                //odczytujemy dane z tablicy pomocniczej @Results
                AppendMicrosoftSQLServerOutputInserted_Finalize(sb);
                break;
              case SqlSyntaxType.PostgreSQL:
                AppendPostgreeSqlServerOutputInserted(sb, _di);
                break;
            }
          }
        }
        else if (CommandType == SqlCommandType.Create)
        {
          if (InsertReturnsData && SqlSyntax == SqlSyntaxType.MicrosoftSQLServer)
          {
            AppendMicrosoftSQLServerOutputInserted_Prepare(sb, di);
          }

          sb.Append("INSERT INTO ");
          sb.Append(GenerateSqlSchemaTableName(MetadataBinding.GetSqlObjectName(obj.Name)));
          AppendTableHint(sb);


          var nameFields = new StringBuilder();
          var sbValues = new StringBuilder();
          var isFirst = true;
          foreach (var dip in di.Properties)
          {
            // Only data-source properties with a non-null value are inserted; the others are
            // omitted from the column list. If none qualify, the statement becomes INSERT ...
            // DEFAULT VALUES.
            if (dip.Metadata.IsDataSource && await dip.GetValueAsync().ConfigureAwait(false) != null)
            {
              if (isFirst)
                isFirst = false;
              else
              {
                nameFields.Append(", ");
                sbValues.Append(", ");
              }
              AppendField(nameFields, GetPropertyName(dip));
              sbValues.Append(await InsertParameterAsync(dip).ConfigureAwait(false));
            }
          }

          if (nameFields.Length > 0)
            sb.Append(" (").Append(nameFields).Append(")");

          // For INSERT, the OUTPUT clause sits between the column list and VALUES.
          if (InsertReturnsData && SqlSyntax == SqlSyntaxType.MicrosoftSQLServer)
          {
            AppendMicrosoftSqlServerOutputInserted(sb);
          }

          if (sbValues.Length > 0)
            sb.Append(" VALUES(").Append(sbValues).Append(")");
          else
            sb.Append(" DEFAULT VALUES");

          if (InsertReturnsData)
          {
            switch (SqlSyntax)
            {
              case SqlSyntaxType.MicrosoftSQLServer:
                //odczytujemy dane z tablicy pomocniczej @Results
                AppendMicrosoftSQLServerOutputInserted_Finalize(sb);
                break;
              case SqlSyntaxType.PostgreSQL:
                AppendPostgreeSqlServerOutputInserted(sb, _di);
                break;
            }
          }
        }
        ct = sb.ToString();
      }

      // Query hints from the MobileQuery are appended as OPTION(...) on MicrosoftSQLServer for
      // every command type except Count.
      if (CommandType != SqlCommandType.Count)
      {
        if (!string.IsNullOrEmpty(_mq?.Option) && !string.IsNullOrEmpty(ct) && SqlSyntax == SqlSyntaxType.MicrosoftSQLServer)
        {
          ct += " OPTION(" + _mq.Option + ")";
        }
      }

      _commandText = ct ?? "";
      return _commandText;
    }

    /// <summary>
    /// On the server side every non-virtual property counts as a data source, and on the client
    /// side only persistent ones; any other host side gives false.
    /// </summary>
    private static bool IsDataSourceProperty(MobileObjectProperty prop)
    {
      if (MobileAction.DefaultMobileHostSide == MobileHostSide.Server)
        return !prop.IsVirtual;
      else
        return MobileAction.DefaultMobileHostSide == MobileHostSide.Client && prop.IsPersistent;
    }

    private void AppendMicrosoftSQLServerOutputInserted_Finalize(StringBuilder sb)
    {
      sb.Append("; select * from @Results;");
    }

    private void AppendMicrosoftSQLServerOutputInserted_Prepare(StringBuilder sb, DataItem di)
    {
      sb.Append("DECLARE @Results table(");
      bool isFirst2 = true;
      foreach (var dip in di.Properties)
      {
        if (!dip.Metadata.IsVirtual)
        {
          if (isFirst2)
            isFirst2 = false;
          else
            sb.Append(", ");
          AppendField(sb, GetPropertyName(dip));
          sb.Append(" ").Append(GetSqlType(dip.Metadata));
        }
      }
      sb.Append(");");
    }

    private void AppendMicrosoftSqlServerOutputInserted(StringBuilder sb)
    {
      var columnsToOutput = new List<string>();
      // wymagane dla połączenia OUTPUT INSERTED z triggerem, który wykonuje UPDATE
      foreach (var dip in _di.Properties)
      {
        if (!dip.Metadata.IsVirtual)
        {
          columnsToOutput.Add(GetPropertyName(dip));
        }
      }

      // 1 - odczyt danych
      sb.Append(" OUTPUT ");
      bool isFirst2 = true;
      foreach (var cn in columnsToOutput)
      {
        if (isFirst2)
          isFirst2 = false;
        else
          sb.Append(", ");
        sb.Append("INSERTED.");
        AppendField(sb, cn);
      }
      sb.Append(" INTO @Results (");
      isFirst2 = true;
      foreach (var cn in columnsToOutput)
      {
        if (isFirst2)
          isFirst2 = false;
        else
          sb.Append(", ");
        AppendField(sb, cn);
      }
      sb.Append(')');
    }

    /// <summary>
    /// PostgreSQL returns the stored row directly, through RETURNING over the non-virtual
    /// properties.
    /// </summary>
    private void AppendPostgreeSqlServerOutputInserted(StringBuilder sb, DataItem di)
    {
      sb.Append(" RETURNING ");
      bool isFirst2 = true;
      foreach (var dip in di.Properties)
      {
        if (!dip.Metadata.IsVirtual)
        {
          if (isFirst2)
            isFirst2 = false;
          else
            sb.Append(", ");
          AppendField(sb, GetPropertyName(dip));
        }
      }
      sb.Append(";");
    }

    /// <summary>
    /// SQL column name of a DataItem property, or the plain metadata name when no binding is set.
    /// </summary>
    private string GetPropertyName(DataItemProperty dip)
    {
      var name = dip.Metadata.Name;
      if (this.MetadataBinding != null)
      {
        name = this.MetadataBinding.GetSqlPropertyName(dip.DataItem.ObjectName, dip.Metadata.Name);
      }

      return name;
    }

    /// <summary>
    /// Parameters collected while the text was built, in creation order. ConfigureCommandAsync adds
    /// these same instances to the command.
    /// </summary>
    public List<DbParameter> CommandParameters { get; private set; }

    /// <returns>False, jeżeli SQL jest nieprawidłowy do wykonania i nie zmiena <paramref name="c"/></returns>
    public async Task<bool> ConfigureCommandAsync(DbCommand c)
    {
      if (CommandType == SqlCommandType.None)
        return false;

      var ct = await GetCommandTextAsync().ConfigureAwait(false);
      if (string.IsNullOrEmpty(ct))
        return false;
      c.CommandText = ct;
      LogCommand(LogLevel.Trace);
      foreach (var p in CommandParameters)
      {
        c.Parameters.Add(p);
      }

      return true;
    }

    /// <summary>
    /// Logs the text and parameters at the given level, and skips formatting entirely when that
    /// level is disabled.
    /// </summary>
    public void LogCommand(LogLevel level)
    {
      if (CommandType == SqlCommandType.None)
        return;
      if (!Log.IsEnabled(level))
        return;

      var txt = GetLogCommand();
      Log.Log(level, txt);
    }

    /// <summary>
    /// Formats the cached text and each parameter as name, DbType and value. DateTime values use
    /// the round-trip format plus their Kind, and TimeSpan uses the constant format. Before
    /// GetCommandTextAsync runs, the text part is empty.
    /// </summary>
    public string GetLogCommand()
    {
      if (CommandType == SqlCommandType.None)
        return "";

      var msg = new StringBuilder();
      msg.AppendLine("CommandText: " + _commandText);
      for (var icp = 0; icp < CommandParameters.Count; icp++)
      {
        var p = CommandParameters[icp];
        string str;
        switch (p.Value)
        {
          case null:
            str = "(null)";
            break;
          case DateTime dt:
            str = dt.ToString("O") + string.Format(" (kind: {0})", dt.Kind);
            break;
          case TimeSpan ts:
            str = ts.ToString("c");
            break;
          default:
            str = p.Value.ToString();
            break;
        }
        msg.AppendLine($" CommandParameter-{icp}: {p.ParameterName} ({p.DbType}) = {str}");
      }
      return msg.ToString();
    }

    /// <summary>
    /// Builds a SQL expression for the row id of objects without RowIdFieldName: each key column as
    /// text, with '&amp;' doubled in text keys, joined by '&amp;+'. Example: keys Code = a&amp;b
    /// and Id = 5 give a&amp;&amp;b&amp;+5, which GetRowIdAsDataItemAsync splits back.
    /// MicrosoftSQLServer concatenates with +, and MySQL uses CONCAT_WS.
    /// </summary>
    private string GetGeneratedAttributeForRowId(MobileObject mo)
    {
      var result = new StringBuilder();

      switch (SqlSyntax)
      {
        case SqlSyntaxType.MicrosoftSQLServer:
          foreach (MobileObjectProperty mop in mo.KeyProperties)
          {
            if (result.Length > 0)
              result.Append("+'&+'+");

            if (mop.Type == MobileObjectType.Text)
              result.Append(@"REPLACE(");

            // size is 36 for guid becasue of this "98b2ab40-9e57-4ed3-a9b2-eeb717aca882"
            var castTarget = "VARCHAR";
            if (mop.Type == MobileObjectType.Guid)
              castTarget = "VARCHAR(36)";

            // http://msdn.microsoft.com/en-us/library/ms187928.aspx
            // 126 yyyy-mm-ddThh:mm:ss.mmm (no spaces)
            var convertDateStyle =
              mop.Type == MobileObjectType.Date || mop.Type == MobileObjectType.DateTime
              ? ", 126"
              : "";

            // Null keys become empty text, so a single null key does not turn the whole
            // concatenation into NULL.
            result.Append("ISNULL(CONVERT(" + castTarget + ", " + this.EscapeName(MetadataBinding.GetSqlPropertyName(mo.Name, mop.Name)) + convertDateStyle + "), '')");

            if (mop.Type == MobileObjectType.Text)
              result.Append(@", '&', '&&')");
          }
          break;

        case SqlSyntaxType.MySQL:
          foreach (MobileObjectProperty mop in mo.KeyProperties)
          {
            if (result.Length > 0)
              result.Append(", ");

            if (mop.Type == MobileObjectType.Text)
              result.Append(@"REPLACE(");

            result.Append("IFNULL(CONVERT(" + this.EscapeName(MetadataBinding.GetSqlPropertyName(mo.Name, mop.Name)) + ", CHAR), '')");

            if (mop.Type == MobileObjectType.Text)
              result.Append(@", '&', '&&')");
          }
          return $"CONCAT_WS('{KeyEscapedSeparator}', {result})";

        default:
          throw new NotImplementedException($"GetGeneratedAttributeForRowId. Unknown syntax: {this.SqlSyntax}");
      }
      return result.ToString();
    }

    /// <summary>
    /// Escape scheme shared by GetGeneratedAttributeForRowId and GetRowIdAsDataItemAsync:
    /// &amp;&amp; stands for a literal '&amp;', and &amp;+ separates keys.
    /// </summary>
    private const char KeyEscape = '&';
    private const char KeySeparator = '+';
    private const string KeyEscapedSeparator = "&+";

    /// <param name="fieldSqlNameForObjectId">This value will be null if rowid is not going to contain objectid, otherwise it contains a sql name of the column</param>
    /// <param name="fieldSqlNameForRowId">This value will be null if rowid is not requested, otherwise it contains a sql name of the column</param>
    private string GetFromPart(string objectName, string tabAlias, out string fieldSqlNameForObjectId, out string fieldSqlNameForRowId, Dictionary<string, string> propertyBinding = null)
    {
      var sb = new StringBuilder();
      fieldSqlNameForObjectId = null;
      fieldSqlNameForRowId = null;
      var isTable = false;
      bool isFunction = false;

      if (RegisteredViews?.TryGetValue(objectName, out var viewDefinition) == true)
      {
        // A registered view ends the source here: no sub-object union, no function arguments and
        // no lock hint.
        sb.Append("(").Append(viewDefinition).Append(")");
        if (tabAlias == null)
          tabAlias = objectName;
      }
      else
      {
        var mo = MetadataBinding.Metadata.GetObject(objectName).MobileObject;
        isFunction = mo.Type == "Function";
        if (!isFunction && mo.SubObjects.Count > 0)
        {
          string[] nazwyPolBazowe = this.GetSelectablePropertyNames(mo).ToArray();
          string[] nazwyPolSql = nazwyPolBazowe.Select(name => this.MetadataBinding.GetSqlPropertyName(objectName, name)).ToArray();

          // These names are reported to the caller so the outer select can read the union's
          // ObjectId and row id columns.
          fieldSqlNameForObjectId = GetUniqueName("ObjectId", nazwyPolSql);
          fieldSqlNameForRowId = GetUniqueName("Id", nazwyPolSql);

          sb.Append("(");

          int i = 0;

          //staraj się zapytać o te dane (może one nie być istotne, np. widok definiuje tylko właściwości tabeli podrzędnej)
          if (!mo.IsVirtual)
          {
            var tabAliasObj = GetTableAlias();
            var singleQueryStr = GetFieldListForSelect(mo, nazwyPolBazowe, nazwyPolSql, tabAliasObj, fieldSqlNameForObjectId, fieldSqlNameForRowId);
            if (singleQueryStr.Length > 0)
            {
              sb.Append("SELECT ").Append(singleQueryStr).Append(" FROM ");
              tabAliasObj = AppendTable(sb, objectName, tabAliasObj);
              var filterWhere = FilterBuilder(mo, Criteria, tabAliasObj);
              if (filterWhere.Length > 0)
                sb.Append(" WHERE ").Append(filterWhere);
              // i counts emitted branches, so UNION is written only between branches.
              i++;
            }
          }

          foreach (MobileSubObject so in mo.SubObjects)
          {
            // Criteria are pushed into each branch, so a property binding is needed only when
            // there is criteria. For nested sub-objects the outer binding is composed with this
            // sub-object's binding: outer Name→Title and sub-object Title→Caption give
            // Name→Caption, and names missing from either map are dropped.
            Dictionary<string, string> binding;
            if (Criteria == null)
            {
              binding = null;
            }
            else if (propertyBinding == null)
            {
              binding = so.PropertyBinding;
            }
            else
            {
              binding = new Dictionary<string, string>();
              foreach (var bKey in propertyBinding.Keys)
              {
                var bVal = propertyBinding[bKey];
                if (bVal != null && so.PropertyBinding.TryGetValue(bVal, out var soBindingValue))
                {
                  binding[bKey] = soBindingValue;
                }
              }
            }

            string tabAliasSObj = GetTableAlias();
            string fieldSqlNameForObjectIdInNested;
            string fieldSqlNameForRowIdInNested;
            // Recurses for the sub-object, which may itself be a union, and reads its ObjectId and
            // row id columns when it reports them.
            string dataFromN = GetFromPart(so.Object.Name, tabAliasSObj, out fieldSqlNameForObjectIdInNested, out fieldSqlNameForRowIdInNested, binding);
            if (dataFromN.Length > 0)
            {
              string stringQuery = GetFieldListForSelect(so.Object, nazwyPolBazowe, nazwyPolSql, tabAliasSObj, fieldSqlNameForObjectId, fieldSqlNameForRowId, fieldSqlNameForObjectIdInNested, fieldSqlNameForRowIdInNested, so.PropertyBinding);
              if (stringQuery.Length > 0)
              {
                // Union kwerendy pod obiekty
                if (i > 0)
                  sb.Append(" UNION ");

                sb.Append("SELECT ").Append(stringQuery).Append(" FROM ").Append(dataFromN);

                if (Criteria != null)
                {
                  var filterClone = Criteria.Clone();
                  // The clone is renamed to the sub-object's property names, so the shared
                  // Criteria keeps the main object's names.
                  filterClone.ReplacePropertyNames(binding);
                  var filterWhere = FilterBuilder(so.Object, filterClone, tabAliasSObj);
                  if (filterWhere.Length > 0)
                    sb.Append(" WHERE ").Append(filterWhere);
                }
                i++;
              }
            }
          }
          sb.Append(")");
        }  // subObjects
        else
        {
          // An object without a SQL name cannot be selected and throws.
          string sqlObjectName = MetadataBinding.GetSqlObjectName(objectName);
          if (sqlObjectName == null)
            throw new NullReferenceException("MetadataBinding.GetSqlObjectName $" + objectName + " is unknown");
          sb.Append(GenerateSqlSchemaTableName(sqlObjectName));
          // The lock hint is added only for objects of type Table.
          isTable = mo.Type == "Table"; // only tables support locks
        }
      } // no registerViews

      // A function source is followed by its argument list, taken from the main query's criteria.
      if (isFunction)
        AppendFunctionParameters(sb, _mq.ObjectName, ExtractFunctionGlobalParameters());

      if (tabAlias != null)
        sb.Append(" ").Append(EscapeName(tabAlias));

      if (isTable)
        AppendTableHint(sb);

      return sb.ToString();
    }

    /// <summary>
    /// Writes (arg1,arg2,...) with one argument per '@' property, in the order produced by
    /// ExtractFunctionParameters. Only Equal, Null and the two user-id operators can supply an
    /// argument; any other operator throws.
    /// </summary>
    private void AppendFunctionParameters(StringBuilder sb, string funcObjectName, List<FilterCondition> functionParameters)
    {
      sb.Append('(');
      bool fd = true;

      foreach (var fp in functionParameters)
      {
        if (fd)
          fd = false;
        else
          sb.Append(',');

        string value;
        switch (fp.Operator)
        {
          case FilterConditionOperator.Null:
            value = InsertParameter(funcObjectName, fp.PropertyName, null);
            break;
          case FilterConditionOperator.Equal:
            value = InsertSerializedParameter(funcObjectName, fp.PropertyName, fp.Values?.FirstOrDefault());
            break;
          case FilterConditionOperator.EqualUserId:
            value = InsertParameter(funcObjectName, fp.PropertyName, MetadataBinding.UserId);
            break;
          case FilterConditionOperator.EqualUserExternalId:
            value = InsertParameter(funcObjectName, fp.PropertyName, MetadataBinding.UserExternalId);
            break;
          default:
            throw MobileException.CreateError("Parameter " + fp.PropertyName + " can only be used with: '=', 'Null', 'EqualUserId', 'EqualUserExternalId'");
        }
        sb.Append(value);
      }

      sb.Append(')');
    }

    private void AppendTableHint(StringBuilder sb)
    {
      if (SqlSyntax == SqlSyntaxType.MicrosoftSQLServer && UseRowLock)
      {
        sb.Append(" WITH (ROWLOCK)");
      }
    }

    /// <summary>
    /// Column order is fixed: ObjectId, then row id, then data columns, and GetObjectId,
    /// GetRowIdAsInt32, GetRowIdAsDataItemAsync and FirstDataField rely on it. ObjectId is the
    /// nested column when reading from an inner source, otherwise the object's constant ObjectId.
    /// The row id is the nested column, the RowIdFieldName column, or the generated key string.
    /// </summary>
    private string GetFieldListForSelect(MobileObject mo, string[] nazwyPolBazowe, string[] nazwyPolSql, string tabAlias, string fieldSqlNameForObjectId, string fieldSqlNameForRowId, string nestedFieldSqlNameForObjectId = null, string nestedFieldSqlNameForRowId = null, Dictionary<string, string> propertyBinding = null)
    {
      var fields = new StringBuilder();
      if (fieldSqlNameForObjectId != null)
      {
        _returnsObjectId = true;
        if (nestedFieldSqlNameForObjectId != null) // TabObj(tObj).ObjectId
        {
          AppendField(fields, tabAlias, nestedFieldSqlNameForObjectId);
        }
        else // wywołanie stałej
        {
          if (mo.ObjectId == 0)
            throw new InvalidOperationException("Missing ObjectId for " + mo.Name);
          fields.Append(mo.ObjectId);
        }
        // An alias is written only when the source column name differs from the requested name.
        if (nestedFieldSqlNameForObjectId != fieldSqlNameForObjectId)
        {
          fields.Append(" AS ").Append(EscapeName(fieldSqlNameForObjectId));
        }
      }

      if (fieldSqlNameForRowId != null)
      {
        this.ReturnsRowId = true;
        if (fields.Length > 0)
          fields.Append(", ");
        if (nestedFieldSqlNameForRowId != null) // TabObj(tObj).Id
        {
          AppendField(fields, tabAlias, nestedFieldSqlNameForRowId);
          if (nestedFieldSqlNameForRowId != fieldSqlNameForRowId)
          {
            fields.Append(" AS ").Append(EscapeName(fieldSqlNameForRowId));
          }
        }
        else
        {
          if (this.RowIdFieldName != null)
          {
            AppendField(fields, tabAlias, this.RowIdFieldName);
          }
          else
          {
            fields.Append(GetGeneratedAttributeForRowId(mo));
          }
          if (this.RowIdFieldName != fieldSqlNameForRowId)
          {
            fields.Append(" AS ").Append(EscapeName(fieldSqlNameForRowId));
          }
        }
      }

      string result1 = GetMainFieldListForSelect(mo, nazwyPolBazowe, tabAlias, nazwyPolSql, propertyBinding);
      if (result1.Length > 0)
      {
        if (fields.Length > 0)
          fields.Append(", ");
        fields.Append(result1);
      }

      return fields.ToString();
    }

    /// <summary>
    /// Appends 1, 2, ... to the prefix until no column name matches, ignoring case. For example,
    /// with columns ID and Id1 the prefix Id yields Id2.
    /// </summary>
    private string GetUniqueName(string prefix, string[] nazwyPolSql)
    {
      var names = nazwyPolSql.Select(n => n.ToLower()).ToList();
      var counter = 0;
      String name;
      while (names.Contains((name = prefix + (counter > 0 ? counter.ToString() : "")).ToLower()))
      {
        counter++;
      }

      return name;
    }

    /// <param name="nazwyPolSql">This value may be null, in which case sql alias can be omitted</param>
    public string GetMainFieldListForSelect(MobileObject mo, string[] nazwyPolBazowe, string tabAlias, string[] nazwyPolSql = null, Dictionary<string, string> propertyBinding = null)
    {
      var fields = new StringBuilder();

      for (int i = 0; i < nazwyPolBazowe.Length; i++)
      {
        if (fields.Length > 0)
          fields.Append(", ");

        string sourceFieldName = nazwyPolBazowe[i];
        string destinationFieldName;
        if (propertyBinding == null)
          destinationFieldName = sourceFieldName;
        else
          propertyBinding.TryGetValue(sourceFieldName, out destinationFieldName);

        // tworzymy nazwę właściwości
        MobileObjectProperty prop = null;
        if (destinationFieldName != null)
        {
          prop = mo.GetProperty(destinationFieldName);
        }

        string nazwaSql = null;
        if (prop != null)
        {
          nazwaSql = MetadataBinding.GetSqlPropertyName(mo.Name, prop.Name);

          // field
          AppendField(fields, tabAlias, nazwaSql);
        }
        else
        {
          fields.Append("NULL");
        }

        // sql alias
        if (nazwyPolSql != null && nazwaSql != nazwyPolSql[i])
        {
          fields.Append(" AS ").Append(EscapeName(nazwyPolSql[i]));
        }
      }
      return fields.ToString();
    }

    /// <summary>
    /// Reads the row id as an int from column 1 when an ObjectId column precedes it, otherwise from
    /// column 0. Returns 0 when no row id was selected.
    /// </summary>
    public int GetRowIdAsInt32(DbDataReader dr)
    {
      if (!this.ReturnsRowId)
        return 0;
      int index = 0;
      if (_returnsObjectId)
        index++;
      return dr.GetInt32(index);
    }

    /// <summary>
    /// Rebuilds a keyed DataItem from the generated row id string. &amp;&amp; yields '&amp;',
    /// &amp;+ ends one key value and moves to the next key property, any other escape throws, and
    /// the remaining text goes to the last key. Example: a&amp;&amp;b&amp;+5 sets the first key to
    /// a&amp;b and the second to 5.
    /// </summary>
    public async Task<DataItem> GetRowIdAsDataItemAsync(DbDataReader dr)
    {
      var mo = GetMobileObject(dr);
      var di = await mo.CreateDataItemAsync().ConfigureAwait(false);

      var index = 0;
      if (_returnsObjectId)
        index++;
      string serializedRowId = dr.GetString(index);

      var keyNames = mo.KeyProperties.Select(p => p.Name).ToArray();
      index = 0;

      var sb = new StringBuilder(serializedRowId.Length);
      var wasEscape = false;
      // wasEscape remembers a pending '&', so the next character decides what it means.
      foreach (char c in serializedRowId)
      {
        if (wasEscape)
        {
          switch (c)
          {
            case KeyEscape:
              sb.Append(c);
              break;
            case KeySeparator:
              await di[keyNames[index], false].SetValueAsync(sb.ToString()).ConfigureAwait(false);
              index++;
              sb.Clear();
              break;
            default:
              throw new InvalidOperationException($"Unknown character '{c}' in GetRowIdAsDataItem");
          }

          wasEscape = false;
        }
        else if (c == KeyEscape)
        {
          wasEscape = true;
        }
        else
        {
          sb.Append(c);
        }
      }

      // The text after the last separator is the last key's value.
      await di[keyNames[index], false].SetValueAsync(sb.ToString()).ConfigureAwait(false);
      return di;
    }

    /// <summary>
    /// ObjectId from column 0 when the select emitted one, otherwise the queried object's own id.
    /// </summary>
    public int GetObjectId(DbDataReader dr)
    {
      if (this._returnsObjectId)
        return dr.GetInt32(0);
      return MetadataBinding.Metadata.GetObject(_mq.ObjectName).Id;
    }

    /// <summary>
    /// The object each row belongs to: taken from the row's ObjectId for unions, otherwise the
    /// query's final object.
    /// </summary>
    public MobileObject GetMobileObject(DbDataReader dr)
    {
      if (_returnsObjectId)
      {
        int objectId = GetObjectId(dr);
        return MetadataBinding.Metadata.GetObject(objectId).MobileObject;
      }
      else
        return MetadataBinding.Metadata.GetObject(_mq.FinalObjectName).MobileObject;
    }

    /// <summary>
    /// Index of the first data column, skipping whichever of the ObjectId and row id columns were
    /// emitted: 0, 1 or 2.
    /// </summary>
    public int FirstDataField
    {
      get
      {
        int rindex = 0;
        if (_returnsObjectId)
          rindex++;
        if (ReturnsRowId)
          rindex++;
        return rindex;
      }
    }

    /// <summary>
    /// Optional list of integer row ids that restricts the query; GetWherePartAsync writes it as an
    /// IN list.
    /// </summary>
    public List<int> RowIdAsInt32Filter { get; set; }

    private bool _isCriteriaValid;
    private Filter _criteria;
    /// <summary>
    /// Lazily ANDs the query's criteria with the continuation criteria, then extracts the function
    /// parameters, which stores a clone back through the setter. The setter marks the value valid,
    /// so an assigned filter is used as given until SetContinuationCriteria invalidates it.
    /// </summary>
    public Filter Criteria
    {
      get
      {
        if (!_isCriteriaValid)
        {
          _criteria = Filter.Combine(FilterType.And, _mq?.Criteria, _continuationCriteria);
          _isCriteriaValid = true;
          ExtractFunctionGlobalParameters();
        }
        return _criteria;
      }
      set
      {
        _criteria = value;
        _isCriteriaValid = true;
      }
    }

    /// <summary>
    /// Forces both Criteria and the function parameters to be recomputed on next use.
    /// </summary>
    private void InvalidateCriteria()
    {
      _isCriteriaValid = false;
      _functionParameters = null;
    }

    private List<FilterCondition> _functionParameters;

    /// <summary>
    /// Caches and returns the argument conditions of a function query. The list is empty for
    /// non-function objects or when there is no criteria. The criteria is cloned and stored back
    /// before extraction, so the MobileQuery's own filter keeps its conditions.
    /// </summary>
    public List<FilterCondition> ExtractFunctionGlobalParameters()
    {
      if (_functionParameters == null)
      {
        _functionParameters = new List<FilterCondition>();

        if (_mq == null)
          return _functionParameters;

        var obj = MetadataBinding.Metadata.GetObject(_mq.ObjectName)?.MobileObject;
        if (obj?.Type != "Function")
          return _functionParameters;

        var criteria = Criteria;
        if (criteria == null)
          return _functionParameters;

        Criteria = criteria = criteria.Clone();
        ExtractFunctionParameters(_functionParameters, obj, criteria);
      }

      return _functionParameters;
    }

    /// <summary>
    /// Per-object variant for join subqueries: null for non-function objects, an empty list for
    /// null criteria, and never cached.
    /// </summary>
    public List<FilterCondition> ExtractFunctionParameters(string objectName, Filter criteria)
    {
      var obj = MetadataBinding.Metadata.GetObject(objectName)?.MobileObject;

      if (obj?.Type != "Function")
        return null;

      var functionParameters = new List<FilterCondition>();

      if (criteria == null)
        return functionParameters;

      ExtractFunctionParameters(functionParameters, obj, criteria);

      return functionParameters;
    }

    /// <summary>
    /// For each property whose name starts with '@', takes its first condition from the criteria,
    /// or a placeholder with a null value when there is none. Further conditions on the same
    /// parameter are also extracted and must repeat the first one's operator and values; otherwise
    /// it throws.
    /// </summary>
    private static void ExtractFunctionParameters(List<FilterCondition> functionParameters, MobileObject obj, Filter criteria)
    {
      var functionParameterProperties = obj.Properties.Where(p => p.Name.StartsWith("@"));
      foreach (var param in functionParameterProperties)
      {
        var funcParam = criteria.ExtractCondition(param.Name);
        functionParameters.Add(funcParam ?? new FilterCondition(param.Name, (string)null));
        if (funcParam != null)
        {
          while (true)
          {
            var cond = criteria.ExtractCondition(param.Name);
            if (cond == null)
              break;

            if (funcParam.Operator != cond.Operator)
              throw new InvalidOperationException("Parameter " + param.Name + " has different operators");

            if (!funcParam.Values.ArraysEqual(cond.Values))
              throw new InvalidOperationException("Parameter " + param.Name + " has different operators");
          }
        }
      }
    }

    /// <summary>
    /// Joins schema and table, omitting the schema when it is empty or equals the default. A part
    /// containing '.', '[' or ']' is bracketed. Example: schema sales and table a.b give
    /// sales.[a.b].
    /// </summary>
    public static string GenerateObjectName(string schemaName, string tableName, string defaultSchemaName = null)
    {
      var result = new StringBuilder();
      if (!string.IsNullOrEmpty(schemaName) && schemaName != defaultSchemaName)
      {
        result.Append(EscapeObjectName(schemaName)).Append('.');
      }
      result.Append(EscapeObjectName(tableName));

      return result.ToString();
    }

    /// <summary>
    /// Bracketing doubles each ']' inside the name, so x]y becomes [x]]y]; UnescapeObjectName
    /// reverses this for a fully bracketed part.
    /// </summary>
    private static string EscapeObjectName(string n) => n.Contains('.') || n.Contains('[') || n.Contains(']') ? new StringBuilder().Append('[').Append(n).Replace("]", "]]").Append(']').ToString() : n;
    private static string UnescapeObjectName(string n) => n.StartsWith("[") && n.EndsWith("]") ? n.Substring(1, n.Length - 2).Replace("]]", "]") : n;

    /// <summary>
    /// Splits a possibly bracketed dotted name at dots outside brackets, unbrackets each part and
    /// re-quotes it for the dialect. Example with MySQL: [a.b].c becomes `a.b`.`c`. Without
    /// brackets, every dot separates parts.
    /// </summary>
    public string GenerateSqlSchemaTableName(string name)
    {
      if (name.Contains('['))
      {
        var result = new StringBuilder(name.Length);
        bool isInsideBrackets = false;
        int curNameStart = 0;
        for (var i = 0; i < name.Length; i++)
        {
          var ch = name[i];
          switch (ch)
          {
            case '[':
              if (!isInsideBrackets)
                isInsideBrackets = true;
              break;
            case ']':
              // ']' flips the state instead of closing it, so an escaped ]] inside a bracketed
              // part leaves the part open.
              isInsideBrackets = !isInsideBrackets;
              break;
            case '.':
              if (!isInsideBrackets)
              {
                var curName = name.Substring(curNameStart, i - curNameStart);
                var originalName = UnescapeObjectName(curName);
                result.Append(EscapeSqlName(originalName)).Append('.');
                curNameStart = i + 1;
              }
              break;
          }
        }

        {
          var curName = name.Substring(curNameStart);
          var originalName = UnescapeObjectName(curName);
          result.Append(EscapeSqlName(originalName));
        }
        return result.ToString();
      }
      else
      {
        // Example: dbo.Items becomes [dbo].[Items] on MicrosoftSQLServer.
        return string.Join(".", name.Split('.').Select(EscapeSqlName));
      }
    }

    /// <summary>
    /// Quotes a name unless it already starts with the dialect's opening quote, so names that are
    /// already quoted pass through unchanged.
    /// </summary>
    private string EscapeSqlName(string n)
    {
      switch (SqlSyntax)
      {
        case SqlSyntaxType.MySQL:
          if (!n.StartsWith("`"))
            n = EscapeName(n);
          break;
        case SqlSyntaxType.PostgreSQL:
          if (!n.StartsWith("\""))
            n = EscapeName(n);
          break;
        default:
          if (!n.StartsWith("["))
            n = EscapeName(n);
          break;
      }

      return n;
    }

    private string EscapeName(string n)
    {
      return EscapeName(SqlSyntax, n);
    }

    /// <summary>
    /// Wraps a name in the dialect's quote characters, doubling any closing quote inside it: a`b
    /// becomes `a``b` on MySQL, a"b becomes "a""b" on PostgreSQL, and a]b becomes [a]]b] otherwise.
    /// </summary>
    public static string EscapeName(SqlSyntaxType st, string n)
    {
      switch (st)
      {
        case SqlSyntaxType.MySQL:
          // https://dev.mysql.com/doc/refman/8.0/en/identifiers.html
          return "`" + n.Replace("`", "``") + "`";
        case SqlSyntaxType.PostgreSQL:
          // https://www.postgresql.org/docs/8.1/sql-syntax-lexical.html#SQL-SYNTAX-IDENTIFIERS
          return "\"" + n.Replace("\"", "\"\"") + "\"";
        default:
          return "[" + n.Replace("]", "]]") + "]";
      }
    }

    /// <summary>
    /// Returning the written row is supported only for MicrosoftSQLServer (OUTPUT) and PostgreSQL
    /// (RETURNING); other dialects read false whatever flag is stored.
    /// </summary>
    public bool InsertReturnsData
    {
      get => _insertReturnsData && (SqlSyntax == SqlSyntaxType.MicrosoftSQLServer || SqlSyntax == SqlSyntaxType.PostgreSQL);
      set => _insertReturnsData = value;
    }

    public bool UpdateReturnsData
    {
      get => _updateReturnsData && (SqlSyntax == SqlSyntaxType.MicrosoftSQLServer || SqlSyntax == SqlSyntaxType.PostgreSQL);
      set => _updateReturnsData = value;
    }

    /// <summary>
    /// QuickFindCriteria and Parameters are applied to the query's criteria and to the details join
    /// criteria before they are rendered.
    /// </summary>
    public string QuickFindCriteria { get; set; }

    public Dictionary<string, string> Parameters { get; set; }

    /// <summary>
    /// Explicit external constraints win. Otherwise an integer property with a default value gets
    /// default(value), for example default(0), and everything else gets null.
    /// </summary>
    public string GetSqlTypeConstraints(MobileObjectProperty prop)
    {
      if (prop.ExternalTypeConstraints != null)
      {
        return prop.ExternalTypeConstraints;
      }
      else if (prop.DefaultValueSource != DefaultValueSource.None && prop.DefaultValue != null && prop.IsIntegerNumber)
      {
        return string.Format("default({0})", prop.DefaultValue);
      }
      return null;
    }

    public string GetSqlType(MobileObjectProperty mop)
    {
      string typeDef = null;
      if (this.SqlSyntax == SqlSyntaxType.MicrosoftSQLServer)
      {
        switch (mop.Type)
        {
          case MobileObjectType.Text:
            string collation;
            string len;
            if (mop.TypeInfoAsText.IsAnsiString)
            {
              // trzeba by określić dokładynie, patrz: http://msdn.microsoft.com/pl-pl/library/ms176089(v=sql.110).aspx
              // wymagane dla bazy danych na linux, których baza jest 1250
              collation = String.Empty;
              len = ((mop.TypeInfoAsText.MaximumLength == int.MaxValue || mop.TypeInfoAsText.MaximumLength > 8000) ? "max" : mop.TypeInfoAsText.MaximumLength.ToString());
            }
            else
            {
              // 8000 chars = 16kB inline data storage
              // 4000 chars = 8kB inline data storage (left is stored as overflow)
              // https://technet.microsoft.com/en-us/library/ms176089(v=sql.110).aspx
              collation = "n";
              len = ((mop.TypeInfoAsText.MaximumLength == int.MaxValue || mop.TypeInfoAsText.MaximumLength > 4000) ? "max" : mop.TypeInfoAsText.MaximumLength.ToString());
            }
            typeDef = collation + "varchar(" + len + ")";
            if (!string.IsNullOrEmpty(mop.TypeInfoAsText.Collation))
            {
              typeDef += " collate " + mop.TypeInfoAsText.Collation;
            }
            break;
          case MobileObjectType.Binary:
            {
              // Binary follows the same 8000 limit: larger or unlimited lengths give
              // varbinary(max).
              var len3 = mop.TypeInfoAsBinary.MaximumLength == int.MaxValue || mop.TypeInfoAsBinary.MaximumLength > 8000
                ? "max"
                : mop.TypeInfoAsBinary.MaximumLength.ToString();
              typeDef = "varbinary(" + len3 + ")";
            }
            break;
          case MobileObjectType.Guid: typeDef = "uniqueidentifier"; break;
          case MobileObjectType.Integer: typeDef = "int"; break;
          case MobileObjectType.LongInteger: typeDef = "bigint"; break;
          case MobileObjectType.DateTime: typeDef = "datetime"; break;
          case MobileObjectType.Date: typeDef = "date"; break;
          case MobileObjectType.Time: typeDef = "time"; break;
          case MobileObjectType.Decimal:
            {
              var prop = mop.TypeInfoAsDecimal;
              // Precision and scale are emitted only when both are bounded; otherwise the type is
              // plain decimal.
              if (prop.MaximumNumberOfDigits < int.MaxValue && prop.DecimalPlaces < int.MaxValue)
                typeDef = $"decimal({prop.MaximumNumberOfDigits},{prop.DecimalPlaces})";
              else
                typeDef = "decimal";
            }
            break;
          case MobileObjectType.Boolean: typeDef = "bit"; break;
          case MobileObjectType.Double: typeDef = "float"; break;
        }
      }
      if (typeDef != null)
      {
        if (mop.IsRequired)
          typeDef += " not null";
      }

      return typeDef;
    }
  }
}
