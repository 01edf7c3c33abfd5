/*
 * Builds raw SELECT SQL from a dataview mapper plus the select list, conditions, sort and paging
 * set on an instance, runs it through SqlSugar, then fills sub-view columns by running further
 * child queries. Callers chain Select, AddWhere, AddOrderBy or Paging on one instance, then call
 * PageList, List or First, which each build SQL with CreateSugarQueryableSQL and post-process rows
 * with DataPreprocessing. Child queries take the current instance as parent, and the Parent and
 * Root links of the context decide whether select filters run and how far sub-view loading
 * recurses. All state lives on the instance and is changed in place, so later calls reuse it.
 */
using CALNELIA.AppCore.Dataview.Mappers;
using System.Reflection;
using CALNELIA.AppCore.Dataview.Conditions;
using SqlSugar;
using Furion;
using CALNELIA.AppCore.Dataview.Extras;
using Furion.ClayObject;
using CALNELIA.AppCore.Kits;

namespace CALNELIA.AppCore.Dataview.Tools
{
    public class DVQueryable
    {
        private readonly ISqlSugarClient DbClient;
        private readonly DataviewMapper DVMapper;
        /// <summary>
        /// Links this query to its parent's context; DataPreprocessing checks Root, and the filter
        /// gates check Parent's mapper, to tell a top-level query from a nested one.
        /// </summary>
        private readonly DVQueryableContext QueryableContext;

        #region PUBLIC API
        private DVQueryable(ISqlSugarClient dbClient, DataviewMapper dvMapper, DVQueryable? parentDvQueryable = null)
        {
            DbClient = dbClient;
            DVMapper = dvMapper;
            // The default select list joins the SelectExpr of every list column whose
            // QueryListVisibility is true; for example, visible columns "a" and "b" give "a,b".
            QueryListExpr = string.Join(",", DVMapper.ListColumns.Where(item => item.QueryListVisibility).Select(item => item.SelectExpr).ToList());
            QueryableContext = new DVQueryableContext(this, parentDvQueryable?.QueryableContext);
        }
        public DVQueryable(ISqlSugarClient dbClient, Type dvType, DVQueryable? parentDvQueryable = null) : this(dbClient, DataviewMapper.Build(dvType), parentDvQueryable) { }

        public DVQueryable NewQueryable()
        {
            // The new instance shares the client and mapper but starts with empty conditions and
            // the default select list. Because its parent has the same mapper, the before and
            // after select filters are skipped for it.
            return new DVQueryable(DbClient, DVMapper, this);
        }

        /// <summary>
        /// 查询指定属性列，该用法仅对列表数据（PageList(), List(), First()）方法 是有效的， 不会对 Get(Id) 方法生效
        /// </summary>
        /// <param name="columns">列信息： User =》 名称， 发布日期，创建日期， 修改日期, 状态 =》  COLUMN(User.Name) AS '名称'</param>
        /// <returns></returns>
        public DVQueryable Select(List<string> columns)
        {
            // Replaces the current select list instead of adding to it; the entries are joined
            // with commas and put into the SELECT as written.
            QueryListExpr = string.Join(",", columns);
            return this;
        }
        /// <summary>
        /// 查询指定属性列，该用法仅对列表数据（PageList(), List(), First()）方法 
        /// </summary>
        /// <param name="expr">sql表达式：Name, pubdate, created_time as '创建日期', modified_time as '修改日期'</param>
        /// <returns></returns>
        public DVQueryable Select(string expr)
        {
            QueryListExpr = expr;
            return this;
        }
        private int PageNo = 0;
        private int LimitSize = 0;
        public DVQueryable Paging(int pageNo, int pageSize = 10)
        {
            // A page number of zero or less becomes 1, so the offset built in
            // CreateSugarQueryableSQL is never negative. The page size is not checked, and a size
            // of zero or less means no LIMIT is added.
            if (pageNo <= 0)
                pageNo = 1;
            PageNo = pageNo;
            LimitSize = pageSize;
            return this;
        }
        public DVQueryable SetPrimaryKeyValue(object value)
        {
            // Replaces the whole where group, so any earlier AddWhere conditions are dropped
            // before the primary-key equality is added. The value must not be null, because
            // ToString is called on it.
            WhereGroup = new QueryConditionGroup();
            WhereGroup.AddWhere(DVMapper.PrimaryKeyColumnName, "=", value.ToString() ?? "");
            return this;
        }
        /// <summary>
        /// LoadSubView turns all sub-view loading on or off. ForceLoadSubView loads sub-view
        /// columns even when their QueryVisibility is false.
        /// </summary>
        private bool LoadSubView = true;
        private bool ForceLoadSubView = false;
        public DVQueryable OnlyMainView(bool loadSubView = false)
        {
            // The default argument false turns sub-view loading off; passing true turns it back
            // on.
            LoadSubView = loadSubView;
            return this;
        }
        [Obsolete(message:"该方法用 OnlyMainView 代替")]
        public DVQueryable JustMainView(bool loadSubView = false)
        {
            LoadSubView = loadSubView;
            return this;
        }
        #endregion

