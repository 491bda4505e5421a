/*
 * Serves paged item queries from the local SQLite cache and maps logical object and property names
 * to the numbered table and column names used in SQL. GetDataAsync logs the request, holds a
 * database read lock for its whole run, then takes one of two paths. Pending local changes get a
 * hand-built SQL string. Every other object goes through SqlBuilder with a MetadataBinding, an
 * optional total count, optional LIMIT/OFFSET paging and a second pass that expands union rows.
 * The finally block logs the outcome only when no exception cleared the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Database;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.Counters;
using Evdanex.AppStudio.Threading;
using NLog;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Data;

namespace Evdanex.AppStudio.Runtime
{
  /// <exclude/>
  public partial class LocalCache : IDataCache, IDataFactory
  {

    public async Task<GetDataResult> GetDataAsync(GetDataRequest request, string continuationToken, bool allowImport)
    {
      // The returned id ties this request to the result or error written to the log in the catch
      // and finally blocks.
      long? requestId = ApplicationService.WriteDataRequestToLog("OFFLINE", request, continuationToken);
      GetDataResult result = new GetDataResult();
      try
      {
        // The read lock is taken before any early return, so even an empty or skipped request
        // waits for writers to release the database.
        using (Log.EnterMethod("GetDataAsync"))
        using (await DatabaseSynchronizer.CreateReadLockAsync("GetData").ConfigureAwait(false))
        {
          // A request for zero items returns the empty result, which the finally block still logs
          // as a success.
          if (request.Count == 0)
            return result;

          var queryObjectName = request.Query.ObjectName;
          TimeCounter.MarkProfiler("GetData: {0}", queryObjectName);

          if (_service.IsBrowser)
            throw MobileException.CreateError("Unknown object in Browser: " + queryObjectName);

          var queryObjectInfo = Metadata.GetObject(queryObjectName);
          // With no local database, every object yields an empty result rather than an error.
          if (DatabaseExists == false)
            return result;

          if (queryObjectInfo.MobileObject.Type == "Function")
            return result;

          // The continuation token is the row offset as text; for example, token "40" with a limit
          // of 20 reads rows 41 to 60.
          var limit = request.CalculateLimit();
          var offset = 0;
          if (continuationToken != null)
            offset = int.Parse(continuationToken);

          var dblck = await DatabaseSynchronizer.GetConnectionAsync().ConfigureAwait(false);
          using (var totalTimeCounter = new TimeCounter("GetData"))
          {
            if (queryObjectInfo.MobileObject.SystemName == MobileSystemObjectName.LocalChange)
            {
              // This is not standard command query like others. It needs to return all items which were not synchronized.
              // It firstly check if it is SetValue change, than applies global filter which is set in LocalChange execution steps. 
              // Finally it checks for Call object (calls contains change of many items) and returns those Changes which reference calls but not data items.
              var objCallId = MobileHost.Application.GetObject(MobileSystemObjectName.Call, false).ObjectId;
              // The selected columns are Id, ObjectId, sync state, name and sync message, one row
              // per change joined to its data item.
              var sb = new StringBuilder("SELECT [DataItems].[Id],[DataItems].[ObjectId],[Changes].[SynchronizationState],[DataItems].[Name],[Changes].[SynchronizationMessage]");
              sb.Append(" FROM [Changes] JOIN [DataItems] ON [DataItems].[Id] = [Changes].[ItemId]");
              // AND binds tighter than OR, so a row passes if it is not a call item, or if it is a
              // call item with ClientVersion other than -1 whose id is not a system call tied to a
              // changed non-call item. The three closing parentheses end both subselects and this
              // outer group.
              sb.Append(" WHERE ([DataItems].[ObjectId]<>").Append(objCallId).Append(" OR [DataItems].[ObjectId]=").Append(objCallId).Append(" AND [Changes].[ClientVersion]<>-1");
              sb.Append(" AND [DataItems].[Id] NOT IN").Append("(SELECT [SystemCalls].[Id] FROM [SystemCalls] WHERE [SystemCalls].[ItemId] IN")
                  .Append("(SELECT [Changes2].[ItemId] FROM [Changes] [Changes2] JOIN [DataItems] [DataItems2] ON [DataItems2].[Id] = [Changes2].[ItemId] WHERE [DataItems2].[ObjectId]<>")
                  .Append(objCallId).Append(")").Append(")").Append(")");
              if (request.Query.Criteria != null)
              {
                // Only the first condition is read, and it is honoured only as
                // "SynchronizationState not equal"; any other criteria are ignored on this path.
                var condition = request.Query.Criteria.Conditions.First();
                if (condition.PropertyName == "SynchronizationState" && condition.Operator == FilterConditionOperator.NotEqual)
                {
                  var state = int.Parse(condition.Values[0]);
                  sb.Append(" AND [Changes].[SynchronizationState]<>").Append(state);
                }
              }

              // The count query wraps the SQL before LIMIT is appended, so it counts every
              // matching change, not just one page.
              var countSql = "SELECT COUNT(*) FROM (" + sb + ")";
              if (limit != null)
                sb.Append(" LIMIT ").Append(limit.Value).Append(" OFFSET ").Append(offset);

              // If the connection is not open, the result stays empty and no count is taken.
              if (dblck.IsOpened)
              {
                using (var cmd = dblck.CreateCommand())
                {
                  cmd.CommandText = sb.ToString();
                  // Each reader row becomes a DataItem; the loop returns the token for the next
                  // page.
                  result.ContinuationToken = await GetData_MainLoopAsync(request, result.Items, cmd, offset, totalTimeCounter, 
                    async r => await DataItem.CreateAsync(r, MobileHost));
                }
                // The total is counted only on the first page, as for the standard query below.
                if (request.Type.HasFlag(GetDataRequestType.TotalCount) && continuationToken == null)
                  using (var cmd = dblck.CreateCommand())
                  {
                    cmd.CommandText = countSql;
                    result.TotalCount = Convert.ToInt32(cmd.ExecuteScalar());
                  }
              }
            }
            else
            {
              // Standard command query.
              var dq = await request.Query.GetPreparedQueryAsync(MobileHost, request.Filter).ConfigureAwait(false);
              var mb = new MetadataBinding(Metadata, MobileHost);

              // The total is counted only on the first page; later pages report -1.
              if (request.Type.HasFlag(GetDataRequestType.TotalCount) && continuationToken == null)
              {
                // A separate builder switched to count mode keeps paging and field selection out
                // of the count query.
                var totalCountQueryBuilder = SqlBuilder.Create(
                  SqlBuilder.SqlSyntaxType.SQLite, dq, mb, () => new SQLiteParameter());
                totalCountQueryBuilder.QuickFindCriteria = request.QuickFindCriteria;
                totalCountQueryBuilder.Parameters = request.Parameters;
                totalCountQueryBuilder.RowIdFieldName = "Id";
                totalCountQueryBuilder.SwitchToCount();

                using (var cmd = dblck.CreateCommand())
                {
                  await totalCountQueryBuilder.ConfigureCommandAsync(cmd).ConfigureAwait(false);

                  result.TotalCount = Convert.ToInt32(cmd.ExecuteScalar());
                }
              }
              else
              {
                result.TotalCount = -1;
              }

              // A page size of zero asks for the count alone, so no rows are read.
              if (request.PageMaxCount == 0)
                return result;

              var queryBuilder = SqlBuilder.Create(
                SqlBuilder.SqlSyntaxType.SQLite, dq, mb, () => new SQLiteParameter());
              queryBuilder.QuickFindCriteria = request.QuickFindCriteria;
              queryBuilder.Parameters = request.Parameters;
              queryBuilder.RowIdFieldName = "Id";
              queryBuilder.Limit = limit;
              queryBuilder.Offset = offset;

              // For local files, only items with a file reference whose id appears in FileCopies
              // are returned.
              if (queryObjectInfo.MobileObject.SystemName == MobileSystemObjectName.LocalFile)
                queryBuilder.SqlCriteria = "[Id] in (select distinct [FileReferences].[ItemId] " +
                                    "from [FileReferences] " +
                                    "where [FileReferences].[Id] in " +
                                    "(select [FileCopies].[Id] " +
                                    "from [FileCopies]))";

              // We need to set it here, so that QuickFindCriteria will be applied
              if (queryBuilder.SelectedFields == null)
              {
                // Only persistent properties are selected, because GetSqlPropertyName rejects
                // non-persistent ones.
                queryBuilder.SelectedFields = queryObjectInfo.MobileObject
                  .Properties.Where(p => p.IsPersistent).Select(p => p.Name).ToArray();
              }

              if (dblck.IsOpened)
              {
                var mapFilter = new Dictionary<string, List<int>>();
                Dictionary<int, string> indexToName = null;

                using (var cmd = dblck.CreateCommand())
                {
                  await queryBuilder.ConfigureCommandAsync(cmd).ConfigureAwait(false);

                  indexToName = new Dictionary<int, string>();
                  // Every row of this command shares one indexToName dictionary, and each row is
                  // read with its integer row id.
                  result.ContinuationToken = await GetData_MainLoopAsync(request, result.Items, cmd, offset, totalTimeCounter, 
                    r => GetData_ReadFromDataReaderAsync(allowImport, dq, queryBuilder, indexToName, r, queryBuilder.GetRowIdAsInt32(r))).ConfigureAwait(false);
                }

                // Union queries can return rows with only an id; these are loaded again per object
                // name and put back in place.
                if (queryBuilder.ReturnsRowIdForUnion && result.Items.Count > 0)
                {
                  var rowIdToItem = new Dictionary<int, DataItem>();

                  foreach (var objName in mapFilter.Keys)
                  {
                    var filter = mapFilter[objName];
                    var unionQuery = new MobileQuery
                    {
                      ObjectName = objName
                    };

                    var queryBuilder2 = SqlBuilder.Create(SqlBuilder.SqlSyntaxType.SQLite, unionQuery, mb, () => new SQLiteParameter());
                    queryBuilder2.QuickFindCriteria = request.QuickFindCriteria;
                    queryBuilder2.Parameters = request.Parameters;
                    queryBuilder2.RowIdFieldName = "Id";
                    // Each per-object query is limited to the ids gathered for that object, so it
                    // returns at most one row per id.
                    queryBuilder2.Limit = filter.Count;
                    queryBuilder2.RowIdAsInt32Filter = filter;

                    // We need to set it here, so that QuickFindCriteria will be applied
                    if (queryBuilder2.SelectedFields == null)
                    {
                      queryBuilder2.SelectedFields = MobileHost.Application.GetObject(objName).Properties
                        .Where(p => p.IsPersistent).Select(p => p.Name).ToArray();
                    }
                    var indexToName2 = new Dictionary<int, string>();
                    using (var cmd = dblck.CreateCommand())
                    {
                      await queryBuilder2.ConfigureCommandAsync(cmd).ConfigureAwait(false);

                      totalTimeCounter.Mark("BeforeExecuteReader");
                      using (var dataReader = cmd.ExecuteReader())
                      {
                        while (dataReader.Read())
                        {
                          totalTimeCounter.Mark("ExecuteReader");
                          int rowId = queryBuilder2.GetRowIdAsInt32(dataReader);

                          rowIdToItem[rowId] = await GetData_ReadFromDataReaderAsync(allowImport, unionQuery, queryBuilder2, indexToName2, dataReader, rowId).ConfigureAwait(false);
                        }
                      }
                    }
                  }

                  // We need to preserve the original order from the first query.
                  for (var i = 0; i < result.Items.Count; ++i)
                  {
                    var item = result.Items[i];
                    // An item with no object name is a placeholder from the union query, so it is
                    // swapped for the fully loaded item with the same id.
                    if (item.ObjectName == null)
                    {
                      rowIdToItem.TryGetValue(item.Id, out var targetItem);
                      // If no item was loaded for the id, TryGetValue leaves null, and the
                      // RemoveAll below drops that slot along with any still nameless item.
                      result.Items[i] = targetItem;
                    }
                  }
                }

                // And remove records which could not be expanded
                result.Items.RemoveAll(di => di?.ObjectName == null);
              }
            }
          }

          TimeCounter.MarkProfiler("GetData-Result: {0}, Count: {1}", queryObjectName, result.Items.Count);

          // The refresh runs detached and is not awaited, so callers get the cached values while
          // server updates arrive later.
          if (MobileHost.ApplicationService.IsOnlineAndStableLogOnState)
            foreach (var item in result.Items)
            {
              var diLocal = item; // lambda capture closure variable
              SmartDispatcher.RunDetachedTask(() => diLocal.RefreshFromServerAsync());
            }

          return result;
        }
      }
      catch (Exception ex)
      {
        // The error is logged here, and clearing the result stops the finally block from also
        // logging a success; throw keeps the original stack.
        ApplicationService.WriteDataRequestResultToLog(requestId, null, ex.Message);
        result = null;
        throw;
      }
      finally
      {
        if (result != null) ApplicationService.WriteDataRequestResultToLog(requestId, result);
      }
    }
  }

  /// <summary>
  /// Translates object and property names for SqlBuilder. For example, an object with Id 12 becomes
  /// table "Object12" and its property with Id 5 becomes column "p5".
  /// </summary>
  internal class MetadataBinding : SqlBuilder.IMetadataBinding
  {
    public Metadata Metadata { get; }

    public MobileHost MobileHost { get; }

    public MetadataBinding(Metadata metadata, MobileHost mh)
    {
      Metadata = metadata;
      // Database names are on by default; with this flag false, both name methods return their
      // input unchanged and skip all lookups.
      UseDatabaseNames = true;
      MobileHost = mh;
    }

    public string GetSqlObjectName(string objectName)
    {
      if (UseDatabaseNames == false)
        return objectName;

      Metadata.Object objectInfo = Metadata.GetObject(objectName);
      if (objectInfo == null)
        throw MobileException.CreateError("Object " + objectName + " not found.");

      return "Object" + objectInfo.Id.ToString();
    }

    public string GetSqlPropertyName(string objectName, string propertyName, bool allowNotPersistent = false)
    {
      if (UseDatabaseNames == false)
        return propertyName;

      Metadata.Object objectInfo = Metadata.GetObject(objectName);
      if (objectInfo == null)
        throw MobileException.CreateError("Object " + objectName + " not found.");

      Metadata.Property propertyInfo = objectInfo.GetProperty(propertyName);
      if (propertyInfo == null)
        throw MobileException.CreateError("Property " + objectName + "." + propertyName + " not found.");

      // Non-persistent properties have no column, so they are refused unless the caller passes
      // allowNotPersistent.
      if (!allowNotPersistent && !propertyInfo.MobileObjectProperty.IsPersistent)
        throw MobileException.CreateError("Property " + objectName + "." + propertyName + " is not persistent and can't be used in SQL.");

      return "p" + propertyInfo.Id.ToString();
    }

    public object GetParameterValue(MobileObjectProperty mop, string value)
    {
      // The string is first parsed into the property's logical value, then converted to the form
      // stored in the database.
      var logicalValue = mop.DeserializeValue(value);
      return mop.ConvertToStorageValue(logicalValue);
    }

    /// <summary>
    /// This is null when no user is signed in.
    /// </summary>
    public object UserId => MobileHost.CurrentUser?.Name;

    public object UserExternalId => MobileHost.CurrentUser?.ExternalName;

    /// <summary>
    /// Switches between SQL field names and SQL column names.
    /// </summary>
    public bool UseDatabaseNames { get; set; }
  }
}
