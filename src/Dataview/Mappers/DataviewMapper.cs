/*
 * Turns a view type's attributes into a cached description of its table, columns, child views and
 * joins, and assembles SELECT statements from it. Mappers are built lazily per type and stored in
 * a static concurrent dictionary, so the reflection runs once per type and all callers share the
 * result. Callers first render WHERE and ORDER BY text through ConditionToString, which resolves
 * field names to column expressions. They then pass that text and a select list to
 * BuildBaseSelectSql, which adds the precomputed join and group-by fragments.
 */
using System.Collections.Concurrent;
using System.Reflection;
using CALNELIA.AppCore.Dataview.Attributes;
using CALNELIA.AppCore.Dataview.Conditions;
using CALNELIA.AppCore.Dataview.Enums;
using SqlSugar;

namespace CALNELIA.AppCore.Dataview.Mappers;

/// <summary>
/// 数据视图映射：由视图类型的特性得出表、列、子视图、关联表，并生成查询 SQL
/// </summary>
public class DataviewMapper
{
    /// <summary>
    /// Under contention GetOrAdd may run the factory more than once, but only one instance is
    /// stored and returned from then on.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, DataviewMapper> Mappers = new();

    /// <summary>
    /// 取得视图映射（按类型缓存，同一类型总是同一实例）
    /// </summary>
    public static DataviewMapper Build<T>() => Build(typeof(T));

    /// <summary>
    /// 取得视图映射（按类型缓存，同一类型总是同一实例）
    /// </summary>
    public static DataviewMapper Build(Type dvType) => Mappers.GetOrAdd(dvType, type => new DataviewMapper(type));

    /// <summary>
    /// 视图类型
    /// </summary>
    public Type DvMapperType { get; }

    /// <summary>
    /// 主表名
    /// </summary>
    public string TableName { get; }

    /// <summary>
    /// 主表别名
    /// </summary>
    public string TableAlias { get; }

    /// <summary>
    /// 描述
    /// </summary>
    public string Desc { get; }

    /// <summary>
    /// 默认查询条件
    /// </summary>
    public string DefaultQueryWhere { get; }

    /// <summary>
    /// 全部可查询的列
    /// </summary>
    public List<DVColumnMapper> ListColumns { get; }

    /// <summary>
    /// 主表自身的列（可保存）
    /// </summary>
    public List<DVColumnMapper> FromColumns { get; }

    /// <summary>
    /// 导出的列（标注了 MarkExportColumn 的列，未标注时为列表显示的列）
    /// </summary>
    public List<DVColumnMapper> ExportListColumns { get; }

    /// <summary>
    /// 子视图列
    /// </summary>
    public List<DVSubDvColumnMapper> SubDvColumns { get; }

    /// <summary>
    /// 主键列
    /// </summary>
    public DVColumnMapper? PrimaryKeyColumn { get; }

    /// <summary>
    /// 主键属性名（如 Id）
    /// </summary>
    public string PrimaryKeyColumnName => PrimaryKeyColumn?.Alias ?? "Id";

    /// <summary>
    /// 主键表字段名（如 id）
    /// </summary>
    public string PrimaryKeyFieldName => PrimaryKeyColumn?.FieldName ?? "id";

    private readonly string JoinSql;

    private readonly string GroupBySql;

    private DataviewMapper(Type dvType)
    {
        var dv = dvType.GetCustomAttribute<DataviewAttribute>();
        DvMapperType = dvType;
        // Table name precedence is the Dataview DbTableName, then SugarTable, then the class name.
        TableName = dv?.DbTableName ?? dvType.GetCustomAttribute<SugarTable>()?.TableName ?? dvType.Name;
        TableAlias = dv?.DbTableAlias ?? "dv_t0";
        Desc = dv?.Desc ?? dv?.Name ?? dvType.Name;
        DefaultQueryWhere = dv?.DefaultQueryWhere ?? "";

        // Only public, readable, writable, non-indexer properties become columns or child views.
        var props = dvType.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0).ToList();
        SubDvColumns = props.Where(p => p.IsDefined(typeof(SubDataviewAttribute), true)).Select(p => new DVSubDvColumnMapper(p)).ToList();
        // Every other such property becomes a column, whether or not it carries a DVColumn
        // attribute.
        ListColumns = props.Where(p => !p.IsDefined(typeof(SubDataviewAttribute), true)).Select(p => new DVColumnMapper(p, TableAlias)).ToList();
        FromColumns = ListColumns.Where(col => col.IsFromColumn).ToList();
        ExportListColumns = ListColumns.Where(col => col.IsExportColumn).ToList();
        if (ExportListColumns.Count == 0) ExportListColumns = ListColumns.Where(col => col.QueryListVisibility).ToList();
        // The key search covers own columns only: a marked key first, then a property named Id in
        // any case. If neither exists the key stays null, and the key name properties fall back to
        // Id and id.
        PrimaryKeyColumn = FromColumns.FirstOrDefault(col => col.IsPrimaryKey) ?? FromColumns.FirstOrDefault(col => string.Equals(col.Alias, "Id", StringComparison.OrdinalIgnoreCase));

