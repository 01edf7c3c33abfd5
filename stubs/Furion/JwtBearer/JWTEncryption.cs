// Stand-in for the Furion framework: issues, validates and reads HS256 JWTs and their refresh tokens.
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Text;
using Furion.Extras.Authentication.JwtBearer;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Furion.DataEncryption;

/// <summary>
/// JWT 加解密
/// </summary>
public static class JWTEncryption
{
    private static JWTSettingsOptions Settings => App.GetOptions<JWTSettingsOptions>();

    /// <summary>
    /// 生成 Token（payload 为声明，expiredTime 为有效分钟数，为空时取 JWTSettings:ExpiredTime，默认 20）
    /// </summary>
    public static string Encrypt(IDictionary<string, object> payload, long? expiredTime = null)
    {
        var settings = Settings;
        var now = DateTime.UtcNow;
        // Tokens here always use HS256 and carry no iss or aud claims, and validation skips issuer
        // and audience. Furion takes the algorithm, issuer and audience from JWTSettings for both.
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Claims = payload,
            IssuedAt = now,
            NotBefore = now,
            Expires = now.AddMinutes(expiredTime ?? settings.ExpiredTime ?? 20),
            SigningCredentials = new SigningCredentials(SigningKey(settings), SecurityAlgorithms.HmacSha256)
        });
    }

    /// <summary>
    /// 验证 Token（签名与有效期）
    /// </summary>
    public static (bool IsValid, JsonWebToken Token, TokenValidationResult ValidationResult) Validate(string accessToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken)) return (false, null, null);
        var result = new JsonWebTokenHandler().ValidateTokenAsync(accessToken, CreateTokenValidationParameters(Settings))
            .GetAwaiter().GetResult();
        return (result.IsValid, result.SecurityToken as JsonWebToken, result);
    }

    /// <summary>
    /// 读取 Token（不验证）
    /// </summary>
    public static JsonWebToken ReadJwtToken(string accessToken)
    {
        var handler = new JsonWebTokenHandler();
        return handler.CanReadToken(accessToken) ? handler.ReadJsonWebToken(accessToken) : null;
    }

    /// <summary>
    /// 读取签名正确的 Token（不论是否过期）
    /// </summary>
    public static JwtSecurityToken SecurityReadJwtToken(string accessToken)
    {
        var parameters = CreateTokenValidationParameters(Settings);
        parameters.ValidateLifetime = false;
        new JwtSecurityTokenHandler().ValidateToken(accessToken, parameters, out var token);
        return (JwtSecurityToken)token;
    }

    /// <summary>
    /// 生成刷新 Token：记下 accessToken 的头（f）、签名（e）与载荷段中从 s 起长 l 的一段（k）
    /// </summary>
    public static string GenerateRefreshToken(string accessToken, int expiredTime = 43200)
    {
        var parts = accessToken.Split('.');
        var length = Math.Min(parts[1].Length, RandomNumberGenerator.GetInt32(8, 17));
        var start = RandomNumberGenerator.GetInt32(parts[1].Length - length + 1);
        return Encrypt(new Dictionary<string, object>
        {
            ["f"] = parts[0],
            ["e"] = parts[2],
            ["s"] = start,
            ["l"] = length,
            ["k"] = parts[1].Substring(start, length)
        }, expiredTime);
    }

    /// <summary>
    /// 由 JWTSettings 生成验证参数（签名、有效期，容差 ClockSkew 秒，默认 5）
    /// </summary>
    internal static TokenValidationParameters CreateTokenValidationParameters(JWTSettingsOptions settings) => new()
    {
        ValidateIssuerSigningKey = true,
        IssuerSigningKey = SigningKey(settings),
        ValidateIssuer = false,
        ValidateAudience = false,
        ValidateLifetime = true,
        ClockSkew = TimeSpan.FromSeconds(settings.ClockSkew ?? 5)
    };

    private static SymmetricSecurityKey SigningKey(JWTSettingsOptions settings) =>
        new(Encoding.UTF8.GetBytes(settings.IssuerSigningKey));
}
