/*
 * Verifies and stores an RSA-signed license key and tracks a local trial period, keeping both
 * files in a per-user local application data folder. A key has the form "payload.signature", with
 * both parts in Base64. ActivateAsync checks the signature against the public key given to the
 * constructor, then checks the machine fingerprint, expiry and product, and only then writes the
 * key to disk and caches the parsed data. The public async queries first call LoadLicenseAsync,
 * which re-runs activation on any saved key while nothing is cached and creates the trial file if
 * it is absent.
 */
using SAPGuard.Core.Interfaces;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SAPGuard.License;

public class LicenseService : ILicenseService
{
    private const int TrialDays = 14;
    private const string LicenseFileName = "sapguard.lic";
    private const string TrialFileName = ".sapguard_trial";
    private readonly string _appDataPath;
    private readonly string _publicKeyXml;
    private LicenseData? _cachedLicense;

    public LicenseService(string publicKeyXml)
    {
        _publicKeyXml = publicKeyXml;
        _appDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BradaVel", "SAPGuard");
        // CreateDirectory does nothing when the folder already exists, so later reads and writes
        // can assume it is there.
        Directory.CreateDirectory(_appDataPath);
    }

    /// <summary>
    /// True only after ActivateAsync has succeeded in this instance, so a new instance reports
    /// false until LoadLicenseAsync has run.
    /// </summary>
    public bool IsActivated => _cachedLicense?.IsValid ?? false;

    /// <summary>
    /// With a trial started 14 or more days ago, TrialDaysRemaining is 0, so this is true unless a
    /// license is active.
    /// </summary>
    public bool IsTrialExpired => !IsActivated && TrialDaysRemaining <= 0;

    public int TrialDaysRemaining => GetTrialDaysRemaining();

    public async Task<LicenseInfo> GetLicenseInfoAsync()
    {
        await LoadLicenseAsync();
        // IsTrial is simply the negation of IsActivated and stays true even after the trial has
        // expired.
        return new LicenseInfo
        {
            IsActivated = IsActivated,
            IsTrial = !IsActivated,
            TrialDaysRemaining = TrialDaysRemaining,
            LicensedTo = _cachedLicense?.LicensedTo ?? string.Empty,
            ExpiryDate = _cachedLicense?.ExpiryDate,
            MachineFingerprint = MachineFingerprint.Generate()
        };
    }

    public async Task<bool> ActivateAsync(string licenseKey)
    {
        try
        {
            // Any other number of dots returns false here; bad Base64, malformed JSON or a bad key
            // all land in the catch, which also returns false.
            var parts = licenseKey.Split('.');
            if (parts.Length != 2) return false;

            var payloadBase64 = parts[0];
            var signatureBase64 = parts[1];

            var payloadBytes = Convert.FromBase64String(payloadBase64);
            var signatureBytes = Convert.FromBase64String(signatureBase64);
            var payloadUtf8 = Encoding.UTF8.GetString(payloadBytes);

            using var rsa = RSA.Create();
            rsa.FromXmlString(_publicKeyXml);

            // The signature covers the raw payload bytes, so the payload is verified exactly as
            // received before it is parsed.
            if (!rsa.VerifyData(payloadBytes, signatureBytes,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return false;

            var data = JsonSerializer.Deserialize<LicenseData>(payloadUtf8);
            if (data == null) return false;

            var machineFingerprint = MachineFingerprint.Generate();
            // Ties the key to one machine, because the fingerprint inside the signed payload must
            // match this machine's value exactly, including case.
            if (!string.Equals(data.MachineFingerprint, machineFingerprint, StringComparison.Ordinal))
                return false;

            // A null expiry means the license never expires.
            if (data.ExpiryDate.HasValue && data.ExpiryDate.Value < DateTime.UtcNow)
                return false;

            if (data.Product != "SAPGuard") return false;

            var filePath = Path.Combine(_appDataPath, LicenseFileName);
            // The raw key string is saved rather than the parsed data, so LoadLicenseAsync can
            // verify the signature again on the next start.
            await File.WriteAllTextAsync(filePath, licenseKey);
            _cachedLicense = data;
            // This is set only after every check passes and replaces whatever IsValid value the
            // payload carried.
            _cachedLicense.IsValid = true;
            return true;
        }
        catch { return false; }
    }

    public Task InitializeTrialAsync()
    {
        InitializeTrial();
        return Task.CompletedTask;
    }

    /// <summary>
    /// companyName is ignored; the licensee name comes only from the signed payload.
    /// </summary>
    public Task<bool> ActivateLicenseAsync(string activationCode, string companyName) => ActivateAsync(activationCode);

    public async Task<bool> IsLicenseValidAsync()
    {
        await LoadLicenseAsync();
        return !IsTrialExpired;
    }

    public async Task<int> GetRemainingTrialDaysAsync()
    {
        await LoadLicenseAsync();
        return TrialDaysRemaining;
    }

    private async Task LoadLicenseAsync()
    {
        // Once a license is cached nothing is read again, but while none is cached every call
        // retries the saved key.
        if (_cachedLicense != null) return;

        var filePath = Path.Combine(_appDataPath, LicenseFileName);
        if (File.Exists(filePath))
        {
            var key = await File.ReadAllTextAsync(filePath);
            await ActivateAsync(key);
        }

        // This runs even when a license loaded, so the trial file exists from the first use
        // onward.
        InitializeTrial();
    }

    private void InitializeTrial()
    {
        var trialPath = Path.Combine(_appDataPath, TrialFileName);
        // The start date is written only when the file is missing, so calling this again never
        // restarts the countdown.
        if (!File.Exists(trialPath))
        {
            var trialData = new TrialData
            {
                StartDate = DateTime.UtcNow,
                MachineFingerprint = MachineFingerprint.Generate()
            };
            var json = JsonSerializer.Serialize(trialData);
            var bytes = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
            File.WriteAllText(trialPath, bytes);
        }
    }

    /// <summary>
    /// For example, a trial started 3 days 23 hours ago gives TimeSpan.Days of 3 and leaves 14 - 3
    /// = 11 days; Math.Max keeps the result at 0 past day 14.
    /// </summary>
    private int GetTrialDaysRemaining()
    {
        if (IsActivated) return TrialDays;

        var trialPath = Path.Combine(_appDataPath, TrialFileName);
        if (!File.Exists(trialPath)) return TrialDays;

        try
        {
            var encoded = File.ReadAllText(trialPath);
            var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            var trialData = JsonSerializer.Deserialize<TrialData>(decoded);
            // An unreadable or undecodable trial file counts as an expired trial, through this
            // check or the catch.
            if (trialData == null) return 0;

            var daysUsed = (DateTime.UtcNow - trialData.StartDate).Days;
            return Math.Max(0, TrialDays - daysUsed);
        }
        catch { return 0; }
    }

    /// <summary>
    /// The signed JSON payload; with System.Text.Json's default settings, property names must match
    /// the issued JSON case-sensitively.
    /// </summary>
    private class LicenseData
    {
        public string Product { get; set; } = "SAPGuard";
        public string LicensedTo { get; set; } = string.Empty;
        public DateTime IssuedAt { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public string MachineFingerprint { get; set; } = string.Empty;
        public bool IsValid { get; set; }
    }

    private class TrialData
    {
        public DateTime StartDate { get; set; }
        public string MachineFingerprint { get; set; } = string.Empty;
    }
}
