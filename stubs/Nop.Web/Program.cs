// Stand-in for the host program, its part and no more: loads each plug-in from
// Plugins/<folder>/plugin.json, runs its startups, registers the host's services and serves the
// plug-ins' admin pages.
using System.Net;
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.Stores;

var builder = WebApplication.CreateBuilder(args);
var contentRoot = builder.Environment.ContentRootPath;

var plugins = new List<PluginDescriptor>();
foreach (var descriptorFile in Directory.GetFiles(Path.Combine(contentRoot, "Plugins"), "plugin.json", SearchOption.AllDirectories))
{
    var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(descriptorFile))!;
    var assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(descriptorFile)!, descriptor.FileName));
    descriptor.PluginType = assembly.GetTypes().First(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract);
    plugins.Add(descriptor);
}

builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<IList<PluginDescriptor>>(plugins);
builder.Services.AddSingleton<IPluginService, PluginService>();
builder.Services.AddSingleton<IWebHelper, WebHelper>();
builder.Services.AddSingleton<StoreService>().AddSingleton<IStoreService>(s => s.GetRequiredService<StoreService>());
builder.Services.AddSingleton<IStoreContext, WebStoreContext>();
builder.Services.AddSingleton<ISettingService, SettingService>();
builder.Services.AddSingleton<PictureService>().AddSingleton<IPictureService>(s => s.GetRequiredService<PictureService>());
builder.Services.AddSingleton<ILocalizationService, LocalizationService>();
builder.Services.AddSingleton<INotificationService, NotificationService>();
builder.Services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(contentRoot, "App_Data", "DataProtectionKeys")));

var mvc = builder.Services.AddControllersWithViews().AddRazorRuntimeCompilation(options =>
{
    foreach (var plugin in plugins)
        options.AdditionalReferencePaths.Add(plugin.PluginType.Assembly.Location);
});
foreach (var plugin in plugins)
    mvc.AddApplicationPart(plugin.PluginType.Assembly);

// Startups are gathered only from plug-in assemblies, whereas nopCommerce runs every INopStartup
// found across the application's assemblies, its own built-in ones included.
var startups = plugins.SelectMany(p => p.PluginType.Assembly.GetTypes())
    .Where(t => typeof(INopStartup).IsAssignableFrom(t) && !t.IsAbstract)
    .Select(t => (INopStartup)Activator.CreateInstance(t)!)
    .OrderBy(s => s.Order)
    .ToList();
foreach (var startup in startups)
    startup.ConfigureServices(builder.Services, builder.Configuration);

var app = builder.Build();
EngineContext.Current = new NopEngine(app.Services);
foreach (var startup in startups)
    startup.Configure(app);

app.MapGet("/", (HttpContext context) => Results.Content(string.Join("<br>\n", plugins.Select(p =>
    $"<a href=\"{WebUtility.HtmlEncode(p.Instance(context.RequestServices).GetConfigurationPageUrl())}\">{WebUtility.HtmlEncode(p.FriendlyName)}</a>")), "text/html"));
app.MapGet("/images/{id:int}", (int id, PictureService pictureService) => pictureService.Pictures.TryGetValue(id, out var stored)
    ? Results.File(stored.Binary, stored.Picture.MimeType)
    : Results.NotFound());
app.MapControllerRoute("areas", "{area:exists}/{controller}/{action=Index}/{id?}");

app.Run();
