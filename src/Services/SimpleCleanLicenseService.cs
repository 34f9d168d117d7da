/*
 * Checks whether this store holds a valid signed license for the plugin. ValidateAsync finds the
 * store scope and reads the purchase code from that scope's settings, falling back to the
 * all-stores scope when it is blank. VerifyLicense then splits the code into a Base64 JSON payload
 * and a Base64 signature, checks the signature with one of two embedded RSA public keys, and
 * compares the payload's product, store URL, plugin system name, nop version and expiry against
 * this install. Every failure becomes a false result with a message rather than an exception.
 */
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Plugin.Misc.SimpleCleanSettings;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nop.Plugin.Misc.SimpleCleanSettings.Services;

public class SimpleCleanLicenseService : ISimpleCleanLicenseService
{
    private readonly IStoreContext _storeContext;
    private readonly IStoreService _storeService;
    private readonly ISettingService _settingService;

    /// <summary>
    /// Public key used for every license whose payload type is not "purchase", including a missing
    /// or empty type.
    /// </summary>
    private const string TrialPublicKeyPem = @"
-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAjgEENu/Kbo62YLt6cs9I
s5t1BKanBh5iX3SkphIhjXMtBwjGnczOMbUiXSAKsvHRJylh4qCMnGJsvz46j6Ba
aFholgs9WjiM33OmDeHxqf5Qrhvnei2U4/rGXjWELpCz/o2EOEP1a68gR6bGtGDo
tJqJOMTZGd+FzF5JMkqzAxmhkk9XY/L488gEyncqyav3K0rF+68zoc/p9Q2gI4CU
8YEqEg/tcK+Kk+m33FEbClC3nJvg/PrkWKqHfaNwBCHibml38hieFDqKBpx+RSMh
FO6c47OJWUXxaUzUojH66qoEANo63owtId9mBP/LzMJtWGAdFGQGu2mSwyz4YOTH
DQIDAQAB
-----END PUBLIC KEY-----
";

    /// <summary>
    /// Public key chosen only when the payload type, trimmed, equals "purchase" ignoring case.
    /// </summary>
    private const string PurchasePublicKeyPem = @"
-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEArhEeceNR9yVEa0SnoiPF
Hr7Of8ItDtjq4xFrZQFNLVu3KimfKzWfYgxodp5PM/tq6bVfyIrvl7tJlq+GetSD
eJUYufp8U9DBBOOgvy990KbAJ5mVidrzxcyDpg+Y2Teawb1AfJrWVhve0Ql/UWa0
hFv3B5x3V9+a8PL9UJQvZ2u5rx1YNQxJQ6hl8N7Pvies9G2SBZ/sYk5GVzh/WhLE
QCRuyfg06S4YtXPYxI6pcsczJ8es4fSnLmnF5fC3vG46HReE2ySMkQtmOxV/kfOQ
NU9szNdFZwq5HWha8ksiiSz5LfRDs7LuAgVshXq4GXiZpEXpdo/Jl7ALwxnHmYRs
swIDAQAB
-----END PUBLIC KEY-----";
    /// <summary>
    /// JSON shape of the signed payload; the property names must match the signed JSON exactly, and
    /// an absent field keeps its default here.
    /// </summary>
    private sealed class LicensePayload
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = "";
        [JsonPropertyName("product")]
        public string Product { get; set; } = "SimpleCleanSettings";

        [JsonPropertyName("storeUrl")]
        public string StoreUrl { get; set; } = string.Empty;

        [JsonPropertyName("plugin")]
        public string Plugin { get; set; } = "";

        [JsonPropertyName("nopVersion")]
        public string NopVersion { get; set; } = "";