        // Each join renders as " T JOIN `table` AS `alias` ON `alias`.`x` = `from`.`y` AND where".
        // A plain JOIN type adds no prefix, an empty table name reuses the main table, and an
        // empty from-alias uses the main alias.
        JoinSql = string.Concat(dvType.GetCustomAttributes<DVJoinTableAttribute>().Select(join =>
            $" {(join.Type == JoinDVTypeEnum.JOIN ? "" : join.Type + " ")}JOIN `{(string.IsNullOrEmpty(join.JoinTableName) ? TableName : join.JoinTableName)}` AS `{join.JoinTableAlias}`"
            + $" ON `{join.JoinTableAlias}`.`{join.JoinTableDBFieldName}` = `{(string.IsNullOrEmpty(join.FromTableAlias) ? TableAlias : join.FromTableAlias)}`.`{join.FromTableDBFieldName}`"
            + (string.IsNullOrEmpty(join.WhereExpr) ? "" : $" AND {join.WhereExpr}")));
        // Uses each grouped column's full expression, joined by commas, and is empty when no
        // column is grouped.
        GroupBySql = string.Join(",", ListColumns.Where(col => col.IsGroup).Select(col => col.FieldExpr));
    }

    /// <summary>
    /// 按属性名（不区分大小写）或表字段名找到列的 SQL 表达式，找不到返回 null
    /// </summary>
    private string? FindFieldExpr(string fieldName)
    {
        // A property-name match is tried across all columns before a database field-name match; an
        // unknown name returns null to the condition builder.
        var col = ListColumns.FirstOrDefault(item => string.Equals(item.Alias, fieldName, StringComparison.OrdinalIgnoreCase))
                  ?? ListColumns.FirstOrDefault(item => string.Equals(item.FieldName, fieldName, StringComparison.OrdinalIgnoreCase));
        return col?.FieldExpr;
    }

    /// <summary>
    /// 查询条件转成 WHERE 语句
    /// </summary>
    public string? ConditionToString(QueryConditionGroup condition) => condition?.ToConditionString(FindFieldExpr);

    /// <summary>
    /// 排序条件转成 ORDER BY 语句
    /// </summary>
    public string? ConditionToString(OrderByCondition condition) => condition?.ToConditionString(FindFieldExpr);

    /// <summary>
    /// 生成查询语句（含关联表、分组）
    /// </summary>
    /// <param name="select">查询列</param>
    /// <param name="where">条件</param>
    /// <param name="orderBy">排序</param>
    /// <remarks>分组时的计数（COUNT(1)）统计分组数</remarks>
    public string BuildBaseSelectSql(string select, string where, string orderBy)
    {
        var sql = $"SELECT {select} FROM `{TableName}` AS `{TableAlias}`{JoinSql}";
        if (!string.IsNullOrEmpty(where)) sql += " WHERE " + where;
        if (!string.IsNullOrEmpty(GroupBySql))
        {
            sql += " GROUP BY " + GroupBySql;
            // With grouping, a select list that starts with COUNT(1) is wrapped as a subquery, so
            // it counts groups rather than rows and ORDER BY is skipped.
            if (select.StartsWith("COUNT(1)")) return $"SELECT {select} FROM ({sql}) AS `dv_groups`";
        }
        if (!string.IsNullOrEmpty(orderBy)) sql += " ORDER BY " + orderBy;
        return sql;
    }
}
