/*
 * Derives a 32-character identifier for the current machine by hashing hardware serial values read
 * through WMI, together with the machine name. Generate joins these values in a fixed order,
 * hashes the result with SHA-256 and keeps the first 32 characters of the Base64 text;
 * LicenseService compares this string with the one in a signed license.
 */
using System.Security.Cryptography;
using System.Text;

namespace SAPGuard.License;

public static class MachineFingerprint
{
    public static string Generate()
    {
        try
        {
            // Changing the order or set of sources changes the hash and stops previously issued
            // licenses from matching.
            var sb = new StringBuilder();

            // CPU ID
            sb.Append(GetWmiValue("Win32_Processor", "ProcessorId"));

            // Motherboard serial
            sb.Append(GetWmiValue("Win32_BaseBoard", "SerialNumber"));

            // BIOS serial
            sb.Append(GetWmiValue("Win32_BIOS", "SerialNumber"));

            // Disk serial
            sb.Append(GetWmiValue("Win32_DiskDrive", "SerialNumber"));

            // Machine name
            sb.Append(Environment.MachineName);

            if (sb.Length == 0)
            {
                // Fallback for non-Windows or restricted environments
                sb.Append(Environment.MachineName + Environment.UserName);
            }

            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
            // SHA-256 gives 32 bytes, which is 44 Base64 characters, and only the first 32 of them
            // are kept.
            return Convert.ToBase64String(hash)[..32];
        }
        catch
        {
            // Final fallback: machine name based hash
            var fallback = Environment.MachineName + Environment.UserName +
                           Environment.OSVersion?.ToString();
            // The catch yields a value based on the machine name, user name and OS version instead
            // of hardware.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(fallback));
            return Convert.ToBase64String(hash)[..32];
        }
    }

    private static string GetWmiValue(string wmiClass, string property)
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                $"SELECT {property} FROM {wmiClass}");
            // Only the first usable value is taken, so with several disks or processors the first
            // one WMI returns decides the result.
            foreach (var item in searcher.Get())
            {
                var val = item[property]?.ToString()?.Trim();
                if (!string.IsNullOrWhiteSpace(val) && val != "To Be Filled By O.E.M.")
                    return val;
            }
        }
        catch { }
        // A WMI failure or no usable value adds an empty string, so that source drops out of the
        // fingerprint.
        return string.Empty;
    }
}
