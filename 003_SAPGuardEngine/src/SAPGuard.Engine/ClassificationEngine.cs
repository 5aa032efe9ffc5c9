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
    private Dictionary<string, SapLicenseType> _exactMatchDb = new(StringComparer.OrdinalIgnoreCase);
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
        await Task.CompletedTask;
    }

    public SapLicenseType ClassifyTCode(string tCode)
    {
        if (string.IsNullOrWhiteSpace(tCode))
            return SapLicenseType.NotLicensed;

        tCode = tCode.Trim().ToUpperInvariant();

        // Layer 1: Exact match
        if (_exactMatchDb.TryGetValue(tCode, out var exactResult))
            return exactResult;

        // Skip custom Z/Y transactions
        if (tCode.StartsWith('Z') || tCode.StartsWith('Y'))
            return SapLicenseType.NotLicensed;

        // Layer 2: Pattern matching
        foreach (var rule in _patternRules)
        {
            if (rule.Matches(tCode))
                return rule.DetermineType(tCode);
        }

        // Layer 3: Suffix heuristic
        return ClassifyBySuffix(tCode);
    }

    public ClassificationLayer GetClassificationLayer(string tCode)
    {
        if (string.IsNullOrWhiteSpace(tCode))
            return ClassificationLayer.NoLicense;

        tCode = tCode.Trim().ToUpperInvariant();

        if (_exactMatchDb.ContainsKey(tCode))
            return ClassificationLayer.CuratedDatabase;

        if (tCode.StartsWith('Z') || tCode.StartsWith('Y'))
            return ClassificationLayer.NoLicense;

        foreach (var rule in _patternRules)
        {
            if (rule.Matches(tCode))
                return ClassificationLayer.PatternMatching;
        }

        return ClassificationLayer.TrafficHeuristic;
    }

    public SapLicenseType DetermineUserLicenseType(IEnumerable<string> tCodes)
    {
        SapLicenseType highest = SapLicenseType.NotLicensed;
        int highestRank = 0;

        foreach (var tCode in tCodes)
        {
            var type = ClassifyTCode(tCode);
            if (type == SapLicenseType.NotLicensed) continue;

            var rank = GetTypeRank(type);
            if (rank > highestRank)
            {
                highestRank = rank;
                highest = type;
            }
        }

        return highest;
    }

    private static SapLicenseType ClassifyBySuffix(string tCode)
    {
        var suffix = tCode.EndsWith('N') && tCode.Length > 3 ? tCode[..^1] : tCode;

        if (suffix.Length >= 3 && char.IsDigit(suffix[^2]) && char.IsDigit(suffix[^1]))
        {
            var num = int.Parse(suffix[^2..]);
            return num switch
            {
                1 or 2 => SapLicenseType.Professional,
                3 => SapLicenseType.Limited,
                _ => SapLicenseType.Limited
            };
        }

        if (suffix.Length >= 2 && char.IsDigit(suffix[^1]))
        {
            return (suffix[^1] - '0') switch
            {
                1 or 2 => SapLicenseType.Professional,
                3 => SapLicenseType.Limited,
                _ => SapLicenseType.Limited
            };
        }

        return SapLicenseType.NotLicensed;
    }

    private static int GetTypeRank(SapLicenseType type) => type switch
    {
        SapLicenseType.EmployeeSelfService => 1,
        SapLicenseType.Employee => 2,
        SapLicenseType.FiCoOnly or SapLicenseType.MmOnly => 3,
        SapLicenseType.MsSingle => 4,
        SapLicenseType.Limited => 5,
        SapLicenseType.Developer => 6,
        SapLicenseType.Professional => 7,
        _ => 0
    };

    private static List<PatternRule> BuildPatternRules() =>
    [
        new("FBL", SapModule.FI, SapLicenseType.Limited),
        new("FB", SapModule.FI, SapLicenseType.Professional),
        new("FK", SapModule.FI, SapLicenseType.Professional),
        new("FS", SapModule.FI, SapLicenseType.Professional, SapLicenseType.Limited),
        new("KS", SapModule.CO, SapLicenseType.Professional, SapLicenseType.Limited),
        new("KP", SapModule.CO, SapLicenseType.Professional),
        new("ME", SapModule.MM, SapLicenseType.Professional, SapLicenseType.Limited),
        new("MB", SapModule.MM, SapLicenseType.Professional),
        new("MI", SapModule.MM, SapLicenseType.Professional),
        new("MM", SapModule.MM, SapLicenseType.Professional, SapLicenseType.Limited),
        new("VA", SapModule.SD, SapLicenseType.Professional, SapLicenseType.Limited),
        new("VL", SapModule.SD, SapLicenseType.Professional),
        new("VF", SapModule.SD, SapLicenseType.Professional, SapLicenseType.Limited),
        new("CO", SapModule.PP, SapLicenseType.Professional),
        new("MD", SapModule.PP, SapLicenseType.Professional),
        new("CR", SapModule.PP, SapLicenseType.Professional, SapLicenseType.Limited),
        new("IW", SapModule.PM, SapLicenseType.Professional, SapLicenseType.Limited),
        new("IA", SapModule.PM, SapLicenseType.Professional),
        new("QA", SapModule.QM, SapLicenseType.Professional),
        new("QM", SapModule.QM, SapLicenseType.Professional, SapLicenseType.Limited),
        new("PA", SapModule.HR, SapLicenseType.Professional, SapLicenseType.Employee),
        new("PT", SapModule.HR, SapLicenseType.Employee),
        new("CAT", SapModule.HR, SapLicenseType.Employee),
        new("SM", SapModule.BC, SapLicenseType.Professional),
        new("ST", SapModule.BC, SapLicenseType.Professional),
        new("SU", SapModule.BC, SapLicenseType.Professional),
        new("PFCG", SapModule.BC, SapLicenseType.Professional),
        new("STMS", SapModule.BC, SapLicenseType.Professional),
        new("SE", SapModule.ABAP, SapLicenseType.Developer),
        new("LT", SapModule.MM_IM, SapLicenseType.Professional),
        new("LS", SapModule.MM_IM, SapLicenseType.Professional, SapLicenseType.Limited),
        new("CJ", SapModule.PS, SapLicenseType.Professional, SapLicenseType.Limited),
        new("CN", SapModule.PS, SapLicenseType.Professional, SapLicenseType.Limited),
    ];

    private static Dictionary<string, SapLicenseType> BuildExactMatchDb() => new(StringComparer.OrdinalIgnoreCase)
    {
        ["FB01"] = SapLicenseType.Professional, ["FB02"] = SapLicenseType.Professional,
        ["FB03"] = SapLicenseType.Limited, ["FB50"] = SapLicenseType.Professional,
        ["F-22"] = SapLicenseType.Professional, ["F-43"] = SapLicenseType.Professional,
        ["FS10N"] = SapLicenseType.Limited, ["FBL1N"] = SapLicenseType.Limited,
        ["FBL3N"] = SapLicenseType.Limited, ["FBL5N"] = SapLicenseType.Limited,
        ["ME21N"] = SapLicenseType.Professional, ["ME22N"] = SapLicenseType.Professional,
        ["ME23N"] = SapLicenseType.Limited, ["ME51N"] = SapLicenseType.Professional,
        ["MIGO"] = SapLicenseType.Professional, ["MMBE"] = SapLicenseType.Limited,
        ["MM01"] = SapLicenseType.Professional, ["MM02"] = SapLicenseType.Professional,
        ["MM03"] = SapLicenseType.Limited, ["VA01"] = SapLicenseType.Professional,
        ["VA02"] = SapLicenseType.Professional, ["VA03"] = SapLicenseType.Limited,
        ["VL01N"] = SapLicenseType.Professional, ["VF01"] = SapLicenseType.Professional,
        ["VF03"] = SapLicenseType.Limited, ["PA20"] = SapLicenseType.Employee,
        ["PA30"] = SapLicenseType.Professional, ["CATS"] = SapLicenseType.Employee,
        ["PT62"] = SapLicenseType.Employee, ["SM37"] = SapLicenseType.Professional,
        ["SM21"] = SapLicenseType.Professional, ["ST03N"] = SapLicenseType.Professional,
        ["SU01"] = SapLicenseType.Professional, ["PFCG"] = SapLicenseType.Professional,
        ["STMS"] = SapLicenseType.Professional, ["SM59"] = SapLicenseType.Professional,
        ["SE38"] = SapLicenseType.Developer, ["SE80"] = SapLicenseType.Developer,
        ["SE37"] = SapLicenseType.Developer, ["SE11"] = SapLicenseType.Developer,
        ["SE16"] = SapLicenseType.Limited, ["SE16N"] = SapLicenseType.Limited,
        ["SU53"] = SapLicenseType.Limited, ["SPRO"] = SapLicenseType.Professional,
        ["SM30"] = SapLicenseType.Professional, ["SM31"] = SapLicenseType.Professional,
        ["SE93"] = SapLicenseType.Developer, ["CO01"] = SapLicenseType.Professional,
        ["CO02"] = SapLicenseType.Professional, ["CO03"] = SapLicenseType.Limited,
        ["MD04"] = SapLicenseType.Professional, ["CS01"] = SapLicenseType.Professional,
        ["CS02"] = SapLicenseType.Professional, ["CS03"] = SapLicenseType.Limited,
        ["IW31"] = SapLicenseType.Professional, ["IW32"] = SapLicenseType.Professional,
        ["IW33"] = SapLicenseType.Limited, ["IW21"] = SapLicenseType.Professional,
        ["IW22"] = SapLicenseType.Professional, ["IW23"] = SapLicenseType.Limited,
        ["QA01"] = SapLicenseType.Professional, ["QA02"] = SapLicenseType.Professional,
        ["QA03"] = SapLicenseType.Limited, ["LT01"] = SapLicenseType.Professional,
        ["LT0A"] = SapLicenseType.Professional, ["LS03N"] = SapLicenseType.Limited,
        ["CJ01"] = SapLicenseType.Professional, ["CJ02"] = SapLicenseType.Professional,
        ["CJ03"] = SapLicenseType.Limited, ["CJ20N"] = SapLicenseType.Professional,
        ["CN01"] = SapLicenseType.Professional, ["CN02"] = SapLicenseType.Professional,
        ["CN03"] = SapLicenseType.Limited, ["NWBC"] = SapLicenseType.Limited,
        ["/UI2/FLP"] = SapLicenseType.Limited,
    };
}

internal class PatternRule
{
    public string Prefix { get; }
    public SapModule Module { get; }
    public SapLicenseType DefaultType { get; }
    public SapLicenseType DisplayType { get; }

    public PatternRule(string prefix, SapModule module, SapLicenseType defaultType, SapLicenseType displayType = SapLicenseType.NotLicensed)
    {
        Prefix = prefix.ToUpperInvariant();
        Module = module;
        DefaultType = defaultType;
        DisplayType = displayType == SapLicenseType.NotLicensed ? defaultType : displayType;
    }

    public bool Matches(string tCode) =>
        tCode.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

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
