/*
 * Tests the support services on the shared host: the snowflake id generator, redeem codes, the
 * database-backed distributed cache and the database options classes. It also declares the caller
 * types that HostFixture registers. These are two DbOptions classes over the same t_db_option
 * table, one with string values and one with int values, and an email provider that sends nothing.
 * The cache and options tests read the tables directly through the host's ISqlSugarClient to see
 * what the services wrote.
 */
using CALNELIA.AppCore.Database;
using CALNELIA.AppCore.Support.CacheProvider;
using CALNELIA.AppCore.Support.EmailProvider;
using CALNELIA.AppCore.Support.IdGenerator;
using CALNELIA.AppCore.Support.RedeemCodeProvider;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SqlSugar;

namespace CALNELIA.AppCore.Tests;

[SugarTable("t_db_option")]
public class DbOptionRow
{
    [SugarColumn(ColumnName = "opt_key", Length = 100)] public string Key { get; set; }
    [SugarColumn(ColumnName = "opt_value")] public string Value { get; set; }
}

/// <summary>A caller's options: columns taken from DbOptionRow's attributes.</summary>
[DbOption(EntityClassType = typeof(DbOptionRow), EntityKeyFieldName = "Key")]
public class SiteDbOptions(DbOptionsConfig config) : DbOptions<string>(config);

/// <summary>Columns named on the entity, the table (which the entity doesn't name) on the attribute; int values.</summary>
public class DbOptionCount
{
    [SugarColumn(ColumnName = "opt_key")] public string Key { get; set; }
    [SugarColumn(ColumnName = "opt_value")] public int Value { get; set; }
}

/// <summary>
/// DbOptionCount names no table, so the attribute names one. Both options classes read the same
/// rows, this one as int values.
/// </summary>
[DbOption(EntityClassType = typeof(DbOptionCount), DbTableName = "t_db_option", EntityKeyFieldName = "Key")]
public class CountDbOptions(DbOptionsConfig config) : DbOptions<int>(config);

public class CallerEmailProvider : IEmailProvider
{
    /// <summary>
    /// Returns an empty result at once. The email test only checks that this type replaced the
    /// default provider.
    /// </summary>
    public Task<EmailResult> Send(EmailFormData data) => Task.FromResult(new EmailResult());
}

[Collection("host")]
public class SupportTests(HostFixture host)
{
    private readonly ISqlSugarClient db = host.Services.GetRequiredService<ISqlSugarClient>();
    private readonly IDistributedCache cache = host.Services.GetRequiredService<IDistributedCache>();

    [Fact]
    public void SnowflakeIdsAreUniqueAndIncreasing()
    {
        // More ids than one millisecond's 4096 sequence numbers: the generator borrows the next millisecond.
        var generator = host.Services.GetRequiredService<IdGenerator>();
        var ids = Enumerable.Range(0, 10_000).Select(_ => generator.NextSnowflakeID()).ToList();
        // Each id must be strictly greater than the one before it, which also means no two ids are
        // equal.
        Assert.All(ids.Zip(ids.Skip(1)), pair => Assert.True(pair.First < pair.Second));
    }

    [Fact]
    public void RedeemCodesVerifyAndChangedOnesFail()
    {
        using var scope = host.Services.CreateScope();
        var provider = scope.ServiceProvider.GetRequiredService<IRedeemCodeProvider>();
        // This makes twenty codes with the default arguments and twenty with 16 and 100 added. The
        // next line shows the first set is 12 characters long and the second set 16.
        var codes = provider.Create(7, 20).Concat(provider.Create(7, 20, 16, 100)).ToList();
        Assert.Equal((20, 20), (codes.Count(c => c.Length == 12), codes.Count(c => c.Length == 16)));
        Assert.All(codes, code => Assert.True(provider.Verify(code)));

        // The first character is 5 bits of the first byte: another of the first 32 letters always breaks the checksum.
        Assert.All(codes, code => Assert.False(provider.Verify((code[0] == 'a' ? 'b' : 'a') + code[1..])));
        // The checksum is one byte, so about one code in 255 still passes under another password.
        Assert.True(codes.Count(code => provider.Verify(code, "another-password")) <= 5);
        // A third argument of 16 gave 16-character codes above; a length of 11 is refused with an
        // exception.
        Assert.Throws<Exception>(() => provider.Create(7, 1, 11));
    }

    [Fact]
    public async Task SignInTokensAreKeptInTheDbCacheTable()
    {
        var client = await host.SignedInClientAsync("db-cache-user");
        // The token is stored under a key that ends in a colon followed by the token, so exactly
        // one row must match.
        Assert.Equal(1, db.Ado.GetInt("SELECT COUNT(*) FROM `mk_sys_db_caches` WHERE `key` LIKE @key",
            new { key = "%:" + client.DefaultRequestHeaders.Authorization!.Parameter }));
    }

