/*
 * Default request log sink that writes each call as one structured Information entry through the
 * injected logger.
 */
namespace CALNELIA.AppCore.Logging;

/// <summary>
/// 默认系统日志服务：以 Information 级别写入日志（logs/information）
/// </summary>
public class DefaultSystemLogProvider(ILogger<DefaultSystemLogProvider> logger) : ISystemLogProvider
{
    public void WriteRequestLog(string method, string path, int statusCode, long elapsedMilliseconds)
    {
        // Named placeholders keep method, path, status and time as separate fields.
        logger.LogInformation("[request] {Method} {Path} {StatusCode} {ElapsedMilliseconds} ms", method, path, statusCode, elapsedMilliseconds);
    }
}
