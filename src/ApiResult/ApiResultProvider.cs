/*
 * Turns controller outcomes into ApiResult<object> JSON for Furion's unified-result pipeline,
 * covering successful action values, validation failures, unhandled exceptions and 401/403
 * responses. Exception messages depend on the host environment. Validation error keys are re-cased
 * before the errors are returned as the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Furion;
using Furion.DataValidation;
using Furion.DependencyInjection;
using Furion.FriendlyException;
using Furion.UnifyResult;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Hosting;
using CALNELIA.AppCore.Dataview.Exceptions;
using CALNELIA.AppCore.Support;

namespace CALNELIA.AppCore.ApiResult;

/// <summary>
/// 默认提供程序
/// 必须继承 <see cref="IUnifyResultProvider"/> 接口
/// </summary>
[SuppressSniffer, UnifyModel(typeof(ApiResult<>))]
public class ApiResultProvider : IUnifyResultProvider
{

    /// <summary>
    /// 异常返回值
    /// </summary>
    /// <param name="context"></param>
    /// <param name="metadata"></param>
    /// <returns></returns>
    public IActionResult OnException(ExceptionContext context, ExceptionMetadata metadata)
    {
        // Fallback message for any exception type not matched below outside Development.
        var msg = "系统异常";

        if (App.HostEnvironment.EnvironmentName== Environments.Development)
        {
            // In Development the raw message and stack trace go to the client, overriding every
            // type-specific message below.
            msg = context.Exception.Message+ " \r\n " + context.Exception.StackTrace;
        }
        else
        {
            if (context.Exception is FormatException)
            {
                msg = "参数格式错误";
            }
            else if (context.Exception is AppFriendlyException)
            {
                // Only friendly exceptions pass their own error text through; save and delete
                // exceptions get fixed messages instead.
                msg = metadata.Errors.ToString();
            }
            else if (context.Exception is DVSaveException)
            {
                msg = "保存失败！";
            }
            else if (context.Exception is DVDeleteException)
            {
                msg = "删除失败！";
            }
        }
        // The status code from metadata becomes the envelope's Code, so IsSuccess on the client
        // side is false unless it equals 200.
        return new JsonResult(ApiResult<object>.CreateApiResult(metadata.StatusCode, metadata.Data, msg), context.GetSerializerSettings());
    }

    /// <summary>
    /// 处理特定状态码
    /// </summary>
    /// <param name="context"></param>
    /// <param name="statusCode"></param>
    /// <param name="unifyResultSettings"></param>
    public async Task OnResponseStatusCodes(HttpContext context, int statusCode, UnifyResultSettingsOptions unifyResultSettings)
    {
        // 设置响应状态码
        UnifyContext.SetResponseStatusCodes(context, statusCode, unifyResultSettings);
        // 处理不同的特定规范化状态码
        switch (statusCode)
        {
            // 处理 401 状态码
            case StatusCodes.Status401Unauthorized:
                // Only 401 and 403 get a JSON body here; any other status code keeps the status
                // set above and no body is written.
                await context.Response.WriteAsJsonAsync(ApiResult<object>.CreateApiResult(statusCode, null,  "401 Unauthorized"));
                break;
            // 处理 403 状态码
            case StatusCodes.Status403Forbidden:
                await context.Response.WriteAsJsonAsync(ApiResult<object>.CreateApiResult(statusCode, null,  "403 Forbidden"));
                break;
        }
    }

    /// <summary>
    /// 成功返回值
    /// </summary>
    /// <param name="context"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    public IActionResult OnSucceeded(ActionExecutedContext context, object data)
    {
        // Code is always 200 on this path, whatever object the action returned, including null.
        return new JsonResult(ApiResult<object>.CreateApiResult(StatusCodes.Status200OK,data), context.GetSerializerSettings());
    }

    /// <summary>
    /// 验证失败返回值
    /// </summary>
    /// <param name="context"></param>
    /// <param name="metadata"></param>
    /// <returns></returns>
    public IActionResult OnValidateFailed(ActionExecutingContext context, ValidationMetadata metadata)
    {
        // The validation result ends up in Msg, not Data; Data carries metadata.Data.
        object? data = metadata.ValidationResult;
        if (data != null)
        {
            try
            {
                // The direct cast throws when the result is not a Dictionary<string, string[]>,
                // and the empty catch then leaves the original object as the message.
                var errData = (Dictionary<string, string[]>)data;
                if (errData != null)
                {
                    var outErrData = new Dictionary<string, object>();
                    errData.Keys.ToList().ForEach(key => {
                        // If two keys re-case by ToLowerFirst to the same string, Add throws, the
                        // catch swallows it, and the unconverted dictionary is returned.
                        outErrData.Add(key.ToLowerFirst(), errData[key]);
                    });
                    data = outErrData;
                }
            }
            catch (Exception)
            {
            }
        }
        // Falls back to 400 when the metadata carries no status code.
        return new JsonResult(ApiResult<object>.CreateApiResult(metadata.StatusCode??StatusCodes.Status400BadRequest, metadata.Data, data), context.GetSerializerSettings());
    }
}
