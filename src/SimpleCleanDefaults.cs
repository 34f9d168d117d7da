namespace Nop.Plugin.Misc.SimpleCleanSettings;

/// <summary>
/// Represents plugin constants
/// </summary>
internal static class SimpleCleanDefaults
{
    /// <summary>
    /// Gets the plugin system name
    /// </summary>
    public const string SystemName = "Misc.SimpleCleanSettings";
}

/// <summary>
/// Settings used only for the one-off trial license request.
/// </summary>
internal static class SimpleCleanTrialDefaults
{
    public const string ApiUrl = "https://licensing.example/api/calculate-license/trial";
    public const string ApiSecret = "YOUR_TRIAL_API_SECRET";
    /// <summary>
    /// Name of the factory client that FetchTrialLicenseAsync creates.
    /// </summary>
    public const string HttpClientName = "SimpleCleanSettingsTrial";
}
