/*
 * Serves the admin configuration page for the plugin's theme settings. The GET action loads
 * SimpleCleanSettings for the active store scope and builds the model from them, adding per-store
 * override flags, license status and the store URL. The POST action writes every field back
 * through per-store-overridable saves and redirects to the GET action. On a GET where no trial has
 * yet been issued, a trial code is fetched over HTTP and stored as the purchase code. Replacing or
 * deleting the logo goes through DeleteScopeLogoPictureAsync, which keeps any picture that the
 * all-stores scope (0) still points to.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain;
using Nop.Core.Domain.Media;
using Nop.Plugin.Misc.SimpleCleanSettings.Models;
using Nop.Plugin.Misc.SimpleCleanSettings.Services;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Core.Domain.Stores;

namespace Nop.Plugin.Misc.SimpleCleanSettings.Controllers;

/// <summary>
/// Every action requires an admin user and is routed in the admin area, and non-GET requests must
/// carry a valid antiforgery token.
/// </summary>
[AuthorizeAdmin]
[Area(AreaNames.ADMIN)]
[AutoValidateAntiforgeryToken]
public class SimpleCleanSettingsController : BasePluginController
{
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IPictureService _pictureService;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly IStoreService _storeService;
    /// <summary>
    /// Only ValidateAsync is called here, and only to show license status; nothing in this
    /// controller refuses a save when the license is invalid.
    /// </summary>
    private readonly ISimpleCleanLicenseService _licenseService;
    /// <summary>
    /// Used only by FetchTrialLicenseAsync, to create the named client for the trial request.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;

    public SimpleCleanSettingsController(
        ILocalizationService localizationService,
        INotificationService notificationService,
        IPictureService pictureService,
        ISettingService settingService,
        IStoreContext storeContext,
        IStoreService storeService,
        ISimpleCleanLicenseService licenseService,
        IHttpClientFactory httpClientFactory)
    {
        _localizationService = localizationService;
        _notificationService = notificationService;
        _pictureService = pictureService;
        _settingService = settingService;
        _storeContext = storeContext;
        _storeService = storeService;
        _licenseService = licenseService;
        _httpClientFactory = httpClientFactory;
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Configure()
    {
        // Scope 0 means all stores, and a positive value is a store id; every load and save below
        // passes this same value.
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _settingService.LoadSettingAsync<SimpleCleanSettings>(storeScope);

        // Auto-issue trial license on first plugin visit
        if (!settings.TrialIssued)
        {
            // An empty result from a failure, timeout or missing key leaves TrialIssued false, so
            // the fetch is tried again on the next visit.
            var trialCode = await FetchTrialLicenseAsync(storeScope);
            if (!string.IsNullOrWhiteSpace(trialCode))
            {
                settings.PurchaseCode = trialCode;
                settings.TrialIssued = true;
                await _settingService.SaveSettingAsync(settings, storeScope);
                // The cache is cleared so that later loads in this request and after see the new
                // code and the TrialIssued flag.
                await _settingService.ClearCacheAsync();
            }
        }

        // For store-specific scopes: remove any DefaultStoreTheme override
        if (storeScope > 0)
        {
            // Each time a store scope is opened, any store-specific DefaultStoreTheme row is
            // deleted, so that store falls back to the all-stores theme value.
            var storeInfoForCleanup = await _settingService.LoadSettingAsync<StoreInformationSettings>(storeScope);
            if (await _settingService.SettingExistsAsync(storeInfoForCleanup, s => s.DefaultStoreTheme, storeScope))
            {
                await _settingService.DeleteSettingAsync(storeInfoForCleanup, s => s.DefaultStoreTheme, storeScope);
                await _settingService.ClearCacheAsync();
            }
        }

        // Build logo preview URL
        string? logoPreviewUrl = null;
        // Id 0 means no logo, and the view then gets a null preview URL; the arguments ask for
        // full size (0) and a default picture if the id is not found.
        if (settings.LogoPictureId > 0)
            logoPreviewUrl = await _pictureService.GetPictureUrlAsync(settings.LogoPictureId, 0, true);

        var model = new ConfigurationModel
        {
            ActiveStoreScopeConfiguration = storeScope,
            PurchaseCode = settings.PurchaseCode,
            BackgroundColor = settings.BackgroundColor,
            CardSurfaceColor = settings.CardSurfaceColor,
            PaperColor = settings.PaperColor,
            AccentColor = settings.AccentColor,
            AccentColor2 = settings.AccentColor2,
            InkColor = settings.InkColor,
            LogoPictureId = settings.LogoPictureId,
            LogoPreviewUrl = logoPreviewUrl,
            LogoWidth = settings.LogoWidth,
            LogoMaxHeight = settings.LogoMaxHeight,
            LogoPosition = settings.LogoPosition,
            BodyFont = settings.BodyFont,
            DisplayFont = settings.DisplayFont,
            LayoutMode = settings.LayoutMode
        };

        // HidePoweredByNopCommerce belongs to the core StoreInformationSettings, so it is read
        // from that class and not from the plugin settings.
        var storeInfoSettings = await _settingService.LoadSettingAsync<StoreInformationSettings>(storeScope);
        model.HidePoweredByNopCommerce = storeInfoSettings.HidePoweredByNopCommerce;

        // Override flags are computed only at a store scope, where SettingExistsAsync reports
        // whether a store-specific row exists for the property; at scope 0 the flags stay false.
        if (storeScope > 0)
        {
            model.PurchaseCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PurchaseCode, storeScope);
            model.BackgroundColor_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.BackgroundColor, storeScope);
            model.CardSurfaceColor_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CardSurfaceColor, storeScope);
            model.PaperColor_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PaperColor, storeScope);
            model.AccentColor_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AccentColor, storeScope);
            model.AccentColor2_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AccentColor2, storeScope);
            model.InkColor_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.InkColor, storeScope);
            model.LogoPictureId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LogoPictureId, storeScope);
            model.LogoWidth_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LogoWidth, storeScope);
            model.LogoMaxHeight_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LogoMaxHeight, storeScope);
            model.LogoPosition_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LogoPosition, storeScope);
            model.BodyFont_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.BodyFont, storeScope);
            model.DisplayFont_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DisplayFont, storeScope);
            model.LayoutMode_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LayoutMode, storeScope);
            model.HidePoweredByNopCommerce_OverrideForStore = await _settingService.SettingExistsAsync(storeInfoSettings, s => s.HidePoweredByNopCommerce, storeScope);
        }

        // Populate license status for UI
        var (licIsValid, licError, licExpiresUtc) = await _licenseService.ValidateAsync();
        model.LicenseIsValid = licIsValid;
        // A null error is turned into an empty string so the model never carries null here.
        model.LicenseError = licError ?? string.Empty;
        model.LicenseExpiresUtc = licExpiresUtc;

        // Current store URL
        Store? scopeStore = storeScope > 0
            ? await _storeService.GetStoreByIdAsync(storeScope)
            : await _storeContext.GetCurrentStoreAsync();
        // At scope 0 the URL comes from the store serving the current request, and a missing store
        // gives an empty string.
        model.CurrentStoreUrl = scopeStore?.Url ?? string.Empty;

        return View("~/Plugins/Misc.SimpleCleanSettings/Views/Configure.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _settingService.LoadSettingAsync<SimpleCleanSettings>(storeScope);

        // Handle logo file upload
        if (model.LogoFile is { Length: > 0 })
        {
            // The old id is captured before the model is changed, and the new picture is inserted
            // before the old one is deleted, so a failed insert leaves the current logo in place.
            var oldPictureId = settings.LogoPictureId;
            var picture = await _pictureService.InsertPictureAsync(model.LogoFile);
            model.LogoPictureId = picture.Id;
            // At a store scope, the old picture is kept if it is also the all-stores logo.
            await DeleteScopeLogoPictureAsync(storeScope, oldPictureId);
        }
        else
        {
            // No new file: preserve existing logo picture ID
            model.LogoPictureId = settings.LogoPictureId;
        }

        settings.BackgroundColor = model.BackgroundColor;
        settings.CardSurfaceColor = model.CardSurfaceColor;
        settings.PaperColor = model.PaperColor;
        settings.AccentColor = model.AccentColor;
        settings.AccentColor2 = model.AccentColor2;
        settings.InkColor = model.InkColor;
        settings.LogoPictureId = model.LogoPictureId;
        settings.LogoWidth = model.LogoWidth;
        settings.LogoMaxHeight = model.LogoMaxHeight;
        settings.LogoPosition = model.LogoPosition;
        settings.BodyFont = model.BodyFont;
        settings.DisplayFont = model.DisplayFont;
        settings.LayoutMode = model.LayoutMode;
        settings.PurchaseCode = model.PurchaseCode;

        // At scope 0 each value is saved for all stores whatever the flag says. At a store scope,
        // a true flag writes a store row and a false flag deletes it, so the store inherits again.
        // Each call passes false for clearing the cache, and one clear follows after all the
        // writes.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PurchaseCode, model.PurchaseCode_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.BackgroundColor, model.BackgroundColor_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CardSurfaceColor, model.CardSurfaceColor_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PaperColor, model.PaperColor_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AccentColor, model.AccentColor_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AccentColor2, model.AccentColor2_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.InkColor, model.InkColor_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.LogoPictureId, model.LogoPictureId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.LogoWidth, model.LogoWidth_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.LogoMaxHeight, model.LogoMaxHeight_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.LogoPosition, model.LogoPosition_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.BodyFont, model.BodyFont_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DisplayFont, model.DisplayFont_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.LayoutMode, model.LayoutMode_OverrideForStore, storeScope, false);

        var storeInfoSettings = await _settingService.LoadSettingAsync<StoreInformationSettings>(storeScope);
        // The hide flag is written to the core store settings, with its own override flag, using
        // the same save rules as the plugin fields.
        storeInfoSettings.HidePoweredByNopCommerce = model.HidePoweredByNopCommerce;
        await _settingService.SaveSettingOverridablePerStoreAsync(storeInfoSettings, s => s.HidePoweredByNopCommerce, model.HidePoweredByNopCommerce_OverrideForStore, storeScope, false);

        // One cache clear covers all the writes above, which skipped clearing.
        await _settingService.ClearCacheAsync();
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));

        // Redirecting to GET reloads the page from stored settings, so a browser refresh does not
        // post the form again.
        return RedirectToAction("Configure");
    }

    /// <summary>
    /// Deletes the scope's own picture and resets the id to 0, which the GET action treats as
    /// "no logo". At a store scope the logo for all stores is not deleted, only hidden by the 0.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> DeleteLogo()
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _settingService.LoadSettingAsync<SimpleCleanSettings>(storeScope);

        // The check runs before the id is reset, because it needs the id that is currently stored.
        await DeleteScopeLogoPictureAsync(storeScope, settings.LogoPictureId);

        settings.LogoPictureId = 0;
        // The override is forced true, so at a store scope a row holding 0 is written and the
        // inherited all-stores logo is hidden there; this call clears the cache itself.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.LogoPictureId, true, storeScope, true);

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));
        return RedirectToAction("Configure");
    }

    /// <summary>
    /// Deletes the picture a scope's logo id names. At a store scope the logo for all stores stays,
    /// and a missing picture row is skipped.
    /// </summary>
    private async Task DeleteScopeLogoPictureAsync(int storeScope, int pictureId)
    {
        // At scope 0 the all-stores settings are never loaded. Example: at store scope 2 with
        // pictureId 15, if the all-stores logo id is also 15 the picture is kept; if it is 22,
        // picture 15 is deleted.
        if (pictureId > 0 && (storeScope == 0 || pictureId != (await _settingService.LoadSettingAsync<SimpleCleanSettings>(0)).LogoPictureId))
        {
            var picture = await _pictureService.GetPictureByIdAsync(pictureId);
            if (picture != null)
                await _pictureService.DeletePictureAsync(picture);
        }
    }

    private async Task<string> FetchTrialLicenseAsync(int storeScope)
    {
        try
        {
            // The URL sent is that of the store serving the request, not the store chosen by the
            // scope.
            var store = await _storeContext.GetCurrentStoreAsync();
            var storeUrl = store?.Url ?? string.Empty;
            // An empty parsed collection gives a writable query whose ToString URL-encodes each
            // name and value pair.
            var query = System.Web.HttpUtility.ParseQueryString(string.Empty);
            query["plugin"] = SimpleCleanDefaults.SystemName;
            query["storeUrl"] = storeUrl;
            query["nopVersion"] = "4.90";
            query["secret"] = SimpleCleanTrialDefaults.ApiSecret;
            // Trailing slashes are trimmed from the base URL before the query string is appended.
            var requestUrl = $"{SimpleCleanTrialDefaults.ApiUrl.TrimEnd('/')}?{query}";

            var client = _httpClientFactory.CreateClient(SimpleCleanTrialDefaults.HttpClientName);
            // The timeout limits how long the GET configuration page can wait for this request.
            client.Timeout = TimeSpan.FromSeconds(10);
            var response = await client.GetAsync(requestUrl);
            // Any non-success status gives an empty code and no exception.
            if (!response.IsSuccessStatusCode) return string.Empty;
            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            // Only a root-level "licenseKey" property is read. A JSON null gives an empty string,
            // and a root that is not an object makes TryGetProperty throw, which the catch turns
            // into an empty result.
            if (doc.RootElement.TryGetProperty("licenseKey", out var keyEl))
                return keyEl.GetString() ?? string.Empty;
        }
        catch { }
        // Every failure path, including parse errors and timeouts, ends here with an empty string.
        return string.Empty;
    }
}
