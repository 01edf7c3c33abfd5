namespace CALNELIA.AppCore.Dataview.Attributes;

/// <summary>
/// 有效性字段
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class MarKDisable : Attribute
{
}
