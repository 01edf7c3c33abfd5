/*
 * Reads, saves, deletes, enables and disables dataview records through one ISqlSugarClient.
 * Queries decrypt the incoming condition and order strings, parse them, and hand them to a
 * DVQueryable. Saves and deletes run in private "NoTransaction" cores, which the public methods
 * wrap in BeginTran, CommitTran and RollbackTran on the same client, so recursive sub-view saves
 * and cascade deletes share that transaction. Key lookups go through GetMapValue, which accepts
 * either spelling of a field name, and a key of "0" counts as no key, which marks a record as an
 * insert. Filters resolved from the Furion service container run before and after saves and
 * deletes and are awaited synchronously.
 */
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using CALNELIA.AppCore.Dataview.Conditions;
using CALNELIA.AppCore.Dataview.Exceptions;
using CALNELIA.AppCore.Dataview.Extras;
using CALNELIA.AppCore.Dataview.Mappers;
using CALNELIA.AppCore.Dataview.Tools;
using CALNELIA.AppCore.Dataview.Vos;
using Furion.ClayObject;
using Furion.FriendlyException;
using Mapster;
using CALNELIA.AppCore.Support;
using Newtonsoft.Json;
using SqlSugar;

namespace CALNELIA.AppCore.Dataview;

public class DataviewService
{
    /// <summary>
    /// Every query, command and transaction in the class goes through this client, so a transaction
    /// opened by a public method also covers the nested deletes and saves it triggers.
    /// </summary>
    protected readonly ISqlSugarClient SugarClient;

    public DataviewService(ISqlSugarClient dbClient)
    {
        SugarClient = dbClient;
    }

    /// <summary>
    /// Returns a new DVQueryable on each call, with null as the third argument, so conditions set
    /// by one caller never leak into another query.
    /// </summary>
    public DVQueryable Queryable(Type dvType)
    {
        return new DVQueryable(SugarClient, dvType, null);
    }
    public DVQueryable Queryable<TDv>() where TDv : class ,new()
    {
        return Queryable(typeof(TDv));
    }

    /// <summary>
    /// 分页查询
    /// </summary>
    /// <param name="listVo"></param>
    /// <param name="totalRecCount"></param>
    /// <typeparam name="TDv"></typeparam>
    /// <returns></returns>
    /// <exception cref="DVParseException"></exception>
    public List<TDv> TurnPageList<TDv>(QueryPageListVO listVo, ref int totalRecCount) where TDv : class ,new()
    {
        // Conditions and OrderByConditions arrive encrypted and are decrypted first; if either
        // decrypts to null or empty, that part is skipped and the query runs without a filter or
        // ordering.
        var dv = Queryable<TDv>();

        var conditionStr = MkDataSafety.DecryptData(listVo.Conditions);
        var orderByConditionStr = MkDataSafety.DecryptData(listVo.OrderByConditions);

        if (!string.IsNullOrEmpty(conditionStr))
        {
            dv.SetWhere(QueryConditionGroup.Parse(conditionStr));
        }

        if (!string.IsNullOrEmpty(orderByConditionStr))
        {
            dv.SetOrderBy(OrderByCondition.Parse(orderByConditionStr));
        }


        // Paging is set before PageList runs, and PageList writes the total match count back
        // through the ref parameter, which the caller's variable then holds.
        dv.Paging(listVo.PageNum, listVo.PageRecCount);
        
        var pageResult = dv.PageList<TDv>(ref totalRecCount);

        return pageResult;
    }

    /// <summary>
    /// 分页查询
    /// </summary>
    /// <param name="listVo"></param>
    /// <typeparam name="TDv"></typeparam>
    /// <returns></returns>
    /// <exception cref="DVParseException"></exception>
    public (int totalRecCount, List<TDv> recordList) TurnPageList<TDv>(QueryPageListVO listVo) where TDv : class ,new()
    {
        // Starts the count at 0 and passes it by ref to the other overload, then returns it paired
        // with the page so callers need no ref variable.
        var totalRecCount = 0;

        var recordList = TurnPageList<TDv>(listVo, ref totalRecCount);
        
        return (totalRecCount, recordList);
    }

    /// <summary>
    /// 列表查询
    /// </summary>
    /// <param name="listVo"></param>
    /// <typeparam name="TDv"></typeparam>
    /// <returns></returns>
    /// <exception cref="DVParseException"></exception>
    public List<TDv> SelectList<TDv>(QueryListVO listVo, Int32 pageNum = 1, Int32 pageSize = 10) where TDv : class ,new()
    {
        // Follows the same decrypt, parse and apply steps as TurnPageList, but the page comes from
        // the method arguments (page 1 and size 10 by default) and no total count is produced.
        var dv = Queryable<TDv>();

        var conditionStr = MkDataSafety.DecryptData(listVo.Conditions);
        var orderByConditionStr = MkDataSafety.DecryptData(listVo.OrderByConditions);

        if (!string.IsNullOrEmpty(conditionStr))
        {
            dv.SetWhere(QueryConditionGroup.Parse(conditionStr));
        }

        if (!string.IsNullOrEmpty(orderByConditionStr))
        {
            dv.SetOrderBy(OrderByCondition.Parse(orderByConditionStr));
        }

        dv.Paging(pageNum, pageSize);
        
        var recordList = dv.List<TDv>();

        return recordList;
    }

    /// <summary>
    /// 根据主表ID读取详情数据(主表关联的DV字段也返回)
    /// </summary>
    /// <param name="id"></param>
    /// <typeparam name="TDv"></typeparam>
    /// <returns></returns>
    public TDv GetFromDataByMainRecId<TDv>(string id) where TDv : class, new()
    {
        // Hands the lookup to a fresh DVQueryable, so the main-record and related-view reading all
        // happens there.
        return Queryable<TDv>().GetFromDataByMainRecId<TDv>(id);
    }

