/*
 * Issues and checks JWT sign-in for the service. SignIn turns a user's properties into claims,
 * encrypts them into an access token and derives a refresh token from it. It can swap the access
 * token for a short hash kept in the distributed cache and copy both tokens into cookies. On each
 * request, GetTokenByRequest reads a token from headers or cookies, and GetToken maps a short
 * token back to the raw one; the JWT bearer events pass that token on for validation. HandleAsync
 * checks required roles, then AutoRefreshToken swaps an expired access token plus a valid refresh
 * token for a new pair, and GetAuthUser rebuilds the user from the serialized entity claim.
 */
using System.Data;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Text;
using Furion;
using Furion.Authorization;
using Furion.DataEncryption;
using Furion.Extras.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.IdentityModel.JsonWebTokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using Microsoft.Extensions.Primitives;
using Console = System.Console;
using Microsoft.Extensions.DependencyInjection;

namespace CALNELIA.AppCore.Authentication;

/// <summary>
/// 授权服务提供者
/// </summary>
public abstract class AbsAuthenticationServiceProvider : AppAuthorizeHandler, IAuthenticationServiceProvider
{
    /// <summary>
    /// Prefix for all cache keys; GetCacheKey appends the uppercased scene and the token, e.g.
    /// scene "access-token" and token "abc" give "CALNELIA:APP:AUTH:ACCESS-TOKEN:abc".
    /// </summary>
    private static string TOKEN_CACHE_KEY = "CALNELIA:APP:AUTH:";
    /// <summary>
    /// Matched case-insensitively when reading headers, and prepended to cookie values so cookie
    /// tokens pass the same prefix check.
    /// </summary>
    protected string TOKEN_PREFIX { get; set; } = "Bearer ";
    /// <summary>
    /// The Authorization header carries access tokens and X-Authorization carries refresh tokens;
    /// the two key names below also name the response headers, the cookie suffixes and the cache
    /// scenes.
    /// </summary>
    protected string AUTHORIZATION_KEY { get; set; } = "Authorization";
    protected string X_AUTHORIZATION_KEY { get; set; } = "X-Authorization";
    protected string ACCESS_TOKEN_KEY { get; set; } = "access-token";
    protected string X_ACCESS_TOKEN_KEY { get; set; } = "x-access-token";
    /// <summary>
    /// Both option sets are fetched again on every access rather than kept in a field.
    /// </summary>
    private JWTSettingsOptions DefaultJwtOptions => App.GetOptions<JWTSettingsOptions>();
    private MkAppOptions AppOptions => App.GetOptions<MkAppOptions>();

    /// <summary>
    /// Token 有效期（单位：分钟）
    ///</summary>
    protected long ExpiredTime
    {
        get
        {
            // Checked on every read, so a value over the limit makes every token issue or refresh
            // throw; a null setting skips the check and falls back to 20.
            if (DefaultJwtOptions.ExpiredTime > 5184000)
            {
                throw new Exception("JWTSettingsOptions ExpiredTime 设置不能超过 5184000 分钟！");
            }
            return DefaultJwtOptions.ExpiredTime ?? 20;
        }
    }

    /// <summary>
    /// refreshtoken有效期
    /// <para>单位：分钟</para>
    /// </summary>
    protected int RefreshTokenExpiredTime => (int)(DefaultJwtOptions.ExpiredTime + 43200 ?? 43200);

    /// <summary>
    /// 偏移量（单位：秒）
    /// <para>过期后，在偏移量时间内将不会立即过期（仅在刷新 Token 接口中使用）</para>
    /// <para>判断逻辑为：<=Token有效时间（默认20分钟） + 容差时间（默认5秒）= 总有效时间 （默认20.0833分钟）</para>
    /// <para>偏移量默认为 5 秒</para>
    /// <para>解决 Token 刷新 Bug</para>
    /// </summary>
    protected long ClockSkew => DefaultJwtOptions.ClockSkew ?? 5;

    /// <summary>
    /// Resolved from the container on each access.
    /// </summary>
    protected IDistributedCache TokenCache => App.GetService<IDistributedCache>();

    #region Cookie和缓存处理
    private string GetCacheKey(string scene, string token)
    {
        return $"{TOKEN_CACHE_KEY}{scene.ToUpper()}:{token}";
    }

