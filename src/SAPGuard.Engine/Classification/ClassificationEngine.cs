/*
 * Maps SAP transaction codes to license types in three layers and derives a user's license from
 * the codes they ran. ClassifyTCode looks the trimmed, upper-cased code up in an exact table and
 * sends codes beginning with Z or Y to Unknown. It then tries prefix rules in list order and
 * finally falls back to a digit-suffix heuristic. The exact table is empty until
 * LoadClassificationDbAsync runs, so codes classified before that get their answer from the later
 * layers. GetClassificationLayer repeats the same sequence to report which layer answered, and
 * DetermineUserLicenseType keeps the highest-ranked type among a user's codes.
 */
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Engine.Classification;

/// <summary>
/// Three-layer T-Code license classification engine.
/// Layer 1: Exact match from classification database (Curated).
/// Layer 2: Module prefix + suffix pattern matching (Normal).
/// Layer 3: Suffix heuristic (Advisory).
/// </summary>
public class ClassificationEngine : IClassificationEngine
{
    /// <summary>
    /// Starts empty and is replaced wholesale by LoadClassificationDbAsync. Until then every lookup
    /// misses, so FB03, for example, is answered by the FB rule as Professional instead of
    /// LimitedProfessional.
    /// </summary>
    private Dictionary<string, SapLicenseType> _exactMatchDb = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Built once in the constructor and scanned in list order, where the first matching prefix
    /// wins. FBL sits above FB for this reason: FBL9N takes the FBL rule's LimitedProfessional,
    /// while under FB its suffix L9 would give Professional.
    /// </summary>
    private readonly List<PatternRule> _patternRules;
    private bool _isLoaded;

    public ClassificationEngine()
    {
        _patternRules = BuildPatternRules();
    }

    public async Task LoadClassificationDbAsync()
    {
        _exactMatchDb = BuildExactMatchDb();
        _isLoaded = true;
        // The table is built synchronously; awaiting an already completed task only lets the
        // method meet its Task-returning signature.
        await Task.CompletedTask;
    }

    public SapLicenseType ClassifyTCode(string tCode)
    {
        if (string.IsNullOrWhiteSpace(tCode))
            return SapLicenseType.Unknown;

        // Normalising here lets callers pass " fb01 " and still hit the FB01 entry. The Z/Y check
        // comes after the exact lookup, so it only cuts off codes that are absent from the table.
        tCode = tCode.Trim().ToUpperInvariant();

        // Layer 1: Exact match
        if (_exactMatchDb.TryGetValue(tCode, out var exactResult))
            return exactResult;

        // Skip custom Z/Y transactions
        if (tCode.StartsWith('Z') || tCode.StartsWith('Y'))
            return SapLicenseType.Unknown;

        // Layer 2: Pattern matching
        foreach (var rule in _patternRules)
        {
            // For example, FB60 is not in the exact table, skips FBL, matches FB and gets
            // DefaultType Professional from its suffix 60. A code like XK03 matches no prefix and
            // reaches the suffix heuristic.
            if (rule.Matches(tCode))
                return rule.DetermineType(tCode);
        }

        // Layer 3: Suffix heuristic
        return ClassifyBySuffix(tCode);
    }

    /// <summary>
    /// Mirrors ClassifyTCode step for step, so the reported layer matches the layer that produced
    /// the type; any change to one sequence needs the same change in the other.
    /// </summary>
    public ClassificationLayer GetClassificationLayer(string tCode)
    {
        if (string.IsNullOrWhiteSpace(tCode))
            return ClassificationLayer.Unclassified;

        tCode = tCode.Trim().ToUpperInvariant();

        if (_exactMatchDb.ContainsKey(tCode))
            return ClassificationLayer.ExactMatch;

        if (tCode.StartsWith('Z') || tCode.StartsWith('Y'))
            return ClassificationLayer.Unclassified;

        foreach (var rule in _patternRules)
        {
            if (rule.Matches(tCode))
                return ClassificationLayer.PatternMatch;
        }

        // The suffix heuristic is rerun only to tell ActivityTypeMatch from Unclassified. XK01
        // yields ActivityTypeMatch, while a code with no trailing digit yields Unclassified.
        return ClassifyBySuffix(tCode) == SapLicenseType.Unknown
            ? ClassificationLayer.Unclassified
            : ClassificationLayer.ActivityTypeMatch;
    }

