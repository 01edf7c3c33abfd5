// Stand-in for the Furion framework: file logging handed on to NReco.Logging.File, and a static Log.
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NReco.Logging.File;
using NRecoFileLoggerOptions = NReco.Logging.File.FileLoggerOptions;

namespace Furion.Logging;

/// <summary>
/// 文件日志选项
/// </summary>
public sealed class FileLoggerOptions
{
    /// <summary>日志时间格式</summary>
    public string DateFormat { get; set; } = "yyyy-MM-dd HH:mm:ss.fffffff zzz";

    /// <summary>由配置的文件名得出实际文件名（每次写入时调用）</summary>
    public Func<string, string> FileNameRule { get; set; }

    /// <summary>只写入返回 true 的日志</summary>
    public Func<LogMessage, bool> WriteFilter { get; set; }

    /// <summary>单个文件大小上限，0 不限</summary>
    public long FileSizeLimitBytes { get; set; }

    /// <summary>写入跟踪 Id</summary>
    public bool WithTraceId { get; set; }

    /// <summary>写入调用日志的代码位置</summary>
    public bool WithStackFrame { get; set; }

    /// <summary>文件无法写入时的处理</summary>
    public Action<FileWriteError> HandleWriteError { get; set; }
}

/// <summary>
/// 文件写入错误
/// </summary>
public sealed class FileWriteError(FileLoggerProvider.FileError error)
{
    /// <summary>当前文件</summary>
    public string CurrentFileName => error.LogFileName;

    /// <summary>改写到另一文件；只给文件名时与当前文件同目录</summary>
    public void UseRollbackFileName(string fileName) =>
        error.UseNewLogFileName(Path.GetDirectoryName(fileName) is { Length: > 0 } ? fileName : Path.Combine(Path.GetDirectoryName(error.LogFileName) ?? "", fileName));
}

/// <summary>
/// 日志
/// </summary>
public static class Log
{
    /// <summary>创建独立的日志工厂</summary>
    public static ILoggerFactory CreateLoggerFactory(Action<ILoggingBuilder> configure) => LoggerFactory.Create(configure);

    /// <summary>写警告日志</summary>
    public static void Warning(string message, params object[] args) =>
        App.GetService<ILoggerFactory>()?.CreateLogger("Furion.Logging.Log").LogWarning(message, args);

    /// <summary>添加文件日志</summary>
    public static ILoggingBuilder AddFile(this ILoggingBuilder builder, string fileName, Action<FileLoggerOptions> configure)
    {
        var options = new FileLoggerOptions();
        // Furion's own file logging options also have MinimumLevel and MaxRollingFiles, which this
        // options class lacks, so neither can be set through this stub.
        configure?.Invoke(options);
        var dateFormat = options.DateFormat;
        // Entries always append to an existing file here, while Furion lets its Append option turn
        // that off.
        builder.AddProvider(new FileLoggerProvider(fileName, new NRecoFileLoggerOptions
        {
            Append = true,
            FileSizeLimitBytes = options.FileSizeLimitBytes,
            FormatLogFileName = options.FileNameRule,
            FilterLogEntry = options.WriteFilter,
            HandleFileError = options.HandleWriteError == null ? null : error => options.HandleWriteError(new FileWriteError(error)),
            FormatLogEntry = message =>
            {
                var line = $"{DateTime.Now.ToString(dateFormat)} {message.LogLevel} {message.LogName}[{message.EventId.Id}]";
                if (options.WithTraceId) line += $" #{App.GetTraceId()}";
                if (options.WithStackFrame) line += $" {CallerFrame()}";
                line += Environment.NewLine + "      " + message.Message;
                if (message.Exception != null) line += Environment.NewLine + message.Exception;
                return line;
            }
        }));
        return builder;
    }

    /// <summary>添加文件日志到服务</summary>
    public static IServiceCollection AddFileLogging(this IServiceCollection services, string fileName, Action<FileLoggerOptions> configure) =>
        services.AddLogging(builder => builder.AddFile(fileName, configure));

    /// <summary>调用日志的代码位置（第一个不属于日志组件的栈帧）</summary>
    private static string CallerFrame()
    {
        var frame = new StackTrace(true).GetFrames().FirstOrDefault(f =>
        {
            var ns = f.GetMethod()?.DeclaringType?.Namespace ?? "";
            return !ns.StartsWith("Microsoft.Extensions.Logging") && !ns.StartsWith("NReco") && !ns.StartsWith("Furion.Logging") && !ns.StartsWith("System");
        });
        var method = frame?.GetMethod();
        return method == null ? "" : $"[{method.DeclaringType?.FullName}.{method.Name} {frame.GetFileName()}:{frame.GetFileLineNumber()}]";
    }
}
