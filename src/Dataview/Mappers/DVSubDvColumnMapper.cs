/*
 * Describes a property that holds one child view or a list of them. It records the child type, the
 * fields linking parent to child, and the load and delete options from the SubDataview attribute.
 * It also reads and writes that property on either a typed view object or a dictionary row.
 */
using System.Collections;
using System.Reflection;
using CALNELIA.AppCore.Dataview.Attributes;

namespace CALNELIA.AppCore.Dataview.Mappers;

/// <summary>
/// 子视图列映射
/// </summary>
public class DVSubDvColumnMapper
{
    private readonly Type SubDvType;

    /// <summary>
    /// 属性名
    /// </summary>
    public string Alias { get; }

    /// <summary>
    /// 子视图映射（用时取得，视图的子视图可以是自身）
    /// </summary>
    public DataviewMapper SubDvMapper => DataviewMapper.Build(SubDvType);

    /// <summary>
    /// 是否列表
    /// </summary>
    public bool IsList { get; }

    public string MainDvFieldName { get; }

    public string ForeignDvFieldName { get; }

    public bool CascadeDelete { get; }

    public bool SegmentedLoad { get; }

    /// <summary>
    /// 作为下级查询时不加载
    /// </summary>
    public bool Ignore { get; }

    /// <summary>
    /// 列表查询时是否加载
    /// </summary>
    public bool QueryVisibility { get; }

    public PropertyInfo DvReflectionFieldInfo { get; }

    public DVSubDvColumnMapper(PropertyInfo property)
    {
        // The null-forgiving access relies on the attribute being present; DataviewMapper builds
        // this mapper only for properties marked with it.
        var subDv = property.GetCustomAttribute<SubDataviewAttribute>()!;
        DvReflectionFieldInfo = property;
        Alias = property.Name;
        // Any generic enumerable, such as List<ProductSpecDv>, is treated as a list whose child
        // type is its first generic argument; any other type is a single child.
        IsList = property.PropertyType.IsGenericType && typeof(IEnumerable).IsAssignableFrom(property.PropertyType);
        SubDvType = IsList ? property.PropertyType.GetGenericArguments()[0] : property.PropertyType;
        MainDvFieldName = subDv.MainDvFieldName ?? "Id";
        ForeignDvFieldName = subDv.ForeignDvFieldName ?? "";
        CascadeDelete = subDv.CascadeDelete;
        SegmentedLoad = subDv.SegmentedLoad;
        Ignore = subDv.IgnoreSubDvLoad;
        QueryVisibility = property.GetCustomAttribute<DVColumnAttribute>()?.QueryListVisibility ?? true;
    }

    /// <summary>
    /// A dictionary row is looked up by the property name and gives null when the key is missing.
    /// </summary>
    public object? GetValue(object data) => data is IDictionary<string, object> dic ? dic.TryGetValue(Alias, out var value) ? value : null : DvReflectionFieldInfo.GetValue(data);

    public void SetValue(object data, object? value)
    {
        if (data is IDictionary<string, object> dic) dic[Alias] = value!;
        else DvReflectionFieldInfo.SetValue(data, value);
    }
}