    /// <summary>
    /// Empty input, or input whose codes all classify Unknown, returns Unknown. Only a strictly
    /// higher rank replaces the current pick, so Worker and Logistics, both rank 3, resolve to
    /// whichever appears first, and types ranked 0 are never chosen. With the table loaded, FB03,
    /// SE38 and VA01 rank 5, 6 and 7, giving Professional.
    /// </summary>
    public SapLicenseType DetermineUserLicenseType(IEnumerable<string> tCodes)
    {
        SapLicenseType highest = SapLicenseType.Unknown;
        int highestRank = 0;

        foreach (var tCode in tCodes)
        {
            var type = ClassifyTCode(tCode);
            if (type == SapLicenseType.Unknown) continue;

            var rank = GetTypeRank(type);
            if (rank > highestRank)
            {
                highestRank = rank;
                highest = type;
            }
        }

        return highest;
    }

    /// <summary>
    /// Drops one trailing N when the code is longer than three characters, then reads the last two
    /// characters if both are digits, otherwise just the last one. Values 1 and 2 give
    /// Professional, and every other number, including 03, 00 or 99, gives LimitedProfessional.
    /// XY10N becomes XY10 and then 10, so it gets LimitedProfessional. Codes without a trailing
    /// digit give Unknown.
    /// </summary>
    private static SapLicenseType ClassifyBySuffix(string tCode)
    {
        var suffix = tCode.EndsWith('N') && tCode.Length > 3 ? tCode[..^1] : tCode;

        if (suffix.Length >= 3 && char.IsDigit(suffix[^2]) && char.IsDigit(suffix[^1]))
        {
            return int.Parse(suffix[^2..]) switch
            {
                1 or 2 => SapLicenseType.Professional,
                3 => SapLicenseType.LimitedProfessional,
                _ => SapLicenseType.LimitedProfessional
            };
        }

        // Reached when only the last character is a digit, as in AB1, whose 1 gives Professional.
        if (suffix.Length >= 2 && char.IsDigit(suffix[^1]))
        {
            return (suffix[^1] - '0') switch
            {
                1 or 2 => SapLicenseType.Professional,
                3 => SapLicenseType.LimitedProfessional,
                _ => SapLicenseType.LimitedProfessional
            };
        }

        return SapLicenseType.Unknown;
    }

    /// <summary>
    /// Ordering used by DetermineUserLicenseType, with Professional highest; any type not listed,
    /// including Unknown, ranks 0.
    /// </summary>
    private static int GetTypeRank(SapLicenseType type) => type switch
    {
        SapLicenseType.EmployeeSelfService => 1,
        SapLicenseType.Employee => 2,
        SapLicenseType.Worker or SapLicenseType.Logistics => 3,
        SapLicenseType.PlatformUser => 4,
        SapLicenseType.LimitedProfessional => 5,
        SapLicenseType.Developer => 6,
        SapLicenseType.Professional => 7,
        _ => 0
    };

