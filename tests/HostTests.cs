/*
 * Checks that the in-process host finds the plug-in, links to its configuration page, and renders
 * that page with its default values before anything is saved.
 */
using Microsoft.AspNetCore.Mvc.Testing;

namespace Nop.Plugin.Misc.SimpleCleanSettings.Tests;

/// <summary>
/// The host loads the plug-in from Plugins/Misc.SimpleCleanSettings/plugin.json and serves its page.
/// </summary>
public class HostTests
{
    [Fact]
    public async Task HomeLinksToThePluginsConfigurationPage()
    {
        using var host = new WebApplicationFactory<Program>();
        var home = await host.CreateClient().GetStringAsync("/");
        Assert.Contains($"<a href=\"http://localhost{AdminBrowser.Page}\">Simple Clean settings</a>", home);
    }

    [Fact]
    public async Task ConfigurePageShowsTheDefaultsAndTheLicenceState()
    {
        using var host = new WebApplicationFactory<Program>();
        var page = await new AdminBrowser(host).GetAsync();

        Assert.Equal("#f5efe6", page["BackgroundColor"]);
        Assert.Equal("Roboto", page["BodyFont"]);
        Assert.Equal("boxed", page["LayoutMode"]);
        Assert.Equal("60", page["LogoMaxHeight"]);
        Assert.Equal("false", page["HidePoweredByNopCommerce"]);
        Assert.DoesNotContain("BodyFont_OverrideForStore", page.Keys);
        Assert.Equal("License: PurchaseCode missing", page["License"]);
        // The request carries no port, so this URL with port 5000 does not come from the request's
        // own address.
        Assert.Equal("http://localhost:5000/", page["StoreUrl"]);
    }
}
