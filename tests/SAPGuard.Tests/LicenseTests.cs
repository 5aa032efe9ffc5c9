/*
 * Tests of LicenseService's trial and activation logic, each run against a fresh licence folder.
 * FreshTrial.Begin must run before the service is used: it points XDG_DATA_HOME at a new temporary
 * folder and returns the folder where the service keeps its files. StartedDaysAgo then backdates
 * the trial file in that folder.
 */
using System.Text;
using System.Text.Json;
using SAPGuard.License;

namespace SAPGuard.Tests;

/// <summary>Tests that start LicenseService share the process's XDG_DATA_HOME, so they do not run in parallel.</summary>
[CollectionDefinition("Trial", DisableParallelization = true)]
public class TrialCollection;

/// <summary>Points the licence and trial files at a fresh folder: every test begins a new 14-day trial.</summary>
public static class FreshTrial
{
    public static string Begin()
    {
        var home = Directory.CreateTempSubdirectory("sapguard-trial-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        return Path.Combine(home, "BradaVel", "SAPGuard");
    }

    /// <summary>Writes the trial file as if the trial had started the given number of days ago.</summary>
    public static void StartedDaysAgo(string folder, int days)
    {
        // The trial file is the base64 of JSON holding the start date and this machine's
        // fingerprint. The expiry test shows the service reads this form.
        var json = JsonSerializer.Serialize(new { StartDate = DateTime.UtcNow.AddDays(-days), MachineFingerprint = MachineFingerprint.Generate() });
        File.WriteAllText(Path.Combine(folder, ".sapguard_trial"), Convert.ToBase64String(Encoding.UTF8.GetBytes(json)));
    }
}

[Collection("Trial")]
public class LicenseTests
{
    [Fact]
    public async Task FreshTrial_HasFourteenDaysAndRefusesKeysItCannotVerify()
    {
        var folder = FreshTrial.Begin();
        var service = new LicenseService(publicKeyXml: "");

        var info = await service.GetLicenseInfoAsync();
        Assert.Equal((false, true, 14), (info.IsActivated, info.IsTrial, info.TrialDaysRemaining));
        Assert.True(File.Exists(Path.Combine(folder, ".sapguard_trial")));
        Assert.True(await service.IsLicenseValidAsync());
        Assert.Equal(info.MachineFingerprint, MachineFingerprint.Generate());

        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new { Product = "SAPGuard", LicensedTo = "ACME", MachineFingerprint = info.MachineFingerprint })));
        // Three keys are refused: one without the payload.signature form, one with a well-formed
        // payload and a made-up signature, and one with an empty signature. None of them leaves a
        // licence file behind.
        Assert.False(await service.ActivateAsync("not a key"));
        Assert.False(await service.ActivateAsync(payload + "." + Convert.ToBase64String(new byte[256])));
        Assert.False(await service.ActivateLicenseAsync(payload + ".", "ACME"));
        Assert.False(service.IsActivated);
        Assert.False(File.Exists(Path.Combine(folder, "sapguard.lic")));
    }

    [Fact]
    public async Task TrialStartedFifteenDaysAgo_IsExpired()
    {
        var folder = FreshTrial.Begin();
        var service = new LicenseService("");
        // The file is rewritten after the service exists, and the service still sees the 15 days,
        // one past the 14-day trial.
        FreshTrial.StartedDaysAgo(folder, 15);

        Assert.Equal(0, await service.GetRemainingTrialDaysAsync());
        Assert.True(service.IsTrialExpired);
        Assert.False(await service.IsLicenseValidAsync());
    }
}