    /// <summary>
    /// Arguments are prefix, module, default type and an optional display type. Because matching is
    /// by plain prefix and stops at the first hit, a longer prefix must come before any shorter
    /// prefix it begins with, as FBL does before FB.
    /// </summary>
    private static List<PatternRule> BuildPatternRules() =>
    [
        new("FBL", SapModule.FI, SapLicenseType.LimitedProfessional),
        new("FB", SapModule.FI, SapLicenseType.Professional),
        new("FK", SapModule.FI, SapLicenseType.Professional),
        new("FS", SapModule.FI, SapLicenseType.Professional, SapLicenseType.LimitedProfessional),
        new("KS", SapModule.CO, SapLicenseType.Professional, SapLicenseType.LimitedProfessional),
        new("KP", SapModule.CO, SapLicenseType.Professional),
        new("ME", SapModule.MM, SapLicenseType.Professional, SapLicenseType.LimitedProfessional),
        new("MB", SapModule.MM, SapLicenseType.Professional),
        new("MI", SapModule.MM, SapLicenseType.Professional),
        new("MM", SapModule.MM, SapLicenseType.Professional, SapLicenseType.LimitedProfessional),
        new("VA", SapModule.SD, SapLicenseType.Professional, SapLicenseType.LimitedProfessional),
        new("VL", SapModule.SD, SapLicenseType.Professional),
        new("VF", SapModule.SD, SapLicenseType.Professional, SapLicenseType.LimitedProfessional),
        new("CO", SapModule.PP, SapLicenseType.Professional),
        new("MD", SapModule.PP, SapLicenseType.Professional),
        new("CR", SapModule.PP, SapLicenseType.Professional, SapLicenseType.LimitedProfessional),
        new("IW", SapModule.PM, SapLicenseType.Professional, SapLicenseType.LimitedProfessional),
        new("IA", SapModule.PM, SapLicenseType.Professional),
        new("QA", SapModule.QM, SapLicenseType.Professional),
        new("QM", SapModule.QM, SapLicenseType.Professional, SapLicenseType.LimitedProfessional),
        new("PA", SapModule.HR, SapLicenseType.Professional, SapLicenseType.Employee),
        new("PT", SapModule.HR, SapLicenseType.Employee),
        new("CAT", SapModule.HR, SapLicenseType.Employee),
        new("SM", SapModule.BC, SapLicenseType.Professional),
        new("ST", SapModule.BC, SapLicenseType.Professional),
        new("SU", SapModule.BC, SapLicenseType.Professional),
        new("PFCG", SapModule.BC, SapLicenseType.Professional),
        new("STMS", SapModule.BC, SapLicenseType.Professional),
        new("SE", SapModule.ABAP, SapLicenseType.Developer),
        new("LT", SapModule.WM, SapLicenseType.Professional),
        new("LS", SapModule.WM, SapLicenseType.Professional, SapLicenseType.LimitedProfessional),
        new("CJ", SapModule.PS, SapLicenseType.Professional, SapLicenseType.LimitedProfessional),
        new("CN", SapModule.PS, SapLicenseType.Professional, SapLicenseType.LimitedProfessional),
    ];

