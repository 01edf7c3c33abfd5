using System.Text;

namespace CALNELIA.AppCore.Support;

/// <summary>
/// 请求数据安全处理
/// </summary>
public static class MkDataSafety
{
    /// <summary>
    /// 解析客户端传来的条件数据：JSON 原样返回，Base64 (EncodeBase64) 文本解码后返回
    /// </summary>
    public static string DecryptData(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.TrimStart().StartsWith('[')) return text;
        return Encoding.UTF8.GetString(Convert.FromBase64String(text));
    }
}