    /// <summary>
    /// 读取详情数据(主表关联的DV字段也返回)
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public T GetDetailMainRecId<T>(string id) where T : class, new()
    {
        return Queryable<T>().GetDetailMainRecId<T>(id);
    }


    /// <summary>
    /// 获取数据中的字段值 为字段名大小写不是统一规范
    /// </summary>
    /// <param name="data"></param>
    /// <param name="fieldName"></param>
    /// <returns></returns>
    public object? GetMapValue(Dictionary<string,object> data, string fieldName)
    {
        
        // Tries the ToLowerFirst form of the name first and the exact name second, so when a
        // dictionary holds both spellings the ToLowerFirst entry wins; if neither is found the
        // result is null rather than an exception.
        var fieldNameLower = fieldName.ToLowerFirst();
        if (data.TryGetValue(fieldNameLower, out var value))
        {
            return value;
        }
        
        if (data.TryGetValue(fieldName, out value))
        {
            return value;
        }

        return null;
    }

    /// <summary>
    /// 获取数据中的字段值 为字段名大小写不是统一规范
    /// </summary>
    /// <param name="data"></param>
    /// <param name="fieldName"></param>
    /// <returns></returns>
    public object? GetMapValue(object data, string fieldName)
    {
        // Wraps the object in a Furion Clay dynamic so that properties can be probed by name;
        // unlike the dictionary overload, this one checks the exact name before the ToLowerFirst
        // form.
        dynamic dataObj = Clay.Object(data, true);

        if (dataObj.IsDefined(fieldName))
        {
            return dataObj[fieldName];
        }

        var fieldNameLower = fieldName.ToLowerFirst();
        if (dataObj.IsDefined(fieldNameLower))
        {
            return dataObj[fieldNameLower];
        }
        
        return null;
    }

    /// <summary>
    /// 读取数据的主键值
    /// </summary>
    /// <param name="data">格式必须是： new Dictionary<string, object>()</param>
    /// <typeparam name="TDv"></typeparam>
    /// <returns></returns>
    public string? GetPrimaryKeyValue<TDv>(Dictionary<string, object> data)
    {
        // Looks up the key under the mapper's PrimaryKeyFieldName through the DataviewMapper
        // overload below, while the object and TDv overloads look it up under
        // PrimaryKeyColumnName.
        var dvMapper = DataviewMapper.Build<TDv>();
        return GetPrimaryKeyValue(dvMapper, data);
    }

    /// <summary>
    /// 读取数据的主键值
    /// </summary>
    /// <param name="data">格式必须是： new {}</param>
    /// <typeparam name="TDv"></typeparam>
    /// <returns></returns>
    public string? GetPrimaryKeyValue<TDv>(object data)
    {
        var dvMapper = DataviewMapper.Build<TDv>();
        var value = GetMapValue(data, dvMapper.PrimaryKeyColumnName)?.ToString(); 
        // A key that prints as "0" is treated as absent: an object with Id = 0 yields "0", which
        // becomes null, so HasInsertOperation sees a new record.
        return value == 0.ToString() ? null : value;
    }
    /// <summary>
    /// 读取数据的主键值
    /// </summary>
    /// <param name="data"></param>
    /// <typeparam name="TDv"></typeparam>
    /// <returns></returns>
    public string? GetPrimaryKeyValue<TDv>(TDv data)
    {
        var dvMapper = DataviewMapper.Build<TDv>();
        // The null-forgiving operator only silences the compiler; the value goes to the Clay-based
        // object overload of GetMapValue.
        var value = GetMapValue(data!, dvMapper.PrimaryKeyColumnName)?.ToString(); 
        return value == 0.ToString() ? null : value;
    }


    /// <summary>
    /// 读取数据的主键值
    /// </summary>
    /// <param name="dvType"></param>
    /// <param name="data">格式必须是： new Dictionary<string, object>()</param>
    /// <returns></returns>
    public string? GetPrimaryKeyValue(Type dvType, Dictionary<string,object> data)
    {
        var dvMapper = DataviewMapper.Build(dvType);
        return GetPrimaryKeyValue(dvMapper, data);
    }
    
    /// <summary>
    /// 读取数据的主键值
    /// </summary>
    /// <param name="dv"></param>
    /// <param name="data">格式必须是： new Dictionary<string, object>()</param>
    /// <returns></returns>
    public string? GetPrimaryKeyValue(DataviewMapper dv, Dictionary<string,object> data)
    {
        // Uses the mapper's PrimaryKeyFieldName and the dictionary lookup, so the key can be
        // stored under either spelling of that name.
        var value = GetMapValue(data, dv.PrimaryKeyFieldName)?.ToString(); 
        return value == 0.ToString() ? null : value;
    }

    /// <summary>
    /// 读取数据的主键值
    /// </summary>
    /// <param name="dv"></param>
    /// <param name="data">格式必须是： new {}</param>
    /// <returns></returns>
    public string? GetPrimaryKeyValue(DataviewMapper dv, object data)
    {
        // Applies the same "0 means no key" rule as the other overloads, written as an explicit
        // branch.
        var value = GetMapValue(data, dv.PrimaryKeyFieldName)?.ToString();
        if (value == 0.ToString())
        {
            return null;
        }

        return value;
    }
    

