namespace CALNELIA.AppCore.Dataview.Attributes;

[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public class DataviewAttribute : Attribute
{
    /// <summary>
    /// 名称
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// 描述
    /// </summary>
    public string? Desc { get; set; }

    /// <summary>
    /// 原表名
    /// </summary>
    public string? DbTableName { get; set; }

    /// <summary>
    /// 开启数据权限过滤
    /// </summary>
    public bool OpenDataFilter { get; set; } = false;

    /// <summary>
    /// sql 表的别名
    /// </summary>
    public string DbTableAlias { get; set; } = "dv_t0";

    /// <summary>
    /// 默认的查询条件
    /// </summary>
    public string DefaultQueryWhere { get; set; } = string.Empty;

    /// <summary>
    /// 声明数据
    /// </summary>
    public DataviewAttribute() { }

    /// <summary>
    /// 声明DV视图
    /// </summary>
    /// <param name="tableName"></param>
    public DataviewAttribute(string tableName)
    {
        DbTableName = tableName;
    }
}
