namespace CALNELIA.AppCore.Dataview.Attributes;

/// <summary>
/// 创建时间字段
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class MarkCreatedAt : Attribute
{
}
