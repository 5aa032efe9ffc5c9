/*
 * Counts loaded records per export type, and from those counts works out whether analysis can
 * start and how many export types are present.
 */
namespace SAPGuard.Core.Interfaces;

/// <summary>
/// Tracks how many files of each type have been loaded so the UI can
/// control which analysis features are available.
/// </summary>
public class DataImportStatus
{
    public int     UserCount           { get; set; }
    public int     RoleCount           { get; set; }
    public int     TCodeCount          { get; set; }
    public int     RfcDestinationCount { get; set; }
    public bool    HasLawFile          { get; set; }

    public int     Usr21Count          { get; set; }
    public int     Usr06Count          { get; set; }
    public int     DevAccessCount      { get; set; }
    public int     Agr1251Count        { get; set; }
    public int     AgrDefineCount      { get; set; }
    public int     St03nCount          { get; set; }
    public int     EdidcCount          { get; set; }

    /// <summary>
    /// Only user records gate analysis; roles, transactions and the other exports may still be
    /// missing.
    /// </summary>
    public bool IsReadyForAnalysis => UserCount > 0;
    /// <summary>
    /// Counts export types, not records. Each nonzero count and the *LAW flag add one, so the
    /// result ranges from 0 to 12; 500 users and 40 roles alone give 2.
    /// </summary>
    public int  TotalFilesLoaded   =>
        (UserCount           > 0 ? 1 : 0) +
        (RoleCount           > 0 ? 1 : 0) +
        (TCodeCount          > 0 ? 1 : 0) +
        (RfcDestinationCount > 0 ? 1 : 0) +
        (HasLawFile          ? 1 : 0)     +
        (Usr21Count          > 0 ? 1 : 0) +
        (Usr06Count          > 0 ? 1 : 0) +
        (DevAccessCount      > 0 ? 1 : 0) +
        (Agr1251Count        > 0 ? 1 : 0) +
        (AgrDefineCount      > 0 ? 1 : 0) +
        (St03nCount          > 0 ? 1 : 0) +
        (EdidcCount          > 0 ? 1 : 0);
}
