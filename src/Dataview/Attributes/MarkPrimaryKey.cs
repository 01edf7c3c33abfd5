namespace CALNELIA.AppCore.Dataview.Attributes;

/// <summary>
/// 标记主键
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class MarkPrimaryKey : Attribute
{
}
