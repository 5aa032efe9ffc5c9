/*
 * Turns RFC destinations and non-dialog SAP users into a list of indirect-access findings. Each
 * destination is classified by RFC type and description keywords, then given a risk level, and
 * both values are written back onto the destination object. Destinations that classify as anything
 * but None become entries. Entries for active communication and system users come next, then one
 * for every service user.
 */
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Engine.Analysis;

public class DigitalAccessAnalyzer : IDigitalAccessAnalyzer
{
    public List<DigitalAccessEntry> Analyze(List<RfcDestination> destinations, List<SapUser> users)
    {
        var entries = new List<DigitalAccessEntry>();

        foreach (var dest in destinations)
        {
            // Classification must run before the risk assessment, because AssessRfcRisk reads the
            // AccessType just stored on dest; both values stay on the caller's objects after the
            // call.
            dest.AccessType = ClassifyRfcDestination(dest);
            dest.RiskLevel = AssessRfcRisk(dest);

            // Destinations classified as None are not reported, though their Safe risk level is
            // still written back.
            if (dest.AccessType != IndirectAccessType.None)
            {
                entries.Add(new DigitalAccessEntry
                {
                    AccessType = dest.AccessType,
                    SourceSystem = dest.RfcDest,
                    Description = dest.Description + " → " + dest.TargetHost,
                    RiskLevel = dest.RiskLevel
                });
            }
        }

        foreach (var user in users
            .Where(u => u.UserType is SapUserType.System or SapUserType.Communication))
        {
            // Users with no recorded executions produce nothing. More than 100 executions rates
            // High, so 101 is High and exactly 100 is Medium.
            if (user.TCodeUsages.Count > 0)
            {
                entries.Add(new DigitalAccessEntry
                {
                    AccessType = user.UserType == SapUserType.Communication
                        ? IndirectAccessType.RFC_BAPI : IndirectAccessType.BotRPA,
                    SourceSystem = user.UserName,
                    Description = $"Non-dialog user (USTYP={user.UserType}) with " +
                                  $"{user.TCodeUsages.Count} T-Code executions — possible indirect access",
                    RiskLevel = user.TCodeUsages.Count > 100 ? RiskLevel.High : RiskLevel.Medium
                });
            }
        }

        // Service users are reported whether or not they have any T-code usage, and always at High
        // risk.
        foreach (var user in users.Where(u => u.UserType == SapUserType.Service).ToList())
        {
            entries.Add(new DigitalAccessEntry
            {
                AccessType = IndirectAccessType.MultiplexingViaServiceUser,
                SourceSystem = user.UserName,
                Description = "Service user (USTYP=S) — each real user behind this account " +
                              "requires a separate license", RiskLevel = RiskLevel.High
            });
        }

        return entries;
    }

    private static IndirectAccessType ClassifyRfcDestination(RfcDestination dest)
    {
        var desc = dest.Description.ToUpperInvariant();
        var host = dest.TargetHost.ToUpperInvariant();

        // Arms are tried in order, so a type-3 description that matches several keyword groups
        // takes the first: "CRM EDI LINK" becomes ThirdPartyIntegration. A type-3 destination with
        // no keyword falls to RFC_BAPI, and types other than 3, H, G and W give None.
        return dest.RfcType.ToUpperInvariant() switch
        {
            "3" when ContainsAny(desc, "SALESFORCE", "CRM", "SERVICENOW", "SUCCESSFACTORS") => IndirectAccessType.ThirdPartyIntegration,
            "3" when ContainsAny(desc, "EDI", "B2B", "IDOC") => IndirectAccessType.EDI_B2B,
            "3" when ContainsAny(desc, "RPA", "BOT", "AUTOMATION", "UIP") => IndirectAccessType.BotRPA,
            "3" when ContainsAny(desc, "PORTAL", "FIORI", "LAUNCHPAD") => IndirectAccessType.PortalAccess,
            "H" => IndirectAccessType.RFC_BAPI,
            "G" or "W" => IndirectAccessType.WebService,
            "3" => IndirectAccessType.RFC_BAPI,
            _ => IndirectAccessType.None
        };
    }

    /// <summary>
    /// Checks run in order. G or W types are High whatever their access type; after that the access
    /// type stored by ClassifyRfcDestination decides, with RFC_BAPI and PortalAccess landing on the
    /// final Medium.
    /// </summary>
    private static RiskLevel AssessRfcRisk(RfcDestination dest)
    {
        if (dest.RfcType is "G" or "W") return RiskLevel.High;
        if (dest.AccessType is IndirectAccessType.ThirdPartyIntegration or IndirectAccessType.BotRPA) return RiskLevel.High;
        if (dest.AccessType == IndirectAccessType.EDI_B2B) return RiskLevel.Medium;
        if (dest.AccessType == IndirectAccessType.None) return RiskLevel.Safe;
        return RiskLevel.Medium;
    }

    /// <summary>
    /// Case-insensitive substring test that is true as soon as any keyword occurs anywhere in text.
    /// </summary>
    private static bool ContainsAny(string text, params string[] keywords) =>
        keywords.Any(k => text.Contains(k, StringComparison.OrdinalIgnoreCase));
}
