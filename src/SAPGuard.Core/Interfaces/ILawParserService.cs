using SAPGuard.Core.Entities;

namespace SAPGuard.Core.Interfaces;

/// <summary>
/// Parses the SAP *LAW (License Audit Worksheet) output file.
/// </summary>
public interface ILawParserService
{
    /// <summary>
    /// Parses a *LAW file and extracts measurement data.
    /// </summary>
    /// <param name="filePath">Path to the *LAW .txt file.</param>
    /// <returns>Structured measurement with user counts and engine quantities.</returns>
    Task<LawMeasurement?> ParseLawFileAsync(string filePath);
}
