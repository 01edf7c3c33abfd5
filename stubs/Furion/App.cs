// Stand-in for the Furion framework: the App entry point and the two start-up members a host calls.
using System.Diagnostics;
using System.Reflection;
using Furion.DependencyInjection;
using Furion.DynamicApiController;
using Furion.UnifyResult;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;

namespace Furion;

/// <summary>
/// 全局应用：配置、服务、当前请求
/// </summary>
public static class App
{
    private static readonly HttpContextAccessor HttpContextAccessor = new();
    private static IServiceCollection Services;
    private static Type[] effectiveTypes;

    /// <summary>配置（Inject 时取自宿主）</summary>
    public static IConfiguration Configuration { get; internal set; }

    /// <summary>宿主环境</summary>
    public static IWebHostEnvironment HostEnvironment { get; internal set; }

    /// <summary>根服务（UseInject 后可用）</summary>
    public static IServiceProvider RootServices { get; internal set; }

    /// <summary>当前请求</summary>
    public static HttpContext HttpContext => HttpContextAccessor.HttpContext;

    /// <summary>
    /// 当前可用的服务：请求内取请求服务，宿主建好后取根服务，注册阶段用已注册的服务临时构建
    /// </summary>
    private static IServiceProvider ServiceProvider =>
        HttpContext?.RequestServices ?? RootServices ?? Services?.BuildServiceProvider();

    /// <summary>应用自身程序集（入口程序集、其引用的非框架程序集及引用它的已加载程序集）的类型</summary>
    public static IEnumerable<Type> EffectiveTypes => effectiveTypes ??= LoadEffectiveTypes();

    /// <summary>读配置节，节不存在时为 null</summary>
    public static T GetConfig<T>(string path, bool loadPostConfigure = false)
    {
        var section = Configuration.GetSection(path);
        if (!section.Exists()) return default;
        var value = section.Get<T>();
        if (loadPostConfigure && value is Furion.ConfigurableOptions.IConfigurableOptionsListener<T> listener)
            listener.PostConfigure(value, section);
        return value;
    }

    /// <summary>选项当前值</summary>
    public static T GetOptions<T>() where T : class => GetService<IOptions<T>>()?.Value;

    public static T GetService<T>() where T : class => ServiceProvider?.GetService<T>();

    public static object GetService(Type type) => ServiceProvider?.GetService(type);

    public static IEnumerable<T> GetServices<T>() where T : class => ServiceProvider?.GetServices<T>() ?? [];

    public static T GetRequiredService<T>() where T : class => ServiceProvider.GetRequiredService<T>();

    /// <summary>当前跟踪 Id</summary>
    public static string GetTraceId() => Activity.Current?.Id ?? HttpContext?.TraceIdentifier;

    private static Type[] LoadEffectiveTypes()
    {
        var frameworkDir = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(typeof(object).Assembly.Location)));
        var entry = Assembly.Load(new AssemblyName(HostEnvironment?.ApplicationName ?? Assembly.GetEntryAssembly()!.GetName().Name!));
        var assemblies = entry.GetReferencedAssemblies().Select(Assembly.Load)
            .Where(a => !a.IsDynamic && !a.Location.StartsWith(frameworkDir))
            .Prepend(entry)
            // 已加载且引用应用程序集的程序集（如承载宿主的测试程序集）
            .Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == entry.GetName().Name)))
            .Distinct();
        return assemblies.SelectMany(a => a.GetTypes())
            .Where(t => !t.IsDefined(typeof(SuppressSnifferAttribute), false)).ToArray();
    }

    /// <summary>
    /// 注入框架：保存配置、环境与服务集合，注册 IHttpContextAccessor、MVC 控制器（动态 API 与规范化结果）与 ISingleton 服务
    /// </summary>
    public static WebApplicationBuilder Inject(this WebApplicationBuilder builder)
    {
        Configuration = builder.Configuration;
        HostEnvironment = builder.Environment;
        Services = builder.Services;
        RootServices = null;
        effectiveTypes = null;

        builder.Services.AddHttpContextAccessor();
        // Inject here adds only the HTTP context accessor, controllers with dynamic API and
        // unified results, and ISingleton services. Furion's Inject also sets up other features,
        // such as friendly exceptions, data validation and specification documents.
        builder.Services.AddControllers(options =>
            {
                options.Filters.Add<UnifyResultFilter>();
                options.Conventions.Add(new DynamicApiControllerConvention());
            })
            .ConfigureApplicationPartManager(manager =>
            {
                manager.FeatureProviders.Add(new DynamicApiControllerFeatureProvider());
                foreach (var assembly in EffectiveTypes.Select(t => t.Assembly).Distinct())
                {
                    if (!manager.ApplicationParts.OfType<AssemblyPart>().Any(p => p.Assembly == assembly))
                        manager.ApplicationParts.Add(new AssemblyPart(assembly));
                }
            });

        // 实现 ISingleton 的类按其接口注册为单例
        foreach (var type in EffectiveTypes.Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && typeof(ISingleton).IsAssignableFrom(t)))
        {
            // Only ISingleton classes are scanned, and each is registered under every other
            // interface it implements. Furion also scans ITransient and IScoped classes.
            foreach (var service in type.GetInterfaces().Where(i => i != typeof(ISingleton)))
                builder.Services.AddSingleton(service, type);
        }
        return builder;
    }

    /// <summary>
    /// 启用框架：记下根服务，401/403 响应交给控制器的规范化提供器
    /// </summary>
    public static WebApplication UseInject(this WebApplication app)
    {
        RootServices = app.Services;
        app.Use(async (context, next) =>
        {
            await next();
            var statusCode = context.Response.StatusCode;
            if (statusCode is StatusCodes.Status401Unauthorized or StatusCodes.Status403Forbidden && !context.Response.HasStarted)
            {
                var provider = UnifyResultFilter.GetProvider(context.RequestServices, context.GetEndpoint()?.Metadata);
                if (provider != null)
                    await provider.OnResponseStatusCodes(context, statusCode, context.RequestServices.GetRequiredService<IOptions<UnifyResultSettingsOptions>>().Value);
            }
        });
        return app;
    }

    /// <summary>注册全局 MVC 过滤器</summary>
    public static IServiceCollection AddMvcFilter<TFilter>(this IServiceCollection services) where TFilter : IFilterMetadata =>
        services.Configure<MvcOptions>(options => options.Filters.Add<TFilter>());

    /// <summary>虚拟文件服务：以内容根目录的文件提供器注册 IFileProvider</summary>
    public static IServiceCollection AddVirtualFileServer(this IServiceCollection services)
    {
        services.AddSingleton<IFileProvider>(sp => sp.GetRequiredService<IWebHostEnvironment>().ContentRootFileProvider);
        return services;
    }

    /// <summary>是否 WebSocket 请求</summary>
    public static bool IsWebSocketRequest(this HttpContext context) => context.WebSockets.IsWebSocketRequest;
}