    /// <summary>
    /// 保存时是否是新添加
    /// </summary>
    /// <param name="data"></param>
    /// <typeparam name="TDv"></typeparam>
    /// <returns></returns>
    public bool HasInsertOperation<TDv>(object data)
    {
        // Returns true when the key is missing, null, whitespace or "0"; for example, an object
        // whose key is 0 gives null, so it counts as an insert.
        return string.IsNullOrWhiteSpace(GetPrimaryKeyValue<TDv>(data));
    }

    /// <summary>
    /// 保存时是否是新添加
    /// </summary>
    /// <param name="data"></param>
    /// <typeparam name="TDv"></typeparam>
    /// <returns></returns>
    public bool HasInsertOperation<TDv>(TDv data)
    {
        return string.IsNullOrWhiteSpace(GetPrimaryKeyValue<TDv>(data));
    }
    /// <summary>
    /// 保存时是否是新添加
    /// </summary>
    /// <param name="data">格式必须是： new Dictionary<string, object>()</param>
    /// <typeparam name="TDv"></typeparam>
    /// <returns></returns>
    public bool HasInsertOperation<TDv>(Dictionary<string,object> data)
    {
        // Uses the dictionary path, so the key is read under PrimaryKeyFieldName rather than
        // PrimaryKeyColumnName.
        return string.IsNullOrWhiteSpace(GetPrimaryKeyValue(DataviewMapper.Build<TDv>(), data));
    }

    /// <summary>
    /// 内部调用 批量删除数据
    /// </summary>
    /// <param name="condition">比较条件</param>
    /// <typeparam name="TDv"></typeparam>
    /// <returns></returns>
    private bool NoTransactionBatchDeleteByCondition<TDv>(QueryConditionGroup condition, String? operatorUserId = null) where TDv : class, new()
    {
        // The condition group is rendered to SQL by the mapper. An empty result is rejected,
        // because the DELETE or UPDATE below would otherwise have no usable WHERE filter.
        var dvMapper = DataviewMapper.Build<TDv>();
        var delCondition = dvMapper.ConditionToString(condition);

        if (string.IsNullOrEmpty(delCondition))
        {
            throw new DVDeleteAmbiguousDataException();
        }

        // The first column marked MarkLogicDelete decides the path: with none, rows are physically
        // deleted; with one, they are only flagged.
        var markDelCol = dvMapper.FromColumns.FirstOrDefault(col => col.MarkLogicDelete); 

        // The keys of the matched rows are loaded at most once and then shared by the
        // before-delete filters, the physical delete and the after-delete filters.
        List<TDv>? delMainDvData = null;

        // 查询要删除的数据
        List<TDv> QueryDataByCondition()
        {
            // Only the primary key column is selected, so each TDv handed to the filters carries
            // just its key.
            return SugarClient.SqlQueryable<TDv>($"SELECT {dvMapper.PrimaryKeyFieldName} FROM {dvMapper.TableName} AS {dvMapper.TableAlias} WHERE {delCondition}").ToList();
        }

        // 删除前执行的过滤器
        void OpDeleteExt()
        {
            // The matching rows are only queried when at least one IDvDeleteFilter<TDv> is
            // registered, and the handlers are skipped when nothing matches.
            var deleteFilters = Furion.App.GetServices<IDvDeleteFilter<TDv>>().ToArray();
            if (deleteFilters.Any())
            {
                if (delMainDvData is null) delMainDvData = QueryDataByCondition();

                if (delMainDvData.Any())
                {
                    // Task.WaitAll blocks until every handler finishes; a failing handler surfaces
                    // as an AggregateException, which aborts the delete.
                    Task.WaitAll(deleteFilters.Select(filter => filter.DeleteHandler(delMainDvData, SugarClient)).ToArray());
                }
            }
        }

        // Reads each row's key through the TDv overload, so a key of 0 becomes null in the ID
        // list.
        string? SearchPrimaryKeyValue(TDv item) => GetPrimaryKeyValue<TDv>(item);

        // 没配置逻辑删除的列 直接删除
        if (markDelCol is null)
        {
            // On the physical path the matching rows are always loaded, because their keys drive
            // both the cascade and the final DELETE.
            if (delMainDvData is null) delMainDvData = QueryDataByCondition();

            // With no matching rows, the else branch throws DVDeleteNoDataException, and nested
            // callers catch that type to treat "nothing to delete" as success.
            var delCount = delMainDvData!.Count;
            if (delCount > 0)
            {
                // 删除前执行的过滤器
                OpDeleteExt();
                // The keys are joined with commas, e.g. 5 and 7 become "5,7". The condition is
                // then rewritten to "key in (5,7)", because the DELETE below names the table
                // without its alias and must remove exactly the rows fetched above.
                var ids = string.Join(",", delMainDvData.Select(SearchPrimaryKeyValue).ToList());

                // 删除主表数据
                delCondition = $"{dvMapper.PrimaryKeyFieldName} in ({ids})";

                // 级联删除所有子表数据
                foreach (var dr in dvMapper.SubDvColumns.Where(subDataItem => subDataItem.CascadeDelete))
                {
                    try
                    {
                        // Each sub-view marked CascadeDelete is cleared first through the
                        // Type-based overload, removing children whose foreign field is in the
                        // same key list. A child view with no rows raises DVDeleteNoDataException,
                        // which is ignored; any other error is wrapped in DVSaveException.
                        NoTransactionBatchDeleteByCondition(dr.SubDvMapper.DvMapperType,
                            new QueryConditionGroup().AddWhere(dr.ForeignDvFieldName, "in", ids), operatorUserId);
                    }
                    catch (Exception e)
                    {
                        if (e is not DVDeleteNoDataException)
                        {
                            throw new DVSaveException ("级联删除失败！" + e.Message,e);
                        }
                    }
                }

                try
                {
                    // Children are removed before the parent row. Any database error here is
                    // replaced by DVDeletePresenceDependentDataException, and the original
                    // exception is not kept.
                    SugarClient.Ado.ExecuteCommand($"DELETE FROM {dvMapper.TableName} WHERE " + delCondition);
                }
                catch (Exception)
                {
                    throw new DVDeletePresenceDependentDataException();
                }
            }
            else
            {
                throw new DVDeleteNoDataException();
            }
        }
        else // 配置了逻辑删除的列 不直接删数据
        {
            // The logical path runs the before-delete filters first, and only then sets the marked
            // column to 1 on every row that matches the original aliased condition.
            OpDeleteExt();

            string logicDelSql =
                $"UPDATE {dvMapper.TableName}  AS {dvMapper.TableAlias} SET  {markDelCol.UpdateFieldExpr} = 1";
            var logicDelParameters = new List<SugarParameter>();

            // 如果配置了修改人字段 满足逻辑删除的条件同时执行了修改人update到数据库中
            var modifierCol = dvMapper.FromColumns.FirstOrDefault(col => col.HasMarkModifier());
            // The modifier column is updated only when such a column exists and an operator ID was
            // passed, and the ID is sent as a parameter.
            if (null != modifierCol && null != operatorUserId)
            {
                logicDelSql += "," + modifierCol.UpdateFieldExpr + " = @operatorUserId";
                logicDelParameters.Add(new SugarParameter("@operatorUserId", operatorUserId));
            }

            // Each unique string column gets "-mkdel" plus the row key appended, e.g. code "A01"
            // on row 42 becomes "A01-mkdel42", so a new row can reuse "A01" without clashing with
            // the flagged row.
            dvMapper.FromColumns.Where(col => col.ValueUnique).ToList().ForEach(col =>
            {
                if (col.DvReflectionFieldInfo.PropertyType == typeof(string))
                {
                    logicDelSql += $",{col.UpdateFieldExpr} = CONCAT({col.UpdateFieldExpr},'-mkdel',{dvMapper.PrimaryKeyFieldName})";
                }
            });

            // Uses the original condition with the table alias, which the UPDATE declares; zero
            // affected rows throws DVDeleteNoDataException, as the physical path does.
            var affectedRows = SugarClient.Ado.ExecuteCommand(logicDelSql + " WHERE " + delCondition, logicDelParameters.ToArray());
            if (!(affectedRows > 0))
            {
                throw new DVDeleteNoDataException();
            }
        }

        // After-delete filters run on both paths; if no earlier step loaded the matching keys,
        // they are queried now.
        var afterFilter = Furion.App.GetServices<IDvAfterDeleteFilter<TDv>>().ToArray();
        if (afterFilter.Any())
        {
            if (delMainDvData is null) delMainDvData = QueryDataByCondition();

            if (delMainDvData.Any())
            {
                Task.WaitAll(afterFilter.Select(filter => filter.AfterDeleteHandler(delMainDvData, SugarClient)).ToArray());
            }
        }

        // Always returns true once reached, because every failure above is thrown rather than
        // returned.
        return true;
    }

