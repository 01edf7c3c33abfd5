/*
 * Generates 64-bit snowflake IDs under a lock. Each ID combines milliseconds since the custom
 * epoch with the datacenter ID, the worker ID and a per-millisecond sequence.
 */
namespace CALNELIA.AppCore.Support.IdGenerator;

/// <summary>
/// 雪花ID生成器
/// 41位毫秒时间戳 + 5位数据中心ID + 5位机器ID + 12位序列号
/// </summary>
public class IdGenerator
{
    /// <summary>
    /// 起始时间 2020-01-01 00:00:00 UTC（毫秒）
    /// </summary>
    private const long Epoch = 1577836800000L;

    private const int WorkerIdBits = 5;
    private const int DatacenterIdBits = 5;
    private const int SequenceBits = 12;
    /// <summary>
    /// Each mask is 2^bits minus 1: 31 for the five-bit IDs and 4095 for the twelve-bit sequence.
    /// </summary>
    private const long MaxWorkerId = (1L << WorkerIdBits) - 1;
    private const long MaxDatacenterId = (1L << DatacenterIdBits) - 1;
    private const long SequenceMask = (1L << SequenceBits) - 1;

    private readonly long WorkerId;
    private readonly long DatacenterId;
    private long Sequence;
    private long LastTimestamp = -1L;
    private readonly object Mutex = new();

    public IdGenerator(IdGeneratorOptions options)
    {
        // The range check stops an ID from spilling into the neighbouring bit field.
        if (options.WorkerId < 0 || options.WorkerId > MaxWorkerId)
            throw new ArgumentException($"WorkerId 须在 0 至 {MaxWorkerId} 之间");
        if (options.DatacenterId < 0 || options.DatacenterId > MaxDatacenterId)
            throw new ArgumentException($"DatacenterId 须在 0 至 {MaxDatacenterId} 之间");
        WorkerId = options.WorkerId;
        DatacenterId = options.DatacenterId;
    }

    /// <summary>
    /// 取得下一个雪花ID（唯一且递增）
    /// 时钟回拨时沿用上次的时间戳；同一毫秒序列号用尽时借用下一毫秒
    /// </summary>
    public long NextSnowflakeID()
    {
        lock (Mutex)
        {
            long timestamp = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), LastTimestamp);
            if (timestamp == LastTimestamp)
            {
                // Example: after 4096 IDs in one millisecond the masked sequence wraps to 0. The
                // timestamp then moves one millisecond ahead and becomes the new last timestamp.
                Sequence = (Sequence + 1) & SequenceMask;
                if (Sequence == 0) timestamp++;
            }
            else
            {
                Sequence = 0;
            }
            LastTimestamp = timestamp;

            // The timestamp offset is shifted left by 22 bits, the datacenter by 17 and the worker
            // by 12, and the sequence fills the low 12 bits.
            return ((timestamp - Epoch) << (SequenceBits + WorkerIdBits + DatacenterIdBits))
                | (DatacenterId << (SequenceBits + WorkerIdBits))
                | (WorkerId << SequenceBits)
                | Sequence;
        }
    }
}
