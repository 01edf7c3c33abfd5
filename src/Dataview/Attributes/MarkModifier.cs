namespace CALNELIA.AppCore.Dataview.Attributes;

/// <summary>
/// 更新人
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class MarkModifier : Attribute
{
}