        #region WHERE条件
        private DVQueryable SetForceLoadSubView(bool forceLoadSubView)
        {
            // Only the class itself sets this, to hand its force flag down to the child queries it
            // creates.
            ForceLoadSubView = forceLoadSubView;
            return this;
        }
        private OrderByCondition SortCondition = new OrderByCondition();
        private QueryConditionGroup WhereGroup = new QueryConditionGroup();
        public DVQueryable SetWhere(QueryConditionGroup whereGroup)
        {
            // Replaces every condition added so far with the given group.
            WhereGroup = whereGroup;
            return this;
        }

        /// <summary>
        /// 追加 WHERE AND 条件
        /// </summary>
        /// <param name="fieldName">可以写别名（pageView.PV）或者原始字段名（Page.PageViews）</param>
        /// <param name="operatorChar">操作符</param>
        /// <param name="value">值</param>
        /// <returns></returns>
        public DVQueryable AddWhere(string fieldName, string operatorChar, string value)
        {
            // Appends to the current group; how it joins with earlier conditions is decided by
            // QueryConditionGroup.
            WhereGroup.AddWhere(fieldName, operatorChar, value);
            return this;
        }

        /// <summary>
        /// 追加 WHERE AND 条件（操作符为等于）
        /// </summary>
        /// <param name="fieldName">可以写别名（pageView.PV）或者原始字段名（Page.PageViews）</param>
        /// <param name="value">值</param>
        /// <returns></returns>
        public DVQueryable AddWhere(string fieldName, string value)
        {
            WhereGroup.AddWhere(fieldName, value);
            return this;
        }
        /// <summary>
        /// 追加 WHERE OR 条件
        /// </summary>
        /// <param name="fieldName">可以写别名（pageView.PV）或者原始字段名（Page.PageViews）</param>
        /// <param name="operatorChar"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public DVQueryable AddOrWhere(string fieldName, string operatorChar, string value)
        {
            WhereGroup.AddOrWhere(fieldName, operatorChar, value);
            return this;
        }
        /// <summary>
        /// 追加 WHERE OR 条件（操作符为等于）
        /// </summary>
        /// <param name="fieldName">可以写别名（pageView.PV）或者原始字段名（Page.PageViews）</param>
        /// <param name="value"></param>
        /// <returns></returns>
        public DVQueryable AddOrWhere(string fieldName, string value)
        {
            WhereGroup.AddOrWhere(fieldName, value);
            return this;
        }
        public DVQueryable AddWhereGroup(Action<QueryConditionGroup> action)
        {
            WhereGroup.AddWhereGroup(action);
            return this;
        }
        public DVQueryable AddOrWhereGroup(Action<QueryConditionGroup> action)
        {
            WhereGroup.AddOrWhereGroup(action);
            return this;
        }


        /// <summary>
        /// Text placed in the SELECT of the list query. The constructor, Select,
        /// GetFromDataByMainRecId and GetDetailMainRecId set it.
        /// </summary>
        private string QueryListExpr;
        #endregion

        #region ORDER by 条件
        /// <summary>
        /// 排序（可以写字段名或者字段名+排序方式（asc or desc）
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="sortType"></param>
        /// <returns></returns>
        public DVQueryable AddOrderBy(string fieldName, OrderEnum sortType = OrderEnum.ASC)
        {
            // Adds to the existing sort, while SetOrderBy replaces the whole condition.
            SortCondition.Push(fieldName, sortType);
            return this;
        }


        public DVQueryable SetOrderBy(OrderByCondition obc)
        {
            SortCondition = obc;
            return this;
        }
        #endregion

