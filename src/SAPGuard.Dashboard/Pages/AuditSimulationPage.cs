/*
 * Blazor page at the /audit route that runs an audit simulation through the injected service and
 * shows its results. On first render it takes any cached result from the service. Without one, it
 * shows an introduction with a button that starts a fresh run. Three private fields drive the
 * whole view. _result holds the loaded simulation, _isRunning shows the loading bar while a run is
 * pending, and _errorMessage holds a failure text. BuildRenderTree reads these fields on each
 * render to choose the intro, the spinner, the result sections or the error banner. RunSimulation
 * is the only code that changes the fields after initialization.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SAPGuard.Core.Interfaces;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;

namespace SAPGuard.Dashboard.Pages;

/// <summary>
/// The router maps "/audit" to this component; there are no route parameters, so every visit starts
/// from OnInitialized with the cached result.
/// </summary>
[Route("/audit")]
public class AuditSimulationPage : ComponentBase
{
    /// <summary>
    /// Every visible label comes from Loc.Get by key. Severity names are also turned into keys at
    /// run time, so the localization source must contain an entry for each RiskBucket name that can
    /// appear in a finding.
    /// </summary>
    [Inject] private ILocalizationService Loc { get; set; } = null!;
    /// <summary>
    /// Supplies both the cached simulation read at initialization and the fresh simulation started
    /// by the button.
    /// </summary>
    [Inject] private ISapGuardLocalService Service { get; set; } = null!;
    /// <summary>
    /// Null means no simulation has been loaded yet; once set, the result sections render and the
    /// intro with its button is no longer shown for this component's lifetime.
    /// </summary>
    private AuditSimulationResult? _result;
    /// <summary>
    /// True from the button click until the service call finishes or fails; while true the loading
    /// bar renders and the intro is suppressed.
    /// </summary>
    private bool _isRunning = false;
    /// <summary>
    /// Holds the localized failure text from the last run; cleared at the start of each run and
    /// rendered after all other blocks.
    /// </summary>
    private string? _errorMessage;

    /// <summary>
    /// Builds the markup by hand. Each literal sequence number identifies one call site, so
    /// Blazor's diffing can match elements between renders, and calls inside loops reuse the same
    /// numbers on every pass. Every OpenElement must be matched by a CloseElement in the same
    /// nesting order; a missing or extra close shifts all later content into the wrong parent.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h2");
        builder.AddMarkupContent(1, "🔍 ");
        builder.AddContent(2, Loc.Get("AuditSimTitle"));
        builder.CloseElement();
        // The intro shows only when nothing is loaded and no run is pending. After a failed run
        // with no earlier result, the intro returns together with the error banner, so the button
        // is available again for a retry.
        if (_result == null && !_isRunning)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "audit-intro");
            builder.AddMarkupContent(5, "<div class=\"audit-intro-icon\">⚠\uFE0F</div>\n        ");
            builder.OpenElement(6, "h3");
            builder.AddContent(7, Loc.Get("SimulateAudit"));
            builder.CloseElement();
            builder.AddMarkupContent(8, "\n        ");
            builder.OpenElement(9, "p");
            builder.AddContent(10, Loc.Get("SimulateAuditDesc"));
            builder.CloseElement();
            builder.AddMarkupContent(11, "\n        ");
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "class", "btn btn-danger btn-lg");
            // The callback is created with this component as receiver, so Blazor re-renders the
            // page after the returned Task completes; that is how the final state of RunSimulation
            // reaches the screen without an explicit call at its end.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunSimulation));
            builder.AddMarkupContent(15, "\n            🔍 ");
            builder.AddContent(16, Loc.Get("RunAuditSim"));
            builder.CloseElement();
            builder.CloseElement();
        }
        // The button is only rendered while _result is null, so during a run this spinner is
        // normally the only block shown under the title.
        if (_isRunning)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "loading-bar");
            builder.AddMarkupContent(19, "<div class=\"spinner\"></div>\n        ");
            builder.OpenElement(20, "span");
            builder.AddContent(21, Loc.Get("SimulatingAudit"));
            builder.CloseElement();
            builder.CloseElement();
        }
        // Result view: three summary cards, the risk distribution bars, the findings list, the
        // optional license gap table and the user table, in that order.
        if (_result != null)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "shock-banner");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "shock-row");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "shock-card exposure");
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "shock-label");
            builder.AddMarkupContent(30, "⚠\uFE0F ");
            builder.AddContent(31, Loc.Get("TotalAuditExposure"));
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n                ");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "shock-value");
            builder.AddContent(35, "$");
            // "N0" formats with group separators and no decimals in the current culture; for
            // example, 1234567.8 under en-US renders as "1,234,568". The dollar sign is a fixed
            // literal, whatever the culture.
            builder.AddContent(36, _result.TotalRiskExposure.ToString("N0"));
            builder.CloseElement();
            builder.AddMarkupContent(37, "\n                ");
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "shock-sub");
            builder.AddContent(40, Loc.Get("AuditExposureSub"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(41, "\n            ");
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "shock-card savings");
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "shock-label");
            builder.AddMarkupContent(46, "💰 ");
            builder.AddContent(47, Loc.Get("PotentialSavings"));
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n                ");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "shock-value");
            builder.AddContent(51, "$");
            builder.AddContent(52, _result.TotalPotentialSavings.ToString("N0"));
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n                ");
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "shock-sub");
            builder.AddContent(56, Loc.Get("PotentialSavingsSub"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(57, "\n            ");
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "shock-card score");
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "shock-label");
            builder.AddMarkupContent(62, "🛡\uFE0F ");
            builder.AddContent(63, Loc.Get("ComplianceScore"));
            builder.CloseElement();
            builder.AddMarkupContent(64, "\n                ");
            builder.OpenElement(65, "div");
            // The CSS class suffix comes from the score bands in GetScoreClass, so the colour of
            // this value follows the same thresholds described there.
            builder.AddAttribute(66, "class", "shock-value " + GetScoreClass(_result.ComplianceScore));
            builder.AddContent(67, _result.ComplianceScore);
            builder.AddContent(68, "%");
            builder.CloseElement();
            builder.AddMarkupContent(69, "\n                ");
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "shock-sub");
            builder.AddContent(72, Loc.Get("ComplianceHealth"));
            builder.CloseElement();
            builder.CloseElement();
            // These two closes end the shock-row and then the shock-banner that were opened before
            // the first card; the risk section that follows is a sibling of the banner.
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "section-card");
            builder.OpenElement(75, "h3");
            builder.AddMarkupContent(76, "👥 ");
            builder.AddContent(77, Loc.Get("UserRiskDistribution"));
            // The heading reads as the label followed by "(N Analyzed)", with N taken from the
            // same total that GetPercent divides by.
            builder.AddContent(78, " (");
            builder.AddContent(79, _result.TotalUsersAnalyzed);
            builder.AddContent(80, " ");
            builder.AddContent(81, Loc.Get("Analyzed"));
            builder.AddContent(82, ")");
            builder.CloseElement();
            builder.AddMarkupContent(83, "\n        ");
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "risk-bars");
            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "risk-bar-row");
            builder.OpenElement(88, "span");
            builder.AddAttribute(89, "class", "risk-bar-label critical");
            builder.AddMarkupContent(90, "🔴 ");
            builder.AddContent(91, Loc.Get("Critical"));
            builder.CloseElement();
            builder.AddMarkupContent(92, "\n                ");
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "risk-bar-track");
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "risk-bar-fill critical");
            // The bar width is the bucket's share of all analyzed users. For example, 12 critical
            // users out of 48 yields "width: 25%". A zero total yields "width: 0%" instead of
            // dividing by zero.
            builder.AddAttribute(97, "style", "width: " + GetPercent(_result.CriticalRiskUsers) + "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(98, "\n                ");
            builder.OpenElement(99, "span");
            builder.AddAttribute(100, "class", "risk-bar-count");
            builder.AddContent(101, _result.CriticalRiskUsers);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(102, "\n            ");
            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "risk-bar-row");
            builder.OpenElement(105, "span");
            builder.AddAttribute(106, "class", "risk-bar-label high");
            builder.AddMarkupContent(107, "🟠 ");
            builder.AddContent(108, Loc.Get("High"));
            builder.CloseElement();
            builder.AddMarkupContent(109, "\n                ");
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "risk-bar-track");
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "risk-bar-fill high");
            builder.AddAttribute(114, "style", "width: " + GetPercent(_result.HighRiskUsers) + "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(115, "\n                ");
            builder.OpenElement(116, "span");
            builder.AddAttribute(117, "class", "risk-bar-count");
            builder.AddContent(118, _result.HighRiskUsers);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(119, "\n            ");
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "risk-bar-row");
            builder.OpenElement(122, "span");
            builder.AddAttribute(123, "class", "risk-bar-label medium");
            builder.AddMarkupContent(124, "🟡 ");
            builder.AddContent(125, Loc.Get("Medium"));
            builder.CloseElement();
            builder.AddMarkupContent(126, "\n                ");
            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "risk-bar-track");
            builder.OpenElement(129, "div");
            builder.AddAttribute(130, "class", "risk-bar-fill medium");
            builder.AddAttribute(131, "style", "width: " + GetPercent(_result.MediumRiskUsers) + "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(132, "\n                ");
            builder.OpenElement(133, "span");
            builder.AddAttribute(134, "class", "risk-bar-count");
            builder.AddContent(135, _result.MediumRiskUsers);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(136, "\n            ");
            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "risk-bar-row");
            builder.OpenElement(139, "span");
            builder.AddAttribute(140, "class", "risk-bar-label safe");
            builder.AddMarkupContent(141, "🟢 ");
            builder.AddContent(142, Loc.Get("Safe"));
            builder.CloseElement();
            builder.AddMarkupContent(143, "\n                ");
            builder.OpenElement(144, "div");
            builder.AddAttribute(145, "class", "risk-bar-track");
            builder.OpenElement(146, "div");
            builder.AddAttribute(147, "class", "risk-bar-fill safe");
            builder.AddAttribute(148, "style", "width: " + GetPercent(_result.SafeUsers) + "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(149, "\n                ");
            builder.OpenElement(150, "span");
            builder.AddAttribute(151, "class", "risk-bar-count");
            builder.AddContent(152, _result.SafeUsers);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(153, "div");
            builder.AddAttribute(154, "class", "section-card");
            builder.OpenElement(155, "h3");
            builder.AddMarkupContent(156, "📋 ");
            builder.AddContent(157, Loc.Get("AuditFindings"));
            builder.AddContent(158, " (");
            // The count in the heading is the size of TopFindings, which is also the number of
            // cards rendered by the loop below.
            builder.AddContent(159, _result.TopFindings.Count);
            builder.AddContent(160, ")");
            builder.CloseElement();
            // One card per finding, with no key, so Blazor matches cards by position when the list
            // changes. The lowercased severity name becomes a CSS class; for example,
            // RiskBucket.High gives "finding-card high".
            foreach (AuditFinding finding in _result.TopFindings)
            {
                builder.OpenElement(161, "div");
                builder.AddAttribute(162, "class", "finding-card " + finding.Severity.ToString().ToLower());
                builder.OpenElement(163, "div");
                builder.AddAttribute(164, "class", "finding-header");
                builder.OpenElement(165, "span");
                builder.AddAttribute(166, "class", "finding-severity " + finding.Severity.ToString().ToLower());
                builder.AddContent(167, GetSeverityIcon(finding.Severity));
                builder.AddContent(168, " ");
                // The enum name itself is the localization key. For example, High looks up "High",
                // which is the same key the distribution bar uses for its label.
                builder.AddContent(169, Loc.Get(finding.Severity.ToString()));
                builder.CloseElement();
                builder.AddMarkupContent(170, "\n                    ");
                builder.OpenElement(171, "span");
                builder.AddAttribute(172, "class", "finding-category");
                builder.AddContent(173, finding.Category);
                builder.CloseElement();
                // The exposure badge appears only for positive amounts; zero or negative exposure
                // leaves the header with just severity and category.
                if (finding.FinancialExposure > 0)
                {
                    builder.OpenElement(174, "span");
                    builder.AddAttribute(175, "class", "finding-exposure");
                    builder.AddContent(176, "$");
                    builder.AddContent(177, finding.FinancialExposure.ToString("N0"));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(178, "\n                ");
                builder.OpenElement(179, "div");
                builder.AddAttribute(180, "class", "finding-body");
                builder.OpenElement(181, "div");
                builder.AddAttribute(182, "class", "finding-text");
                builder.OpenElement(183, "strong");
                builder.AddContent(184, Loc.Get("Finding"));
                builder.AddContent(185, ":");
                builder.CloseElement();
                builder.AddContent(186, " ");
                builder.AddContent(187, finding.Finding);
                builder.CloseElement();
                builder.AddMarkupContent(188, "\n                    ");
                builder.OpenElement(189, "div");
                builder.AddAttribute(190, "class", "finding-impact");
                builder.OpenElement(191, "strong");
                builder.AddContent(192, Loc.Get("Impact"));
                builder.AddContent(193, ":");
                builder.CloseElement();
                builder.AddContent(194, " ");
                builder.AddContent(195, finding.Impact);
                builder.CloseElement();
                builder.AddMarkupContent(196, "\n                    ");
                builder.OpenElement(197, "div");
                builder.AddAttribute(198, "class", "finding-remediation");
                builder.OpenElement(199, "strong");
                builder.AddContent(200, Loc.Get("Remediation"));
                builder.AddContent(201, ":");
                builder.CloseElement();
                builder.AddContent(202, " ");
                builder.AddContent(203, finding.Remediation);
                builder.CloseElement();
                // The note line is omitted when the reference is null or empty, so findings
                // without a reference render only the three labelled rows.
                if (!string.IsNullOrEmpty(finding.SapNoteReference))
                {
                    builder.OpenElement(204, "div");
                    builder.AddAttribute(205, "class", "finding-note");
                    builder.AddMarkupContent(206, "📎 ");
                    builder.AddContent(207, finding.SapNoteReference);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            // Closes the findings section-card; it is emitted even when the list is empty, so an
            // empty list still shows the heading with "(0)".
            builder.CloseElement();
            // The whole license section is skipped when no gaps exist, rather than showing an
            // empty table.
            if (_result.LicenseGaps.Count > 0)
            {
                builder.OpenElement(208, "div");
                builder.AddAttribute(209, "class", "section-card");
                builder.OpenElement(210, "h3");
                builder.AddMarkupContent(211, "📊 ");
                builder.AddContent(212, Loc.Get("LicenseGapAnalysis"));
                builder.CloseElement();
                builder.AddMarkupContent(213, "\n            ");
                builder.OpenElement(214, "table");
                builder.AddAttribute(215, "class", "data-table");
                builder.OpenElement(216, "thead");
                builder.OpenElement(217, "tr");
                builder.OpenElement(218, "th");
                builder.AddContent(219, Loc.Get("LicenseType"));
                builder.CloseElement();
                builder.AddMarkupContent(220, "\n                        ");
                builder.OpenElement(221, "th");
                builder.AddContent(222, Loc.Get("CurrentCount"));
                builder.CloseElement();
                builder.AddMarkupContent(223, "\n                        ");
                builder.OpenElement(224, "th");
                builder.AddContent(225, Loc.Get("RequiredCount"));
                builder.CloseElement();
                builder.AddMarkupContent(226, "\n                        ");
                builder.OpenElement(227, "th");
                builder.AddContent(228, Loc.Get("GapCol"));
                builder.CloseElement();
                builder.AddMarkupContent(229, "\n                        ");
                builder.OpenElement(230, "th");
                builder.AddContent(231, Loc.Get("FinancialImpact"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(232, "\n                ");
                builder.OpenElement(233, "tbody");
                // Entries are ordered by the size of their financial impact, whatever its sign, so
                // the largest effects in either direction come first. For example, impacts of
                // -5000 and 3000 appear in that order. Each entry is split into its key, shown as
                // the license name, and its gap details.
                foreach (var (license, gap) in _result.LicenseGaps.OrderByDescending(g => Math.Abs(g.Value.FinancialImpact)))
                {
                    builder.OpenElement(234, "tr");
                    // If both flags were set, under-licensed wins because it is tested first. Rows
                    // with neither flag get an empty class.
                    builder.AddAttribute(235, "class", gap.IsUnderLicensed ? "row-danger" : gap.IsOverLicensed ? "row-info" : "");
                    builder.OpenElement(236, "td");
                    builder.AddContent(237, license);
                    builder.CloseElement();
                    builder.AddMarkupContent(238, "\n                            ");
                    builder.OpenElement(239, "td");
                    builder.AddContent(240, gap.CurrentCount);
                    builder.CloseElement();
                    builder.AddMarkupContent(241, "\n                            ");
                    builder.OpenElement(242, "td");
                    builder.AddContent(243, gap.RequiredCount);
                    builder.CloseElement();
                    builder.AddMarkupContent(244, "\n                            ");
                    builder.OpenElement(245, "td");
                    // A positive gap is red and gets an explicit "+"; a negative gap is green and
                    // keeps the minus sign from its own formatting. For example, 3 renders as "+3"
                    // and -2 as "-2", while zero renders plainly.
                    builder.AddAttribute(246, "class", gap.Gap > 0 ? "text-danger" : gap.Gap < 0 ? "text-success" : "");
                    builder.AddContent(247, gap.Gap > 0 ? "+" : "");
                    builder.AddContent(248, gap.Gap);
                    builder.AddMarkupContent(249, "\n                                ");
                    // The status text follows the same precedence as the row class: under-licensed
                    // label first, then over-licensed, and a check mark when neither applies.
                    builder.AddContent(250, gap.IsUnderLicensed ? "⚠\uFE0F " + Loc.Get("UnderLabel") : gap.IsOverLicensed ? "💰 " + Loc.Get("OverLabel") : "✅");
                    builder.CloseElement();
                    builder.AddMarkupContent(251, "\n                            ");
                    builder.OpenElement(252, "td");
                    builder.AddContent(253, "$");
                    // A negative impact keeps its minus sign through "N0", so rows with savings
                    // and rows with costs are both shown with their signed amounts.
                    builder.AddContent(254, gap.FinancialImpact.ToString("N0"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(255, "div");
            builder.AddAttribute(256, "class", "section-card");
            builder.OpenElement(257, "h3");
            builder.AddMarkupContent(258, "🔴 ");
            builder.AddContent(259, Loc.Get("TopRiskUsers"));
            builder.CloseElement();
            builder.AddMarkupContent(260, "\n        ");
            builder.OpenElement(261, "table");
            builder.AddAttribute(262, "class", "data-table");
            builder.OpenElement(263, "thead");
            builder.OpenElement(264, "tr");
            builder.OpenElement(265, "th");
            builder.AddContent(266, Loc.Get("UserName"));
            builder.CloseElement();
            builder.AddMarkupContent(267, "\n                    ");
            builder.OpenElement(268, "th");
            builder.AddContent(269, Loc.Get("RiskScore"));
            builder.CloseElement();
            builder.AddMarkupContent(270, "\n                    ");
            builder.OpenElement(271, "th");
            builder.AddContent(272, Loc.Get("ComplianceRiskCol"));
            builder.CloseElement();
            builder.AddMarkupContent(273, "\n                    ");
            builder.OpenElement(274, "th");
            builder.AddContent(275, Loc.Get("AuditExposureCol"));
            builder.CloseElement();
            builder.AddMarkupContent(276, "\n                    ");
            builder.OpenElement(277, "th");
            builder.AddContent(278, Loc.Get("FinancialRiskCol"));
            builder.CloseElement();
            builder.AddMarkupContent(279, "\n                    ");
            builder.OpenElement(280, "th");
            builder.AddContent(281, Loc.Get("BehavioralRiskCol"));
            builder.CloseElement();
            builder.AddMarkupContent(282, "\n                    ");
            builder.OpenElement(283, "th");
            builder.AddContent(284, Loc.Get("Confidence"));
            builder.CloseElement();
            builder.AddMarkupContent(285, "\n                    ");
            builder.OpenElement(286, "th");
            builder.AddContent(287, Loc.Get("Exposure"));
            builder.CloseElement();
            builder.AddMarkupContent(288, "\n                    ");
            builder.OpenElement(289, "th");
            builder.AddContent(290, Loc.Get("Explanation"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(291, "\n            ");
            builder.OpenElement(292, "tbody");
            // Only the first 50 assessments are shown, in the order the service returns them. This
            // page does no sorting, so which users count as top depends on that order.
            foreach (UserRiskAssessment user in _result.UserAssessments.Take(50))
            {
                builder.OpenElement(293, "tr");
                // The row class combines "risk-" with the lowercased bucket name; for example, a
                // Critical user gets "risk-critical". The score badge below uses the same name.
                builder.AddAttribute(294, "class", "risk-" + user.RiskBucket.ToString().ToLower());
                builder.OpenElement(295, "td");
                builder.OpenElement(296, "strong");
                builder.AddContent(297, user.UserName);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(298, "\n                        ");
                builder.OpenElement(299, "td");
                builder.OpenElement(300, "span");
                builder.AddAttribute(301, "class", "risk-score-badge " + user.RiskBucket.ToString().ToLower());
                builder.AddContent(302, user.RiskScore);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(303, "\n                        ");
                builder.OpenElement(304, "td");
                builder.AddContent(305, user.ComplianceRisk);
                builder.CloseElement();
                builder.AddMarkupContent(306, "\n                        ");
                builder.OpenElement(307, "td");
                builder.AddContent(308, user.AuditExposureRisk);
                builder.CloseElement();
                builder.AddMarkupContent(309, "\n                        ");
                builder.OpenElement(310, "td");
                builder.AddContent(311, user.FinancialRisk);
                builder.CloseElement();
                builder.AddMarkupContent(312, "\n                        ");
                builder.OpenElement(313, "td");
                builder.AddContent(314, user.BehavioralRisk);
                builder.CloseElement();
                builder.AddMarkupContent(315, "\n                        ");
                builder.OpenElement(316, "td");
                // The confidence value is printed as is with a "%" suffix; no scaling happens
                // here.
                builder.AddContent(317, user.ConfidencePercent);
                builder.AddContent(318, "%");
                builder.CloseElement();
                builder.AddMarkupContent(319, "\n                        ");
                builder.OpenElement(320, "td");
                builder.AddAttribute(321, "class", "text-danger");
                builder.AddContent(322, "$");
                builder.AddContent(323, user.FinancialExposure.ToString("N0"));
                builder.CloseElement();
                builder.AddMarkupContent(324, "\n                        ");
                builder.OpenElement(325, "td");
                builder.AddAttribute(326, "class", "justification");
                builder.AddContent(327, user.Explanation);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        // The error banner is independent of the other blocks and renders after whichever of them
        // is active.
        if (!string.IsNullOrEmpty(_errorMessage))
        {
            builder.OpenElement(328, "div");
            builder.AddAttribute(329, "class", "error-banner");
            builder.AddMarkupContent(330, "❌ ");
            builder.AddContent(331, _errorMessage);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Synchronous lookup, so a revisit to the page shows the cached results straight away without
    /// running the simulation again. A null cache leaves the intro visible.
    /// </summary>
    protected override void OnInitialized()
    {
        _result = Service.GetCachedAuditSimulation();
    }

    /// <summary>
    /// Sets the running flag and clears any old error, then requests a render so the loading bar
    /// can appear while the service call is pending. A failure leaves _result unchanged and stores
    /// the localized label with the exception message. The finally block clears the running flag on
    /// both paths before the post-event re-render.
    /// </summary>
    private async Task RunSimulation()
    {
        _isRunning = true;
        _errorMessage = null;
        StateHasChanged();
        try { _result = await Service.RunAuditSimulationAsync(); }
        catch (Exception ex) { _errorMessage = Loc.Get("RunAuditSim") + ": " + ex.Message; }
        finally { _isRunning = false; }
    }

    /// <summary>
    /// Returns a whole-number percentage string for CSS widths. Null results or a zero total give
    /// "0". For example, 1 of 3 gives 33.33, formatted as "33", and 2 of 3 gives "67". "F0" has no
    /// decimal separator, so the style value does not depend on the culture's decimal mark.
    /// </summary>
    private string GetPercent(int count) => _result is not null && _result.TotalUsersAnalyzed != 0
        ? ((double)count / _result.TotalUsersAnalyzed * 100).ToString("F0") : "0";

    /// <summary>
    /// Bands: 80 and above is good, 60 to 79 is a warning, anything below 60 is critical. For
    /// example, a score of 75 gets "score-warning".
    /// </summary>
    private static string GetScoreClass(int score) => score >= 80 ? "score-good" : score >= 60 ? "score-warning" : "score-critical";
    /// <summary>
    /// Critical, High and Medium get their own icons; every other bucket value falls through to the
    /// green icon.
    /// </summary>
    private static string GetSeverityIcon(RiskBucket s) => s switch { RiskBucket.Critical => "🔴", RiskBucket.High => "🟠", RiskBucket.Medium => "🟡", _ => "🟢" };
}
