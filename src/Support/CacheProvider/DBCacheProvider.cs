/*
 * Stores IDistributedCache entries as rows of one table, issuing MySQL-style SQL through the
 * SqlSugar client. AddDBCacheProvider resolves the client, optionally creates the table, builds
 * one DBCacheProvider, starts its cleanup timer and registers it as a singleton. Set computes an
 * effective expiry, while Get first calls Refresh and then reads only unexpired rows. All times
 * are UTC truncated to whole seconds, and each async method runs its synchronous counterpart.
 */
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
        // A null argument falls back to creating the table only in the Development environment; an
        // explicit true or false wins.
        autoInitCacheDBTable ??= App.HostEnvironment.EnvironmentName == "Development";
        if (autoInitCacheDBTable == true)
        {
            dbClient.CodeFirst.InitTables<DBCacheItemEntity>();
        }

        var cacheService = new DBCacheProvider(dbClient, options);

        // Starts the cleanup timer, the only caller of ClearCache.
        cacheService.InitMemoryCache();

        services.AddSingleton<IDistributedCache>(cacheService);
    }

    public static void AddDBCacheProvider(this IServiceCollection services, bool? autoInitCacheDBTable = null)
    {
        var options = new DBCacheOptions();
        services.AddDBCacheProvider(options, autoInitCacheDBTable);
    }

}

/// <summary>
/// 数据库分布式缓存，缓存保存在 DBCacheItemEntity 对应的数据表
/// </summary>
public class DBCacheProvider : IDistributedCache
{
    /// <summary>
    /// TIMESTAMP 可保存的最大时间，用作不过期缓存的过期时间
    /// </summary>
    private static readonly DateTime MaxTime = new DateTime(2038, 1, 19, 3, 14, 7);

    /// <summary>
    /// Read once from the entity's SugarTable attribute so the raw SQL targets the same table the
    /// entity maps to.
    /// </summary>
    private static readonly string TableName = ((SugarTable)Attribute.GetCustomAttribute(typeof(DBCacheItemEntity), typeof(SugarTable))!).TableName;

    /// <summary>
    /// 当前 UTC 时间，精确到秒（与 TIMESTAMP 列的精度一致）
    /// </summary>
    private static DateTime Now
    {
        get
        {
            DateTime now = DateTime.UtcNow;
            // Subtracts the sub-second remainder, e.g. 12:00:05.7 becomes 12:00:05, so values
            // compared with stored timestamps line up.
            return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        }
    }

    private readonly ISqlSugarClient DbClient;

    private readonly DBCacheOptions Options;

    /// <summary>
    /// 定时清理
    /// </summary>
    private Timer ClearTimer;

    public DBCacheProvider(ISqlSugarClient dbClient, DBCacheOptions options)
    {
        DbClient = dbClient;
        Options = options;
    }

    /// <summary>
    /// 初始化：立即清理一次，之后按 AutoClearTimeInterval 定时清理
    /// </summary>
    public void InitMemoryCache()
    {
        // Due time zero runs a cleanup at once, then every AutoClearTimeInterval; exceptions are
        // logged and the next tick tries again.
        ClearTimer = new Timer(_ =>
        {
            try
            {
                ClearCache();
            }
            catch (Exception ex)
            {
                Furion.Logging.Log.Warning("{0} : 数据库缓存清理失败!", ex.Message);
            }
        }, null, TimeSpan.Zero, Options.AutoClearTimeInterval);
    }

    /// <summary>
    /// 删除已过期、长期未访问的缓存，以及超出最大数量的最久未访问的缓存
    /// </summary>
    private void ClearCache()
    {
        DateTime now = Now;
        // Removes rows past their expiry and rows last read more than
        // AccessExpiredDeletionInterval ago, so with the default 7 days an unexpired row unread
        // for 8 days also goes.
        DbClient.Ado.ExecuteCommand($"DELETE FROM `{TableName}` WHERE `expires_at_time`<@now OR `last_access_time`<@unreadBefore",
            new { now, unreadBefore = now - Options.AccessExpiredDeletionInterval });

        // E.g. 1,000,050 rows with the default cap of 1,000,000 gives a surplus of 50, so the 50
        // least recently accessed rows are deleted.
        long surplus = DbClient.Ado.GetInt($"SELECT COUNT(*) FROM `{TableName}`") - Options.AutoClearMaxCount;
        if (surplus > 0)
        {
            DbClient.Ado.ExecuteCommand($"DELETE FROM `{TableName}` ORDER BY `last_access_time` LIMIT @surplus", new { surplus });
        }
    }

