namespace SAPGuard.Core.Enums;

public enum SapUserType
{
    Dialog        = 'A', // Normal named user
    Service       = 'S', // Background / service account
    Communication = 'C', // System-to-system (RFC back-channel)
    System        = 'B', // Technical SAP system account
    Reference     = 'L'  // Template account (never logged in directly)
}

public enum SapLicenseType
{
    // ── Central / user-based licenses ────────────────────────────────────────
    A = 1, // Professional (Full Use)
    B, // Limited Professional
    C, // Business Expert
    D, // Employee Self-Service (ESS)
    E, // Manager Self-Service (MSS)
    F, // Self-Service Procurement (SRM-CLIENT)
    G, // Contractor / Supplier (SRM-SUPP)
    H, // Recruiting Candidate
    I,  // Developer
    J, // Portal-Only / Guest
    K, // Limited Professional Brazil 20-80
    L, // Limited Professional Brazil 50-50
    M, // Collaboration / CRM Multi-Channel
    N, // Analytics (BW People)
    Q, // Information User (BW People)
    R, // Quote Express

    // ── Indirect / concurrent license ────────────────────────────────────────
    IndirectAccessRequired,

    // ── Add-on (object-level) licenses ───────────────────────────────────────
    Niu, // Non-Industry-Specific User (Objects per App)
    Iu,  // Industry-Specific User (per Industry Objects)
    Addon,
    Light,

    // Kept for backward compatibility with older caller code:
    Express,
    Professional,
    Starter,
    None = 0
}

public enum UserLockStatus
{
    Active,
    LockedByUser,   // Explicit UFLAG = 128
    LockedBySystem, // Failed logon threshold exceeded
    Expired         // GLTGB reached
}

public enum LicensingModel
{
    ClassicActive,   // 1 Active Classification
    ModelA_Light,    // A-Grade / Light
    RuleBased        // Advanced: T-Code + PFCG + Usage driven
}

public enum OptimizationRule
{
    UnclassifiedUser,
    ModelA_Light,
    InactiveLongTerm,
    EweInfoWorkerL,
    EweConsultantI,
    UpgradeToLimited,
    IndirectAccess
}

public enum SapModule
{
    FI, CO, MM, SD, PP, HR, TR, DNO, ESM, ESO, WD, BASIS,
    EWE,   // EWA Partn. Serv.
    BW,    // Business Warehouse
    CRM,   // Customer Relationship Management
    HCM,   // Human Capital Management
    GRC,   // Governance, Risk & Compliance
    MDM,   // Master Data Management
    PLM,   // Product Lifecycle Management
    SCM,   // Supply Chain Management
    SRM,   // Supplier Relationship Management
    TM,    // Transportation Management
    BRFplus, // Business Rule Framework
    EWM,   // Extended Warehouse Management
    PI,    // Process Integration
    ME,    // Management of Enterprises
    TRV,   // Travel Management
    FM,    // Funds Management
    Unknown
}

public enum ClassificationLayer
{
    CrossReference,
    Ai,
    ManualOverride
}

public enum RecommendationAction
{
    Upgrade,        // Needs higher license
    Downgrade,      // Can use cheaper license
    MarkInactive,   // No activity in >90d
    Reclassify,     // Model A/B change
    NoChange,       // Correctly licensed
    FlagForReview   // Manual review required
}

public enum RiskLevel
{
    Safe     = 0,
    Low      = 10,
    Medium   = 30,
    High     = 60,
    Critical = 80
}

public enum AppLanguage
{
    Turkish,
    English
}

public enum DeploymentType
{
    OnPremise,
    CloudPublic,
    CloudPrivate
}

public enum IndirectAccessType
{
    FrontEnd,    // SAP GUI → SAP Ariba / SAP CRM
    BackgroundBatch, // Queue managers
    RfcBridged   // Non-SAP system initiating calls into SAP
}

public enum DigitalAccessDocType
{
    PurchaseOrder,
    SalesOrder,
    JournalEntry,
    InvoiceMigo,
    Other
}

public enum EngineComplianceStatus { Compliant, Warning, Critical }
