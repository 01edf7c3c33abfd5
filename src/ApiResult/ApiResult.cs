/*
 * Wraps an API response in a numeric code, a payload and a message, with static factories for
 * success and failure. Tip and TraceId are computed on every read, from the Furion host
 * environment and trace context, rather than stored.
 */
using Furion;
using Microsoft.AspNetCore.Http;

namespace CALNELIA.AppCore.ApiResult;

public class ApiResult<T>
{


    public static ApiResult<T> CreateApiResult(int code, T data = default(T),object ?message = null)
    {
        return new ApiResult<T> { Code = code, Data = data, Msg = message };
    }

    public static ApiResult<T> OK()
    {
        return CreateApiResult(StatusCodes.Status200OK);
    }

    public static ApiResult<T> OK(T data)
    {
        return CreateApiResult(StatusCodes.Status200OK, data);
    }

    public static ApiResult<T> Failure(int code = StatusCodes.Status500InternalServerError, string msg = "")
    {
        return CreateApiResult(code, default(T), msg);
    }

    public static ApiResult<T> Failure(string msg = "")
    {
        return CreateApiResult(StatusCodes.Status500InternalServerError, default(T), msg);
    }

    public static ApiResult<T> Failure(int code = 0)
    {
        return CreateApiResult(code, default(T),"");
    }

    public int Code { get; set; } = StatusCodes.Status200OK;

    public T? Data { get; set; }

    public object? Msg { get; set; }

    /// <summary>
    /// Non-null only when the environment name is exactly "Development"; every other environment
    /// yields null.
    /// </summary>
    public string? Tip { get => App.HostEnvironment.EnvironmentName=="Development"? "注意：该接口为开发版本！":null; }
    public string? TraceId { get => App.GetTraceId(); }

    public bool IsSuccess()
    {
        // Only exactly 200 counts as success, so other 2xx codes such as 201 or 204 report false.
        return Code == StatusCodes.Status200OK;
    }
}
