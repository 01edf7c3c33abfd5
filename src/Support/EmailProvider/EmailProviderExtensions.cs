/*
 * Registers EmailOptions from configuration and the chosen IEmailProvider implementation T as one
 * shared singleton.
 */
using Furion;
using Furion.ConfigurableOptions;
using Furion.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;

namespace CALNELIA.AppCore.Support.EmailProvider;

public static class EmailProviderExtensions
{
    public static void AddEmailProvider<T>(this IServiceCollection services) where T : class, IEmailProvider
    {
        services.AddConfigurableOptions<EmailOptions>();
        services.AddSingleton(typeof(IEmailProvider), typeof(T));
    }
}