        #region 数据结果处理
        /// <summary>
        /// 创建查询SQL
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        private (string sql, string total) CreateSugarQueryableSQL<T>() where T : class, new()
        {

            // Renders conditions to strings only after the before-select filters run, so filters
            // that add conditions through this instance are part of the SQL.
            List<string> whereStrings = new List<string>();//用来存储生成的WHERE语句
            string joinQuerySqlStr = "";//联表查询语句存储字符串

            //用户不是从子表询问时，才回调查询器
            if (QueryableContext.Parent?.Dvq.DVMapper != DVMapper)
            {
                // The filters run when there is no parent (null differs from any mapper) or when
                // the parent uses another mapper. Task.WaitAll blocks until every filter task
                // ends.
                Task.WaitAll(App.GetServices<IDvSelectFilter<T>>().Select(filter => filter.BeforeSelectHandler(this, DbClient)).ToArray());
            }


            var innerWhere = DVMapper.ConditionToString(WhereGroup);
            if (!string.IsNullOrEmpty(innerWhere))
            {
                whereStrings.Add(innerWhere);
            }

            //配置了外键，添加联表查询相关语句
            if (!string.IsNullOrEmpty(joinQuerySqlStr))
            {
                whereStrings.Add(joinQuerySqlStr);
            }

            #region 排序处理
            var orderBy = "";
            // The null-conditional allows SetOrderBy(null); with no sort entries, orderBy stays
            // empty.
            if (SortCondition?.Count > 0)
                orderBy = DVMapper.ConditionToString(SortCondition) ?? "";
            #endregion


            var mergeWhere = whereStrings.Count > 0 ? string.Join(" AND ", whereStrings) : "";


            if (!string.IsNullOrEmpty(DVMapper.DefaultQueryWhere))
            {
                // The user conditions are wrapped in parentheses before the mapper's default
                // condition is appended. For example, user text "A OR B" and default "D" give "(A
                // OR B) AND D", so the OR cannot escape the default.
                mergeWhere = string.IsNullOrEmpty(mergeWhere) ? DVMapper.DefaultQueryWhere : "(" + mergeWhere + ") AND " + DVMapper.DefaultQueryWhere;
            }

            string sql = DVMapper.BuildBaseSelectSql(QueryListExpr, mergeWhere, orderBy);
            // The count query uses the same where and order text but gets no LIMIT, so it counts
            // every matching row.
            string totalSql = DVMapper.BuildBaseSelectSql("COUNT(1) AS Count", mergeWhere, orderBy);







            #region 分页处理
            if (LimitSize > 0)
            {
                // Offset and count form: page 3 with size 10 gives LIMIT 20,10. It is appended
                // after the order text.
                sql += $" LIMIT {(PageNo - 1) * LimitSize},{LimitSize}";
            }
            #endregion

            return (sql, totalSql);

        }




        private void SetTreeNodeChildren<DT>(DT data, List<DT> list, DVSubDvColumnMapper subDvCol)
        {
            // Links tree nodes in memory. It takes the row's main-field value and finds every item
            // in the list whose foreign field equals it, then recurses into each match before
            // adding it.
            dynamic mainFieldValue = Clay.Object(data)[subDvCol.MainDvFieldName];

            List<DT> children = new List<DT>();

            list.ForEach(subDvItem =>
            {
                if (mainFieldValue == Clay.Object(subDvItem)[subDvCol.ForeignDvFieldName])
                {
                    SetTreeNodeChildren(subDvItem, list, subDvCol);
                    children.Add(subDvItem);
                }
            });

            // For a single-value column, only the first match is kept; with no match, the column
            // is set to null.
            subDvCol.SetValue(data, subDvCol.IsList ? children : (children.Count > 0 ? (object?)children.First() : null));
        }


