// Stand-in for the host's Nop.Services: only the members that the plug-in calls. The database is
// not rebuilt: settings and pictures live in memory for the host's lifetime.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Stores;

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();

        /// <summary>
        /// Writes the property when overrideForStore is set or storeId is 0; otherwise deletes the
        /// store's own value, so that the store falls back to the value for all stores.
        /// </summary>
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
            bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();

        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
            where T : ISettings, new();

        Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
            where T : ISettings, new();

        Task ClearCacheAsync();
    }

    /// <summary>
    /// Rows of (name, store id, value), the name being "settingstype.property" in lower case. The
    /// rows under "Settings" in appsettings.json are the data the host starts with.
    /// </summary>
    public class SettingService : ISettingService
    {
        private readonly ConcurrentDictionary<(string Name, int StoreId), string> _settings = new();
        private readonly ILogger<SettingService> _logger;

        public SettingService(IConfiguration configuration, ILogger<SettingService> logger)
        {
            _logger = logger;
            foreach (var row in configuration.GetSection("Settings").GetChildren())
                _settings[(row["Name"]!.ToLowerInvariant(), int.Parse(row["StoreId"]!))] = row["Value"] ?? string.Empty;
        }

        private static string Key<T>(PropertyInfo property) => $"{typeof(T).Name}.{property.Name}".ToLowerInvariant();

        private static PropertyInfo Property<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            (PropertyInfo)((MemberExpression)keySelector.Body).Member;

        private void Write<T>(T settings, PropertyInfo property, int storeId) =>
            _settings[(Key<T>(property), storeId)] =
                TypeDescriptor.GetConverter(property.PropertyType).ConvertToInvariantString(property.GetValue(settings)) ?? string.Empty;

        public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            var settings = new T();
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
            {
                var name = Key<T>(property);
                // A stored value that its type's converter cannot read makes
                // ConvertFromInvariantString throw here, whereas nopCommerce's SettingService
                // first checks the converter's IsValid and skips that property, leaving its
                // default.
                if (_settings.TryGetValue((name, storeId), out var value) || _settings.TryGetValue((name, 0), out value))
                    property.SetValue(settings, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value));
            }

            return Task.FromResult(settings);
        }

        public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead))
                Write(settings, property, storeId);

            return Task.CompletedTask;
        }

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
            bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                Write(settings, Property(keySelector), storeId);
            else
                await DeleteSettingAsync(settings, keySelector, storeId);
        }

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
            where T : ISettings, new() =>
            Task.FromResult(_settings.ContainsKey((Key<T>(Property(keySelector)), storeId)));

        public Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
            where T : ISettings, new()
        {
            var name = Key<T>(Property(keySelector));
            if (_settings.TryRemove((name, storeId), out _))
                _logger.LogInformation("Setting {Name} deleted for store {StoreId}", name, storeId);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing is cached: every load reads the rows.
        /// </summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    /// <summary>
    /// The stores listed under "Stores" in appsettings.json.
    /// </summary>
    public class StoreService(IConfiguration configuration) : IStoreService
    {
        public IList<Store> Stores { get; } = configuration.GetSection("Stores").Get<List<Store>>() ?? [];

        public Task<Store> GetStoreByIdAsync(int storeId) => Task.FromResult(Stores.FirstOrDefault(s => s.Id == storeId));
    }
}

namespace Nop.Services.Media
{
    public interface IPictureService
    {
        Task<Picture> InsertPictureAsync(IFormFile formFile);
        Task<Picture> GetPictureByIdAsync(int pictureId);
        Task DeletePictureAsync(Picture picture);
        Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true);
    }

    /// <summary>
    /// Keeps each uploaded file's bytes under a new id; the host serves them at images/{id}.
    /// </summary>
    public class PictureService(IWebHelper webHelper) : IPictureService
    {
        private int _lastId;

        public ConcurrentDictionary<int, (Picture Picture, byte[] Binary)> Pictures { get; } = new();

        public async Task<Picture> InsertPictureAsync(IFormFile formFile)
        {
            using var stream = new MemoryStream();
            await formFile.CopyToAsync(stream);
            var picture = new Picture { Id = Interlocked.Increment(ref _lastId), MimeType = formFile.ContentType };
            Pictures[picture.Id] = (picture, stream.ToArray());
            return picture;
        }

        public Task<Picture> GetPictureByIdAsync(int pictureId) =>
            Task.FromResult(Pictures.TryGetValue(pictureId, out var stored) ? stored.Picture : null);

        public Task DeletePictureAsync(Picture picture)
        {
            Pictures.TryRemove(picture.Id, out _);
            return Task.CompletedTask;
        }

        /// <summary>
        /// targetSize and showDefaultPicture are ignored, and a URL is built for any id, even 0 or
        /// a deleted picture; nopCommerce gives a resized thumbnail URL and, for a missing picture,
        /// the default image's URL, or an empty string when showDefaultPicture is false.
        /// </summary>
        public Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true) =>
            Task.FromResult($"{webHelper.GetStoreLocation()}images/{pictureId}");
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
    }

    /// <summary>
    /// The resources under "LocaleResources" in appsettings.json; a missing one gives its key.
    /// </summary>
    public class LocalizationService(IConfiguration configuration) : ILocalizationService
    {
        public Task<string> GetResourceAsync(string resourceKey) =>
            Task.FromResult(configuration[$"LocaleResources:{resourceKey}"] ?? resourceKey);
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
    }

    /// <summary>
    /// The admin layout that shows notifications is not rebuilt: they go to the host's log.
    /// </summary>
    public class NotificationService(ILogger<NotificationService> logger) : INotificationService
    {
        /// <summary>
        /// encode is ignored and the message is logged as given, whereas nopCommerce HTML-encodes
        /// the message when encode is true.
        /// </summary>
        public void SuccessNotification(string message, bool encode = true) => logger.LogInformation("Success: {Message}", message);
    }
}

namespace Nop.Services.Plugins
{
    /// <summary>
    /// Read from the plug-in's plugin.json.
    /// </summary>
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string FileName { get; set; }

        [JsonIgnore]
        public Type PluginType { get; set; }

        public IPlugin Instance(IServiceProvider serviceProvider)
        {
            var plugin = (IPlugin)ActivatorUtilities.CreateInstance(serviceProvider, PluginType);
            plugin.PluginDescriptor = this;
            return plugin;
        }
    }

    public interface IPlugin
    {
        string GetConfigurationPageUrl();
        PluginDescriptor PluginDescriptor { get; set; }
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;
        public virtual PluginDescriptor PluginDescriptor { get; set; }
    }

    public interface IPluginService
    {
        IPlugin FindPluginByTypeInAssembly(Type typeInAssembly);
    }

    public class PluginService(IServiceProvider serviceProvider, IList<PluginDescriptor> plugins) : IPluginService
    {
        public IPlugin FindPluginByTypeInAssembly(Type typeInAssembly) =>
            plugins.FirstOrDefault(p => p.PluginType.Assembly == typeInAssembly.Assembly)?.Instance(serviceProvider);
    }
}

namespace Nop.Services.Common
{
    public interface IMiscPlugin : Nop.Services.Plugins.IPlugin
    {
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_PLUGINS = "Configuration.ManagePlugins";
        }
    }
}