    [Fact]
    public async Task DbCacheEntriesExpireAbsoluteOrSlidingAndAreRemoved()
    {
        var key = "t_db:" + Guid.NewGuid().ToString("N");
        // The three entries share one random prefix. One expires a second after it is written, one
        // stays alive while it is read at least every two seconds, and one has no expiry and is
        // removed by hand.
        await cache.SetStringAsync(key + ":absolute", "a", new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(1) });
        await cache.SetStringAsync(key + ":sliding", "s", new DistributedCacheEntryOptions { SlidingExpiration = TimeSpan.FromSeconds(2) });
        await cache.SetStringAsync(key + ":removed", "r", new DistributedCacheEntryOptions());
        Assert.Equal("a", await cache.GetStringAsync(key + ":absolute"));

        // Four reads a second apart keep the sliding entry alive past its two seconds. Over the
        // same time the absolute entry passes its one second.
        for (var i = 0; i < 4; i++)
        {
            await Task.Delay(1000);
            Assert.Equal("s", await cache.GetStringAsync(key + ":sliding"));
        }
        Assert.Null(await cache.GetStringAsync(key + ":absolute"));
        // 3.5 seconds with no reads is longer than the sliding window, so the entry must be gone.
        await Task.Delay(3500);
        Assert.Null(await cache.GetStringAsync(key + ":sliding"));

        await cache.RemoveAsync(key + ":removed");
        Assert.Null(await cache.GetStringAsync(key + ":removed"));

        // A provider's first clearing deletes the expired rows.
        int Rows() => db.Ado.GetInt("SELECT COUNT(*) FROM `mk_sys_db_caches` WHERE `key` LIKE @key", new { key = key + "%" });
        // Both expired entries already read as null, yet their two rows remain. The removed
        // entry's row is gone.
        Assert.Equal(2, Rows());
        // InitMemoryCache on a new provider starts the clearing. The loop then waits up to about
        // five seconds for the rows to disappear.
        new DBCacheProvider(db, new DBCacheOptions()).InitMemoryCache();
        for (var i = 0; i < 50 && Rows() > 0; i++) await Task.Delay(100);
        Assert.Equal(0, Rows());
    }

    [Fact]
    public void DbOptionsReadValuesByKeyFromTheTableThenFromTheCache()
    {
        // Creates or updates t_db_option to match DbOptionRow. CountDbOptions reads the same
        // table.
        db.CodeFirst.InitTables<DbOptionRow>();
        var key = "site-" + Guid.NewGuid().ToString("N");
        db.Insertable(new DbOptionRow { Key = key, Value = "first" }).ExecuteCommand();
        // The options come from a registered factory. The indexer returns the value stored for a
        // key and null for a key that is unknown.
        var options = host.Services.GetRequiredService<Func<SiteDbOptions>>()();
        Assert.Equal("first", options[key]);
        Assert.Null(options[key + "-unknown"]);

        // Within the default expiry (3 s) the value comes from the cache, not the changed table.
        db.Ado.ExecuteCommand("UPDATE `t_db_option` SET `opt_value` = @value WHERE `opt_key` = @key", new { value = "second", key });
        Assert.Equal("first", options[key]);

        db.Insertable(new DbOptionRow { Key = key + "-count", Value = "42" }).ExecuteCommand();
        // The text 42 stored in the table comes back as the int 42 through the second options
        // class.
        Assert.Equal(42, host.Services.GetRequiredService<Func<CountDbOptions>>()()[key + "-count"]);
    }

    [Fact]
    public async Task EmailOptionsKeepTheirDefaultsAfterASettingsChange()
    {
        Assert.IsType<CallerEmailProvider>(host.Services.GetRequiredService<IEmailProvider>());
        // The same options instance is checked before and after the change, so the reload must
        // update it in place. Only Host changes, and the check expects the other fields to keep
        // their values.
        var options = host.Services.GetRequiredService<IOptions<EmailOptions>>().Value;
        Assert.Equal(("smtp.exmail.qq.com", 465, "sender@mail.example"), (options.Host, options.Port, options.DefaultSenderAddress));
        await host.WithSettingsAsync("{\"MkAppOptions\":{\"EmailOptions\":{\"Host\":\"smtp.changed.example\"}}}", () => options.Host == "smtp.changed.example",
            () => Assert.Equal(("smtp.changed.example", "示例发件人", "sender@mail.example"), (options.Host, options.DefaultSenderName, options.DefaultSenderAddress)));
    }
}
