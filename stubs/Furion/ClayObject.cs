// Stand-in for the Furion framework: a dynamic view of an object or dictionary.
using System.Collections;
using System.Dynamic;
using System.Reflection;

namespace Furion.ClayObject;

/// <summary>
/// 对象、字典或 ExpandoObject 的动态视图：IsDefined(name)、[name] 与成员访问给出原值
/// </summary>
public sealed class Clay : DynamicObject
{
    private readonly object target;
    private readonly bool throwOnUndefined;

    private Clay(object target, bool throwOnUndefined)
    {
        this.target = target;
        this.throwOnUndefined = throwOnUndefined;
    }

    /// <summary>创建视图；throwOnUndefined 为 true 时读取未定义的成员抛出异常，否则为 null</summary>
    public static dynamic Object(object obj, bool throwOnUndefined = false) => new Clay(obj, throwOnUndefined);

    /// <summary>是否有此成员</summary>
    public bool IsDefined(string name) => TryRead(name, out _);

    public object this[string name] => TryRead(name, out var value) || !throwOnUndefined
        ? value
        : throw new KeyNotFoundException(name);

    /// <summary>
    /// This view only reads. TrySetMember is not overridden, so assigning a member through it
    /// fails, while Furion's Clay lets members be added and changed.
    /// </summary>
    public override bool TryGetMember(GetMemberBinder binder, out object result)
    {
        result = this[binder.Name];
        return true;
    }

    private bool TryRead(string name, out object value)
    {
        value = null;
        switch (target)
        {
            case null:
                return false;
            case IDictionary<string, object> dictionary:
                return dictionary.TryGetValue(name, out value);
            case IDictionary dictionary:
                if (!dictionary.Contains(name)) return false;
                value = dictionary[name];
                return true;
        }
        var property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
        if (property != null && property.GetIndexParameters().Length == 0)
        {
            value = property.GetValue(target);
            return true;
        }
        var field = target.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
        value = field?.GetValue(target);
        return field != null;
    }
}
