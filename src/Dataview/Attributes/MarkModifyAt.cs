namespace CALNELIA.AppCore.Dataview.Attributes;

/// <summary>
/// 更新时间字段
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class MarkModifyAt : Attribute
{
}
