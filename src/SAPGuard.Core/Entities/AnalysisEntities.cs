/*
 * Declares the scenario kinds and four risk buckets, ordered Safe through Critical.
 */
using SAPGuard.Core.Enums;

namespace SAPGuard.Core.Entities;

public enum ScenarioType
{
    Current,
    Aggressive,
    Balanced,
    Conservative
}

public enum RiskBucket
{
    Safe,
    Medium,
    High,
    Critical
}