    /// <summary>
    /// Removes the cache entry for whatever access token the current request sent, so callers must
    /// run it before writing a new token.
    /// </summary>
    private async Task RemoveCacheToken(HttpContext? httpContext = null)
    {
        if (httpContext == null) httpContext = App.HttpContext;
        // Outside a request there is no token to remove.
        if (httpContext == null) return;
        await TokenCache.RemoveAsync(GetAccessCacheKey(GetTokenByRequest(httpContext!,ACCESS_TOKEN_KEY)));
    }

    private void RemoveCookieToken(HttpContext? httpContext = null)
    {
        if (httpContext == null) httpContext = App.HttpContext;
        // Cookie names combine AppKey with the key name and must match those used in
        // AuthTokenSetCookie and GetAuthTokenByCookie.
        httpContext!.Response.Cookies.Delete($"MKC-{AppOptions.AppKey}-{ACCESS_TOKEN_KEY}");
        httpContext!.Response.Cookies.Delete($"MKC-{AppOptions.AppKey}-{X_ACCESS_TOKEN_KEY}");
    }

    private void AuthTokenSetCookie(HttpContext httpContext, string access, string xAccess)
    {
        // ClockSkew is added as minutes here as well, so with defaults the access cookie lasts 20
        // + 5 = 25 minutes.
        httpContext.Response.Cookies.Append($"MKC-{AppOptions.AppKey}-{ACCESS_TOKEN_KEY}", access, new CookieOptions()
        {
            Expires = (DateTime.Now.AddMinutes(ExpiredTime + ClockSkew))
        });

        // The refresh cookie uses the refresh lifetime, so it outlives the access cookie.
        httpContext.Response.Cookies.Append($"MKC-{AppOptions.AppKey}-{X_ACCESS_TOKEN_KEY}", xAccess, new CookieOptions()
        {
            Expires = (DateTime.Now.AddMinutes(RefreshTokenExpiredTime + ClockSkew))
        });
    }


    /// <summary>
    /// Returns null when the cookie is absent.
    /// </summary>
    private string? GetAuthTokenByCookie(HttpContext httpContext ,string scene)
    {
        httpContext.Request.Cookies.TryGetValue($"MKC-{AppOptions.AppKey}-{scene}", out var access);
        return access;
    }

    #endregion

    #region Refresh Token

    /// <summary>
    /// 交换 Token
    /// </summary>
    /// <param name="expiredToken"></param>
    /// <param name="refreshToken"></param>
    /// <param name="expiredTime"></param>
    /// <param name="clockSkew">容差时间（以秒为单位）</param>
    /// <returns></returns>
    private string ExchangeToken(string expiredToken, string? refreshToken, long? expiredTime = null, long clockSkew = 5)
    {
        // A null result means refusal to the caller; this also happens when the old token still
        // validates, since no exchange is needed then.
        var (validated, _, _) = JWTEncryption.Validate(expiredToken);

        // 判断 Token 是否是有效的，如果有效则不处理
        if (validated) return default;

        // 验证 RefreshToken 有效性
        var (isValid, refreshJwtToken, _) = JWTEncryption.Validate(refreshToken);
        if (!isValid) return null;

        // The blacklist entry is keyed by the MD5 of the refresh token and stores the UTC ticks of
        // its first exchange.
        var md5BlackKey = $"BLACKLIST_REFRESH_TOKEN:{MD5Encryption.Encrypt(refreshToken, false, false)}";
        var now = DateTimeOffset.UtcNow;

        // 判断 refreshToken 是否存在黑名单中
        var blackTimeString = TokenCache.GetString(md5BlackKey);

        // 如果存在黑名单 RefreshToken 中，则 RefreshToken 有效时间与黑名单时间差不能超过容差时间
        if (!string.IsNullOrWhiteSpace(blackTimeString))
        {
            // Reuse is allowed only within clockSkew seconds of the first exchange. With skew 5, a
            // second request 3 s later still gets a token, but one 6 s later gets null, so
            // parallel requests sharing a refresh token all succeed.
            var blackTokenExpiryTime = new DateTimeOffset(long.Parse(blackTimeString), TimeSpan.Zero);
            if ((now - blackTokenExpiryTime).TotalSeconds > clockSkew)
            {
                return null;
            }
        }

        // 判断 RefreshToken 签名是否带入，如果带入，则需验证签名是否一致（防止暴力破解）
        var securityParts = expiredToken.Split('.', StringSplitOptions.RemoveEmptyEntries);
        // A JWT needs header, payload and signature segments.
        if (securityParts.Length < 3) return null;

        // The refresh token must name this exact access token: its "f" and "e" values must equal
        // the header and signature segments.
        if (!refreshJwtToken.GetPayloadValue<string>("f").Equals(securityParts[0])) return null;
        if (!refreshJwtToken.GetPayloadValue<string>("e").Equals(securityParts[2])) return null;

        // The payload segment must also hold the text "k" at offset "s", with length "l".
        var (salt, key) = (refreshJwtToken.GetPayloadValue<int>("s"), refreshJwtToken.GetPayloadValue<string>("k"));
        var saltText = securityParts[1].Substring(salt, refreshJwtToken.GetPayloadValue<int>("l"));
        if (!saltText.Equals(key)) return null;

        // 刷新到新的 AccessToken
        var jwtToken = JWTEncryption.SecurityReadJwtToken(expiredToken);
        var payload = jwtToken.Payload;
        // The old timing claims are dropped so they do not carry into the token that Encrypt
        // builds with expiredTime.
        var removeClaims = new[] { JwtRegisteredClaimNames.Iat, JwtRegisteredClaimNames.Nbf, JwtRegisteredClaimNames.Exp };
        foreach (var claim in removeClaims)
        {
            if (!payload.ContainsKey(claim)) continue;
            payload.Remove(claim);
        }

        // Only the first exchange is recorded, so the reuse window counts from it and does not
        // slide. The entry expires at the refresh token's own exp (Unix seconds), as long as the
        // token could validate.
        if (string.IsNullOrWhiteSpace(blackTimeString)) {
            TokenCache?.SetString(md5BlackKey, now.Ticks.ToString(), new DistributedCacheEntryOptions
            {
                AbsoluteExpiration =  DateTimeOffset.FromUnixTimeSeconds(refreshJwtToken.GetPayloadValue<long>(JwtRegisteredClaimNames.Exp))
            });
        }

        return JWTEncryption.Encrypt(payload, expiredTime);
    }