    /// <summary>
    /// 批量删除数据
    /// </summary>
    /// <param name="dvType"></param>
    /// <param name="condition"></param>
    /// <returns></returns>
    private bool NoTransactionBatchDeleteByCondition(Type dvType, QueryConditionGroup condition, String? operatorUserId = null)
    {
        // 获取BatchDeleteByCondition方法
        var method = this.GetType().GetMethod(nameof(this.NoTransactionBatchDeleteByCondition), 
            BindingFlags.Instance | BindingFlags.NonPublic, null,
            new[] { typeof(QueryConditionGroup), typeof(string) }, 
            null);
        // The parameter list (QueryConditionGroup, string) selects the generic overload over this
        // Type-based one, which is then closed over dvType; if it cannot be found, the method
        // returns false.
        var genericMethod = method?.MakeGenericMethod(dvType);
        if(genericMethod == null) return false;

        try
        {
            // MethodInfo.Invoke wraps exceptions in TargetInvocationException; rethrowing the
            // inner exception lets callers test for DVDeleteNoDataException directly.
            return (bool)genericMethod.Invoke(this, new object?[] { condition, operatorUserId })!;
        }
        catch (Exception ex)
        {
            throw ex.InnerException ?? ex;
        }
    }

    /// <summary>
    /// 内部调用 保存数据
    /// </summary>
    /// <param name="saveTarget"></param>
    /// <typeparam name="TDv"></typeparam>
    /// <returns></returns>
    private long NoTransactionSave<TDv>(Dictionary<string, object> saveTarget, string? operatorUserId = null, List<Dictionary<string, object>>? sameBatchData = null) where TDv : class, new()
    {
        // An empty dictionary is rejected before the mapper is built, so no filter or SQL runs for
        // it.
        if (saveTarget.Keys.Count <= 0)
        {
            throw new DVSaveNoDataException();
        }

        var dvMapper = DataviewMapper.Build<TDv>();

        // 数据中的主键值
        var primaryKeyValue = GetPrimaryKeyValue(dvMapper, saveTarget);
        
        // One local-time string, taken once, stamps every creation and modification column of this
        // record, so they all carry the same value.
        var curTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        // 保存的数据
        var saveData = new Dictionary<string, object>();

        // 判断是新增还是修改
        var hasInsertOperation = string.IsNullOrWhiteSpace(primaryKeyValue);

        // Builds saveData keyed by database FieldName from input values keyed by Alias, in either
        // spelling; a column that is neither supplied nor given a non-null default is left out
        // entirely.
        foreach (var col in dvMapper.FromColumns)
        {
            var colAliasLower = col.Alias.ToLowerFirst();
            
            // 保存中的数据
            object? value = null;
            
            // 是够存在保存的数据中
            // 由于DVC分离，数据库字段的大小写规范已经不是统一的 所以现在这个兼容只有平台代码删除了该兼容才能删除掉 
            bool isExists = saveTarget.ContainsKey(col.Alias) || saveTarget.ContainsKey(colAliasLower);
            
            if (isExists)
            {
                value = GetMapValue(saveTarget, col.Alias);

                if (value != null)
                {
                    // 清除主键的值
                    if (dvMapper.PrimaryKeyFieldName == col.FieldName && value.ToString() == 0.ToString())
                    {
                        // A key of "0" is cleared so that the column goes through the null-value
                        // handling below instead of being written.
                        value = null;
                    }
                    else if (col.DvReflectionFieldInfo.PropertyType != typeof(string) && value.ToString()?.Trim() == "")
                    {
                        // A blank string sent for a non-string property becomes null, so for
                        // example "" for a numeric column falls back to the default handling
                        // instead of being written as text.
                        value = null;
                    }
                }
            }

            // 没有获取到保存的数据
            if (null == value)
            {
                // 这列是正常的数据字段
                if (hasInsertOperation)
                {
                    // On insert, a column marked for sorting gets the next sort value: within a
                    // batch, it is taken from the highest value among the batch items; otherwise
                    // it comes from the highest value stored in the table.
                    if (col.HasMarkSort())
                    {
                        // 新增的时候 取当前数据的最大值 + 1
                        string? maxValue = "";
                        if (sameBatchData is not null)
                        {
                            maxValue = sameBatchData.Max(item =>
                            {
                                var val = GetMapValue(item, col.Alias)?.ToString();
                                // Items with no sort value count as 0, and a non-numeric value
                                // makes long.Parse throw a FormatException, which aborts the save.
                                return string.IsNullOrEmpty(val) ? 0 : long.Parse(val);
                            }).ToString();
                        }
                        else
                        {
                            // Reads the top row ordered by the sort column descending; if the
                            // table is empty, First() gives null, so maxValue is null.
                            maxValue = Queryable(typeof(TDv)).OnlyMainView(false).AddOrderBy(col.Alias, OrderEnum.DESC).First()?[col.Alias]?.ToString();
                        }

                        if (string.IsNullOrEmpty(maxValue))
                        {
                            value = 0;
                        }
                        else
                        {
                            // No stored maximum gives 0, otherwise maximum plus 1. In a batch, the
                            // value is written back to the item's ToLowerFirst key, which
                            // GetMapValue reads first: three unsorted items see maxima 0, 1 and 2
                            // and receive 1, 2 and 3.
                            value = long.Parse(maxValue) + 1;
                        }

                        // 同批数据记下已取的排序值，后面的数据在其之后
                        if (sameBatchData is not null) saveTarget[colAliasLower] = value;
                    }
                    else if (col.HasMarkCreator())
                    {
                        // The creator column takes the operator ID; if that ID is null, the column
                        // stays out of saveData unless it is supplied.
                        value = operatorUserId;
                    }
                    else if (col.HasMarkCreatedAt())
                    {
                        value = curTimestamp;
                    }
                    else
                    {
                        // 新增数据默认值
                        value = col.GetInsertDefaultValue();
                    }
                }
                else
                {
                    // For updates, a value that was not supplied comes from the column's
                    // GetDefaultValue.
                    value = col.GetDefaultValue();
                }
                
                // 添加修改数据的字段（修改人、修改时间）
                if (col.HasMarkModifier())
                {
                    // Modifier and modification-time columns override any default chosen above, on
                    // inserts and updates alike, but only when the caller gave no value for them.
                    value = operatorUserId;
                }
                else if (col.HasMarkModifyAt())
                {
                    value = curTimestamp;
                }


                // A null value leaves isExists unchanged, so a column that was not supplied is
                // omitted and an update leaves it untouched in the table.
                if (null != value) // 默认值不为null认为有数据-可以保存
                {
                    isExists = true;
                }
            }

            if (isExists && col.Valid(value))
            {
                // Values are stored as strings; a key that was sent with a null value still passes
                // isExists and is added as null if Valid accepts it.
                saveData.Add(col.FieldName, value?.ToString()!);
            }
        }

        var saveFilters = Furion.App.GetServices<IDvSaveFilter<TDv>>();

        // Every IDvSaveFilter<TDv> gets the insert flag and the same saveData dictionary that is
        // written next, and all of them finish before the insert or update runs.
        Task.WaitAll(saveFilters.Select(filter => filter.SaveHandler(hasInsertOperation, saveData, SugarClient)).ToArray());

        if (hasInsertOperation)
        {
            var primaryKeyColMapper = dvMapper.PrimaryKeyColumn;
            // An auto-increment key comes back from ExecuteReturnIdentity; otherwise a snowflake
            // ID is created before the insert. Either way, the key is stored in saveData for the
            // after-save filters and the child links.
            if (null != primaryKeyColMapper && primaryKeyColMapper.AutoIncrement)
            {
                primaryKeyValue = SugarClient.Insertable(saveData).AS(dvMapper.TableName).ExecuteReturnIdentity().ToString();
                // 自增主键
                saveData[dvMapper.PrimaryKeyFieldName] = primaryKeyValue;
            }
            else
            {
                primaryKeyValue = SnowFlakeSingle.Instance.NextId().ToString();
                // 雪花ID主键
                saveData[dvMapper.PrimaryKeyFieldName] = primaryKeyValue;
                SugarClient.Insertable(saveData).AS(dvMapper.TableName).ExecuteCommand();
            }
            
        }
        else
        {
            // Updates match on the primary key column held in saveData, and only the columns
            // present in the dictionary are set.
            SugarClient.Updateable(saveData).AS(dvMapper.TableName).WhereColumns(dvMapper.PrimaryKeyFieldName).ExecuteCommand();
        }

        // Only sub-view columns present in the input with a non-null value are processed; the
        // others leave their child rows untouched.
        foreach (var col in dvMapper.SubDvColumns)
        {
            var subValue = GetMapValue(saveTarget, col.Alias);

            if (null == subValue)
            {
                continue;
            }

            List<Dictionary<string, object>>? linkedDataList = null;

            // 子表数据列表
            if (col.IsList)
            {
                // JsonElement values from System.Text.Json are re-parsed with Newtonsoft. A
                // ready-made list of dictionaries is used as is, and any other shape is
                // round-tripped through Newtonsoft serialization.
                if (subValue is JsonElement)
                {
                    linkedDataList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(subValue.ToString()!);
                }
                else
                {
                    linkedDataList = subValue as List<Dictionary<string, object>> ?? JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(JsonConvert.SerializeObject(subValue));
                }

            }
            else // 子dv数据
            {
                // A single child object becomes a one-item list; if the value is already a list of
                // dictionaries, linkedData stays null and the sub-view is skipped.
                Dictionary<string, object>? linkedData = null;

                if (subValue is JsonElement)
                {
                    linkedData = JsonConvert.DeserializeObject<Dictionary<string, object>>(subValue.ToString()!);
                }
                else if(subValue is not List<Dictionary<string,object>>)
                {
                    linkedData = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(subValue));
                }

                if (linkedData is not null)
                {
                    linkedDataList = new List<Dictionary<string, object>>() { linkedData };
                }
            }

            if (linkedDataList is not null)
            {
                // Collects the keys of the children already linked to this parent through the
                // foreign field, as strings.
                string conditionVal = col.SubDvMapper.ConditionToString(new QueryConditionGroup().AddWhere(col.ForeignDvFieldName, primaryKeyValue));
                var subDvRecIdList = SugarClient.SqlQueryable<object>($"SELECT {col.SubDvMapper.PrimaryKeyFieldName} FROM {col.SubDvMapper.TableName} AS {col.SubDvMapper.TableAlias} WHERE {conditionVal}").ToList().Select(item => GetMapValue((dynamic)item, col.SubDvMapper.PrimaryKeyFieldName).ToString()).ToList();
                // 需要删除的ID
                var deleteIds = new List<string>();
                
                // Stored children missing from the incoming list are marked for deletion: with
                // stored keys 1, 2 and 3 and incoming items 1 and 3, only 2 is deleted.
                subDvRecIdList.ForEach(id =>
                {
                    if (id is not null && linkedDataList.Find(linkedData => GetMapValue(linkedData, col.SubDvMapper.PrimaryKeyColumnName)?.ToString() == id) is null)
                    {
                        deleteIds.Add(id);
                    }
                });

                if (deleteIds.Count > 0)
                {
                    try
                    {
                        // The deletion reuses the delete core, so the child's own logical-delete
                        // and cascade rules apply; DVDeleteNoDataException is ignored and other
                        // errors become DVSaveException.
                        NoTransactionBatchDeleteByCondition(col.SubDvMapper.DvMapperType, 
                            new QueryConditionGroup().AddWhere(col.SubDvMapper.PrimaryKeyColumnName, "in", string.Join(",", deleteIds)), operatorUserId);
                    }
                    catch (Exception e)
                    {
                        if (e is not DVDeleteNoDataException)
                        {
                            throw new DVSaveException ("保存失败！子视图" + e.Message,e);
                        }
                    }
                }

                // Finds the single NoTransactionSave by name and closes it over the child view
                // type, so each child row is saved with its own mapper, filters and sub-views.
                var noTransactionSaveMethod = this.GetType().GetMethod(nameof(this.NoTransactionSave), BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.MakeGenericMethod(col.SubDvMapper.DvMapperType);

                foreach (var linkedData in linkedDataList)
                {
                    // The child key is read before the item is changed; a missing key becomes "".
                    var subDvPrimaryKeyValue = GetMapValue(linkedData,col.SubDvMapper.PrimaryKeyColumnName)?.ToString() ?? "";
                    
                    // 自动加上子关联dv的主键值
                    var foreignDvFieldLower = col.ForeignDvFieldName.ToLowerFirst();

                    // Writes the parent key into the foreign field under the ToLowerFirst key if
                    // the item already uses that spelling, otherwise under the exact name, so new
                    // parents link their children too.
                    if (linkedData.ContainsKey(foreignDvFieldLower))
                    {
                        linkedData[foreignDvFieldLower] = primaryKeyValue!;
                    }
                    else
                    {
                        linkedData[col.ForeignDvFieldName] = primaryKeyValue!;
                    }
                    

                    // 兼容更新 会出现指定id不存在情形 这时候就会给id附空 会造成全部数据未传输引起子表关联主键不展示的情况
                    if (!subDvRecIdList.Contains(subDvPrimaryKeyValue))
                    {
                        // A child whose key is not among this parent's stored children has its key
                        // blanked, so it is inserted as a new row instead of updating a row that
                        // does not belong to this parent.
                        linkedData[col.SubDvMapper.PrimaryKeyColumnName] = "";
                    }

                    // DoNotWrapExceptions lets a child failure surface as its original exception.
                    // Passing the whole list as sameBatchData makes sort numbers continue across
                    // siblings.
                    noTransactionSaveMethod?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, new object?[] { linkedData, operatorUserId, linkedDataList }, null);
                }
            }
        }

