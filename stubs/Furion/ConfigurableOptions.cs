// Stand-in for the Furion framework: options bound from a configuration section, with change listeners.
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace Furion.ConfigurableOptions;

/// <summary>
/// 选项对应的配置节路径
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class OptionsSettingsAttribute(string path) : Attribute
{
    public string Path { get; } = path;
}

/// <summary>
/// 选项监听：每次绑定后 PostConfigure，配置变更后再 OnListener（参数为新绑定的值）
/// </summary>
public interface IConfigurableOptionsListener<TOptions>
{
    void OnListener(TOptions options, IConfiguration configuration);

    void PostConfigure(TOptions options, IConfiguration configuration);
}

public static class ConfigurableOptionsServiceCollectionExtensions
{
    /// <summary>
    /// 注册选项：IOptions&lt;T&gt; 为从 [OptionsSettings] 节（无则类名）绑定的同一实例，配置变更时交给它的 OnListener
    /// </summary>
    public static IServiceCollection AddConfigurableOptions<TOptions>(this IServiceCollection services) where TOptions : class, new()
    {
        // Without [OptionsSettings], the section is the bare class name. Furion drops an Options
        // suffix, so JWTSettingsOptions is read from JWTSettings there.
        var section = App.Configuration.GetSection(typeof(TOptions).GetCustomAttribute<OptionsSettingsAttribute>()?.Path ?? typeof(TOptions).Name);
        services.AddSingleton<IOptions<TOptions>>(_ =>
        {
            var options = Bind();
            if (options is IConfigurableOptionsListener<TOptions> listener)
                ChangeToken.OnChange(section.GetReloadToken, () => listener.OnListener(Bind(), section));
            return Options.Create(options);
        });
        return services;

        // 新实例：绑定配置节，监听者再 PostConfigure
        TOptions Bind()
        {
            var value = new TOptions();
            section.Bind(value);
            (value as IConfigurableOptionsListener<TOptions>)?.PostConfigure(value, section);
            return value;
        }
    }
}
