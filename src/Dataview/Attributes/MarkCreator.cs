namespace CALNELIA.AppCore.Dataview.Attributes;

/// <summary>
/// 创建人字段
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class MarkCreator : Attribute
{
}
