/*
 * Persists user recommendations: fetch all of them, fetch by user name or by OptimizationRule,
 * save a batch, or clear everything.
 */
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;

namespace SAPGuard.Core.Interfaces;

public interface IRecommendationRepository
{
    Task<List<UserRecommendation>> GetAllAsync();
    Task<List<UserRecommendation>> GetByUserAsync(string userName);
    Task<List<UserRecommendation>> GetByRuleAsync(OptimizationRule rule);
    Task SaveAsync(List<UserRecommendation> recommendations);
    Task ClearAsync();
}
