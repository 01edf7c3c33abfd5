/*
 * Static helpers. One flattens an object or a string-keyed dictionary into a dictionary; the other
 * creates instances through reflection, including with non-public constructors.
 */
using System.Reflection;

namespace CALNELIA.AppCore.Support;

/// <summary>
/// 通用工具
/// </summary>
public static class MkTools
{
    /// <summary>
    /// 对象转字典（键为首字母小写的属性名，与接口收到的 JSON 数据一致）
    /// </summary>
    /// <param name="obj">对象或字典</param>
    /// <param name="ignoreNull">忽略值为 null 的属性</param>
    public static Dictionary<string, object> ObjectToDictionary(object obj, bool ignoreNull = true)
    {
        // Dictionary keys are kept unchanged; only reflected property names get a lowered first
        // letter, so RoleNames becomes roleNames.
        var items = obj is IDictionary<string, object> dic
            ? dic.Select(item => (item.Key, item.Value))
            : obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Select(p => (p.Name.ToLowerFirst(), p.GetValue(obj)));

        // With ignoreNull false, null values are kept even though the value type is declared
        // non-null.
        return items.Where(item => !ignoreNull || item.Item2 != null).ToDictionary(item => item.Item1, item => item.Item2!);
    }

    /// <summary>
    /// 创建实例（可调用非公开的构造函数）
    /// </summary>
    public static T CreateInstance<T>(params object?[] args)
    {
        // Binder and culture are null, so the default binder picks the constructor that matches
        // args.
        return (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null)!;
    }
}
