/*
 * Parses a law file from a path or a stream into a LawMeasurement.
 */
using SAPGuard.Core.Entities;

namespace SAPGuard.Core.Interfaces;

public interface ILawFileParser
{
    Task<LawMeasurement> ParseAsync(string filePath);
    Task<LawMeasurement> ParseAsync(Stream stream);
}
