/*
 * Wires the library into a host in two phases: AddMKAppCore during service registration and
 * UseMKAppCore during pipeline setup. Registration binds the option classes and sets SqlSugar's
 * snowflake worker and datacenter IDs from configuration. It registers an IdGenerator singleton.
 * It then either registers the default database, unified result, code and verification services,
 * or hands the collection to the caller's callback instead. File logging, the storage provider,
 * the virtual file server and the logging and signature filters are registered in both cases.
 * UseMKAppCore buffers request bodies and can serve a local storage folder through the
 * IStorageProvider that AddMKAppCore registered, so registration must come first.
 */
using Furion;
using Furion.ConfigurableOptions;
using Furion.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CALNELIA.AppCore.ApiResult;
using CALNELIA.AppCore.Dataview;
using CALNELIA.AppCore.Logging;
using CALNELIA.AppCore.Request;
using CALNELIA.AppCore.Support.IdGenerator;
using CALNELIA.AppCore.Support.RedeemCodeProvider;
using CALNELIA.AppCore.Support.StorageProvider;
using CALNELIA.AppCore.Support.VerificationCodeProvider;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CALNELIA.AppCore
{
    /// <summary>
    /// 扩展
    /// </summary>
    public static class MkAppExtensions
    {

        /// <summary>
        /// Delegates with a freshly constructed MkAppCoreOptions, so the storage provider
        /// registered later is whatever that type holds by default.
        /// </summary>
        public static void AddMKAppCore(this IServiceCollection services, Action<IServiceCollection> appOptionAction = null)
        {
            services.AddMKAppCore(new MkAppCoreOptions(), appOptionAction);
        }


        /// <summary>
        /// When appOptionAction is given, it replaces the whole default block (database, unified
        /// results, verification and redeem codes, request verification service) rather than adding
        /// to it, so the callback must register whatever of these the app still needs.
        /// </summary>
        public static void AddMKAppCore(this IServiceCollection services, MkAppCoreOptions options, Action<IServiceCollection> appOptionAction = null)
        {
            services.AddConfigurableOptions<MkAppOptions>();
            services.AddConfigurableOptions<MkAppInfo>();
            services.AddConfigurableOptions<StorageOptions>();
            // 注册 ID 生成器
            IdGeneratorOptions idGenerateOption = App.GetConfig<IdGeneratorOptions>("MkAppOptions:IdGeneratorOptions");
            // SnowFlakeSingle is static, so these IDs are process-wide and a second call to
            // AddMKAppCore overwrites them.
            SnowFlakeSingle.WorkId = idGenerateOption.WorkerId;
            SnowFlakeSingle.DatacenterId = idGenerateOption.DatacenterId;
            var idGenerator = new IdGenerator(idGenerateOption);
            // SqlSugar's custom snowflake time-error callback is routed to the same IdGenerator
            // instance that is registered as a singleton on the next line, so both draw from one
            // generator.
            StaticConfig.CustomSnowFlakeTimeErrorFunc = () => idGenerator.NextSnowflakeID();
            services.AddSingleton(idGenerator);

            if (appOptionAction == null)
            {
                // 数据库相关
                ConnectionConfig connectionConfig = App.GetConfig<ConnectionConfig>("MkAppOptions:DBConnectionOptions");
                // The whole database block is skipped when the section is missing or has no
                // connection string; ISqlSugarClient and DataviewService are then not registered
                // at all.
                if (connectionConfig != null && !string.IsNullOrEmpty(connectionConfig.ConnectionString))
                {
                    #region sqlsugar log日志
                    // SqlSugar写入日志
                    var logLevelList = new List<LogLevel>() { LogLevel.Error };
                    // The OnLogExecuted callback below checks this captured object, not live
                    // options, when it decides whether to trace SQL.
                    var appOptions = App.GetConfig<MkAppOptions>("MkAppOptions");
                    // Error always gets a file; Information and Warning files exist only in debug
                    // mode, which is also the only time OnLogExecuted writes at those levels.
                    if (appOptions != null && appOptions.UseDebug)
                    {
                        logLevelList.Add(LogLevel.Information);
                        logLevelList.Add(LogLevel.Warning);
                    }

                    var sqlLogger = Log.CreateLoggerFactory(builder =>
                    {
                        // One file sink per level, each keeping only its own level through
                        // WriteFilter, so a Warning in debug mode lands in
                        // logs/sql/{year}-{month}/warning-{day}.log.
                        Array.ForEach(logLevelList.ToArray(), logLevel =>
                        {
                            builder.AddFile("logs/sql/{0:yyyy}-{0:MM}/{1}-{0:dd}.log", sqlLogOptions =>
                            {
                                sqlLogOptions.DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff zzz dddd";
                                // {0} receives DateTime.UtcNow and {1} the lower-case level name,
                                // so files roll over at UTC midnight rather than local midnight.
                                sqlLogOptions.FileNameRule = fileName => string.Format(fileName, DateTime.UtcNow, logLevel.ToString().ToLower());
                                sqlLogOptions.WriteFilter = logMsg => logMsg.LogLevel == logLevel;
                                // Caps each file at 10 MB.
                                sqlLogOptions.FileSizeLimitBytes = 10 * 1024 * 1024;
                                sqlLogOptions.WithTraceId = true;
                                sqlLogOptions.WithStackFrame = true;
                                sqlLogOptions.HandleWriteError = (writeError) =>
                                {
                                    // When the current file cannot be written, writing moves to a
                                    // sibling name with -oops inserted before the extension, e.g.
                                    // error-{day}.log becomes error-{day}-oops.log.
                                    writeError.UseRollbackFileName(Path.GetFileNameWithoutExtension(writeError.CurrentFileName) + "-oops" + Path.GetExtension(writeError.CurrentFileName));
                                };
                            });
                        });
                    }).CreateLogger("SQL");
                    #endregion

                    // MkSqlsugar初始化 传入数据连接配置对象
                    SqlSugarScope dbClient = new SqlSugarScope(connectionConfig, db =>
                    {

                        // Runs after every executed statement but logs nothing unless UseDebug is
                        // on, so without debug mode only OnError output reaches the SQL logs.
                        db.Aop.OnLogExecuted = (sql, pars) =>
                        {
                            // 打印sql if (appOptions != null && appOptions.UseDebug) 开启
                            if (appOptions != null && appOptions.UseDebug)
                            {
                                // 判読目前SQL語句的執行時間是否大於1秒
                                bool isSlow = db.Ado.SqlExecutionTime.TotalSeconds > 1;

                                // 目前SQL語句造訪的檔案
                                string firstFileName = db.Ado.SqlStackTrace.FirstFileName;

                                // 目前SQL語句造訪執行方法的行碼
                                int firstLine = db.Ado.SqlStackTrace.FirstLine;

                                // 目前SQL語句造訪執行方法的名字
                                string firstMethodName = db.Ado.SqlStackTrace.FirstMethodName;

                                // 格式化Log訊息，這部分依照每個人專案的Log機制來記錄即可
                                string message = $"{(isSlow ? "[慢" : "[")}sql]:     {sql} \r\n" +
                                    $"[time]:   {db.Ado.SqlExecutionTime.TotalSeconds} s \r\n" +
                                    $"[args]:   {"{" + string.Join(",", pars.Select(item => $"{item.ParameterName} : {item.Value}")) + "}"} \r\n" +
                                    $"[stack]:   [{firstMethodName}] {firstFileName} {firstLine}";

                                // More than one second counts as slow: a 1.2 s query is logged at
                                // Warning with the [慢sql] prefix, while a 0.3 s query is logged at
                                // Information with [sql].
                                if (isSlow)
                                {
                                    sqlLogger.LogWarning(message);
                                }
                                else
                                {
                                    sqlLogger.LogInformation(message);
                                }
                            }
                        };
                        // sql错误
                        db.Aop.OnError = (ex) =>
                        {
                            // Errors are logged regardless of UseDebug and go to the error file
                            // sink.
                            sqlLogger.LogError("SQL ERR {0}", ex);
                        };
                        // 数据库变更完成
                        db.Aop.DataExecuted = (value, entity) =>
                        {
                        };

                    });
                    // SqlSugar服务
                    services.AddSingleton<ISqlSugarClient>(dbClient);
                    // The factory captures the same SqlSugarScope instance that is registered as
                    // ISqlSugarClient, so both services work through one client.
                    services.AddSingleton(context => new DataviewService(dbClient));
                }

                // 统一规范化接口返回数据格式
                services.AddUnifyProvider<ApiResultProvider>("CALNELIA");

                // 添加验证码服务
                services.AddConfigurableOptions<VerificationCodeOptions>();
                // The verification provider is shared across requests, while the redeem code
                // provider is scoped and created anew for each request.
                services.AddSingleton<HybridVerificationProvider>();
                services.AddScoped<IRedeemCodeProvider, DefaultRedeemCodeProvider>();

                // 添加接口请求验证
                services.AddSingleton<DefaultRequestVerificationService>();


            }
            else
            {
                // Only the callback runs on this path; none of the defaults above are registered.
                appOptionAction(services);
            }
            // 增加文本格式内文件日志
            Array.ForEach(new LogLevel[] { LogLevel.Information, LogLevel.Error }, logLevel =>
            {
                // Uses the same file layout as the SQL logs, but under logs/information or
                // logs/error; Warning and other levels get no application file here.
                services.AddFileLogging($"logs/{logLevel.ToString().ToLower()}/{{0:yyyy}}-{{0:MM}}/{{1}}-{{0:dd}}.log", options =>
                {
                    options.DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff zzz dddd";
                    options.FileNameRule = fileName => string.Format(fileName, DateTime.UtcNow, logLevel.ToString().ToLower());
                    options.WriteFilter = logMsg => logMsg.LogLevel == logLevel;
                    options.FileSizeLimitBytes = 10 * 1024 * 1024;
                    options.WithTraceId = true;
                    options.WithStackFrame = true;
                    options.HandleWriteError = (writeError) =>
                    {
                        writeError.UseRollbackFileName(Path.GetFileNameWithoutExtension(writeError.CurrentFileName) + "-oops" + Path.GetExtension(writeError.CurrentFileName));
                    };
                });
            });

            // 对象存储 StorageOptions
            services.AddSingleton(typeof(IStorageProvider), options.StorageProvider);
            // UseMKAppCore later resolves the IStorageProvider registration as the file provider
            // for the storage file server.
            services.AddSingleton(typeof(AbsStorageProvider), options.StorageProvider);
            services.AddVirtualFileServer();

            // 记录请求日志
            services.AddSingleton<ISystemLogProvider, DefaultSystemLogProvider>();
            // Both filters are added as global MVC filters, so they apply to every controller
            // action.
            services.AddMvcFilter<MKLoggingMonitorFilter>();

            // 请求签名验证
            services.AddMvcFilter<RequestVerificationFilter>();


        }

        /// <summary>
        /// MKApp 中间件
        /// </summary>
        /// <param name="builder"></param>
        public static void UseMKAppCore(this IApplicationBuilder builder)
        {
            
            // Buffering lets later components rewind and read the request body again after it has
            // been consumed once. WebSocket requests are left unbuffered. This middleware only
            // helps components added after it.
            builder.Use(async (context, next) =>
            {
                if (!context.IsWebSocketRequest()) context.Request.EnableBuffering();
                await next.Invoke();
            }); 

            // 文件存储
            builder.UseStaticFiles();

            // The storage file server is mapped only when both paths are set and AccessRootPath is
            // not an absolute http or https URL; otherwise no local mapping is added.
            var storageOption = App.GetOptions<StorageOptions>();
            if (!string.IsNullOrEmpty(storageOption.SaveRootPath) && !string.IsNullOrEmpty(storageOption.AccessRootPath))
            {
                if (!storageOption.AccessRootPath.StartsWith("http://") && !storageOption.AccessRootPath.StartsWith("https://"))
                {
                    //默认对象存储
                    var targetFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, storageOption.SaveRootPath));
                    // The folder is created here so that it exists before the file server is set
                    // up over it.
                    if (!Directory.Exists(targetFolder)) Directory.CreateDirectory(targetFolder);
                    builder.UseFileServer(new FileServerOptions
                    {
                        RequestPath = storageOption.AccessRootPath,
                        FileProvider = App.GetService<IStorageProvider>()
                    });
                }

            }

        }

    }
}
