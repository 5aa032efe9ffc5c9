namespace SAPGuard.Core.Interfaces;

public interface ILicenseService
{
    bool IsActivated { get; }
    bool IsTrialExpired { get; }
    int TrialDaysRemaining { get; }
    Task<LicenseInfo> GetLicenseInfoAsync();
    Task<bool> ActivateAsync(string licenseKey);
}
