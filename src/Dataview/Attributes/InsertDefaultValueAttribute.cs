/*
 * Marks a property that gets a default value on insert, naming the type to load dynamically
 * (InsertDefaultValue unless another is given) and the arguments for its constructor.
 */
using CALNELIA.AppCore.Dataview.Extras;

namespace CALNELIA.AppCore.Dataview.Attributes;

/// <summary>
/// 该属性用于在添加数据时，需要设置默认值
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class InsertDefaultValueAttribute : Attribute
{
    /// <summary>
    /// 动态加载的类型，继承 InsertDefaultValue
    /// </summary>
    public Type ValueType { get; set; } = typeof(InsertDefaultValue);

    /// <summary>
    /// 用来构造函数的参数
    /// </summary>
    public object?[]? Args { get; set; }

    public InsertDefaultValueAttribute(params object[] args)
    {
        Args = args;
    }

    /// <summary>
    /// This overload chooses a custom value type, while the first keeps the default type.
    /// </summary>
    public InsertDefaultValueAttribute(Type type, params object[] args)
    {
        ValueType = type;
        Args = args;
    }
}
