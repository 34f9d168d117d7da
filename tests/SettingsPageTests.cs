/*
 * Drives the plug-in's settings page through AdminBrowser, switching the storeScope cookie to move
 * between all stores and store 1 or 2. Each test then checks the result in the page, in the
 * pictures served at images/{id}, and in the host's setting rows read straight from
 * ISettingService. Every test builds its own host, so the in-memory settings and pictures start
 * afresh each time.
 */
using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Nop.Core.Domain;
using Nop.Services.Configuration;

namespace Nop.Plugin.Misc.SimpleCleanSettings.Tests;

/// <summary>
/// The jobs of the settings page, each driven through the in-process host as a browser drives it.
/// </summary>
public class SettingsPageTests
{
    [Fact]
    public async Task SaveAtAllStoresStoresEveryFieldAndLogsTheSavedText()
    {
        var log = new LogCapture();
        using var host = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.ConfigureLogging(l => l.AddProvider(log)));
        var browser = new AdminBrowser(host);
        var changes = new Dictionary<string, string>
        {
            ["BackgroundColor"] = "#101010", ["CardSurfaceColor"] = "#202020", ["PaperColor"] = "#303030",
            ["AccentColor"] = "#404040", ["AccentColor2"] = "#505050", ["InkColor"] = "#606060",
            ["LogoWidth"] = "120", ["LogoMaxHeight"] = "44", ["LogoPosition"] = "center",
            ["BodyFont"] = "Lato", ["DisplayFont"] = "Oswald", ["LayoutMode"] = "wide",
            ["HidePoweredByNopCommerce"] = "true"
        };

        await browser.SaveAsync(changes);

        var page = await browser.GetAsync();
        foreach (var (name, value) in changes)
            Assert.Equal(value, page[name]);
        // HidePoweredByNopCommerce is checked in the host's StoreInformationSettings at store 0,
        // not in the plug-in's own settings.
        var storeInformation = await host.Services.GetRequiredService<ISettingService>().LoadSettingAsync<StoreInformationSettings>(0);
        Assert.True(storeInformation.HidePoweredByNopCommerce);
        // The host's NotificationService logs each success message with a "Success: " prefix, so
        // the captured log holds it.
        Assert.Contains("Success: The plugin settings have been saved.", log.Messages);
    }

    [Fact]
    public async Task SaveAtAStoreScopeOverridesOnlyWhenTheBoxIsChecked()
    {
        using var host = new WebApplicationFactory<Program>();
        var browser = new AdminBrowser(host) { StoreScope = 1 };

        await browser.SaveAsync(new() { ["BodyFont"] = "Store font", ["BodyFont_OverrideForStore"] = "true" });
        var store = await browser.GetAsync();
        Assert.Equal("Store font", store["BodyFont"]);
        Assert.Equal("true", store["BodyFont_OverrideForStore"]);
        // Only the field whose box was checked got a row of its own for store 1.
        Assert.Equal("false", store["LayoutMode_OverrideForStore"]);
        browser.StoreScope = 0;
        Assert.Equal("Roboto", (await browser.GetAsync())["BodyFont"]);

        browser.StoreScope = 1;
        // With the box cleared, store 1's BodyFont row is deleted rather than written, so
        // "Ignored" is dropped and the store falls back to Roboto from all stores.
        await browser.SaveAsync(new() { ["BodyFont"] = "Ignored", ["BodyFont_OverrideForStore"] = "false" });
        store = await browser.GetAsync();
        Assert.Equal("Roboto", store["BodyFont"]);
        Assert.Equal("false", store["BodyFont_OverrideForStore"]);
    }

    [Fact]
    public async Task LogoUploadReplacesThePictureAndAPostWithoutAFileKeepsIt()
    {
        using var host = new WebApplicationFactory<Program>();
        var browser = new AdminBrowser(host);

        await browser.SaveAsync([], [1, 2, 3]);
        var first = (await browser.GetAsync())["Logo"];
        Assert.Equal([1, 2, 3], await (await browser.SendAsync(HttpMethod.Get, first)).Content.ReadAsByteArrayAsync());

        await browser.SaveAsync([], [4, 5]);
        var second = (await browser.GetAsync())["Logo"];
        Assert.NotEqual(first, second);
        // Replacing the logo deletes the old picture, so its URL now gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await browser.SendAsync(HttpMethod.Get, first)).StatusCode);
        Assert.Equal([4, 5], await (await browser.SendAsync(HttpMethod.Get, second)).Content.ReadAsByteArrayAsync());

        await browser.SaveAsync([]);
        // Neither a post with no file nor one with a zero-length file replaces the logo.
        await browser.SaveAsync([], []);
        Assert.Equal(second, (await browser.GetAsync())["Logo"]);

        browser.StoreScope = 1;
        // A logo uploaded as store 1's own override must leave the shared picture in place.
        await browser.SaveAsync(new() { ["LogoPictureId_OverrideForStore"] = "true" }, [6]);
        Assert.Equal(HttpStatusCode.OK, (await browser.SendAsync(HttpMethod.Get, second)).StatusCode);
    }

    [Fact]
    public async Task DeleteLogoDeletesThePictureAndAtAStoreHidesTheSharedLogo()
    {
        using var host = new WebApplicationFactory<Program>();
        var browser = new AdminBrowser(host);
        await browser.SaveAsync([], [1]);
        var logo = (await browser.GetAsync())["Logo"];

        Assert.Equal(HttpStatusCode.Redirect, (await browser.PostAsync("DeleteLogo", await browser.GetAsync())).StatusCode);
        Assert.Equal("", (await browser.GetAsync())["Logo"]);
        Assert.Equal(HttpStatusCode.NotFound, (await browser.SendAsync(HttpMethod.Get, logo)).StatusCode);

        await browser.SaveAsync([], [2]);
        browser.StoreScope = 1;
        // Deleting at store 1 gives that store an override of no logo, while the shared picture
        // stays served at all stores.
        await browser.PostAsync("DeleteLogo", await browser.GetAsync());
        var store = await browser.GetAsync();
        Assert.Equal("", store["Logo"]);
        Assert.Equal("true", store["LogoPictureId_OverrideForStore"]);
        browser.StoreScope = 0;
        logo = (await browser.GetAsync())["Logo"];
        Assert.NotEqual("", logo);
        Assert.Equal(HttpStatusCode.OK, (await browser.SendAsync(HttpMethod.Get, logo)).StatusCode);
    }

    [Fact]
    public async Task GetAtAStoreScopeDeletesOnlyThatStoresThemeRow()
    {
        using var host = new WebApplicationFactory<Program>();
        var settingService = host.Services.GetRequiredService<ISettingService>();
        var theme = new StoreInformationSettings { DefaultStoreTheme = "Store theme" };
        // Gives store 2 its own DefaultStoreTheme row before any page visit.
        await settingService.SaveSettingOverridablePerStoreAsync(theme, s => s.DefaultStoreTheme, true, 2);
        var browser = new AdminBrowser(host);

        await browser.GetAsync();
        Assert.True(await settingService.SettingExistsAsync(theme, s => s.DefaultStoreTheme, 2));

        browser.StoreScope = 2;
        // The GET at store 2 removes only store 2's theme row, so loading for store 2 then gives
        // the value for all stores.
        await browser.GetAsync();
        Assert.False(await settingService.SettingExistsAsync(theme, s => s.DefaultStoreTheme, 2));
        Assert.Equal("DefaultClean", (await settingService.LoadSettingAsync<StoreInformationSettings>(2)).DefaultStoreTheme);
    }
}
