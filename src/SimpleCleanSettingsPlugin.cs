/*
 * Registers the plugin as a misc plugin and points nopCommerce to its admin configuration page.
 */
using Nop.Core;
using Nop.Services.Common;
using Nop.Services.Plugins;

namespace Nop.Plugin.Misc.SimpleCleanSettings;

public class SimpleCleanSettingsPlugin : BasePlugin, IMiscPlugin
{
    private readonly IWebHelper _webHelper;

    public SimpleCleanSettingsPlugin(IWebHelper webHelper)
    {
        _webHelper = webHelper;
    }

    public override string GetConfigurationPageUrl()
    {
        // GetStoreLocation supplies the store's base location, to which the admin route is
        // appended.
        return $"{_webHelper.GetStoreLocation()}Admin/SimpleCleanSettings/Configure";
    }
}