    #endregion
    
    /// <summary>
    /// 获取Token缓存Key
    /// </summary>
    /// <param name="token"></param>
    /// <returns></returns>
    protected string GetAccessCacheKey(string? token)
    {
        return GetCacheKey(ACCESS_TOKEN_KEY, token);
    }

    /// <summary>
    /// 获取Token缓存Key
    /// </summary>
    /// <param name="token"></param>
    /// <returns></returns>
    protected string GetXAccessCacheKey(string? token)
    {
        return GetCacheKey(X_ACCESS_TOKEN_KEY, token);
    }

    /// <summary>
    /// 创建一个短AccessToken 
    /// </summary>
    /// <param name="rawToken"></param>
    /// <returns></returns>
    protected async Task<string> CreateCacheToken(string rawToken)
    {
        // With short tokens off, the raw JWT is the client token and nothing is cached.
        if (!AppOptions.UseShortAuthToken)
        {
            return rawToken;
        }

        // The short token is the MD5 of the raw token plus "#access-token". The raw token is
        // cached for the refresh lifetime plus two hours plus ClockSkew, so an expired short token
        // can still be resolved for exchange. With defaults that is 43220 minutes + 120 minutes +
        // 5 s.
        var token = MD5Encryption.Encrypt($"{rawToken}#{ACCESS_TOKEN_KEY}");
        await TokenCache.SetStringAsync(GetCacheKey(ACCESS_TOKEN_KEY, token), rawToken,
            new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(RefreshTokenExpiredTime) + TimeSpan.FromHours(2) +
                                    TimeSpan.FromSeconds(ClockSkew),
            });

