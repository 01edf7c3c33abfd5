/*
 * Declares the entities and dataviews the dataview tests run against, a controller that turns off
 * every operation and one filter class for DvItem. SugarTable and SugarColumn describe the tables
 * to SqlSugar. Dataview and DVColumn describe how each view selects, joins, groups and marks its
 * columns. Three of the views read the same table, t_dv_item, each in a different shape.
 * DvItemFilters writes a line for each hook it receives into a static queue, so a test can check
 * the order and arguments of the select, save and delete calls after a request.
 */
using System.Collections.Concurrent;
using CALNELIA.AppCore.Dataview;
using CALNELIA.AppCore.Dataview.Attributes;
using CALNELIA.AppCore.Dataview.Enums;
using CALNELIA.AppCore.Dataview.Extras;
using CALNELIA.AppCore.Dataview.Tools;
using Furion.DependencyInjection;
using SqlSugar;

namespace CALNELIA.AppCore.Tests.Dataviews;

/// <summary>Logical delete, a unique code, an expression column; deleted rows hidden by DefaultQueryWhere.</summary>
[SugarTable("t_dv_item")]
[Dataview("t_dv_item", Desc = "测试项目", DefaultQueryWhere = "`dv_t0`.`is_delete` = 0")]
public class DvItem
{
    [SugarColumn(ColumnName = "id", IsPrimaryKey = true)] [DVColumn] public long Id { get; set; }
    /// <summary>
    /// ValueUnique marks code as a column whose value must not repeat across rows.
    /// </summary>
    [SugarColumn(ColumnName = "code", Length = 80)] [DVColumn("code", ValueUnique = true)] public string Code { get; set; }
    [SugarColumn(ColumnName = "grp", Length = 80, IsNullable = true)] [DVColumn("grp")] public string Grp { get; set; }
    [SugarColumn(ColumnName = "qty")] [DVColumn("qty")] public int Qty { get; set; }
    [SugarColumn(ColumnName = "modifier", IsNullable = true)] [DVColumn("modifier")] [MarkModifier] public long? Modifier { get; set; }
    /// <summary>
    /// This is the logical delete column that DefaultQueryWhere tests through the dv_t0 alias, so
    /// rows with any other value are left out of default queries. The database default of 0 keeps
    /// new rows visible.
    /// </summary>
    [SugarColumn(ColumnName = "is_delete", DefaultValue = "0")] [DVColumn("is_delete")] [MarkLogicDelete] public int IsDelete { get; set; }
    /// <summary>
    /// This is not a table column (IsIgnore). Its value is computed in the query from the
    /// expression, so a row with qty 5 reads back with DoubleQty 10.
    /// </summary>
    [SugarColumn(IsIgnore = true)] [DVColumn(Expr = "`dv_t0`.`qty` * 2")] public int DoubleQty { get; set; }
}

/// <summary>
/// It has no Dataview attribute, so tag rows are reached only through DvItemTag's join on item_id.
/// </summary>
[SugarTable("t_dv_tag")]
public class DvTag
{
    [SugarColumn(ColumnName = "id", IsPrimaryKey = true)] public long Id { get; set; }
    [SugarColumn(ColumnName = "item_id")] public long ItemId { get; set; }
    [SugarColumn(ColumnName = "label", Length = 80)] public string Label { get; set; }
}

/// <summary>Items joined with their tags.</summary>
[Dataview("t_dv_item", DefaultQueryWhere = "`dv_t0`.`is_delete` = 0")]
[DVJoinTable(JoinTableName = "t_dv_tag", JoinTableAlias = "tg", JoinTableDBFieldName = "item_id", FromTableDBFieldName = "id")]
public class DvItemTag
{
    [DVColumn] public long Id { get; set; }
    [DVColumn("code")] public string Code { get; set; }
    /// <summary>
    /// The tg prefix is the join alias declared on the class, so Label reads t_dv_tag.label from
    /// rows whose item_id equals the item's id. An item with several matching tags yields one row
    /// per tag.
    /// </summary>
    [DVColumn("tg.label")] public string Label { get; set; }
}

/// <summary>Totals per group.</summary>
[Dataview("t_dv_item", DefaultQueryWhere = "`dv_t0`.`is_delete` = 0")]
public class DvItemStat
{
    /// <summary>
    /// Rows are grouped by grp, with qty summed and ids counted in each group. For example, two
    /// visible rows in group a with qty 3 and 4 give Total 7 and Count 2.
    /// </summary>
    [DVColumn("grp", IsGroup = true)] public string Grp { get; set; }
    [DVColumn("qty", AggregateFunc = AggregateFuncEnum.SUM)] public decimal Total { get; set; }
    [DVColumn("id", AggregateFunc = AggregateFuncEnum.COUNT)] public long Count { get; set; }
}

