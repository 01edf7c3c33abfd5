/*
 * Wraps pipeline configuration but passes the builder straight to the next configurator, adding no
 * middleware of its own.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using System;


namespace CALNELIA.AppCore
{
    public class StartupFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
        {
            return builder =>
            {
                next(builder);
            };
        }
    }
}
