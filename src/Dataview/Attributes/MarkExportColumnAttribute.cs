/*
 * Marks a property as a column in exported tables and requires the title shown for that column.
 */
namespace CALNELIA.AppCore.Dataview.Attributes;

/// <summary>
/// 该特性用于导出表格时标注导出的表格列
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class MarkExportColumnAttribute : Attribute
{
    /// <summary>
    /// 导出的列提示标题配置
    /// </summary>
    public string? Title { get; set; }

    public MarkExportColumnAttribute(string title)
    {
        Title = title;
    }
}