        var afterSaveFilters = Furion.App.GetServices<IDvAfterSaveFilter<TDv>>();

        // 保存的数据以列名为键，转回视图的属性名后再转为视图
        var savedData = saveData.ToDictionary(item => dvMapper.FromColumns.FirstOrDefault(col => col.FieldName == item.Key)?.Alias ?? item.Key, item => item.Value);
        // saveData keys are mapped back from FieldName to Alias, keeping unmatched keys, and then
        // adapted into a TDv by Mapster for each after-save filter.
        Task.WaitAll(afterSaveFilters.Select(filter => filter.AfterSaveHandler(hasInsertOperation, savedData.Adapt<TDv>(), SugarClient)).ToArray());

        // The returned ID is parsed as a long, so an update whose key is not numeric throws a
        // FormatException at this point, after the writes.
        return long.Parse(primaryKeyValue!);
    }

    /// <summary>
    /// 禁用数据
    /// </summary>
    /// <param name="recId">主表主键</param>
    /// <param name="operatorUserId">操作人</param>
    /// <typeparam name="TDv"></typeparam>
    /// <returns></returns>
    public bool DisableData<TDv>(string recId, string? operatorUserId = null)
    {
        // Disabling writes "0" to the first MarkDisable column of the row with this key, plus the
        // modifier when both that column and an operator ID exist; the result is true when at
        // least one row changed.
        var dvMapper = DataviewMapper.Build<TDv>();
        var disableCol = dvMapper.FromColumns.FirstOrDefault(col => col.MarkDisable);
        var modifierCol = dvMapper.FromColumns.FirstOrDefault(col => col.HasMarkModifier());

        if (disableCol != null)
        {
            var saveData = new Dictionary<string, object>()
            {
                {dvMapper.PrimaryKeyFieldName ?? "", recId},
                {disableCol.FieldName ?? "", "0"},
            };
            
            if (null != modifierCol && null != operatorUserId)
            {
                saveData.Add(modifierCol.FieldName,operatorUserId );
            }

            return SugarClient.Updateable(saveData).AS(dvMapper.TableName).WhereColumns(dvMapper.PrimaryKeyFieldName).ExecuteCommand()>0 ;
        }

        // A view with no MarkDisable column cannot be disabled, and Oops.Bah raises a Furion
        // friendly exception.
        throw Oops.Bah("禁用失败，无标注数据禁用的字段！");
    }
    
    /// <summary>
    /// 启用数据
    /// </summary>
    /// <param name="recId">主表主键</param>
    /// <param name="operatorUserId">操作人</param>
    /// <typeparam name="TDv"></typeparam>
    /// <returns></returns>
    public bool EnableData<TDv>(string recId, string? operatorUserId = null)
    {
        // Mirrors DisableData, but writes "1" to the same marked column.
        var dvMapper = DataviewMapper.Build<TDv>();
        var disableCol = dvMapper.FromColumns.FirstOrDefault(col => col.MarkDisable);
        var modifierCol = dvMapper.FromColumns.FirstOrDefault(col => col.HasMarkModifier());

        if (disableCol != null)
        {
            var saveData = new Dictionary<string, object>()
            {
                {dvMapper.PrimaryKeyFieldName ?? "", recId},
                {disableCol.FieldName ?? "", "1"},
            };
            
            if (null != modifierCol && null != operatorUserId)
            {
                saveData.Add(modifierCol.FieldName,operatorUserId );
            }

            return SugarClient.Updateable(saveData).AS(dvMapper.TableName).WhereColumns(dvMapper.PrimaryKeyFieldName).ExecuteCommand()>0 ;
        }

        // Raised when the view has no MarkDisable column to switch back on.
        throw Oops.Bah("启用失败，无标注数据禁用的字段！");
    }

    /// <summary>
    /// 保存数据
    /// </summary>
    /// <param name="saveTargetList"></param>
    /// <param name="operatorUserId"></param>
    /// <typeparam name="TDv"></typeparam>
    /// <returns></returns>
    public List<long> SaveData<TDv>(List<Dictionary<string, object>> saveTargetList, string? operatorUserId = null) where TDv : class, new()
    {
        // All items are saved in one transaction, so one failure rolls back every item. No batch
        // list is passed, so sort values come from the table.
        SugarClient.Ado.BeginTran();
        try
        {
            var ids = saveTargetList.Select(item => NoTransactionSave<TDv>(item, operatorUserId)).ToList();
            SugarClient.Ado.CommitTran();
            return ids;
        }
        catch (Exception e)
        {
            SugarClient.Ado.RollbackTran();
            // Errors whose message contains both "Duplicate" and "entry" become a friendly
            // duplicate-data error; all others are wrapped in DVSaveException.
            if(e.Message.Contains("Duplicate") && e.Message.Contains("entry"))
            {
                throw Oops.Bah("保存失败！可能存在重复的数据 !");
            }
            throw new DVSaveException(e.Message,e);
        }
    }

    /// <summary>
    /// 保存数据
    /// </summary>
    /// <param name="saveTarget"></param>
    /// <param name="operatorUserId"></param>
    /// <typeparam name="TDv"></typeparam>
    /// <returns></returns>
    public long SaveData<TDv>(Dictionary<string, object> saveTarget, string? operatorUserId = null) where TDv : class, new()
    {
        // Same transaction handling for one record, but non-duplicate errors are rethrown
        // unchanged instead of wrapped.
        SugarClient.Ado.BeginTran();
        try
        {
            var id= NoTransactionSave<TDv>(saveTarget, operatorUserId);
            SugarClient.Ado.CommitTran();
            return id;
        }
        catch (Exception e)
        {
            SugarClient.Ado.RollbackTran();
            if(e.Message.Contains("Duplicate") && e.Message.Contains("entry"))
            {
                throw Oops.Bah("保存失败！可能存在重复的数据 !");
            }

            throw;
        }
    }

    /// <summary>
    /// 保存数据
    /// </summary>
    /// <param name="saveTarget"></param>
    /// <param name="operatorUserId"></param>
    /// <typeparam name="TDv"></typeparam>
    /// <returns></returns>
    public long SaveDataByObject<TDv>(object saveTarget, string? operatorUserId = null, bool isIgnoreNull = true) where TDv : class, new()
    {
        // Converts the object with MkTools.ObjectToDictionary, honouring isIgnoreNull, and then
        // uses the single-record transaction above.
        return SaveData<TDv>(MkTools.ObjectToDictionary(saveTarget,isIgnoreNull),operatorUserId);
    }

    /// <summary>
    /// 批量保存超大数据
    /// </summary>
    /// <param name="saveTargets"></param>
    /// <param name="operatorUserId"></param>
    /// <typeparam name="TDv"></typeparam>
    /// <typeparam name="TSaveVo"></typeparam>
    /// <returns></returns>
    public List<long> SaveDataByObjectList<TDv,TSaveVo>(List<TSaveVo> saveTargets, string? operatorUserId = null, bool isIgnoreNull = true) where TDv : class, new()
    {
        // Items that are already dictionaries are passed through as they are, others are
        // converted, and every item shares one transaction.
        SugarClient.Ado.BeginTran();
        try
        {
            var ids = saveTargets.Select(item =>
            {
                Dictionary<string, object> saveTarget;
                if (item is Dictionary<string, object> dataDic)
                {
                    saveTarget = dataDic;
                }
                else
                {
                    saveTarget = MkTools.ObjectToDictionary(item!, isIgnoreNull);
                }
                return NoTransactionSave<TDv>(saveTarget,operatorUserId); 
            }).ToList();
            SugarClient.Ado.CommitTran();
            return ids;
        }
        catch (Exception e)
        {
            SugarClient.Ado.RollbackTran();
            if(e.Message.Contains("Duplicate") && e.Message.Contains("entry"))
            {
                throw Oops.Bah("保存失败！可能存在重复的数据 !");
            }
            throw;
        }
    }
    
    /// <summary>
    /// 保存数据
    /// </summary>
    /// <param name="saveTarget"></param>
    /// <param name="operatorUserId"></param>
    /// <typeparam name="TDv"></typeparam>
    /// <returns></returns>
    public long SaveData<TDv>(TDv saveTarget, string? operatorUserId = null, bool isIgnoreNull = true) where TDv : class, new()
    {
        // A typed view goes through the object conversion path, so isIgnoreNull also applies here.
        return SaveDataByObject<TDv>(saveTarget,operatorUserId,isIgnoreNull);
    }

    /// <summary>
    /// 按条件删除数据
    /// </summary>
    /// <param name="condition">查询条件</param>
    /// <typeparam name="TDv">DataView类型</typeparam>
    /// <returns></returns>
    public bool DeleteByCondition<TDv>(QueryConditionGroup condition, string? operatorUserId = null) where TDv : class, new()
    {
        // Opens a transaction around the whole delete, including cascades and filters; any
        // exception rolls it back and is rethrown unchanged.
        SugarClient.Ado.BeginTran();
        try
        {
            NoTransactionBatchDeleteByCondition<TDv>(condition, operatorUserId);

            SugarClient.Ado.CommitTran();

            return true;
        }
        catch
        {
            SugarClient.Ado.RollbackTran();

            throw;

        }
    }

    /// <summary>
    /// （业务单据）按Id列表批量删除DV数据（主表主键）
    /// </summary>
    /// <param name="ids">id列表</param>
    /// <typeparam name="TDv">1.数据的类型, 2.ISugarQueryable 拓展或原生的 ISugarQueryable<TDv>，不同dbVersion数据库和同一dbVersion数据库分库都支持！</typeparam>
    /// <returns></returns>
    public bool DeleteByMainTableRecId<TDv>(List<string> ids, string? operatorUserId = null) where TDv : class, new()
    {
        // Null and empty IDs are dropped; if none remain, the method throws before any
        // transaction, and ["5","","7"] becomes the condition "in" "5,7".
        var idsFilter = ids.Where(item => !string.IsNullOrEmpty(item)).ToList();
        if (!(idsFilter.Count > 0))
        {
            throw new DVDeleteNoDataException();
        }

        var dvMapper = DataviewMapper.Build<TDv>();

        return DeleteByCondition<TDv>(new QueryConditionGroup().AddWhere(dvMapper.PrimaryKeyColumnName, "in", string.Join(",", idsFilter)), operatorUserId);
    }

    /// <summary>
    /// （业务单据）按Id删除DV数据（主表主键）
    /// </summary>
    /// <param name="id">id</param>
    /// <typeparam name="TDv">1.数据的类型, 2.ISugarQueryable 拓展或原生的 ISugarQueryable<TDv>，不同dbVersion数据库和同一dbVersion数据库分库都支持！</typeparam>
    /// <returns></returns>
    public bool DeleteByMainTableRecId<TDv>(string id, string? operatorUserId = null) where TDv : class, new()
    {
        // An empty ID is rejected before the mapper is built; otherwise a single "=" condition on
        // the key column is deleted inside DeleteByCondition's transaction.
        if (string.IsNullOrEmpty(id))
        {
            throw new DVDeleteNoDataException();
        }

        var dvMapper = DataviewMapper.Build<TDv>();

        return DeleteByCondition<TDv>(new QueryConditionGroup().AddWhere(dvMapper.PrimaryKeyColumnName, "=", id), operatorUserId);
    }
}
