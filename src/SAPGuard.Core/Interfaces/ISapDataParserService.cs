using SAPGuard.Core.Entities;

namespace SAPGuard.Core.Interfaces;

/// <summary>
/// Parses SAP system export files (USR02, AGR_USERS, AGR_1251, SE16 table dumps).
/// </summary>
public interface ISapDataParserService
{
    /// <summary>Parses a USR02 flat-file export (pipe-delimited or fixed-width).</summary>
    Task<List<SapUser>> ParseUsr02Async(string filePath);

    /// <summary>Parses an AGR_USERS table dump mapping users to roles.</summary>
    Task<List<UserRoleAssignment>> ParseAgrUsersAsync(string filePath);

    /// <summary>Parses an AGR_1251 table dump containing role-to-transaction mappings.</summary>
    Task<List<RoleTCode>> ParseAgr1251Async(string filePath);

    /// <summary>Parses a TSTC / TSTCA table dump for T-Code definitions and module mapping.</summary>
    Task<List<TCodeDefinition>> ParseTstcAsync(string filePath);

    /// <summary>Parses RFC destination configuration (RFCDES table).</summary>
    Task<List<RfcDestination>> ParseRfcDestAsync(string filePath);

    /// <summary>Auto-detects the structure of a generic export and returns parsed headers.</summary>
    Task<(string[] headers, List<Dictionary<string, string>> rows)> ParseGenericTableAsync(string filePath);
}

/// <summary>
/// Holds one user and one role name, so a user with several roles needs several instances.
/// </summary>
public class UserRoleAssignment
{
    /// <summary>
    /// Both names default to empty strings, so they are non-null after construction unless null is
    /// assigned.
    /// </summary>
    public string UserName { get; set; } = string.Empty;
    public string RoleName { get; set; } = string.Empty;
}
