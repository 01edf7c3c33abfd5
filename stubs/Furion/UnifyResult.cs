// Stand-in for the Furion framework: unified results through a named IUnifyResultProvider.
using System.Text.Json;
using Furion.FriendlyException;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Furion.UnifyResult;

/// <summary>
/// 规范化结果提供器
/// </summary>
public interface IUnifyResultProvider
{
    IActionResult OnException(ExceptionContext context, ExceptionMetadata metadata);

    IActionResult OnSucceeded(ActionExecutedContext context, object data);

    IActionResult OnValidateFailed(ActionExecutingContext context, ValidationMetadata metadata);

    Task OnResponseStatusCodes(HttpContext context, int statusCode, UnifyResultSettingsOptions unifyResultSettings);
}

/// <summary>提供器的结果类型：动作已返回该类型（或其子类）时不再包装</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class UnifyModelAttribute(Type modelType) : Attribute
{
    public Type ModelType { get; } = modelType;
}

/// <summary>控制器或动作使用的提供器名称</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class UnifyProviderAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

/// <summary>成功结果不包装</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class NonUnifyAttribute : Attribute
{
}

/// <summary>规范化设置（提供器处理状态码时传入）</summary>
public sealed class UnifyResultSettingsOptions
{
}

/// <summary>异常信息</summary>
public sealed class ExceptionMetadata
{
    public int StatusCode { get; set; }

    public object Data { get; set; }

    public object Errors { get; set; }
}

/// <summary>模型验证信息</summary>
public sealed class ValidationMetadata
{
    /// <summary>字段名与错误消息</summary>
    public Dictionary<string, string[]> ValidationResult { get; set; }

    public int? StatusCode { get; set; }

    public object Data { get; set; }
}

/// <summary>
/// SetResponseStatusCodes ignores its settings argument here, while Furion's unify settings can
/// change the code written, for example returning 200 for listed codes.
/// </summary>
public static class UnifyContext
{
    /// <summary>设置响应状态码</summary>
    public static void SetResponseStatusCodes(HttpContext context, int statusCode, UnifyResultSettingsOptions settings) =>
        context.Response.StatusCode = statusCode;

    /// <summary>MVC 的 JSON 序列化设置</summary>
    public static JsonSerializerOptions GetSerializerSettings(this ActionContext context) =>
        context.HttpContext.RequestServices.GetRequiredService<IOptions<JsonOptions>>().Value.JsonSerializerOptions;

    /// <summary>按名称注册提供器</summary>
    public static IServiceCollection AddUnifyProvider<TProvider>(this IServiceCollection services, string name) where TProvider : class, IUnifyResultProvider =>
        services.AddKeyedSingleton<IUnifyResultProvider, TProvider>(name);
}

/// <summary>
/// 全局过滤器：带 [UnifyProvider] 的控制器，其模型验证失败、异常与成功结果交给该提供器
/// </summary>
internal sealed class UnifyResultFilter(ILogger<UnifyResultFilter> logger) : IAsyncActionFilter, IExceptionFilter
{
    internal static IUnifyResultProvider GetProvider(IServiceProvider services, IEnumerable<object> metadata)
    {
        // Without a [UnifyProvider] name there is no provider, so results and errors pass through
        // unwrapped. Furion falls back to the default provider added by AddUnifyResult.
        var name = metadata?.OfType<UnifyProviderAttribute>().LastOrDefault()?.Name;
        return name == null ? null : services.GetKeyedService<IUnifyResultProvider>(name);
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var metadata = context.ActionDescriptor.EndpointMetadata;
        var provider = GetProvider(context.HttpContext.RequestServices, metadata);
        if (provider == null)
        {
            await next();
            return;
        }
        if (!context.ModelState.IsValid)
        {
            context.Result = provider.OnValidateFailed(context, new ValidationMetadata
            {
                StatusCode = StatusCodes.Status400BadRequest,
                ValidationResult = context.ModelState.Where(e => e.Value.Errors.Count > 0)
                    .ToDictionary(e => e.Key, e => e.Value.Errors.Select(x => x.ErrorMessage).ToArray())
            });
            return;
        }
        var executed = await next();
        if (executed.Exception != null || metadata.OfType<NonUnifyAttribute>().Any()) return;

        var modelType = provider.GetType().GetCustomAttributes(typeof(UnifyModelAttribute), true).OfType<UnifyModelAttribute>().FirstOrDefault()?.ModelType;
        if (executed.Result is EmptyResult)
            executed.Result = provider.OnSucceeded(executed, null);
        else if (executed.Result is ObjectResult { Value: var value } && value is not Stream && !IsModel(value?.GetType(), modelType))
            executed.Result = provider.OnSucceeded(executed, value);
    }

    /// <summary>值已是提供器的结果类型（含子类、泛型定义）</summary>
    private static bool IsModel(Type type, Type modelType)
    {
        for (; type != null && modelType != null; type = type.BaseType)
        {
            if (type == modelType || (type.IsGenericType && type.GetGenericTypeDefinition() == modelType)) return true;
        }
        return false;
    }

    public void OnException(ExceptionContext context)
    {
        var provider = GetProvider(context.HttpContext.RequestServices, context.ActionDescriptor.EndpointMetadata);
        if (provider == null || context.ExceptionHandled) return;

        var exception = context.Exception;
        logger.LogError(exception, exception.Message);
        var friendly = exception as AppFriendlyException;
        context.Result = provider.OnException(context, new ExceptionMetadata
        {
            StatusCode = friendly?.StatusCode ?? StatusCodes.Status500InternalServerError,
            Errors = exception.Message
        });
        context.ExceptionHandled = true;
    }
}
