/*
 * Resource filter that reuses the verification middleware by handing it a next delegate that only
 * sets a flag. The action runs only if the middleware called that delegate.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using CALNELIA.AppCore.Middlewares;

namespace CALNELIA.AppCore.Request;

/// <summary>
/// 请求签名验证过滤器
/// 在模型绑定读取请求体之前，以 RequestVerificationMiddleware 的验签逻辑验证请求；
/// 验签失败时中间件已写入拒绝访问结果，接口不再执行
/// </summary>
public class RequestVerificationFilter(ILoggerFactory loggerFactory) : IAsyncResourceFilter
{
    public async Task OnResourceExecutionAsync(ResourceExecutingContext context, ResourceExecutionDelegate next)
    {
        bool verified = false;
        var verification = new RequestVerificationMiddleware(_ =>
        {
            verified = true;
            return Task.CompletedTask;
        }, loggerFactory);

        await verification.InvokeAsync(context.HttpContext);

        if (verified)
        {
            await next();
        }
        else
        {
            // EmptyResult stops the pipeline without writing anything over the response the
            // middleware already produced.
            context.Result = new EmptyResult();
        }
    }
}
