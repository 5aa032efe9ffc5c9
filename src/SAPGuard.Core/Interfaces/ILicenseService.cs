using SAPGuard.Core.Entities;

namespace SAPGuard.Core.Interfaces;

/// <summary>
/// Manages license activation, validation, and entitlement checks.
/// </summary>
public partial interface ILicenseService
{
    /// <summary>Gets current license status including remaining trial days.</summary>
    Task<LicenseInfo> GetLicenseInfoAsync();

    /// <summary>Initializes the trial period on first application launch.</summary>
    Task InitializeTrialAsync();

    /// <summary>Activates a license using activation code and company name.</summary>
    Task<bool> ActivateLicenseAsync(string activationCode, string companyName);

    /// <summary>Checks if the application is properly licensed (trial or activated).</summary>
    Task<bool> IsLicenseValidAsync();

    /// <summary>Gets the remaining trial days. Negative if expired.</summary>
    Task<int> GetRemainingTrialDaysAsync();
}

/// <summary>
/// MainLayout shows the page body only after this has loaded. It treats IsActivated false with
/// TrialDaysRemaining at or below 0 as trial over, and the activation panel then shows
/// MachineFingerprint.
/// </summary>
public class LicenseInfo
{
    public string  LicensedTo         { get; set; } = string.Empty;
    public bool    IsActivated        { get; set; }
    public bool    IsTrial            { get; set; }
    public int     TrialDaysRemaining { get; set; }
    public DateTime? ExpiryDate       { get; set; }
    public string  MachineFingerprint { get; set; } = string.Empty;
}
