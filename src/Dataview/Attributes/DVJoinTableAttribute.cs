using CALNELIA.AppCore.Dataview.Enums;

namespace CALNELIA.AppCore.Dataview.Attributes;

[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
public class DVJoinTableAttribute : Attribute
{
    /// <summary>
    /// 关联数据视图类型：inner join、left join、right join
    /// </summary>
    public JoinDVTypeEnum Type { get; set; } = JoinDVTypeEnum.LEFT;

    /// <summary>
    /// 连接的数据库表名
    /// 如果不填，在查询时尝试得到当前数据视图所在的类型，如果能读取到Dataview特性，则读取 dbTableName
    /// </summary>
    public string JoinTableName { get; set; } = "";

    /// <summary>
    /// 连接的数据库表的别名
    /// </summary>
    public string JoinTableAlias { get; set; } = "";

    /// <summary>
    /// 连接的数据库表的 on 匹配字段
    /// </summary>
    public string JoinTableDBFieldName { get; set; } = "id";

    /// <summary>
    /// 主表的数据库表匹配字段
    /// 如果不填，在查询时尝试得到主表数据视图所在的类型，如果能读取到Dataview特性，则读取 dbTableAlias
    /// </summary>
    public string? FromTableAlias { get; set; }

    /// <summary>
    /// 主表的匹配字段（声明连接的关联表 Join 操作）
    /// </summary>
    public string FromTableDBFieldName { get; set; } = "id";

    /// <summary>
    /// 连接的数据库表的连接关联条件（不需要加 and 关键字）
    /// </summary>
    public string? WhereExpr { get; set; }

    public DVJoinTableAttribute()
    {
    }
}
