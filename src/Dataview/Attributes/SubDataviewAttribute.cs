namespace CALNELIA.AppCore.Dataview.Attributes;

/// <summary>
/// 此特性用在对应外键查询关系
/// 这种查询方式，依赖主键Id，请不要主动指定Model的主键识别，也不要使用DVColumn特性，这些动作会导致查询匹配不到主键导致出错
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class SubDataviewAttribute : Attribute
{
    /// <summary>
    /// 主表数据视图字段名称
    /// </summary>
    public string? MainDvFieldName { get; set; } = "Id";

    /// <summary>  
    /// 子视图对应的查询视图字段名称
    /// </summary>
    public string? ForeignDvFieldName { get; set; } = "";

    /// <summary>
    /// 先查询子数据指定查询的语句，再搜索主数据视图的数据，合并为一个数据
    /// （预留功能，暂时无用）
    /// </summary>
    public bool SegmentedLoad { get; set; } = false;

    /// <summary>
    /// 级连删除
    /// 该字段暂时无效
    /// </summary>
    public bool CascadeDelete { get; set; } = false;

    /// <summary>
    /// 级连更新
    /// 该功能为预留功能，默认开启
    /// </summary>
    public bool CascadeUpdate { get; set; } = true;

    /// <summary>
    /// 忽略加载子视图数据
    /// （注意：下级查询会重复调用视图组装）
    /// </summary>
    public bool IgnoreSubDvLoad { get; set; } = true;
}
