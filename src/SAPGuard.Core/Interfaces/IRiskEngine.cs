/*
 * Assesses risk from pricing and recommendations: AssessAll takes whole lists, and Assess takes
 * one user with one recommendation.
 */
using SAPGuard.Core.Entities;

namespace SAPGuard.Core.Interfaces;

public interface IRiskEngine
{
    List<UserRiskAssessment> AssessAll(List<SapUser> users, List<LicensePricing> pricing, List<UserRecommendation> recommendations);
    UserRiskAssessment Assess(SapUser user, List<LicensePricing> pricing, UserRecommendation recommendation);
}
