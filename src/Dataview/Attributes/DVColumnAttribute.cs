using CALNELIA.AppCore.Dataview.Enums;

namespace CALNELIA.AppCore.Dataview.Attributes;

[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class DVColumnAttribute : Attribute
{
    /// <summary>
    /// 字段所属原表名
    /// </summary>
    public string? DbFieldName { get; set; }

    /// <summary>
    /// 表达式，计算字段时需要表达式
    /// </summary>
    public string? Expr { get; set; }

    /// <summary>
    /// 字段默认值
    /// </summary>
    public object? DefaultValue { get; set; }

    /// <summary>
    /// 设置聚合函数
    /// 作用：当dv设置了聚合函数，查询时会自动添加该函数到字段中
    /// </summary>
    public AggregateFuncEnum AggregateFunc { get; set; } = AggregateFuncEnum.NULL;

    /// <summary>
    /// 是否为分组字段：
    /// 作用
    /// 1）当dv中所有字段都没有设置聚合函数时，查询中对应的字段字符串将自动加group by
    /// 2）仅当dv中某一个字段设置了聚合函数，才允许分组字段结果
    /// </summary>
    public bool IsGroup { get; set; } = false;

    /// <summary>
    /// 是否在列表查询中显示该字段
    /// </summary>
    public bool QueryListVisibility { get; set; } = true;

    /// <summary>
    /// 是否把该字段转换成json类型
    /// </summary>
    public bool IsJsonType { get; set; } = false;

    /// <summary>
    /// 该字段是否自动增加
    /// </summary>
    public bool AutoIncrement { get; set; } = false;

    /// <summary>
    /// 该字段的值是否全局唯一
    /// 但是查询时，被设置为 true 的字段值，将不支持模糊匹配，用 like 查询匹配查询精度将下降
    /// 这样做的原因是为了性能优化
    /// </summary>
    public bool ValueUnique { get; set; } = false;

    public DVColumnAttribute(string dbFieldName)
    {
        DbFieldName = dbFieldName;
    }

    public DVColumnAttribute() { }
}
