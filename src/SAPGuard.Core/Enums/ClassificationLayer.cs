/*
 * Numbers the classification layers 1 to 5, so the default value zero matches no named member.
 */
namespace SAPGuard.Core.Enums;

public enum ClassificationLayer
{
    ExactMatch = 1,
    PatternMatch = 2,
    ActivityTypeMatch = 3,
    Unclassified = 4,
    ManualOverride = 5
}
