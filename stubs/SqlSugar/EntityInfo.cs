// Stand-in for SqlSugar: the mapping attributes, column converters and how rows become objects.
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Text;

namespace SqlSugar;

/// <summary>
/// 实体对应的表
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public class SugarTable(string tableName) : Attribute
{
    /// <summary>
    /// SqlSugar's own attribute also takes a table description and has more flags than the one this
    /// stub keeps.
    /// </summary>
    public string TableName { get; set; } = tableName;
    public bool IsDisabledUpdateAll { get; set; }
}

/// <summary>
/// 属性对应的列；SqlParameterDbType 可给一个 ISugarDataConverter 类型作为列的转换器
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class SugarColumn : Attribute
{
    public string ColumnName { get; set; }
    public string ColumnDataType { get; set; }
    public int Length { get; set; }
    public bool IsNullable { get; set; }
    public bool IsPrimaryKey { get; set; }
    public bool IsIdentity { get; set; }
    public string DefaultValue { get; set; }
    public string ColumnDescription { get; set; }
    public bool InsertServerTime { get; set; }
    public bool UpdateServerTime { get; set; }
    public bool IsOnlyIgnoreInsert { get; set; }
    public bool IsOnlyIgnoreUpdate { get; set; }
    public bool IsIgnore { get; set; }
    /// <summary>
    /// SqlSugar's own column attribute has more settings, such as IsJson, that this stub does not
    /// have.
    /// </summary>
    public Type SqlParameterDbType { get; set; }
}

/// <summary>
/// 列转换器：写入时把值转为参数，读取时把列转为属性值
/// </summary>
public interface ISugarDataConverter
{
    SugarParameter ParameterConverter<T>(object value, int i);
    T QueryConverter<T>(IDataRecord dr, int i);
}

internal sealed class EntityColumn
{
    public PropertyInfo Property;
    public SugarColumn Attr;
    public ISugarDataConverter Converter;
    public string Name => string.IsNullOrEmpty(Attr.ColumnName) ? Property.Name : Attr.ColumnName;

    public SugarParameter ToParameter(object value, int i) => (SugarParameter)Invoke(nameof(ISugarDataConverter.ParameterConverter), value, i);

    public object Read(IDataRecord record, int i) => Invoke(nameof(ISugarDataConverter.QueryConverter), record, i);

    private object Invoke(string method, object arg, int i) => typeof(ISugarDataConverter).GetMethod(method)!
        .MakeGenericMethod(Property.PropertyType).Invoke(Converter, BindingFlags.DoNotWrapExceptions, null, [arg, i], null);
}

internal static class EntityInfo
{
    private static readonly ConcurrentDictionary<Type, List<EntityColumn>> Cache = new();

    public static string TableName(Type type) => type.GetCustomAttribute<SugarTable>()?.TableName ?? type.Name;

    /// <summary>可读写的公共属性（含 IsIgnore 的，由调用方过滤）</summary>
    public static List<EntityColumn> Columns(Type type) => Cache.GetOrAdd(type, t => t.GetProperties()
        .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
        .Select(p =>
        {
            var attr = p.GetCustomAttribute<SugarColumn>() ?? new SugarColumn();
            var converter = attr.SqlParameterDbType is { } ct && typeof(ISugarDataConverter).IsAssignableFrom(ct)
                ? (ISugarDataConverter)Activator.CreateInstance(ct) : null;
            return new EntityColumn { Property = p, Attr = attr, Converter = converter };
        }).ToList());

    public static EntityColumn Column(Type type, string propertyName) => Columns(type).FirstOrDefault(c => c.Property.Name == propertyName);

    /// <summary>标识符加反引号（a.b 分段）</summary>
    public static string Quote(string name) => name.Contains('`') ? name : string.Join(".", name.Split('.').Select(part => $"`{part}`"));

    public static object ChangeType(object value, Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (value == null || value is DBNull) return null;
        if (type.IsInstanceOfType(value)) return value;
        if (type.IsEnum) return value is string s ? Enum.Parse(type, s, true) : Enum.ToObject(type, Convert.ToInt64(value));
        if (type == typeof(Guid)) return Guid.Parse(value.ToString()!);
        if (type == typeof(string)) return value is byte[] bytes ? Encoding.UTF8.GetString(bytes) : Convert.ToString(value);
        return Convert.ChangeType(value, type);
    }

    /// <summary>
    /// 读出所有行：object 与 Dictionary&lt;string, object&gt; 得到不区分大小写的字典，简单类型取第一列，
    /// 类按列名对应属性名、SugarColumn 列名或去掉下划线的属性名（不区分大小写），有转换器的列由转换器读取
    /// </summary>
    public static List<T> ReadRows<T>(DbDataReader reader)
    {
        var list = new List<T>();
        var type = typeof(T);
        // Rows asked for as object, and so as dynamic, come back here as case-insensitive
        // dictionaries, where SqlSugar gives ExpandoObject rows.
        if (type == typeof(object) || type == typeof(Dictionary<string, object>))
        {
            while (reader.Read())
            {
                var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                list.Add((T)(object)row);
            }
            return list;
        }
        var underlying = Nullable.GetUnderlyingType(type) ?? type;
        if (underlying.IsPrimitive || underlying.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid) || type == typeof(byte[]))
        {
            while (reader.Read()) list.Add((T)ChangeType(reader.GetValue(0), type));
            return list;
        }
        var columns = Columns(type);
        var map = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i)).Select(name =>
            columns.FirstOrDefault(c => c.Property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? columns.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? columns.FirstOrDefault(c => c.Property.Name.Equals(name.Replace("_", ""), StringComparison.OrdinalIgnoreCase))).ToArray();
        while (reader.Read())
        {
            var item = Activator.CreateInstance<T>();
            for (var i = 0; i < map.Length; i++)
            {
                if (map[i] is not { } col || reader.IsDBNull(i)) continue;
                col.Property.SetValue(item, col.Converter != null ? col.Read(reader, i) : ChangeType(reader.GetValue(i), col.Property.PropertyType));
            }
            list.Add(item);
        }
        return list;
    }
}