/// <summary>A tree: the sub-dataview is the dataview itself; new nodes get an insert default kind.</summary>
[SugarTable("t_dv_tree")]
[Dataview("t_dv_tree")]
public class DvNode
{
    [SugarColumn(ColumnName = "id", IsPrimaryKey = true)] [DVColumn] public long Id { get; set; }
    [SugarColumn(ColumnName = "parent_id", IsNullable = true)] [DVColumn("parent_id")] public long? ParentId { get; set; }
    [SugarColumn(ColumnName = "name", Length = 80)] [DVColumn("name")] public string Name { get; set; }
    /// <summary>
    /// When an insert leaves kind out, InsertDefaultValue gives it the value node.
    /// </summary>
    [SugarColumn(ColumnName = "kind", Length = 20)] [DVColumn("kind")] [InsertDefaultValue("node")] public string Kind { get; set; }
    [SugarColumn(ColumnName = "sort")] [DVColumn("sort")] [MarkSort] public int Sort { get; set; }
    /// <summary>
    /// Children are read from this same view by matching their ParentId to the parent's key, so the
    /// type nests inside itself.
    /// </summary>
    [SugarColumn(IsIgnore = true)] [SubDataview(ForeignDvFieldName = "ParentId")] public List<DvNode> Children { get; set; }
}

/// <summary>The items by a key named apart from its column; qty is the disable column.</summary>
[Dataview("t_dv_item")]
public class DvItemByKey
{
    /// <summary>
    /// MarkPrimaryKey makes ItemKey the key of this view even though its column is named id.
    /// </summary>
    [DVColumn("id")] [MarkPrimaryKey] public long ItemKey { get; set; }
    [DVColumn("qty")] [MarKDisable] public int Qty { get; set; }
}

/// <summary>Every call refused.</summary>
public class DvItemLockedController : DataviewApiController<DvItem>
{
    public override bool AllowSelect { get; set; } = false;
    public override bool AllowInsert { get; set; } = false;
    public override bool AllowUpdate { get; set; } = false;
    public override bool AllowDelete { get; set; } = false;
    public override bool AllowExport { get; set; } = false;
}

/// <summary>The six DvItem filters: each notes its call; the save filter fills a missing group on insert, the select filter leaves out groups ending in hidden.</summary>
public class DvItemFilters : ISingleton, IDvSelectFilter<DvItem>, IDvAfterSelectFilter<DvItem>, IDvSaveFilter<DvItem>,
    IDvAfterSaveFilter<DvItem>, IDvDeleteFilter<DvItem>, IDvAfterDeleteFilter<DvItem>
{
    /// <summary>
    /// The queue is static, so every instance and every test that runs these filters shares it.
    /// Entries stay until something clears them, so an assertion should look for its own entries.
    /// </summary>
    public static readonly ConcurrentQueue<string> Calls = new();

    private static Task Note(string call)
    {
        Calls.Enqueue(call);
        return Task.CompletedTask;
    }

    public Task BeforeSelectHandler(DVQueryable dvq, ISqlSugarClient dbClient)
    {
        // The condition is added to the query before it runs, so any group ending in hidden is
        // kept out of the result.
        dvq.AddWhere("Grp", "not like", "%hidden");
        return Note("select");
    }

    /// <summary>
    /// Records the codes of the returned rows in order, joined by commas, for example "afterSelect
    /// a,b".
    /// </summary>
    public Task AfterSelectHandler(List<DvItem> result, ISqlSugarClient dbClient) => Note("afterSelect " + string.Join(",", result.Select(i => i.Code)));

    public Task SaveHandler(bool hasInsertOperation, Dictionary<string, object> data, ISqlSugarClient dbClient)
    {
        // TryAdd leaves a grp already present in the data untouched. Only inserts without a grp
        // get "filled", and updates never get one.
        if (hasInsertOperation) data.TryAdd("grp", "filled");
        // A missing code prints as empty, because GetValueOrDefault gives null for it.
        return Note($"save {hasInsertOperation} {data.GetValueOrDefault("code")}");
    }

    public Task AfterSaveHandler(bool hasInsertOperation, DvItem data, ISqlSugarClient dbClient) => Note($"afterSave {hasInsertOperation} {data.Code} {data.Qty}");

    /// <summary>
    /// Records the ids of the rows about to be deleted, for example "delete 1,2". The after-delete
    /// hook below records the same form, so a test can compare the two.
    /// </summary>
    public Task DeleteHandler(List<DvItem> result, ISqlSugarClient dbClient) => Note("delete " + string.Join(",", result.Select(i => i.Id)));

    public Task AfterDeleteHandler(List<DvItem> result, ISqlSugarClient dbClient) => Note("afterDelete " + string.Join(",", result.Select(i => i.Id)));
}
