/*
 * Builds a ScenarioComparison from users, their risk assessments and license pricing.
 */
using SAPGuard.Core.Entities;

namespace SAPGuard.Core.Interfaces;

public interface IScenarioBuilder
{
    ScenarioComparison Build(
        List<SapUser> users,
        List<UserRiskAssessment> assessments,
        List<LicensePricing> pricing);
}
