// Stand-in for SqlSugar: snowflake ids (41 bits of milliseconds, 5 of datacenter, 5 of worker, 12 of sequence).
namespace SqlSugar;

/// <summary>
/// 全局配置
/// </summary>
public static class StaticConfig
{
    /// <summary>时钟回拨时用它生成 ID（未设置时抛出异常）</summary>
    public static Func<long> CustomSnowFlakeTimeErrorFunc { get; set; }
}

/// <summary>
/// 雪花 ID
/// </summary>
public sealed class SnowFlakeSingle
{
    /// <summary>
    /// SqlSugar's own generator counts from the older Twitter epoch, so the same moment gives a
    /// different id here.
    /// </summary>
    private const long Epoch = 1577836800000; // 2020-01-01 UTC
    private readonly object Mutex = new();
    private long LastTimestamp = -1;
    private long Sequence;

    private SnowFlakeSingle() { }

    public static int WorkId { get; set; }
    public static int DatacenterId { get; set; }
    public static SnowFlakeSingle Instance { get; } = new();

    public long NextId()
    {
        lock (Mutex)
        {
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (timestamp < LastTimestamp)
            {
                if (StaticConfig.CustomSnowFlakeTimeErrorFunc != null) return StaticConfig.CustomSnowFlakeTimeErrorFunc();
                throw new InvalidOperationException($"Clock moved backwards by {LastTimestamp - timestamp} ms");
            }
            if (timestamp == LastTimestamp)
            {
                Sequence = (Sequence + 1) & 4095;
                if (Sequence == 0)
                {
                    while (timestamp <= LastTimestamp) timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }
            }
            else
            {
                Sequence = 0;
            }
            LastTimestamp = timestamp;
            return ((timestamp - Epoch) << 22) | ((DatacenterId & 31L) << 17) | ((WorkId & 31L) << 12) | Sequence;
        }
    }
}
