/*
 * Looks up single values by key from a database table and caches them in a distributed cache. A
 * subclass carries DbOptionAttribute, and its constructor settles the table, key-column and
 * value-column names, preferring SugarTable and SugarColumn on the mapped entity class. The
 * indexer reads the cache first and, on a miss, runs a parameterized SELECT; a non-null result is
 * cached for the configured time and converted to T. The extension methods register
 * MemoryDistributedCache and a singleton factory that builds the subclass with the config.
 */
using Furion;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using CALNELIA.AppCore.Support;
using SqlSugar;
using System.Reflection;

namespace CALNELIA.AppCore.Database;

/// <summary>
/// 使用此特性进行类映射时，请声明以下类型：
/// 类型必须是Int类型，只能是有一级树级别结构
/// 为class类型并设置对应ClassType为映射类型，示例：
///     [DbOption(EntityClassType = typeof(DicOptionEntity), DbTableName = "dic_option", DbKeyFieldName = "dic_key", DbValueFieldName = "dic_value")]
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public class DbOptionAttribute : Attribute
{
    /// <summary>
    /// 数据库对应的字段名称，默认为id
    /// </summary>
    public string DbKeyFieldName { get; set; } = "id";

    /// <summary>
    /// 数据库对应的值字段名称，默认为value
    /// </summary>
    public string DbValueFieldName { get; set; } = "value";

    /// <summary>
    /// 数据库表名称
    /// </summary>
    public string? DbTableName { get; set; }

    /// <summary>
    /// 数据库映射的类类型
    /// </summary>
    public Type? EntityClassType { get; set; }

    /// <summary>
    /// 键字段名称
    /// </summary>
    public string EntityKeyFieldName { get; set; } = "Id";

    /// <summary>
    /// 值字段名称
    /// </summary>
    public string EntityValueFieldName { get; set; } = "Value";
}

/// <summary>
/// DbOptions[key] 公开类，将全局应用于数据库角标取值
/// </summary>
public class DbOptionsConfig
{
    /// <summary>
    /// 指定使用的缓存 MemoryDistributedCache || RedisDistributedCache
    /// </summary>
    public Type DistributedCacheClassType { get; set; } = typeof(MemoryDistributedCache);

    /// <summary>
    /// 设置缓存过期时间
    /// </summary>
    public TimeSpan AbsoluteExpirationRelativeToNow { get; set; } = TimeSpan.FromSeconds(3);
}

/// <summary>
/// 全局角标字典访问，可用于任何类
/// 该角标默认使用sqlsugar，如果切换其他数据库服务请自行修改
/// </summary>
/// <typeparam name="T"></typeparam>
public abstract class DbOptions<T>
{
    /// <summary>
    /// Serializes lookups on one instance, so the cache read, the query and the cache write run as
    /// one step.
    /// </summary>
    private readonly object Mutex;

    /// <summary>
    /// 取得配置类型
    /// </summary>
    private readonly DbOptionAttribute DataOptions;

    /// <summary>
    /// 配置对象
    /// </summary>
    private readonly DbOptionsConfig Config;

    /// <summary>
    /// 数据访问
    /// </summary>
    private static ISqlSugarClient DbClient => App.GetService<ISqlSugarClient>();

    /// <summary>
    /// 分布式缓存服务
    /// </summary>
    private IDistributedCache? Cache { get; set; }

    /// <summary>
    /// 构造
    /// </summary>
    /// <param name="cfg"></param>
    protected DbOptions(DbOptionsConfig cfg)
    {
        Mutex = new object();
        Config = cfg;
        // This is null when the subclass has no DbOptionAttribute; lookups then never query the
        // database and return only cached values or default.
        DataOptions = GetType().GetCustomAttribute<DbOptionAttribute>();
        // The as-cast leaves Cache null when the resolved object is not an IDistributedCache;
        // every lookup then goes to the database.
        Cache = App.GetService(cfg.DistributedCacheClassType) as IDistributedCache;

        if (DataOptions?.EntityClassType != null)
        {
            var table = DataOptions?.EntityClassType.GetCustomAttribute<SugarTable>();
            var keyColumn = DataOptions?.EntityClassType.GetProperty(DataOptions.EntityKeyFieldName)?.GetCustomAttribute<SugarColumn>();
            var valueColumn = DataOptions?.EntityClassType.GetProperty(DataOptions.EntityValueFieldName)?.GetCustomAttribute<SugarColumn>();

            // A SugarTable name on the entity overrides any DbTableName set on the attribute.
            DataOptions!.DbTableName = table?.TableName ?? DataOptions.DbTableName;
            // Without a SugarColumn, the column name is the entity property name passed through
            // ToLowerFirst.
            DataOptions.DbKeyFieldName = keyColumn?.ColumnName ?? DataOptions.EntityKeyFieldName.ToLowerFirst();
            DataOptions.DbValueFieldName = valueColumn?.ColumnName ?? DataOptions.EntityValueFieldName.ToLowerFirst();
        }
    }

    /// <summary>
    /// 通过键取得值
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    protected T GetValueByKey(string key)
    {
        lock (Mutex)
        {
            // Keys are prefixed with the subclass name, so key site on a subclass SiteOptions is
            // stored as SiteOptions:site, and subclasses sharing one cache do not collide.
            string cacheKey = GetType().Name + ":" + key;
            object? data = Cache?.GetString(cacheKey);

            if (data == null && !string.IsNullOrEmpty(DataOptions?.DbTableName))
            {
                // Table and column names come from the attribute and are interpolated into the
                // SQL; only the key is bound, as @key.
                var sql = $"SELECT `{DataOptions.DbValueFieldName}` FROM {DataOptions.DbTableName} WHERE `{DataOptions.DbKeyFieldName}`=@key";
                data = DbOptions<T>.DbClient?.Ado.GetString(sql, new { key });
                // Null results are not cached, so a key with no value queries the database on
                // every call.
                if (data != null)
                {
                    Cache?.SetString(cacheKey, data.ToString()!, new DistributedCacheEntryOptions()
                    {
                        AbsoluteExpirationRelativeToNow = Config.AbsoluteExpirationRelativeToNow
                    });
                }
            }

            // Convert.ChangeType parses the cached or queried text; for example "5" becomes 5 when
            // T is int, and text that cannot convert throws.
            if (data != null) return (T)Convert.ChangeType(data, typeof(T));
            // Nothing found yields default: null for reference types, 0 for numbers.
            return default!;
        }
    }

    /// <summary>
    /// 角标Key获取值
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public T this[string key] => GetValueByKey(key);
}

/// <summary>
/// 服务注册外部配置
/// </summary>
public static class DbOptionsExtensions
{
    public static void AddMkDbOptions<TF>(this IServiceCollection services)
    {
        // The one-argument overload always uses the in-memory distributed cache.
        services.AddMkDbOptions<TF>(new DbOptionsConfig()
        {
            DistributedCacheClassType = typeof(MemoryDistributedCache)
        });
    }

    public static void AddMkDbOptions<TF>(this IServiceCollection services, DbOptionsConfig config)
    {
        // TryAdd keeps any MemoryDistributedCache that is already registered.
        services.TryAddSingleton<MemoryDistributedCache>();
        // A Func<TF> is registered rather than TF, so every call of the factory runs
        // MkTools.CreateInstance with this config.
        services.AddSingleton<Func<TF>>(() => MkTools.CreateInstance<TF>(config));
    }
}
