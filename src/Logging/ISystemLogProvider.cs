namespace CALNELIA.AppCore.Logging;

/// <summary>
/// 系统日志服务
/// </summary>
public interface ISystemLogProvider
{
    /// <summary>
    /// 记录一次接口请求
    /// </summary>
    /// <param name="method">请求方法</param>
    /// <param name="path">请求路径</param>
    /// <param name="statusCode">响应状态码</param>
    /// <param name="elapsedMilliseconds">耗时（毫秒）</param>
    void WriteRequestLog(string method, string path, int statusCode, long elapsedMilliseconds);
}