    /// <summary>
    /// Curated exact answers are consulted before any rule, so they override pattern results. IW33
    /// would otherwise get Professional from the IW rule, because suffix 33 is not a display
    /// suffix. The case-insensitive comparer lets keys such as /UI2/FLP match regardless of input
    /// case.
    /// </summary>
    private static Dictionary<string, SapLicenseType> BuildExactMatchDb() => new(StringComparer.OrdinalIgnoreCase)
    {
        ["FB01"] = SapLicenseType.Professional, ["FB02"] = SapLicenseType.Professional,
        ["FB03"] = SapLicenseType.LimitedProfessional, ["FB50"] = SapLicenseType.Professional,
        ["F-22"] = SapLicenseType.Professional, ["F-43"] = SapLicenseType.Professional,
        ["FS10N"] = SapLicenseType.LimitedProfessional, ["FBL1N"] = SapLicenseType.LimitedProfessional,
        ["FBL3N"] = SapLicenseType.LimitedProfessional, ["FBL5N"] = SapLicenseType.LimitedProfessional,
        ["ME21N"] = SapLicenseType.Professional, ["ME22N"] = SapLicenseType.Professional,
        ["ME23N"] = SapLicenseType.LimitedProfessional, ["ME51N"] = SapLicenseType.Professional,
        ["MIGO"] = SapLicenseType.Professional, ["MMBE"] = SapLicenseType.LimitedProfessional,
        ["MM01"] = SapLicenseType.Professional, ["MM02"] = SapLicenseType.Professional,
        ["MM03"] = SapLicenseType.LimitedProfessional, ["VA01"] = SapLicenseType.Professional,
        ["VA02"] = SapLicenseType.Professional, ["VA03"] = SapLicenseType.LimitedProfessional,
        ["VL01N"] = SapLicenseType.Professional, ["VF01"] = SapLicenseType.Professional,
        ["VF03"] = SapLicenseType.LimitedProfessional, ["PA20"] = SapLicenseType.Employee,
        ["PA30"] = SapLicenseType.Professional, ["CATS"] = SapLicenseType.Employee,
        ["PT62"] = SapLicenseType.Employee, ["SM37"] = SapLicenseType.Professional,
        ["SM21"] = SapLicenseType.Professional, ["ST03N"] = SapLicenseType.Professional,
        ["SU01"] = SapLicenseType.Professional, ["PFCG"] = SapLicenseType.Professional,
        ["STMS"] = SapLicenseType.Professional, ["SM59"] = SapLicenseType.Professional,
        ["SE38"] = SapLicenseType.Developer, ["SE80"] = SapLicenseType.Developer,
        ["SE37"] = SapLicenseType.Developer, ["SE11"] = SapLicenseType.Developer,
        ["SE16"] = SapLicenseType.LimitedProfessional, ["SE16N"] = SapLicenseType.LimitedProfessional,
        ["SU53"] = SapLicenseType.LimitedProfessional, ["SPRO"] = SapLicenseType.Professional,
        ["SM30"] = SapLicenseType.Professional, ["SM31"] = SapLicenseType.Professional,
        ["SE93"] = SapLicenseType.Developer, ["CO01"] = SapLicenseType.Professional,
        ["CO02"] = SapLicenseType.Professional, ["CO03"] = SapLicenseType.LimitedProfessional,
        ["MD04"] = SapLicenseType.Professional, ["CS01"] = SapLicenseType.Professional,
        ["CS02"] = SapLicenseType.Professional, ["CS03"] = SapLicenseType.LimitedProfessional,
        ["IW31"] = SapLicenseType.Professional, ["IW32"] = SapLicenseType.Professional,
        ["IW33"] = SapLicenseType.LimitedProfessional, ["IW21"] = SapLicenseType.Professional,
        ["IW22"] = SapLicenseType.Professional, ["IW23"] = SapLicenseType.LimitedProfessional,
        ["QA01"] = SapLicenseType.Professional, ["QA02"] = SapLicenseType.Professional,
        ["QA03"] = SapLicenseType.LimitedProfessional, ["LT01"] = SapLicenseType.Professional,
        ["LT0A"] = SapLicenseType.Professional, ["LS03N"] = SapLicenseType.LimitedProfessional,
        ["CJ01"] = SapLicenseType.Professional, ["CJ02"] = SapLicenseType.Professional,
        ["CJ03"] = SapLicenseType.LimitedProfessional, ["CJ20N"] = SapLicenseType.Professional,
        ["CN01"] = SapLicenseType.Professional, ["CN02"] = SapLicenseType.Professional,
        ["CN03"] = SapLicenseType.LimitedProfessional, ["NWBC"] = SapLicenseType.LimitedProfessional,
        ["/UI2/FLP"] = SapLicenseType.LimitedProfessional,
    };
}

/// <summary>
/// Layer-2 prefix rule: it matches any code starting with Prefix and chooses between a default type
/// and a display type based on the characters that follow.
/// </summary>
internal class PatternRule
{
    public string Prefix { get; }
    public SapModule Module { get; }
    public SapLicenseType DefaultType { get; }
    public SapLicenseType DisplayType { get; }

    public PatternRule(string prefix, SapModule module, SapLicenseType defaultType, SapLicenseType displayType = SapLicenseType.Unknown)
    {
        Prefix = prefix.ToUpperInvariant();
        Module = module;
        DefaultType = defaultType;
        // When no display type is given, display-style codes get the default type too, so a
        // single-type rule returns the same result whatever the suffix.
        DisplayType = displayType == SapLicenseType.Unknown ? defaultType : displayType;
    }

    public bool Matches(string tCode) =>
        tCode.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Takes the text after the prefix, strips one trailing N if something remains, and treats 3,
    /// 03 or any suffix ending in 03 as display. VA03 gives suffix 03 and the VA rule's
    /// LimitedProfessional, while ME23N gives 23 and Professional. An empty suffix, or a lone N,
    /// yields the default.
    /// </summary>
    public SapLicenseType DetermineType(string tCode)
    {
        var suffix = tCode[Prefix.Length..];
        if (suffix.EndsWith('N') && suffix.Length > 1)
            suffix = suffix[..^1];

        return suffix switch
        {
            "03" or "3" => DisplayType,
            _ when suffix.EndsWith("03") => DisplayType,
            _ => DefaultType
        };
    }
}
