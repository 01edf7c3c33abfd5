namespace CALNELIA.AppCore.Support.RedeemCodeProvider;

/// <summary>
/// 定长字节数组的顺序写入
/// </summary>
public class ByteHapper
{
    /// <summary>
    /// 字节内容
    /// </summary>
    public byte[] bytes;

    /// <summary>
    /// 下一个写入位置
    /// </summary>
    private int Position;

    /// <summary>
    /// 创建长度为 length 的字节数组
    /// </summary>
    public static ByteHapper CreateBytes(int length)
    {
        return new ByteHapper { bytes = new byte[length] };
    }

    /// <summary>
    /// 写入一个字节
    /// </summary>
    public ByteHapper AppendNumber(byte value)
    {
        bytes[Position++] = value;
        return this;
    }

    /// <summary>
    /// 写入一个整数（四个字节）
    /// </summary>
    public ByteHapper AppendNumber(int value)
    {
        return AppendBytes(BitConverter.GetBytes(value));
    }

    /// <summary>
    /// 写入字节数组
    /// </summary>
    public ByteHapper AppendBytes(byte[] values)
    {
        values.CopyTo(bytes, Position);
        Position += values.Length;
        return this;
    }

    /// <summary>
    /// 所有字节之和
    /// </summary>
    public int GetSum()
    {
        return bytes.Sum(b => (int)b);
    }
}
