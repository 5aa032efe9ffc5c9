/*
 * Maps a tCode to a license type and layer, derives one license type from many tCodes, and loads
 * its data asynchronously.
 */
using SAPGuard.Core.Enums;

namespace SAPGuard.Core.Interfaces;

public interface IClassificationEngine
{
    SapLicenseType ClassifyTCode(string tCode);
    ClassificationLayer GetClassificationLayer(string tCode);
    SapLicenseType DetermineUserLicenseType(IEnumerable<string> tCodes);
    Task LoadClassificationDbAsync();
}
