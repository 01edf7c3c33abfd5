// Stand-in for the Furion framework: friendly (business) exceptions.
using Microsoft.AspNetCore.Http;

namespace Furion.FriendlyException;

/// <summary>友好异常：消息可直接给调用方</summary>
public class AppFriendlyException(string message) : Exception(message)
{
    /// <summary>状态码</summary>
    public int StatusCode { get; set; } = StatusCodes.Status400BadRequest;
}

public static class Oops
{
    /// <summary>业务异常（400）</summary>
    public static AppFriendlyException Bah(string errorMessage) => new(errorMessage);
}