        return token;
    }

    /// <summary>
    /// 根据上下文获取Token
    /// </summary>
    /// <param name="httpContext"></param>
    /// <param name="tokenName"></param>
    /// <returns></returns>
    protected string GetTokenByRequest(HttpContext httpContext, string tokenName)
    {
        if (httpContext == null) httpContext = App.HttpContext;
        // Access tokens come from the Authorization header; any other name reads X-Authorization.
        var key = tokenName == ACCESS_TOKEN_KEY ? AUTHORIZATION_KEY : X_AUTHORIZATION_KEY;
        // Tries the exact header name first, then its lowercase form.
        var accessToken = httpContext!.Request.Headers.Keys.Contains(key) ?
            httpContext.Request.Headers[key].ToString() + "" : httpContext.Request.Headers[key.ToLower()].ToString();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            // Cookie fallback; the prefix is added so the check below strips it the same way.
            accessToken = GetAuthTokenByCookie(httpContext,tokenName);
            if(!string.IsNullOrWhiteSpace(accessToken))
            {
                accessToken = TOKEN_PREFIX+ accessToken;
            }
        }

        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            // "Bearer abc" or "bearer abc" gives "abc"; "abc" or a bare "Bearer " gives null;
            // nothing found at all gives "".
            return accessToken.StartsWith(TOKEN_PREFIX, true, null) && accessToken.Length > TOKEN_PREFIX.Length ? accessToken[TOKEN_PREFIX.Length..] : null;
        }

        return "";
    }

    /// <summary>
    /// Get授权Token
    /// </summary>
    /// <param name="httpContext"></param>
    /// <returns>成功返回base64字符串</returns>
    public async Task<string> GetToken(HttpContext httpContext)
    {
        var token = GetTokenByRequest(httpContext, ACCESS_TOKEN_KEY);

        if (!AppOptions.UseShortAuthToken)
        {
            return token;
        }

        if (!string.IsNullOrEmpty(token))
        {
            // Maps the short token to the raw JWT; a missing cache entry yields null, which
            // callers treat as no token.
            return await TokenCache.GetStringAsync(GetCacheKey(ACCESS_TOKEN_KEY, token));
        }

        return "";
    }

    /// <summary>
    /// 获取刷新授权Token
    /// </summary>
    /// <param name="httpContext">必传参数</param>
    public string GetRefreshToken(HttpContext? httpContext = null)
    {
        // A null context falls back to App.HttpContext inside GetTokenByRequest.
        return GetTokenByRequest(httpContext, X_ACCESS_TOKEN_KEY);
    }

    /// <summary>
    /// 访问自动刷新 Token，参考：https://furion.baiqian.ltd/docs/jwt-authorization-auto-refresh-token
    /// </summary>
    /// <param name="context"></param>
    /// <returns></returns>
    protected async Task<bool> AutoRefreshToken(AuthorizationHandlerContext context)
    {
        // An authenticated user means the bearer handler already accepted the access token, so no
        // refresh is needed.
        if (context.User.Identity != null && context.User.Identity.IsAuthenticated) return true;

        // 获取当前请求上下文
        var httpContext = context.GetCurrentHttpContext();

        // 判断是否允许匿名访问
        var endpoint = httpContext?.GetEndpoint();
        // Endpoints marked AllowAnonymous pass without any token.
        if (endpoint?.Metadata?.GetMetadata<AllowAnonymousAttribute>() != null) return true;

        var expiredToken = await GetToken(httpContext!);
        var refreshToken = GetRefreshToken(httpContext!);

        // 如果过期 Token 和刷新 Token 有一个为空，则禁止访问
        if (string.IsNullOrWhiteSpace(expiredToken) || string.IsNullOrWhiteSpace(refreshToken)) return false;

        // 换取新的 AccessToken
        var accessToken = ExchangeToken(expiredToken, refreshToken, ExpiredTime, ClockSkew);

        // 如果返回 Null，则表示禁止访问
        if (string.IsNullOrWhiteSpace(accessToken)) return false;

        // 解析 Token 并赋值给 HttpContext.User
        var claims = JWTEncryption.ReadJwtToken(accessToken)?.Claims;
        if (claims == null) return false;

        // A non-empty authentication type makes the identity count as authenticated for the rest
        // of the request.
        // Name and roles use the same claim types as the bearer handler, so role checks see them.
        var claimIdentity = new ClaimsIdentity("AuthenticationTypes.Federation", "Account", "RoleNames");
        claimIdentity.AddClaims(claims);

        var claimsPrincipal = new ClaimsPrincipal(claimIdentity);
        httpContext!.User = claimsPrincipal;

        // accessToken过期刷新
        const string accessControlExposeKey = "Access-Control-Expose-Headers";
        // Must run before the new headers are set, because it keys off the token the request sent.
        await RemoveCacheToken(httpContext);

        // The client gets a new short (or raw) access token and a refresh token tied to the new
        // raw token.
        httpContext!.Response.Headers[ACCESS_TOKEN_KEY] = await CreateCacheToken(accessToken);
        httpContext!.Response.Headers[X_ACCESS_TOKEN_KEY] = JWTEncryption.GenerateRefreshToken(accessToken, RefreshTokenExpiredTime);

        if (AppOptions.UseCookieAuth) {
            // The cookies reuse the header values so both carry the same pair.
            AuthTokenSetCookie(httpContext, httpContext!.Response.Headers[ACCESS_TOKEN_KEY].ToString()!,
                httpContext!.Response.Headers[X_ACCESS_TOKEN_KEY].ToString()!);
        }

        // 输出到客户端
        // 修复跨域无法拿到Authorization的问题
        httpContext.Response.Headers.TryGetValue(accessControlExposeKey, out var acehs);
        // Merges any existing exposed header names with the two token headers. Distinct avoids
        // duplicates, and if none existed, only the two names are written.
        httpContext.Response.Headers[accessControlExposeKey] = string.Join(',', acehs.Concat(new[]
        {
                     ACCESS_TOKEN_KEY,
                     X_ACCESS_TOKEN_KEY
                 }).Distinct());
        return true;
    }

    /// <summary>
    /// 生成授权Token
    /// </summary>
    /// <typeparam name="TUser"></typeparam>
    /// <param name="user"></param>
    /// <returns></returns>
    public async Task<string> SignIn<TUser>(TUser user) where TUser : DefaultAuthUser
    {
        // Drops any short token the current request carried before issuing a new one.
        await RemoveCacheToken();

        var userData = new Dictionary<string, object>();
        // Every instance property, public or not, becomes a claim entry under its name; a repeated
        // name makes Dictionary.Add throw.
        var allFieldList = typeof(TUser).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy).ToList();
        allFieldList.ForEach(item =>
        {
            userData.Add(item.Name, item.GetValue(user));
        });

        // Serialized before being added, so "-Entity-" holds every other property but not itself;
        // GetAuthUser deserializes it.
        userData.Add("-Entity-", JsonConvert.SerializeObject(userData));

        var rawAccessToken = JWTEncryption.Encrypt(userData, ExpiredTime);
        var accessToken = await CreateCacheToken(rawAccessToken);
        // The refresh token is derived from the raw token, because ExchangeToken compares its
        // segments against the raw expired token.
        var xAccessToken = JWTEncryption.GenerateRefreshToken(rawAccessToken, RefreshTokenExpiredTime);
        // Outside a request, only the token is returned and no headers or cookies are written.
        if (App.HttpContext != null)
        {
            if (AppOptions.UseCookieAuth) {
                AuthTokenSetCookie(App.HttpContext, accessToken, xAccessToken);
            }
            App.HttpContext.Response.Headers[ACCESS_TOKEN_KEY] = accessToken;
            App.HttpContext.Response.Headers[X_ACCESS_TOKEN_KEY] = xAccessToken;
        }

        return accessToken;
    }

    public string SignInSync<TUser>(TUser user) where TUser : DefaultAuthUser
    {
        // Blocks the calling thread until the async sign-in completes.
        return SignIn(user).GetAwaiter().GetResult();
    }

    public void LogoutSync(HttpContext? httpContext = null)
    {
        Logout(httpContext).GetAwaiter().GetResult();
    }

    /// <summary>
    /// 开始登出
    /// </summary>
    /// <param name="httpContext"></param>
    /// <returns></returns>
    public async Task Logout(HttpContext ? httpContext = null)
    {
        // Deletes the response cookies, then the cached short token named by the request.
        RemoveCookieToken(httpContext);
        await RemoveCacheToken(httpContext);
    }

    /// <summary>
    /// 获取AuthUser
    /// </summary>
    /// <typeparam name="TUser"></typeparam>
    /// <returns></returns>
    public TUser GetAuthUser<TUser>() where TUser : DefaultAuthUser
    {
        if (App.HttpContext != null)
        {
            // Returns default when there is no request, no "-Entity-" claim, or the JSON fails to
            // deserialize; only the message of that failure is written to the console.
            var entAuth = App.HttpContext.User.FindFirstValue("-Entity-");
            if (!string.IsNullOrEmpty(entAuth))
            {
                try
                {
                    return JsonConvert.DeserializeObject<TUser>(entAuth);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }

        return default;
    }

    /// <summary>
    /// 获取用户ID
    /// </summary>
    /// <returns></returns>
    public string GetAuthUserId()
    {
        var user = GetAuthUser<DefaultAuthUser>();
        // Null when no user could be read.
        return user?.Id?.ToString();
    }

    /// <summary>
    /// 验证token是否有效
    /// </summary>
    /// <param name="httpContext"></param>
    /// <returns></returns>
    public async Task<bool> Validate(HttpContext httpContext)
    {
        var accessToken = await GetToken(httpContext);
        if (string.IsNullOrEmpty(accessToken)) return false;
        // Validates the raw JWT; with short tokens, GetToken has already resolved it through the
        // cache.
        return JWTEncryption.Validate(accessToken).Item1;
    }

    /// <summary>
    /// 扩展
    /// </summary>
    /// <param name="context"></param>
    /// <returns></returns>
    public override async Task HandleAsync(AuthorizationHandlerContext context)
    {
        // Defaults to true so endpoints without role requirements pass this step.
        var isInclusionRole = true;
        // Refresh runs first, so an expired token swapped for a new one carries its roles into
        // the check below.
        var isAuthenticated = await AutoRefreshToken(context);

        var authorizeAttributeList =
            context.GetCurrentHttpContext().GetEndpoint()?.Metadata
                ?.GetOrderedMetadata<AuthorizeAttribute>();
        //检查是否需要指定角色
        if (authorizeAttributeList != null && authorizeAttributeList.Count > 0)
        {
            // Joins the Roles of every Authorize attribute, and the user needs any one of them.
            // Roles "a,b" on one attribute and "c" on another give "a,b,c", so a user in role c
            // passes. Roles are read from the RoleNames claim type.
            var roleNameString = string.Join(",",
                authorizeAttributeList.Where(item => !string.IsNullOrEmpty(item.Roles)).Select(item => item.Roles));
            if (!string.IsNullOrEmpty(roleNameString))
                isInclusionRole =
                    roleNameString.Split(",").Where(context.GetCurrentHttpContext().User.IsInRole).Any();
        }

        if (isInclusionRole && isAuthenticated)
        {
            // Success is handed to the base handler; PipelineAsync below returns true for every
            // request.
            await base.AuthorizeHandleAsync(context);
        }
        else
        {
            context.Fail(); // 授权失败
        }
    }

    public override Task<bool> PipelineAsync(AuthorizationHandlerContext context, DefaultHttpContext httpContext)
    {
        return Task.FromResult(true); // 授权成功
    }
}

/// <summary>
/// 授权扩展类
/// </summary>
public static class AuthenticationExtensions
{
    /// <summary>
    /// 添加自定义 Authentication
    /// </summary>
    /// <param name="services"></param>
    /// <param name="enableGlobalAuthorize">是否开启全局验证</param>
    /// <returns></returns>
    public static AuthenticationBuilder AddMKAuthenticationServiceProvider<TAuthenticationServiceProvider>(
        this IServiceCollection services, bool enableGlobalAuthorize = false)
        where TAuthenticationServiceProvider : AbsAuthenticationServiceProvider,
        IAuthenticationServiceProvider
    {
        // Registered as a singleton; the bearer event resolves it from request services.
        services.AddSingleton<IAuthenticationServiceProvider, TAuthenticationServiceProvider>();
        return services.AddJwt<TAuthenticationServiceProvider>(null, null,
            options =>
            {
                options.Events = new JwtBearerEvents
                {
                    OnMessageReceived = async context =>
                    {
                        var authenticationServiceProvider =
                            context.HttpContext.RequestServices.GetService<IAuthenticationServiceProvider>();
                        if (authenticationServiceProvider != null)
                        {
                            // Replaces default token reading so validation sees the raw JWT taken
                            // from headers, cookies or the short-token cache.
                            context.Token =
                                await authenticationServiceProvider.GetToken(context.HttpContext);
                        }
                    }
                };
                // Identity name and roles come from the "Account" and "RoleNames" claims, which
                // SignIn emits when the user type has properties by those names.
                options.TokenValidationParameters.NameClaimType = "Account";
                options.TokenValidationParameters.RoleClaimType = "RoleNames";
            }, enableGlobalAuthorize);
    }

    public static AuthenticationBuilder AddMKAuthenticationServiceProvider(this IServiceCollection services,
        bool enableGlobalAuthorize = false)
    {
        // Uses DefaultAuthenticationServiceProvider as the provider type.
        return services.AddMKAuthenticationServiceProvider<DefaultAuthenticationServiceProvider>(enableGlobalAuthorize);
    }
}
