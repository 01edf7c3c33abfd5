/*
 * Reads one view property's attributes once, in the constructor, and turns them into the SQL
 * fragments and flags the dataview mapper relies on. These are the field name, the select,
 * condition and update expressions, the key and auto-increment flags, and the export title. Only
 * the column and insert-default attributes are stored; the marker checks read the property's
 * attributes again on every call. Insert defaults come from instantiating a configured value type,
 * and Valid decides whether null may be stored in the property.
 */
using System.Reflection;
using CALNELIA.AppCore.Dataview.Attributes;
using CALNELIA.AppCore.Dataview.Enums;
using CALNELIA.AppCore.Dataview.Extras;
using SqlSugar;

namespace CALNELIA.AppCore.Dataview.Mappers;

/// <summary>
/// 视图列映射
/// </summary>
public class DVColumnMapper
{
    private readonly DVColumnAttribute? DvColumn;

    private readonly InsertDefaultValueAttribute? InsertDefault;

    /// <summary>
    /// 属性名
    /// </summary>
    public string Alias { get; }

    /// <summary>
    /// 表字段名：DVColumn(name)，否则 SugarColumn.ColumnName，否则属性名；“别名.字段”为关联表的字段
    /// </summary>
    public string FieldName { get; }

    /// <summary>
    /// 列的 SQL 表达式（条件、排序、分组用）
    /// </summary>
    public string FieldExpr { get; }

    /// <summary>
    /// 查询列表达式：FieldExpr AS `属性名`
    /// </summary>
    public string SelectExpr { get; }

    /// <summary>
    /// 更新语句中的字段
    /// </summary>
    public string UpdateFieldExpr { get; }

    /// <summary>
    /// 反射属性
    /// </summary>
    public PropertyInfo DvReflectionFieldInfo { get; }

    /// <summary>
    /// 是否主表自身的列（非表达式、非聚合、非关联表）
    /// </summary>
    public bool IsFromColumn { get; }

    public bool IsPrimaryKey { get; }

    public bool IsGroup => DvColumn?.IsGroup == true;

    public bool QueryListVisibility => DvColumn?.QueryListVisibility ?? true;

    public bool ValueUnique => DvColumn?.ValueUnique == true;

    public bool AutoIncrement { get; }

    public bool MarkLogicDelete { get; }

    public bool MarkDisable { get; }

    /// <summary>
    /// 是否导出列
    /// </summary>
    public bool IsExportColumn { get; }

    /// <summary>
    /// 导出标题
    /// </summary>
    public string Title { get; }

    public DVColumnMapper(PropertyInfo property, string tableAlias)
    {
        DvReflectionFieldInfo = property;
        DvColumn = property.GetCustomAttribute<DVColumnAttribute>();
        InsertDefault = property.GetCustomAttribute<InsertDefaultValueAttribute>();
        var sugarColumn = property.GetCustomAttribute<SugarColumn>();
        var export = property.GetCustomAttribute<MarkExportColumnAttribute>();

        Alias = property.Name;
        // Example: a property Name with DVColumn("name") gives name. If neither attribute names a
        // column, the property name itself is used.
        FieldName = !string.IsNullOrEmpty(DvColumn?.DbFieldName) ? DvColumn.DbFieldName : !string.IsNullOrEmpty(sugarColumn?.ColumnName) ? sugarColumn.ColumnName : property.Name;
        // With table alias dv_t0 and field name, this gives `dv_t0`.`name`.
        UpdateFieldExpr = $"`{tableAlias}`.`{FieldName}`";

        var aggregate = DvColumn?.AggregateFunc ?? AggregateFuncEnum.NULL;
        // A column counts as the main table's own only when it has no custom expression, no
        // aggregate and no dot in its field name. Only such columns become FromColumns, which are
        // the columns that can be saved.
        IsFromColumn = string.IsNullOrEmpty(DvColumn?.Expr) && aggregate == AggregateFuncEnum.NULL && !FieldName.Contains('.');
        // Precedence is explicit Expr first, then a dotted field quoted per part (spec.name
        // becomes `spec`.`name`), else the qualified main-table column.
        var expr = !string.IsNullOrEmpty(DvColumn?.Expr) ? DvColumn.Expr : FieldName.Contains('.') ? $"`{FieldName.Replace(".", "`.`")}`" : UpdateFieldExpr;
        // A non-NULL aggregate wraps the expression in the enum member's name, giving NAME(expr).
        FieldExpr = aggregate == AggregateFuncEnum.NULL ? expr : $"{aggregate}({expr})";
        SelectExpr = $"{FieldExpr} AS `{Alias}`";

        // Either the framework's primary-key marker or SqlSugar's IsPrimaryKey makes this a key
        // column, and inherited attributes count.
        IsPrimaryKey = property.IsDefined(typeof(MarkPrimaryKey), true) || sugarColumn?.IsPrimaryKey == true;
        AutoIncrement = DvColumn?.AutoIncrement == true || sugarColumn?.IsIdentity == true;
        MarkLogicDelete = property.IsDefined(typeof(MarkLogicDelete), true);
        MarkDisable = property.IsDefined(typeof(MarKDisable), true);
        IsExportColumn = export != null;
        Title = export?.Title ?? Alias;
    }

    public bool HasMarkCreator() => DvReflectionFieldInfo.IsDefined(typeof(MarkCreator), true);

    public bool HasMarkCreatedAt() => DvReflectionFieldInfo.IsDefined(typeof(MarkCreatedAt), true);

    public bool HasMarkModifier() => DvReflectionFieldInfo.IsDefined(typeof(MarkModifier), true);

    public bool HasMarkModifyAt() => DvReflectionFieldInfo.IsDefined(typeof(MarkModifyAt), true);

    public bool HasMarkSort() => DvReflectionFieldInfo.IsDefined(typeof(MarkSort), true);

    /// <summary>
    /// 默认值（DVColumn.DefaultValue）
    /// </summary>
    public object? GetDefaultValue() => DvColumn?.DefaultValue;

    /// <summary>
    /// 新增时的默认值：InsertDefaultValue 特性以 Args 构造 ValueType 取值，否则为默认值
    /// </summary>
    public object? GetInsertDefaultValue()
    {
        if (InsertDefault == null) return GetDefaultValue();
        // Each call builds a new instance of the attribute's InsertDefaultValue-derived type from
        // its Args and returns GetValue. This lets a subclass compute a fresh value for every
        // insert.
        return ((InsertDefaultValue)Activator.CreateInstance(InsertDefault.ValueType, InsertDefault.Args ?? [])!).GetValue();
    }

    /// <summary>
    /// 值能否保存到该列（null 只能保存到可空的属性）
    /// </summary>
    public bool Valid(object? value)
    {
        var type = DvReflectionFieldInfo.PropertyType;
        // Example: null is rejected for int but accepted for int? or string. Any non-null value
        // passes with no type check.
        return value != null || !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
    }

    /// <summary>
    /// 读取数据中该列的值
    /// </summary>
    public object? GetValue(object item) => DvReflectionFieldInfo.GetValue(item);
}
