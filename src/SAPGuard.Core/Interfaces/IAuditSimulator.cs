/*
 * Simulates an audit from users, their risk assessments, pricing, digital-access entries, engines
 * and settings, and returns one AuditSimulationResult synchronously.
 */
using SAPGuard.Core.Entities;

namespace SAPGuard.Core.Interfaces;

public interface IAuditSimulator
{
    AuditSimulationResult Simulate(
        List<SapUser> users,
        List<UserRiskAssessment> assessments,
        List<LicensePricing> pricing,
        List<DigitalAccessEntry> digitalAccess,
        List<SapEngine> engines,
        AppSettings settings);
}
