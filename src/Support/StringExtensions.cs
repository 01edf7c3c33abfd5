using System.Text;

namespace CALNELIA.AppCore.Support;

/// <summary>
/// 字符串扩展
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// 首字母小写
    /// </summary>
    public static string ToLowerFirst(this string text)
    {
        return string.IsNullOrEmpty(text) ? text : char.ToLowerInvariant(text[0]) + text[1..];
    }

    /// <summary>
    /// 首字母大写
    /// </summary>
    public static string ToUpperFirst(this string text)
    {
        return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text[1..];
    }

    /// <summary>
    /// 取得 UTF8 字节
    /// </summary>
    public static byte[] GetBytes(this string text)
    {
        return Encoding.UTF8.GetBytes(text);
    }

    /// <summary>
    /// Base64 编码（UTF8）
    /// </summary>
    public static string EncodeBase64(this string text)
    {
        return Convert.ToBase64String(text.GetBytes());
    }
}
