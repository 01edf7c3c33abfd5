/*
 * Maps one cache entry to a row of mk_sys_db_caches. Key is the primary key, up to 180 characters,
 * and Value holds the raw bytes. The other columns store the effective expiry, the caller's
 * sliding and absolute settings, and the last read time that cleanup uses.
 */
using SqlSugar;

namespace CALNELIA.AppCore.Support.CacheProvider;

[SugarTable("mk_sys_db_caches", IsDisabledUpdateAll = true)]
public class DBCacheItemEntity
{
    [SugarColumn(ColumnName = "key", ColumnDataType = "varchar", Length = 180, ColumnDescription = "缓存key", IsPrimaryKey = true, IsIdentity = false)]
    public string Key { get; set; } = string.Empty;

    [SugarColumn(ColumnName = "value", ColumnDataType = "blob", ColumnDescription = "缓存内容")]
    public byte[] Value { get; set; }

    /// <summary>
    /// The effective deadline; reads and refreshes ignore rows whose time is earlier than now.
    /// </summary>
    [SugarColumn(ColumnName = "expires_at_time", ColumnDataType = "TIMESTAMP", ColumnDescription = "过期时间")]
    public DateTime ExpiresAtTime { get; set; }

    [SugarColumn(ColumnName = "sliding_expiration_In_seconds", ColumnDataType = "bigint", ColumnDescription = "以秒为单位滑动过期", IsNullable = true)]
    public long? SlidingExpirationInSeconds { get; set; }

    [SugarColumn(ColumnName = "absolute_expiration", ColumnDataType = "TIMESTAMP", ColumnDescription = "绝对过期时间", IsNullable = true)]
    public DateTime? AbsoluteExpiration { get; set; }

    [SugarColumn(ColumnName = "last_access_time", ColumnDataType = "TIMESTAMP", ColumnDescription = "绝对过期时间", IsNullable = true)]
    public DateTime? LastAccessTime { get; set; }
}
