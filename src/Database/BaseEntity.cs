using CALNELIA.AppCore.Dataview.Attributes;
using SqlSugar;

namespace CALNELIA.AppCore.Database;

/// <summary>
/// 数据库实体
/// </summary>
public class BaseEntity
{
    /// <summary>
    /// id
    /// </summary>
    [SugarColumn(ColumnName = "id", IsPrimaryKey = true, IsIdentity = false)]
    [DVColumn]
    [MarkPrimaryKey]
    public long Id { get; set; }

    /// <summary>
    /// 创建人（当检测到该字段时，会默认赋值）
    /// </summary>
    [SugarColumn(ColumnName = "creator", IsNullable = true)]
    [DVColumn("creator", QueryListVisibility = false)]
    [MarkCreator]
    public long? Creator { get; set; }

    /// <summary>
    /// 更新人（当检测到该字段时，会默认赋值）
    /// </summary>
    [SugarColumn(ColumnName = "modifier", IsNullable = true)]
    [DVColumn("modifier", QueryListVisibility = false)]
    [MarkModifier]
    public long? Modifier { get; set; }

    /// <summary>
    /// 创建时间（当检测到该字段时，会默认赋值）
    /// </summary>
    [SugarColumn(ColumnName = "created_at", InsertServerTime = true, IsOnlyIgnoreUpdate = true)]
    [DVColumn("created_at")]
    [MarkCreatedAt]
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 更新时间（当检测到该字段时，会默认赋值）
    /// </summary>
    [SugarColumn(ColumnName = "updated_at", InsertServerTime = true, UpdateServerTime = true)]
    [DVColumn("updated_at")]
    [MarkModifyAt]
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// 有效性（ 1：有效；0无效 ）<br />
    /// 此字段不用于查询条件解析，同时当检测到该字段时，会默认赋值<br />
    /// 当该字段为 0 时，将被mysql转义为 0x01 或 NULL ，sqlsugar的DbColumn特性过滤掉为 1 的字段。
    /// </summary>
    [SugarColumn(ColumnName = "valid", ColumnDataType = "tinyint", Length = 1, DefaultValue = "1", IsOnlyIgnoreInsert = true)]
    [DVColumn]
    [MarKDisable]
    public int Valid { get; set; } = 1;

    /// <summary>
    /// 是否删除（ 0：未删除；1：已删除 ）<br />
    /// 此字段不用于查询条件解析，当检测到该字段时，会默认赋值<br />
    /// 当该字段为 0 时，将被mysql转义为 0x01 或 NULL ，sqlsugar的DbColumn特性过滤掉为 0 的字段。
    /// </summary>
    [SugarColumn(ColumnName = "is_delete", ColumnDataType = "tinyint", Length = 1, DefaultValue = "0", IsOnlyIgnoreInsert = true)]
    [DVColumn]
    public int IsDelete { get; set; } = 0;

    /// <summary>
    /// 备注
    /// </summary>
    [SugarColumn(ColumnName = "memo", Length = 500, IsNullable = true)]
    [DVColumn]
    public string Memo { get; set; } = string.Empty;
}
