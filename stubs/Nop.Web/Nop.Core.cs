// Stand-in for the host's Nop.Core: only the members that the plug-in calls, each doing its work
// over the stores listed in appsettings.json and the current request.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Configuration;
using Nop.Core.Domain.Stores;
using Nop.Services.Stores;

namespace Nop.Core
{
    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();

        /// <summary>
        /// 0 for all stores, else the id of the store chosen in the admin's store chooser.
        /// </summary>
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWebHelper
    {
        /// <summary>
        /// The request's scheme, host and path base, ending in "/".
        /// </summary>
        string GetStoreLocation();
    }

    public class WebHelper(IHttpContextAccessor httpContextAccessor) : IWebHelper
    {
        public string GetStoreLocation()
        {
            var request = httpContextAccessor.HttpContext!.Request;
            return $"{request.Scheme}://{request.Host}{request.PathBase}/";
        }
    }

    /// <summary>
    /// The admin's store chooser is not rebuilt: the storeScope cookie stands in for it.
    /// </summary>
    public class WebStoreContext(IHttpContextAccessor httpContextAccessor, StoreService storeService) : IStoreContext
    {
        public Task<Store> GetCurrentStoreAsync()
        {
            var host = httpContextAccessor.HttpContext?.Request.Host.Host;
            var store = storeService.Stores.FirstOrDefault(s => string.Equals(new Uri(s.Url).Host, host, StringComparison.OrdinalIgnoreCase));
            return Task.FromResult(store ?? storeService.Stores.First());
        }

        public async Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            var cookie = httpContextAccessor.HttpContext?.Request.Cookies["storeScope"];
            return int.TryParse(cookie, out var storeId) && await storeService.GetStoreByIdAsync(storeId) != null ? storeId : 0;
        }
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings
    {
    }
}

namespace Nop.Core.Domain
{
    public class StoreInformationSettings : ISettings
    {
        public string DefaultStoreTheme { get; set; } = string.Empty;
        public bool HidePoweredByNopCommerce { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
    }
}

namespace Nop.Core.Domain.Media
{
    public class Picture
    {
        public int Id { get; set; }
        public string MimeType { get; set; }
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public class NopEngine(IServiceProvider serviceProvider)
    {
        /// <summary>
        /// Resolves from the current request's services when there is a request, else from the root.
        /// </summary>
        public T Resolve<T>() where T : class
        {
            var httpContext = serviceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext;
            return (httpContext?.RequestServices ?? serviceProvider).GetRequiredService<T>();
        }
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; set; }
    }
}
