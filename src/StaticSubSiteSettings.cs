/*
 * Mounts static sub-sites under base paths. Each mount branches the pipeline at BasePath and
 * serves files from ResourcePath, resolved against the application base directory. When
 * SpaFileName is set, the mount also maps controllers and falls back to that file, optionally
 * behind an endpoint filter chosen by type name. The parameterless overload mounts every entry in
 * the StaticSubSiteSettings configuration section.
 */
using Furion;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using System;
using System.IO;

namespace CALNELIA.AppCore;

public sealed class StaticSubSiteSettings
{
    public string BasePath { get; set; } = "";
    public string ResourcePath { get; set; } = "";
    public string SpaFileName { get; set; }
    public string AuthFilterName { get; set; }
}

public static class StaticSubSiteServiceCollectionExtensions
{
    public static IApplicationBuilder UseStaticSubSite(this IApplicationBuilder app, StaticSubSiteSettings options)
    {
        // Requests whose path starts with BasePath go into this branch with that prefix removed,
        // so files resolve relative to ResourcePath.
        return app.Map(options.BasePath, subapp =>
        {
            subapp.UsePathBase(options.BasePath);

            subapp.UseStaticFiles(new StaticFileOptions
            {
                RequestPath = "",
                FileProvider = new PhysicalFileProvider(
                    Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, options.ResourcePath))),
            });

            if (!string.IsNullOrEmpty(options.SpaFileName))
            {
                subapp.UseRouting();
                subapp.UseEndpoints(endpoints =>
                {
                    endpoints.MapControllers();
                    // The nonfile constraint keeps paths with a file extension out of the
                    // fallback, so only client-side routes get the SPA page.
                    var endpointConventionBuilder = endpoints.MapFallbackToFile(
                        "/{*clientroutes:nonfile}", options.SpaFileName,
                        new StaticFileOptions
                        {
                            DefaultContentType = "text/html",
                            FileProvider = new PhysicalFileProvider(
                                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, options.ResourcePath)),
                        });
                    if (!string.IsNullOrEmpty(options.AuthFilterName))
                    {
                        // The filter type is matched by simple name only, so the first effective
                        // type with that name is used.
                        var authFilter = App.EffectiveTypes.FirstOrDefault(t => t.Name == options.AuthFilterName);
                        if (authFilter == null)
                        {
                            throw new Exception("未找到授权过滤器 "+options.AuthFilterName);
                        }

                        // This needs a public parameterless constructor, and the single instance
                        // serves every fallback request.
                        var obj = Activator.CreateInstance(authFilter);
                        if (obj is IEndpointFilter filter)
                        {
                            endpointConventionBuilder.AddEndpointFilter(filter);
                        }
                        else
                        {
                            throw new Exception("过滤器必须实现 IEndpointFilter");
                        }
                    }
                });
            }
        });
    }

    public static IApplicationBuilder UseStaticSubSite(this IApplicationBuilder app)
    {
        // A missing section gives an empty list, so nothing is mounted.
        var settingsList = App.GetConfig<List<StaticSubSiteSettings>>("StaticSubSiteSettings",false) ?? new List<StaticSubSiteSettings>();

        foreach (var settings in settingsList)
        {
           UseStaticSubSite(app, settings);
        }

        return app;
    }
}