        /// <summary>
        /// 查询结果预处理：加载子视图数据，并回调查询后的处理器
        /// </summary>
        /// <param name="dataList"></param>
        /// <returns></returns>
        private List<T> DataPreprocessing<T>(List<T> dataList) where T : class, new()
        {
            // Sub-views load only when loading is on and at least one row came back. An empty
            // result goes straight to the after-select filters.
            if (LoadSubView && dataList.Count > 0)
            {
                if (DVMapper.SubDvColumns.Count > 0)
                {
                    DVMapper.SubDvColumns.Where(item =>
                    {
                        if (item.Ignore)
                        {
                            // In a nested query (Root set), columns marked Ignore are skipped; at
                            // the top level they still pass on to the visibility check.
                            if (QueryableContext.Root != null)
                            {
                                return false;
                            }
                        }
                        return ForceLoadSubView || item.QueryVisibility;
                    }).ToList().ForEach(subDvCol =>
                    {
                        // A sub-view that uses this same mapper is self-referencing, as in a tree.
                        // Any other mapper is loaded in one batch in the else branch.
                        if (subDvCol.SubDvMapper == this.DVMapper)
                        {
                            if (subDvCol.SegmentedLoad)//切分式查询
                            {
                                dataList.ForEach(dataItem =>
                                {
                                    // Segmented loading runs one child query per row, filtered by
                                    // foreign field = that row's main value. Rows whose main value
                                    // is null or empty are skipped.
                                    string? mainFieldValue = Clay.Object(dataItem)[subDvCol.MainDvFieldName]?.ToString();
                                    if (!string.IsNullOrEmpty(mainFieldValue))
                                    {
                                        var dv = new DVQueryable(DbClient, subDvCol.SubDvMapper, this)
                                            .SetForceLoadSubView(ForceLoadSubView)
                                            .AddWhere(subDvCol.ForeignDvFieldName, "=", mainFieldValue);

                                        // The child runs its own DataPreprocessing, so deeper
                                        // levels load through nested queries.
                                        List<T> dataResult = dv.List<T>();

                                        //设置为单条结果或者多条结果都可以
                                        if (subDvCol.IsList)
                                        {
                                            subDvCol.SetValue(dataItem, dataResult);
                                        }
                                        else
                                        {
                                            subDvCol.SetValue(dataItem, dataResult.Count > 0 ? dataResult.First() : null);
                                        }
                                    }

                                });
                            }
                            else
                            {
                                // Without segmentation, only the query with no Root loads the
                                // whole view once, with no conditions, and links rows in memory
                                // with SetTreeNodeChildren.
                                if (QueryableContext.Root == null)
                                {
                                    List<T> dataResult = new DVQueryable(DbClient, subDvCol.SubDvMapper.DvMapperType, this)
                                            .SetForceLoadSubView(ForceLoadSubView)
                                            .List<T>();

                                    if (dataResult.Count > 0)
                                    {
                                        dataList.ForEach(item => SetTreeNodeChildren<T>(item, dataResult, subDvCol));
                                    }
                                }
                            }
                        }
                        else
                        {
                            // This reduces to: Root is null, or the root's mapper differs from the
                            // sub-view. So a nested query never reloads the root's own view.
                            if ((QueryableContext.Root != null && QueryableContext.Root.Dvq.DVMapper != subDvCol.SubDvMapper) || QueryableContext.Root == null)
                            {
                                // Collects each row's main-field value as text and drops null or
                                // empty values. Duplicates are kept.
                                List<string> foreignDvFieldValues = dataList.Select(dataItem =>
                                {
                                    dynamic main = Clay.Object(dataItem);
                                    string value = (main[subDvCol.MainDvFieldName])?.ToString();
                                    return value;
                                }).Where(value => !string.IsNullOrEmpty(value)).ToList();

                                if (foreignDvFieldValues.Count > 0)
                                {
                                    // One IN query loads the sub-view for all rows; for example,
                                    // values 1, 2 and 3 become "1,2,3", and the condition builder
                                    // handles that text.
                                    var dv = new DVQueryable(DbClient, subDvCol.SubDvMapper, this).SetForceLoadSubView(ForceLoadSubView).AddWhere(subDvCol.ForeignDvFieldName, "in", string.Join(",", foreignDvFieldValues));

                                    // T is the main row type, so List is called through reflection
                                    // with the sub-view's type. It is the only method named List
                                    // here, and Mapster turns the result into a list of objects.
                                    var execListTypeDefine = typeof(DVQueryable).GetMethod("List")?.MakeGenericMethod(subDvCol.SubDvMapper.DvMapperType);
                                    List<object>? subDvResult = null;
                                    if (execListTypeDefine != null)
                                    {
                                        subDvResult = Mapster.TypeAdapter.Adapt<List<object>>(execListTypeDefine.Invoke(dv, Array.Empty<object>()));
                                    }

                                    if (subDvResult != null)
                                    {
                                        dataList.ForEach(dataItem =>
                                        {

                                            dynamic mainDvColObj = Clay.Object(dataItem);
                                            dynamic mainFieldValue = mainDvColObj[subDvCol.MainDvFieldName];

                                            // Pairs sub-rows to this row by dynamic equality
                                            // between the sub-row's foreign field and this row's
                                            // main field.
                                            var subDvItemList = subDvResult.Where(subDvItem => (bool)(Clay.Object(subDvItem)[subDvCol.ForeignDvFieldName] == mainFieldValue)).ToList();
                                            if (subDvCol.IsList)
                                            {
                                                // List columns are filled through the property
                                                // type's Add method. If the property is null, a
                                                // collection is first created with Activator, which
                                                // needs a parameterless constructor. Items already
                                                // in it are kept and the matches are appended.
                                                System.Reflection.MethodInfo? execAddMethod = subDvCol.DvReflectionFieldInfo.PropertyType.GetMethod("Add");
                                                if (execAddMethod != null)
                                                {
                                                    var instance = subDvCol.GetValue(dataItem);
                                                    if (instance == null)
                                                    {
                                                        instance = Activator.CreateInstance(subDvCol.DvReflectionFieldInfo.PropertyType);
                                                        subDvCol.SetValue(dataItem, instance);
                                                    }
                                                    subDvItemList.ForEach(item => execAddMethod.Invoke(instance, new object[] { item }));
                                                }
                                            }
                                            else
                                            {
                                                subDvCol.SetValue(dataItem, subDvItemList.Any() ? subDvItemList.First() : null);
                                            }

                                        });
                                    }
                                }
                            }



                        }
                    });
                }
            }


            #region 查询结果在查询结束后的回调处理
            //用户不是从子表询问时，才回调查询器
            if (QueryableContext?.Parent?.Dvq.DVMapper != DVMapper)
            {
                // Uses the same parent-mapper gate as the before-select filters, so
                // self-referencing child queries do not call the after-select filters.
                Task.WaitAll(App.GetServices<IDvAfterSelectFilter<T>>().Select(filter => filter.AfterSelectHandler(dataList, DbClient)).ToArray());
            }
            #endregion
            return dataList;
        }