    public byte[] Get(string key)
    {
        // Refresh runs first so the read sees the extended expiry; it touches only unexpired rows,
        // so a lapsed entry is not revived.
        Refresh(key);
        string hex = DbClient.Ado.GetString($"SELECT HEX(`value`) FROM `{TableName}` WHERE `key`=@key AND `expires_at_time`>=@now",
            new { key, now = Now });
        // The blob comes back as hex text and is decoded; null means no row or an expired one.
        return hex == null ? null : Convert.FromHexString(hex);
    }

    public Task<byte[]> GetAsync(string key, CancellationToken token = default)
    {
        // Runs synchronously; the token is not used.
        return Task.FromResult(Get(key));
    }

    public void Set(string key, byte[] value, DistributedCacheEntryOptions options)
    {
        DateTime now = Now;
        // An explicit absolute time wins over the relative one; with neither set the result stays
        // null.
        DateTime? absoluteExpiration = options.AbsoluteExpiration?.UtcDateTime ?? now + options.AbsoluteExpirationRelativeToNow;
        if (absoluteExpiration > MaxTime) absoluteExpiration = MaxTime;
        long? slidingExpirationInSeconds = (long?)options.SlidingExpiration?.TotalSeconds;
        DateTime expiresAtTime = absoluteExpiration ?? MaxTime;
        // The effective expiry is the earlier of the absolute limit and now plus the sliding
        // window, e.g. absolute in 1 hour with 10 minutes sliding expires in 10 minutes.
        if (slidingExpirationInSeconds != null && now.AddSeconds(slidingExpirationInSeconds.Value) < expiresAtTime)
        {
            expiresAtTime = now.AddSeconds(slidingExpirationInSeconds.Value);
        }

        // Upsert on the primary key: writing an existing key replaces its value and all expiry
        // fields and resets last_access_time.
        DbClient.Ado.ExecuteCommand($"INSERT INTO `{TableName}` (`key`,`value`,`expires_at_time`,`sliding_expiration_In_seconds`,`absolute_expiration`,`last_access_time`) " +
            "VALUES (@key,@value,@expiresAtTime,@slidingExpirationInSeconds,@absoluteExpiration,@now) " +
            "ON DUPLICATE KEY UPDATE `value`=@value,`expires_at_time`=@expiresAtTime,`sliding_expiration_In_seconds`=@slidingExpirationInSeconds," +
            "`absolute_expiration`=@absoluteExpiration,`last_access_time`=@now",
            new { key, value, expiresAtTime, slidingExpirationInSeconds, absoluteExpiration, now });
    }

    public Task SetAsync(string key, byte[] value, DistributedCacheEntryOptions options, CancellationToken token = default)
    {
        Set(key, value, options);
        return Task.CompletedTask;
    }

    /// <summary>
    /// 记录访问时间，滑动过期的缓存顺延过期时间（不超过绝对过期时间）
    /// </summary>
    public void Refresh(string key)
    {
        // Non-sliding rows keep their expiry but still get a new access time; a missing or expired
        // key matches no row and nothing changes.
        DbClient.Ado.ExecuteCommand($"UPDATE `{TableName}` SET `last_access_time`=@now, `expires_at_time`=IF(`sliding_expiration_In_seconds` IS NULL, `expires_at_time`, " +
            "LEAST(DATE_ADD(@now, INTERVAL `sliding_expiration_In_seconds` SECOND), IFNULL(`absolute_expiration`, @maxTime))) " +
            "WHERE `key`=@key AND `expires_at_time`>=@now",
            new { key, now = Now, maxTime = MaxTime });
    }

    public Task RefreshAsync(string key, CancellationToken token = default)
    {
        Refresh(key);
        return Task.CompletedTask;
    }

    public void Remove(string key)
    {
        DbClient.Ado.ExecuteCommand($"DELETE FROM `{TableName}` WHERE `key`=@key", new { key });
    }

    public Task RemoveAsync(string key, CancellationToken token = default)
    {
        Remove(key);
        return Task.CompletedTask;
    }
}
