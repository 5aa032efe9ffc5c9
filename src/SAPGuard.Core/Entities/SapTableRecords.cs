namespace SAPGuard.Core.Entities;

// ── USR21 — user name → person number mapping ────────────────────────────────
/// <summary>
/// SAP USR21 record. Maps a login username to a person number
/// and address number.
/// </summary>
public class Usr21Record
{
    public string UserName       { get; set; } = string.Empty;
    public string PersonNumber   { get; set; } = string.Empty;
    public string AddressNumber  { get; set; } = string.Empty;
    public string NameText       { get; set; } = string.Empty;  // Full name from USR21
    public string Email          { get; set; } = string.Empty;
}

// ── Dev Access ───────────────────────────────────────────────────────────────
/// <summary>
/// Maps a SAP user to a developer key.
/// </summary>
public class DevAccessRecord
{
    public string UserName       { get; set; } = string.Empty;
    public string DevKey         { get; set; } = string.Empty;
}

// ── AGR_1251 — value-level authorization objects ──────────────────────────────
/// <summary>
/// Value-level authorization record from AGR_1251. Unlike a simple role→tcode
/// mapping, this contains the actual low/high values that gate a transaction.
/// </summary>
public class Agr1251Record
{
    public string  RoleName     { get; set; } = string.Empty;
    public string  AuthObject   { get; set; } = string.Empty;
    public string  Field        { get; set; } = string.Empty;
    public string  ValueLow     { get; set; } = string.Empty;
    public string  ValueHigh    { get; set; } = string.Empty;
    public string  Status       { get; set; } = string.Empty;
}

// ── St03n — actual transaction run counts ────────────────────────────────────
/// <summary>
/// SAP ST03N transaction run count record per user per T-Code per period.
/// </summary>
public class St03nUsageRecord
{
    public string UserName        { get; set; } = string.Empty;
    public string TCode           { get; set; } = string.Empty;
    public string Period          { get; set; } = string.Empty;
    /// <summary>
    /// Counts are per Period, so add them across periods to get a user's total runs of a T-Code.
    /// </summary>
    public int    ExecutionCount  { get; set; }
    public int    ResponseTime    { get; set; }
}

// ── USR06 — USMM licence type per user ───────────────────────────────────────
/// <summary>
/// SAP USR06 record. LicenseType holds the USMM licence type id (52, 53, 60 …).
/// </summary>
public class Usr06Record
{
    public string UserName       { get; set; } = string.Empty;
    /// <summary>
    /// Kept as text. The ids named above equal SapLicenseType values, such as Professional = 52.
    /// </summary>
    public string LicenseType    { get; set; } = string.Empty;
    public string SurchargeKey   { get; set; } = string.Empty;
    /// <summary>
    /// Validity dates stay as raw strings; nothing here parses or checks them.
    /// </summary>
    public string ValidFrom      { get; set; } = string.Empty;
    public string ValidTo        { get; set; } = string.Empty;
}

// ── AGR_DEFINE — role definitions ────────────────────────────────────────────
/// <summary>
/// SAP AGR_DEFINE record: a role, its parent (derived roles) and its type.
/// </summary>
public class AgrDefineRecord
{
    public string RoleName       { get; set; } = string.Empty;
    public string ParentRole     { get; set; } = string.Empty;
    public string RoleType       { get; set; } = string.Empty;
    public string Description    { get; set; } = string.Empty;
}

// ── EDIDC — IDoc control records ─────────────────────────────────────────────
/// <summary>
/// SAP EDIDC IDoc control record. Direction "1" is outbound, "2" inbound.
/// </summary>
public class EdidcRecord
{
    public string DocNum         { get; set; } = string.Empty;
    public string MessageType    { get; set; } = string.Empty;
    public string IdocType       { get; set; } = string.Empty;
    /// <summary>
    /// Compare as text, "1" or "2", not as a number.
    /// </summary>
    public string Direction      { get; set; } = string.Empty;
    public string PartnerNumber  { get; set; } = string.Empty;
    public string PartnerType    { get; set; } = string.Empty;
    public string Status         { get; set; } = string.Empty;
    /// <summary>
    /// Date and time are separate raw strings, so combine both before ordering records by creation.
    /// </summary>
    public string CreatedDate    { get; set; } = string.Empty;
    public string CreatedTime    { get; set; } = string.Empty;
}