        /// <summary>
        /// 获取数据详情
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id"></param>
        /// <returns></returns>
        public T GetFromDataByMainRecId<T>(string id) where T : class, new()
        {
            // The detail view selects every form column instead of the visible list columns, and
            // forces sub-views to load for this one call.
            QueryListExpr = string.Join(",", DVMapper.FromColumns.Select(item => item.SelectExpr).ToList());

            ForceLoadSubView = true;
            // SetPrimaryKeyValue drops any earlier conditions, and First leaves the paging at page
            // 1, size 1 on this instance.
            T detailData = this.SetPrimaryKeyValue(id).First<T>();
            ForceLoadSubView = false;
            return detailData;

        }

        /// <summary>
        /// 只获取显示列数据详情
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id"></param>
        /// <returns></returns>
        public T GetDetailMainRecId<T>(string id) where T : class, new()
        {
            // Unlike the constructor's default, this takes every list column, whether its
            // QueryListVisibility is true or not.
            QueryListExpr = string.Join(",", DVMapper.ListColumns.Select(item => item.SelectExpr).ToList());

            ForceLoadSubView = true;
            T detailData = this.SetPrimaryKeyValue(id).First<T>();
            ForceLoadSubView = false;
            return detailData;
        }

        #endregion



        #region 查询结果
        public List<T> PageList<T>(ref int totalRecCount) where T : class, new()
        {
            // Without a page size, PageList falls back to page 1, size 10. The count query runs
            // first and writes totalRecCount through the ref parameter.
            if (LimitSize <= 0)
                Paging(1, 10);

            var final = CreateSugarQueryableSQL<T>();
            string sql = final.sql;
            string totalSql = final.total;


            totalRecCount = DbClient.Ado.GetInt(totalSql);
            List<T> list = DbClient.SqlQueryable<T>(sql).ToList();

            return DataPreprocessing(list);

        }
        public List<T> List<T>() where T : class, new()
        {
            // Uses any paging set earlier; with none, it returns every matching row.
            var final = CreateSugarQueryableSQL<T>();
            string sql = final.sql;

            List<T> list = DbClient.SqlQueryable<T>(sql).ToList();

            return DataPreprocessing(list);
        }

        public T? First<T>() where T : class, new()
        {
            // Paging stays at 1 and 1 after the call, so a later List on the same instance also
            // returns at most one row.
            Paging(1, 1);
            var final = CreateSugarQueryableSQL<T>();
            string sql = final.sql;

            List<T> list = DbClient.SqlQueryable<T>(sql).ToList();
            T? first = list.FirstOrDefault();
            // Post-processing runs only when a row was found, so sub-views load for that one row.
            return first == null ? null : DataPreprocessing(new List<T>() { first }).First();
        }

        public Dictionary<string, object> First()
        {
            // Returns the first row as column-name and value pairs, using the same path as the
            // generic First.
            return First<Dictionary<string, object>>();
        }

        #endregion
    }
}
