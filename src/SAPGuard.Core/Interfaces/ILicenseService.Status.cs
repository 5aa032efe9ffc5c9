/*
 * Exposes activation and trial state, and activates asynchronously with a key.
 */
namespace SAPGuard.Core.Interfaces;

public partial interface ILicenseService
{
    bool IsActivated { get; }
    bool IsTrialExpired { get; }
    int TrialDaysRemaining { get; }
    Task<bool> ActivateAsync(string licenseKey);
}
