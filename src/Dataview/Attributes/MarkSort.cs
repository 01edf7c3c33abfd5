namespace CALNELIA.AppCore.Dataview.Attributes;

/// <summary>
/// 排序字段
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class MarkSort : Attribute
{
}
