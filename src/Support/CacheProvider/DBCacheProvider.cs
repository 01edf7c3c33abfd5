using Newtonsoft.Json;
using SqlSugar;
using Furion;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace CALNELIA.AppCore.Support.CacheProvider;

public class DBCacheOptions
{
    /// <summary>
    /// 自动清理数据库时间间隔，默认8个小时
    /// </summary>
    public TimeSpan AutoClearTimeInterval = TimeSpan.FromHours(8);

    /// <summary>
    /// 过期未访问缓存自动删除间隔时长，默认7天
    /// </summary>
    public TimeSpan AccessExpiredDeletionInterval = TimeSpan.FromDays(7);

    /// <summary>
    /// 最大缓存数量，默认100万条
    /// </summary>
    public long AutoClearMaxCount = 1000000;

}

public static class CacheProviderExtensions
{
    /// <param name="autoInitCacheDBTable">默认自动检测是开发环境时自动初始化缓存数据表</param>
    public static void AddDBCacheProvider(this IServiceCollection services, DBCacheOptions options, bool? autoInitCacheDBTable = null)
    {
        var dbClient = App.GetRequiredService<ISqlSugarClient>();
        autoInitCacheDBTable ??= App.HostEnvironment.EnvironmentName == "Development";
        if (autoInitCacheDBTable == true)
        {
            dbClient.CodeFirst.InitTables<DBCacheItemEntity>();
        }

        var cacheService = new DBCacheProvider(dbClient, options);

        cacheService.InitMemoryCache();

        services.AddSingleton<IDistributedCache>(cacheService);
    }

    public static void AddDBCacheProvider(this IServiceCollection services, bool? autoInitCacheDBTable = null)
    {
        var options = new DBCacheOptions();
        services.AddDBCacheProvider(options, autoInitCacheDBTable);
    }

}