        /// <summary>
        /// Kept as text and parsed with RoundtripKind during verification; a non-empty value that
        /// does not parse skips the expiry check.
        /// </summary>
        [JsonPropertyName("expiresUtc")]
        public string ExpiresUtc { get; set; } = "";
    }

    public SimpleCleanLicenseService(
        IStoreContext storeContext,
        IStoreService storeService,
        ISettingService settingService)
    {
        _storeContext = storeContext;
        _storeService = storeService;
        _settingService = settingService;
    }

    /// <summary>
    /// Reduces ValidateAsync to its success flag, dropping the error text and expiry.
    /// </summary>
    public async Task<bool> IsLicensedAsync()
    {
        var (ok, _, _) = await ValidateAsync();
        return ok;
    }

    /// <summary>
    /// The same scope is used to load settings and to pick the store whose URL the license must
    /// match.
    /// </summary>
    public async Task<(bool IsValid, string? Error, DateTime? ExpiresUtc)> ValidateAsync()
    {
        var currentStore = await _storeContext.GetCurrentStoreAsync();
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // A positive admin scope wins; otherwise the current store is used, so scope 0 with
        // current store Id 3 gives scope 3.
        var scope = storeScope > 0 ? storeScope : currentStore.Id;

        // ✅ Important: if settings are stored per tenant, we must read using the same scope used for saving.
        var settings = await _settingService.LoadSettingAsync<SimpleCleanSettings>(scope);
        var code = (settings.PurchaseCode ?? string.Empty).Trim();

        // Fallback: some stores save as "All stores" (scope=0)
        if (string.IsNullOrWhiteSpace(code) && scope > 0)
        {
            var globalSettings = await _settingService.LoadSettingAsync<SimpleCleanSettings>(0);
            code = (globalSettings.PurchaseCode ?? string.Empty).Trim();
        }

        if (string.IsNullOrWhiteSpace(code))
            return (false, "PurchaseCode missing", null);

        // Determine the correct "this store" url
        var storeForUrl = await _storeService.GetStoreByIdAsync(scope) ?? currentStore;
        var expectedStoreUrl = NormalizeStoreUrl(storeForUrl?.Url ?? string.Empty);

        return VerifyLicense(code, expectedStoreUrl);
    }

    /// <summary>
    /// Each check returns at its first failure, and only the expiry failure also returns the parsed
    /// date.
    /// </summary>
    private static (bool isValid, string error, DateTime? expiresUtc) VerifyLicense(
        string licenseCode,
        string expectedStoreUrl)
    {
        try
        {
            // Exactly two non-empty parts separated by '.' are required; "a.b.c" or a code with no
            // dot fails here.
            var parts = licenseCode.Split('.', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                return (false, "Invalid license format", null);

            byte[] payloadBytes, signature;
            try
            {
                payloadBytes = Convert.FromBase64String(parts[0]);
                signature = Convert.FromBase64String(parts[1]);
            }
            catch
            {
                return (false, "Invalid base64", null);
            }

            var payloadJson = System.Text.Encoding.UTF8.GetString(payloadBytes);
            var payload = JsonSerializer.Deserialize<LicensePayload>(payloadJson);
            if (payload == null) return (false, "Payload invalid", null);

            // The key is chosen from the payload before the signature is checked, so a payload
            // signed with the other key fails verification.
            var pem = string.Equals(payload.Type?.Trim(), "purchase", StringComparison.OrdinalIgnoreCase)
                ? PurchasePublicKeyPem
                : TrialPublicKeyPem;

            using (var rsa = RSA.Create())
            {
                rsa.ImportFromPem(pem);

                // The signature must be RSA PKCS#1 v1.5 over the SHA-256 hash of the raw decoded
                // payload bytes, not the re-serialized JSON.
                var ok = rsa.VerifyData(
                    payloadBytes,
                    signature,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);

                if (!ok) return (false, "Signature invalid", null);
            }

            // Field checks run only after the signature passes, so their values come from signed
            // data.
            if (!string.Equals(payload.Product?.Trim(), "SimpleCleanSettings", StringComparison.OrdinalIgnoreCase))
                return (false, "Wrong product", null);

            // ✅ Bind to store url
            var licensedStoreUrl = NormalizeStoreUrl(payload.StoreUrl ?? string.Empty);
            if (string.IsNullOrWhiteSpace(licensedStoreUrl))
                return (false, "Payload StoreUrl missing", null);

            if (!string.Equals(licensedStoreUrl, expectedStoreUrl, StringComparison.OrdinalIgnoreCase))
                return (false, $"License not for this store (licensed={licensedStoreUrl}, expected={expectedStoreUrl})", null);

            // The expected plugin name comes from the plugin registry at run time; if no plugin is
            // found it is empty and a payload with a non-empty plugin fails.
            var pluginSystemName = GetPluginSystemNameFallback(typeof(SimpleCleanLicenseService));
            if (!string.Equals(payload.Plugin?.Trim(), pluginSystemName, StringComparison.OrdinalIgnoreCase))
                return (false, "Wrong plugin", null);

            // The payload's nopVersion must equal this exact string after trimming; no range or
            // prefix match is done.
            var targetNopVer = "4.90";
            if (!string.Equals(payload.NopVersion?.Trim(), targetNopVer, StringComparison.OrdinalIgnoreCase))
                return (false, "Wrong nop version", null);

            DateTime? expiresUtc = null;
            // A license with no expiry value passes with a null expiry.
            if (!string.IsNullOrWhiteSpace(payload.ExpiresUtc) &&
                DateTime.TryParse(payload.ExpiresUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var exp))
            {
                expiresUtc = exp;
                if (DateTime.UtcNow > exp)
                    return (false, "License expired (" + payload.ExpiresUtc + ")", expiresUtc);
            }

            return (true, string.Empty, expiresUtc);
        }
        catch (Exception ex)
        {
            // Any other exception, such as malformed JSON or an unreadable key, is turned into a
            // failed result carrying its message.
            return (false, ex.Message, null);
        }
    }
    /// <summary>
    /// Resolves the plugin service through the global engine context because this method is static
    /// and has no injected services.
    /// </summary>
    private static string GetPluginSystemNameFallback(Type anyTypeInPlugin)
    {
        var pluginManager = Nop.Core.Infrastructure.EngineContext.Current.Resolve<IPluginService>();
        var plugin = pluginManager.FindPluginByTypeInAssembly(anyTypeInPlugin);
        return plugin?.PluginDescriptor?.SystemName ?? "";
    }

    private static string NormalizeStoreUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return string.Empty;

        url = url.Trim().ToLowerInvariant();

        // Only one scheme prefix is stripped; a port or path stays part of the compared value.
        if (url.StartsWith("https://")) url = url["https://".Length..];
        else if (url.StartsWith("http://")) url = url["http://".Length..];

        return url.TrimEnd('/');
    }
}
