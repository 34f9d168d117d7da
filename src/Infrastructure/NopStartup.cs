/*
 * Registers the plugin's services: a license service with one instance per request scope, and a
 * named HttpClient built on a plain HttpClientHandler. The service can then request that client by
 * the name held in SimpleCleanTrialDefaults.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Plugin.Misc.SimpleCleanSettings.Services;

namespace Nop.Plugin.Misc.SimpleCleanSettings.Infrastructure
{
    /// <summary>
    /// Registers the license service and the named HttpClient it uses.
    /// </summary>
    public class NopStartup : INopStartup
    {
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            // A scoped lifetime gives each request scope its own license service.
            services.AddScoped<ISimpleCleanLicenseService, SimpleCleanLicenseService>();
            services.AddHttpClient(SimpleCleanTrialDefaults.HttpClientName)
                .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler());
        }

        /// <summary>
        /// Adds nothing to the request pipeline.
        /// </summary>
        public void Configure(IApplicationBuilder application)
        {
        }

        public int Order => 3000;
    }
}
