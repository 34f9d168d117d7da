/*
 * Declares the license checks: a yes/no result, and validity with an error and expiry.
 */
namespace Nop.Plugin.Misc.SimpleCleanSettings.Services;

public interface ISimpleCleanLicenseService
{
    Task<bool> IsLicensedAsync();
    Task<(bool IsValid, string? Error, DateTime? ExpiresUtc)> ValidateAsync();
}
