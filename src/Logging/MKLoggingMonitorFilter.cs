/*
 * Action filter that times each action and, once the response is complete, reports method, path,
 * final status and elapsed time to the system log provider.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Mvc.Filters;

namespace CALNELIA.AppCore.Logging;

/// <summary>
/// 请求日志过滤器
/// 响应完成后把每次接口调用（方法、路径、状态码、耗时）交给 ISystemLogProvider
/// </summary>
public class MKLoggingMonitorFilter(ISystemLogProvider systemLogProvider) : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var stopwatch = Stopwatch.StartNew();
        var request = context.HttpContext.Request;
        string method = request.Method;
        string path = request.Path;
        var response = context.HttpContext.Response;
        // Logging waits for response completion so the status code is the one actually sent and
        // the time includes result execution.
        response.OnCompleted(() =>
        {
            systemLogProvider.WriteRequestLog(method, path, response.StatusCode, stopwatch.ElapsedMilliseconds);
            return Task.CompletedTask;
        });

        await next();
    }
}
