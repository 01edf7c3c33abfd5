// Stand-in for SqlSugar: CodeFirst, CREATE TABLE IF NOT EXISTS from [SugarTable] and [SugarColumn].
using System.Reflection;

namespace SqlSugar;

/// <summary>
/// 按实体建表（表已存在时不变）
/// </summary>
public class CodeFirstProvider
{
    private static readonly Dictionary<Type, string> ColumnTypes = new()
    {
        [typeof(int)] = "int", [typeof(long)] = "bigint", [typeof(short)] = "smallint", [typeof(byte)] = "tinyint unsigned",
        [typeof(bool)] = "tinyint(1)", [typeof(decimal)] = "decimal(18,4)", [typeof(double)] = "double", [typeof(float)] = "float",
        [typeof(DateTime)] = "datetime", [typeof(Guid)] = "char(36)", [typeof(byte[])] = "longblob",
    };

    private readonly SqlSugarScope Db;

    internal CodeFirstProvider(SqlSugarScope db) => Db = db;

    public void InitTables<T>() => InitTables(typeof(T));

    public void InitTables(Type entityType)
    {
        var lines = new List<string>();
        var keys = new List<string>();
        foreach (var col in EntityInfo.Columns(entityType).Where(c => !c.Attr.IsIgnore))
        {
            var attr = col.Attr;
            var info = new EntityColumnInfo
            {
                PropertyName = col.Property.Name, DbColumnName = col.Name, IsPrimarykey = attr.IsPrimaryKey, IsNullable = attr.IsNullable,
                IsIdentity = attr.IsIdentity, DataType = attr.ColumnDataType, Length = attr.Length, DefaultValue = attr.DefaultValue,
                ColumnDescription = attr.ColumnDescription
            };
            Db.CurrentConnectionConfig.ConfigureExternalServices?.EntityService?.Invoke(col.Property, info);
            var line = $"{EntityInfo.Quote(info.DbColumnName)} {ColumnType(col, info)}{(info.IsNullable && !info.IsPrimarykey ? " NULL" : " NOT NULL")}";
            if (info.IsIdentity) line += " AUTO_INCREMENT";
            if (info.DefaultValue != null) line += " DEFAULT " + Literal(info.DefaultValue);
            else if (attr.InsertServerTime) line += " DEFAULT CURRENT_TIMESTAMP";
            if (attr.UpdateServerTime) line += " ON UPDATE CURRENT_TIMESTAMP";
            if (!string.IsNullOrEmpty(info.ColumnDescription)) line += " COMMENT " + Literal(info.ColumnDescription);
            lines.Add(line);
            if (info.IsPrimarykey) keys.Add(EntityInfo.Quote(info.DbColumnName));
        }
        if (keys.Count > 0) lines.Add($"PRIMARY KEY ({string.Join(",", keys)})");
        // A table that already exists is left unchanged, so new properties get no columns.
        // SqlSugar's InitTables also adds missing columns to an existing table.
        Db.Ado.ExecuteCommand($"CREATE TABLE IF NOT EXISTS {EntityInfo.Quote(EntityInfo.TableName(entityType))} (\n  {string.Join(",\n  ", lines)}\n)");
    }

    /// <summary>ColumnDataType 优先（加 Length），否则按属性类型；有转换器的列为 longblob，字符串默认 varchar(255)</summary>
    private static string ColumnType(EntityColumn col, EntityColumnInfo info)
    {
        var type = info.DataType;
        var length = info.Length;
        if (string.IsNullOrEmpty(type))
        {
            var clrType = Nullable.GetUnderlyingType(col.Property.PropertyType) ?? col.Property.PropertyType;
            if (clrType.IsEnum) clrType = Enum.GetUnderlyingType(clrType);
            if (col.Converter != null) type = "longblob";
            else if (!ColumnTypes.TryGetValue(clrType, out type))
            {
                type = "varchar";
                if (length <= 0) length = 255;
            }
        }
        return length > 0 && !type.Contains('(') ? $"{type}({length})" : type;
    }

    private static string Literal(string text) => "'" + text.Replace("\\", "\\\\").Replace("'", "''") + "'";
}
