// Stand-in for the Furion framework: JWT bearer authentication plus an authorization policy judged by the app's handler.
using Furion.Authorization;
using Furion.DataEncryption;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace Furion.Extras.Authentication.JwtBearer;

/// <summary>
/// JWT 授权服务注册
/// </summary>
public static class JwtServiceCollectionExtensions
{
    /// <summary>
    /// 添加 JWT 认证，[Authorize] 的默认策略交由 TAuthorizationHandler 判断
    /// </summary>
    /// <param name="services"></param>
    /// <param name="authConfigure">认证配置</param>
    /// <param name="tokenValidationParameters">验证参数，为空时由 JWTSettings 生成</param>
    /// <param name="jwtBearerConfigure">JwtBearer 配置</param>
    /// <param name="enableGlobalAuthorize">是否全局授权（无授权标记的终点也走该策略）</param>
    public static AuthenticationBuilder AddJwt<TAuthorizationHandler>(this IServiceCollection services,
        Action<AuthenticationOptions> authConfigure = null, TokenValidationParameters tokenValidationParameters = null,
        Action<JwtBearerOptions> jwtBearerConfigure = null, bool enableGlobalAuthorize = false)
        where TAuthorizationHandler : class, IAuthorizationHandler
    {
        services.AddOptions<JWTSettingsOptions>().BindConfiguration("JWTSettings");
        services.AddSingleton<IAuthorizationHandler, TAuthorizationHandler>();
        services.AddAuthorization(options =>
        {
            options.DefaultPolicy = new AuthorizationPolicyBuilder().AddRequirements(new AppAuthorizeRequirement()).Build();
            if (enableGlobalAuthorize) options.FallbackPolicy = options.DefaultPolicy;
        });

        // Registered before jwtBearerConfigure so that it can adjust these parameters.
        services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme)
            .Configure<IOptions<JWTSettingsOptions>>((options, settings) => options.TokenValidationParameters =
                tokenValidationParameters ?? JWTEncryption.CreateTokenValidationParameters(settings.Value));

        return services.AddAuthentication(options =>
        {
            options.DefaultScheme = JwtBearerDefaults.AuthenticationScheme;
            options.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
            authConfigure?.Invoke(options);
        }).AddJwtBearer(jwtBearerConfigure ?? (_ => { }));
    }
}
