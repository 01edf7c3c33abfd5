// Stand-in for the Furion framework: JWT settings, bound from the configuration section "JWTSettings".
namespace Furion.Extras.Authentication.JwtBearer;

/// <summary>
/// JWT 配置（配置节 JWTSettings）
/// </summary>
public class JWTSettingsOptions
{
    /// <summary>
    /// 签名密钥（HS256，至少 32 个字符）
    /// </summary>
    public string IssuerSigningKey { get; set; }

    /// <summary>
    /// Token 有效期（单位：分钟）
    /// </summary>
    public long? ExpiredTime { get; set; }

    /// <summary>
    /// 过期容差（单位：秒）
    /// </summary>
    public long? ClockSkew { get; set; }
}
