// Stand-in for the Furion framework: MD5 digests.
using System.Security.Cryptography;
using System.Text;

namespace Furion.DataEncryption;

public static class MD5Encryption
{
    /// <summary>UTF-8 文本的 MD5 十六进制摘要；is16 取中间 16 位</summary>
    public static string Encrypt(string text, bool uppercase = false, bool is16 = false)
    {
        var hex = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text)));
        if (is16) hex = hex.Substring(8, 16);
        return uppercase ? hex : hex.ToLowerInvariant();
    }
}
