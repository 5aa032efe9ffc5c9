/*
 * Parses CSV rows into reference-type records from a file path or a stream.
 */
namespace SAPGuard.Core.Interfaces;

public interface ICsvParser<T> where T : class
{
    Task<List<T>> ParseAsync(string filePath);
    Task<List<T>> ParseAsync(Stream stream);
}
