namespace CALNELIA.AppCore.Dataview.Attributes;

/// <summary>
/// 逻辑删除字段
/// 检测到属性后请开启Sugar的逻辑删除
/// QueryableAccessor.MyQueryFilter = Expressionable.Create<视图Entity>().Or(e => e.IsDelete == 0).ToExpression()
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class MarkLogicDelete : Attribute
{
}
