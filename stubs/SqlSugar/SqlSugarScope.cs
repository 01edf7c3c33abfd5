// Stand-in for SqlSugar: the client that all requests share, and its connection configuration.
using System.Reflection;

namespace SqlSugar;

/// <summary>
/// 数据库类型（只支持 MariaDB/MySQL）
/// </summary>
public enum DbType
{
    /// <summary>
    /// Only MySql is defined here, and nothing in these files reads DbType: every call goes through
    /// MySqlConnector. SqlSugar's own DbType lists many databases, such as SqlServer, Sqlite,
    /// Oracle and PostgreSQL.
    /// </summary>
    MySql
}

/// <summary>
/// 连接配置，可从配置绑定
/// </summary>
public class ConnectionConfig
{
    public DbType DbType { get; set; }
    public string ConnectionString { get; set; }
    /// <summary>
    /// This stub never reads this setting. Each call without a transaction takes a pooled
    /// connection and disposes it afterwards, whatever the value. In SqlSugar this flag controls
    /// whether connections are closed after each operation.
    /// </summary>
    public bool IsAutoCloseConnection { get; set; }
    public ConfigureExternalServices ConfigureExternalServices { get; set; }
}

/// <summary>
/// 外部服务：CodeFirst 建表时对每一列调用 EntityService
/// </summary>
public class ConfigureExternalServices
{
    public Action<PropertyInfo, EntityColumnInfo> EntityService { get; set; }
}

/// <summary>
/// 列信息（CodeFirst 建表用，EntityService 可修改）
/// </summary>
public class EntityColumnInfo
{
    public string PropertyName { get; set; }
    public string DbColumnName { get; set; }
    public bool IsPrimarykey { get; set; }
    public bool IsNullable { get; set; }
    public bool IsIdentity { get; set; }
    public string DataType { get; set; }
    public int Length { get; set; }
    public string DefaultValue { get; set; }
    public string ColumnDescription { get; set; }
}

/// <summary>
/// 数据库客户端
/// </summary>
public interface ISqlSugarClient
{
    ConnectionConfig CurrentConnectionConfig { get; }
    AdoProvider Ado { get; }
    AopProvider Aop { get; }
    CodeFirstProvider CodeFirst { get; }
    /// <summary>按 SQL 查询，行转为 T（类、Dictionary&lt;string, object&gt;、object 或单值）</summary>
    QueryableProvider<T> SqlQueryable<T>(string sql, object parameters = null);
    /// <summary>插入实体，或插入字典（键为列名，需 AS 表名）</summary>
    InsertableProvider<T> Insertable<T>(T data) where T : class;
    /// <summary>按字典更新（键为列名，需 AS 表名与 WhereColumns）</summary>
    UpdateableProvider<T> Updateable<T>(T data) where T : class;
    /// <summary>按表达式更新实体表</summary>
    UpdateableProvider<T> Updateable<T>() where T : class, new();
}

/// <summary>
/// 全局共享的客户端：每次调用从连接池取连接；Ado.BeginTran 开启的事务属于开启它的异步流程
/// </summary>
public class SqlSugarScope : ISqlSugarClient
{
    public SqlSugarScope(ConnectionConfig config, Action<SqlSugarScope> configAction = null)
    {
        CurrentConnectionConfig = config;
        Ado = new AdoProvider(this);
        configAction?.Invoke(this);
    }

    public ConnectionConfig CurrentConnectionConfig { get; }
    public AdoProvider Ado { get; }
    public AopProvider Aop { get; } = new();
    public CodeFirstProvider CodeFirst => new(this);

    public QueryableProvider<T> SqlQueryable<T>(string sql, object parameters = null) => new(this, sql, AdoProvider.ToParameters(parameters));
    public InsertableProvider<T> Insertable<T>(T data) where T : class => new(this, data);
    public UpdateableProvider<T> Updateable<T>(T data) where T : class => new(this, data);
    public UpdateableProvider<T> Updateable<T>() where T : class, new() => new(this, null);
}
