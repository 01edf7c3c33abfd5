// Stand-in for the Furion framework: the authorization handler base that the app's policy requirement is judged by.
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace Furion.Authorization;

/// <summary>
/// AddJwt 默认策略的授权要求
/// </summary>
public sealed class AppAuthorizeRequirement : IAuthorizationRequirement
{
}

/// <summary>
/// 授权处理程序基类
/// </summary>
public abstract class AppAuthorizeHandler : IAuthorizationHandler
{
    /// <summary>
    /// 授权处理
    /// </summary>
    public virtual Task HandleAsync(AuthorizationHandlerContext context) => AuthorizeHandleAsync(context);

    /// <summary>
    /// PipelineAsync 允许时令所有待定要求成功，否则授权失败
    /// </summary>
    protected async Task AuthorizeHandleAsync(AuthorizationHandlerContext context)
    {
        if (await PipelineAsync(context, context.GetCurrentHttpContext()))
        {
            foreach (var requirement in context.PendingRequirements.ToList()) context.Succeed(requirement);
        }
        else context.Fail();
    }

    /// <summary>
    /// 判断是否允许访问
    /// </summary>
    public virtual Task<bool> PipelineAsync(AuthorizationHandlerContext context, DefaultHttpContext httpContext) =>
        Task.FromResult(true);
}

/// <summary>
/// 授权上下文扩展
/// </summary>
public static class AuthorizationHandlerContextExtensions
{
    /// <summary>
    /// 获取当前请求上下文
    /// </summary>
    public static DefaultHttpContext GetCurrentHttpContext(this AuthorizationHandlerContext context) =>
        (context.Resource as HttpContext ?? App.HttpContext) as DefaultHttpContext;
}
