/*
 * Imports exported table files from the local machine into repositories, then runs licence
 * analysis, risk assessment, audit simulation, scenario building and report generation over the
 * stored data. Most imports parse the file before clearing or writing a repository, and some
 * (USR06, DEVACCESS) only update users already stored, so AutoImportFolderAsync sorts files by
 * ImportOrder before dispatching them. RunAnalysisAsync loads users, attaches their roles and
 * usage, passes them to the optimization engine and stores the recommendations and digital access
 * entries it produces. Risk, audit, scenario and analysis results are kept in fields of this
 * instance and dropped when settings or pricing are saved or all data is cleared.
 */
using SAPGuard.Core.Constants;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;
using SAPGuard.Infrastructure.Parsers;

namespace SAPGuard.Infrastructure.Services;

/// <summary>
/// Local-only service: all code runs on the user's machine.
/// Parses .csv/.law/.txt exports → classifies TCodes → optimizes → returns results.
/// </summary>
public class SapGuardLocalService : ISapGuardLocalService
{
    private readonly IUserRepository _userRepo;
    private readonly IRoleRepository _roleRepo;
    private readonly ITCodeRepository _tcodeRepo;
    private readonly IRecommendationRepository _recRepo;
    private readonly IEngineRepository _engineRepo;
    private readonly IDigitalAccessRepository _daRepo;
    private readonly ISettingsRepository _settingsRepo;
    private readonly IOptimizationEngine _optimizationEngine;
    private readonly IClassificationEngine _classificationEngine;
    private readonly IDigitalAccessAnalyzer _digitalAccessAnalyzer;
    private readonly IRiskEngine _riskEngine;
    private readonly IAuditSimulator _auditSimulator;
    private readonly IScenarioBuilder _scenarioBuilder;
    private readonly IPdfReportGenerator _pdfGenerator;
    private readonly IExcelReportGenerator _excelGenerator;

    // Cached state
    private LawMeasurement? _currentLawMeasurement;
    /// <summary>
    /// Filled by RunRiskAssessmentAsync and read by GetUserRiskAsync, RunAuditSimulationAsync,
    /// BuildScenariosAsync and GeneratePdfReportAsync; null means the next of these computes it
    /// again.
    /// </summary>
    private List<UserRiskAssessment>? _cachedRiskAssessments;
    private AuditSimulationResult? _cachedAuditSimulation;
    private ScenarioComparison? _cachedScenarios;
    private ComplianceAnalysis? _latestAnalysis;

    // Imports that clear a table (USR02, TSTC, RFCDES, AGR_USERS) run before the imports that add to it
    private static readonly string[] ImportOrder =
        ["USR02", "TSTC", "RFCDES", "AGR_USERS", "USR21", "USR06", "DEVACCESS", "AGR_TCODES", "AGR_1251", "AGR_DEFINE", "ST03N", "EDIDC"];

    /// <summary>
    /// One parser per table, created with the service and reused by every import call on this
    /// instance.
    /// </summary>
    private readonly Usr02CsvParser _usr02Parser = new();
    private readonly AgrUsersCsvParser _agrUsersParser = new();
    private readonly AgrTCodesCsvParser _agrTCodesParser = new();
    private readonly TstcCsvParser _tstcParser = new();
    private readonly RfcDesCsvParser _rfcDesParser = new();
    private readonly LawFileParser _lawParser = new();
    private readonly Usr21CsvParser _usr21Parser = new();
    private readonly Usr06CsvParser _usr06Parser = new();
    private readonly DevAccessCsvParser _devAccessParser = new();
    private readonly Agr1251CsvParser _agr1251Parser = new();
    private readonly AgrDefineCsvParser _agrDefineParser = new();
    private readonly EdidcCsvParser _edidcParser = new();
    private readonly St03nUsageCsvParser _st03nParser = new();

    /// <summary>
    /// All collaborators are supplied by the caller; the constructor only stores them.
    /// </summary>
    public SapGuardLocalService(
        IUserRepository userRepo, IRoleRepository roleRepo, ITCodeRepository tcodeRepo,
        IRecommendationRepository recRepo, IEngineRepository engineRepo, IDigitalAccessRepository daRepo,
        ISettingsRepository settingsRepo, IOptimizationEngine optimizationEngine,
        IClassificationEngine classificationEngine, IDigitalAccessAnalyzer digitalAccessAnalyzer,
        IRiskEngine riskEngine, IAuditSimulator auditSimulator, IScenarioBuilder scenarioBuilder,
        IPdfReportGenerator pdfGenerator, IExcelReportGenerator excelGenerator)
    {
        _userRepo = userRepo; _roleRepo = roleRepo; _tcodeRepo = tcodeRepo;
        _recRepo = recRepo; _engineRepo = engineRepo; _daRepo = daRepo;
        _settingsRepo = settingsRepo; _optimizationEngine = optimizationEngine;
        _classificationEngine = classificationEngine; _digitalAccessAnalyzer = digitalAccessAnalyzer;
        _riskEngine = riskEngine; _auditSimulator = auditSimulator;
        _scenarioBuilder = scenarioBuilder; _pdfGenerator = pdfGenerator;
        _excelGenerator = excelGenerator;
    }

    // ─── Parsing ───

    public async Task<int> ImportUsersAsync(string filePath)
    {
        // The file is parsed before the repository is cleared, so a parse exception leaves the
        // stored users as they were.
        var users = await _usr02Parser.ParseAsync(filePath);
        await _userRepo.ClearAsync();
        await _userRepo.SaveUsersAsync(users);
        return users.Count;
    }

    public async Task<int> ImportRolesAsync(string filePath)
    {
        // Replaces every stored user-role assignment with the parsed ones; parsing comes first for
        // the same reason as in ImportUsersAsync.
        var roles = await _agrUsersParser.ParseAsync(filePath);
        await _roleRepo.ClearAsync();
        await _roleRepo.SaveUserRolesAsync(roles);
        return roles.Count;
    }

    public async Task<int> ImportRoleTCodesAsync(string filePath)
    {
        // Adds to the stored role-TCode pairs without clearing them, so pairs from AGR_1251
        // imported earlier are kept alongside these.
        var roleTCodes = await _agrTCodesParser.ParseAsync(filePath);
        await _tcodeRepo.SaveRoleTCodesAsync(roleTCodes);
        return roleTCodes.Count;
    }

    public async Task<int> ImportTCodeMasterAsync(string filePath)
    {
        // The classification data is loaded once, before the loop, because ClassifyTCode and
        // GetClassificationLayer are called for each parsed definition.
        var definitions = await _tstcParser.ParseAsync(filePath);
        await _classificationEngine.LoadClassificationDbAsync();
        foreach (var tcode in definitions)
        {
            tcode.RequiredLicenseType = _classificationEngine.ClassifyTCode(tcode.TCode);
            tcode.ClassifiedBy = _classificationEngine.GetClassificationLayer(tcode.TCode);
            // The module comes from InferModule's prefix rules, e.g. "ME21N" becomes MM.
            tcode.Module = InferModule(tcode.TCode);
        }
        // Clearing happens only after every definition is classified, so an exception in parsing
        // or classification keeps the existing definitions.
        await _tcodeRepo.ClearAsync();
        await _tcodeRepo.SaveDefinitionsAsync(definitions);
        return definitions.Count;
    }

    public async Task<int> ImportRfcDestinationsAsync(string filePath)
    {
        var destinations = await _rfcDesParser.ParseAsync(filePath);
        await _daRepo.ClearAsync();
        await _daRepo.SaveDestinationsAsync(destinations);
        return destinations.Count;
    }

    /// <summary>
    /// The measurement is kept in memory for RunAnalysisAsync and GetImportStatusAsync even when it
    /// has no engines.
    /// </summary>
    public async Task<LawMeasurement> ImportLawFileAsync(string filePath)
    {
        var measurement = await _lawParser.ParseAsync(filePath);
        _currentLawMeasurement = measurement;
        // Stored engines are replaced only when the file lists at least one; a file without
        // engines leaves the earlier engines in place.
        if (measurement.Engines.Count > 0)
        {
            await _engineRepo.ClearAsync();
            await _engineRepo.SaveAsync(measurement.Engines);
        }
        return measurement;
    }

    public async Task<int> ImportUsr21Async(string filePath)
    {
        // Only counts the parsed records; nothing is stored.
        var records = await _usr21Parser.ParseAsync(filePath);
        return records.Count;
    }

    public async Task<int> ImportUsr06Async(string filePath)
    {
        // Users must already be stored, because only matching users are changed; ImportOrder puts
        // USR02 before USR06 for this reason.
        var records = await _usr06Parser.ParseAsync(filePath);
        // Merge USMM type data into users
        var users = await _userRepo.GetAllAsync();
        foreach (var usr06 in records)
        {
            // Names are matched ignoring case; records for users not in the repository are
            // skipped.
            var user = users.FirstOrDefault(u => u.UserName.Equals(usr06.UserName, StringComparison.OrdinalIgnoreCase));
            if (user != null && !string.IsNullOrWhiteSpace(usr06.LicenseType))
            {
                // The licence type must be a numeric id found in UsmmTypeIdMap, e.g. "abc" fails
                // TryParse and an id missing from the map yields Unknown; in both cases the user's
                // current type is kept.
                if (int.TryParse(usr06.LicenseType, out var typeId))
                {
                    var licType = SapDefaults.UsmmTypeIdMap.GetValueOrDefault(typeId, SapLicenseType.Unknown);
                    if (licType != SapLicenseType.Unknown)
                        user.CurrentLicenseType = licType;
                }
            }
        }
        // All loaded users are written back, including those no record touched.
        await _userRepo.SaveUsersAsync(users);
        return records.Count;
    }

    public async Task<int> ImportDevAccessAsync(string filePath)
    {
        // Like ImportUsr06Async, this needs users stored first and only changes users whose name
        // matches a record, ignoring case.
        var records = await _devAccessParser.ParseAsync(filePath);
        var users = await _userRepo.GetAllAsync();
        foreach (var dev in records)
        {
            var user = users.FirstOrDefault(u => u.UserName.Equals(dev.UserName, StringComparison.OrdinalIgnoreCase));
            // A user holding a developer access record is marked for Professional unless already
            // Professional; the current type itself is not changed.
            if (user != null && user.CurrentLicenseType != SapLicenseType.Professional)
            {
                user.RecommendedLicenseType = SapLicenseType.Professional;
            }
        }
        await _userRepo.SaveUsersAsync(users);
        return records.Count;
    }

    public async Task<int> ImportAgr1251Async(string filePath)
    {
        var records = await _agr1251Parser.ParseAsync(filePath);
        // Only rows whose authorization object is S_TCODE (any case) and whose low value is not
        // blank become role-TCode pairs, with the low value taken as the TCode.
        var roleTCodes = records.Where(r => r.AuthObject.Equals("S_TCODE", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(r.ValueLow))
            .Select(r => new RoleTCode { RoleName = r.RoleName, TCode = r.ValueLow }).ToList();
        // Added to the existing pairs without clearing, as in ImportRoleTCodesAsync.
        await _tcodeRepo.SaveRoleTCodesAsync(roleTCodes);
        return roleTCodes.Count;
    }

    public async Task<int> ImportAgrDefineAsync(string filePath)
    {
        var records = await _agrDefineParser.ParseAsync(filePath);
        return records.Count;
    }

    public async Task<int> ImportEdidcAsync(string filePath)
    {
        var records = await _edidcParser.ParseAsync(filePath);
        // One entry per distinct message type, partner and direction; the description and risk use
        // the number of documents in that group.
        var entries = records.GroupBy(r => new { r.MessageType, r.PartnerNumber, r.Direction })
            .Select(g => new DigitalAccessEntry
            {
                AccessType = IndirectAccessType.IDoc,
                Description = $"IDoc {g.Key.MessageType} — " +
                    $"{(g.Key.Direction == "1" ? "Outbound" : "Inbound")} — {g.Count()} documents",
                SourceSystem = g.Key.PartnerNumber,
                EstimatedDocumentCount = g.Count(),
                RiskLevel = g.Count() > 100 ? RiskLevel.Medium : g.Count() > 10 ? RiskLevel.Low : RiskLevel.Safe
            }).ToList();
        // Entries are added without clearing; the digital access repository is cleared by the
        // RFCDES import, which ImportOrder runs first.
        if (entries.Count > 0) await _daRepo.SaveEntriesAsync(entries);
        // The count returned is of raw records, not of the grouped entries.
        return records.Count;
    }

    public async Task<int> ImportSt03nUsageAsync(string filePath)
    {
        var records = await _st03nParser.ParseAsync(filePath);
        // Each parsed row becomes one usage record carrying its execution count unchanged.
        var usages = records.Select(r => new UserTCodeUsage
        {
            UserName = r.UserName, TCode = r.TCode, ExecutionCount = r.ExecutionCount
        }).ToList();
        // Usages are added without clearing; ClearAllDataAsync clears the TCode repository before
        // a folder import.
        await _tcodeRepo.SaveUsagesAsync(usages);
        return records.Count;
    }

    // ─── Analysis ───

    public async Task<ComplianceAnalysis> RunAnalysisAsync()
    {
        // Users come fresh from the repository, and their role and usage lists are filled from
        // other repositories in the loop below.
        var users = await _userRepo.GetAllAsync();
        var settings = await _settingsRepo.GetAsync();
        var pricing = await _settingsRepo.GetPricingAsync();
        
        // Attach role assignments and usage to each user
        foreach (var user in users)
        {
            user.Roles.AddRange(await _roleRepo.GetUserRolesAsync(user.UserName));
            user.TCodeUsages.AddRange(await _tcodeRepo.GetUsagesByUserAsync(user.UserName));
        }

        var tcodeDefs = await _tcodeRepo.GetAllAsync();
        // The LAW measurement is the in-memory one and is null when no LAW file was imported in
        // this instance.
        var input = new AnalysisInput
        {
            Users = users,
            RoleTCodes = await _tcodeRepo.GetRoleTCodesAsync(),
            TCodeDefinitions = tcodeDefs,
            LawMeasurement = _currentLawMeasurement,
            Pricing = pricing,
            Settings = settings,
            RfcDestinations = await _daRepo.GetDestinationsAsync() ?? new List<RfcDestination>(),
        };

        var analysis = await _optimizationEngine.AnalyzeAsync(input);
        // Written back after the engine has run, since risk, audit and scenarios reload users and
        // need the recommended licence types.
        await _userRepo.SaveUsersAsync(users); // risk, audit and scenarios read the recommended licence types back

        // Generate digital access entries (those stored by an earlier run are not stored again)
        var stored = (await _daRepo.GetEntriesAsync()).Select(e => (e.SourceSystem, e.AccessType, e.Description)).ToHashSet();
        // The filter compares only against stored entries, so repeating RunAnalysisAsync does not
        // add the same entries again.
        var daEntries = _digitalAccessAnalyzer.Analyze(input.RfcDestinations, users)
            .Where(e => !stored.Contains((e.SourceSystem, e.AccessType, e.Description))).ToList();
        if (daEntries.Count > 0)
            await _daRepo.SaveEntriesAsync(daEntries);

        // Save recommendations
        await _recRepo.ClearAsync();
        await _recRepo.SaveAsync(analysis.Recommendations);

        // Stamped in UTC and saved with the settings loaded at the start of this run.
        settings.LastAnalysisDate = DateTime.UtcNow;
        await _settingsRepo.SaveAsync(settings);

        // Kept for GetLatestAnalysisAsync until DropKeptResults clears it.
        _latestAnalysis = analysis;
        return analysis;
    }

    // ─── Recommendations ───

    public async Task<List<UserRecommendation>> GetRecommendationsAsync()
        => await _recRepo.GetAllAsync();

    /// <summary>
    /// Filtering by rule is done by the repository.
    /// </summary>
    public async Task<List<UserRecommendation>> GetRecommendationsByRuleAsync(OptimizationRule rule)
        => await _recRepo.GetByRuleAsync(rule);

    // ─── Risk Assessment ───

    public async Task<List<UserRiskAssessment>> RunRiskAssessmentAsync()
    {
        // Users are reloaded and given roles and usage here, as the risk engine works from the
        // stored data rather than from RunAnalysisAsync's list.
        var users = await _userRepo.GetAllAsync();
        var pricing = await _settingsRepo.GetPricingAsync();
        // Recommendations come from the repository, so they reflect the last RunAnalysisAsync that
        // saved them.
        var recommendations = await _recRepo.GetAllAsync();

        foreach (var user in users)
        {
            user.Roles.AddRange(await _roleRepo.GetUserRolesAsync(user.UserName));
            user.TCodeUsages.AddRange(await _tcodeRepo.GetUsagesByUserAsync(user.UserName));
        }

        // The result replaces any earlier cached assessments.
        _cachedRiskAssessments = _riskEngine.AssessAll(users, pricing, recommendations);
        return _cachedRiskAssessments;
    }

    public async Task<UserRiskAssessment?> GetUserRiskAsync(string userName)
    {
        // The first request runs the full assessment; later requests read the cache until it is
        // dropped.
        if (_cachedRiskAssessments == null)
            await RunRiskAssessmentAsync();
        // Matching ignores case; a name without an assessment yields null.
        return _cachedRiskAssessments?.FirstOrDefault(a =>
            a.UserName.Equals(userName, StringComparison.OrdinalIgnoreCase));
    }

    // ─── Audit Simulation ───

    public async Task<AuditSimulationResult> RunAuditSimulationAsync()
    {
        // Ensures the cached risk assessments exist before they are passed to the simulator.
        if (_cachedRiskAssessments == null)
            await RunRiskAssessmentAsync();

        // These users are read without their roles and usage attached.
        var users = await _userRepo.GetAllAsync();
        var pricing = await _settingsRepo.GetPricingAsync();
        var settings = await _settingsRepo.GetAsync();
        var digitalAccess = await _daRepo.GetEntriesAsync();
        var engines = await _engineRepo.GetAllAsync();

        // The result is cached so GetCachedAuditSimulation and GeneratePdfReportAsync can reuse
        // it.
        _cachedAuditSimulation = _auditSimulator.Simulate(
            users, _cachedRiskAssessments, pricing, digitalAccess, engines, settings);
        return _cachedAuditSimulation;
    }

    /// <summary>
    /// Returns null until RunAuditSimulationAsync has run on this instance, or after the kept
    /// results were dropped.
    /// </summary>
    public AuditSimulationResult? GetCachedAuditSimulation() => _cachedAuditSimulation;

    // ─── Scenarios ───

    public async Task<ScenarioComparison> BuildScenariosAsync()
    {
        // Computes the risk assessments if they are not cached yet, so the null-forgiving use
        // below holds.
        if (_cachedRiskAssessments == null)
            await RunRiskAssessmentAsync();

        var users = await _userRepo.GetAllAsync();
        var pricing = await _settingsRepo.GetPricingAsync();

        // The result is cached for GetCachedScenarios and GeneratePdfReportAsync.
        _cachedScenarios = _scenarioBuilder.Build(users, _cachedRiskAssessments!, pricing);
        return _cachedScenarios;
    }

    /// <summary>
    /// Returns null until BuildScenariosAsync has run, or after the kept results were dropped.
    /// </summary>
    public ScenarioComparison? GetCachedScenarios() => _cachedScenarios;

    // ─── Data Access ───

    public async Task<List<SapUser>> GetUsersAsync() => await _userRepo.GetAllAsync();

    /// <summary>
    /// Returns null for an unknown name; otherwise fills roles, usage and recommendations from
    /// their repositories before returning.
    /// </summary>
    public async Task<SapUser?> GetUserAsync(string userName)
    {
        var user = await _userRepo.GetByUserNameAsync(userName);
        if (user == null) return null;
        user.Roles.AddRange(await _roleRepo.GetUserRolesAsync(userName));
        user.TCodeUsages.AddRange(await _tcodeRepo.GetUsagesByUserAsync(userName));
        user.Recommendations.AddRange(await _recRepo.GetByUserAsync(userName));
        return user;
    }

    public async Task<List<SapEngine>> GetEnginesAsync() => await _engineRepo.GetAllAsync();
    public async Task<List<DigitalAccessEntry>> GetDigitalAccessEntriesAsync()
        => await _daRepo.GetEntriesAsync();

    /// <summary>
    /// Answers from memory only, with no repository read; null before the first RunAnalysisAsync on
    /// this instance.
    /// </summary>
    public Task<ComplianceAnalysis?> GetLatestAnalysisAsync()
        => Task.FromResult(_latestAnalysis);

    public async Task<AppSettings> GetSettingsAsync() => await _settingsRepo.GetAsync();
    public async Task SaveSettingsAsync(AppSettings settings)
    {
        await _settingsRepo.SaveAsync(settings);
        // Kept results depend on settings, so they are dropped and the next request computes them
        // with the new values.
        DropKeptResults();
    }
    public async Task<List<LicensePricing>> GetPricingAsync() => await _settingsRepo.GetPricingAsync();
    public async Task SavePricingAsync(List<LicensePricing> pricing)
    {
        await _settingsRepo.SavePricingAsync(pricing);
        // Pricing feeds risk, audit and scenarios, so the kept results are dropped here too.
        DropKeptResults();
    }

    // ─── Report Generation ───

    /// <summary>
    /// Generates a full PDF report.
    /// Always runs the analysis first; reuses cached risk, audit and scenario results if present.
    /// Uses a logo from the app directory or its wwwroot folder if available.
    /// </summary>
    public async Task<byte[]> GeneratePdfReportAsync()
    {
        // Run analysis
        var analysis = await RunAnalysisAsync();
        // Reloaded after the analysis so the users carry the recommended licence types it saved.
        var users = await _userRepo.GetAllAsync();
        var settings = await _settingsRepo.GetAsync();
        var pricing = await _settingsRepo.GetPricingAsync();

        // Attach role assignments and usage (same as RunAnalysisAsync)
        foreach (var user in users)
        {
            user.Roles.AddRange(await _roleRepo.GetUserRolesAsync(user.UserName));
            user.TCodeUsages.AddRange(await _tcodeRepo.GetUsagesByUserAsync(user.UserName));
        }

        var recommendations = await _recRepo.GetAllAsync();
        // Cached results are used when present; otherwise each is computed here for this report
        // without being stored in the cache fields.
        var riskAssessments = _cachedRiskAssessments
            ?? _riskEngine.AssessAll(users, pricing, recommendations);
        var digitalAccess = await _daRepo.GetEntriesAsync();
        var engines = await _engineRepo.GetAllAsync();
        var auditSim = _cachedAuditSimulation
            ?? _auditSimulator.Simulate(users, riskAssessments, pricing, digitalAccess, engines, settings);
        // Scenarios reuse the risk assessments chosen just above, whether cached or freshly
        // computed.
        var scenarios = _cachedScenarios ?? _scenarioBuilder.Build(users, riskAssessments, pricing);

        // Load logo from app directory
        byte[]? logoBytes = null;
        // Candidates are checked in order and the first existing file is used; when none exists
        // the report gets a null logo.
        var appDir = AppContext.BaseDirectory;
        // Search multiple possible locations
        var logoCandidates = new[]
        {
            Path.Combine(appDir, "sapguard_logo.png"),
            Path.Combine(appDir, "SAPGuard.png"),
            Path.Combine(appDir, "wwwroot", "SAPGuard.png"),
            Path.Combine(appDir, "wwwroot", "sapguard_logo.png"),
        };
        foreach (var candidate in logoCandidates)
        {
            if (File.Exists(candidate))
            {
                logoBytes = await File.ReadAllBytesAsync(candidate);
                break;
            }
        }

        // Everything the PDF generator needs is passed in one object, including the optional logo
        // bytes.
        var reportData = new FullReportData
        {
            Settings = settings,
            Analysis = analysis,
            Users = users,
            AuditSimulation = auditSim,
            Scenarios = scenarios,
            RiskAssessments = riskAssessments,
            DigitalAccessEntries = digitalAccess,
            Engines = engines,
            LogoBytes = logoBytes
        };

        return await _pdfGenerator.GenerateFullReportAsync(reportData);
    }

    /// <summary>Generates an Excel report with all analysis data.</summary>
    public async Task<byte[]> GenerateExcelReportAsync()
    {
        // Runs a fresh analysis so the recommended types in the users read next are current.
        var analysis = await RunAnalysisAsync();
        var users = await _userRepo.GetAllAsync();
        var settings = await _settingsRepo.GetAsync();
        return await _excelGenerator.GenerateDetailedReportAsync(analysis, users, settings);
    }

    // ─── Import Management ───

    /// <summary>Clears all loaded data so fresh exports can be imported.</summary>
    public async Task ClearAllDataAsync()
    {
        // Settings and pricing are left untouched; only imported and derived data is removed.
        await _userRepo.ClearAsync();
        await _roleRepo.ClearAsync();
        await _tcodeRepo.ClearAsync();
        await _recRepo.ClearAsync();
        await _engineRepo.ClearAsync();
        await _daRepo.ClearAsync();
        // Forgetting the measurement makes RunAnalysisAsync pass no LAW data and
        // GetImportStatusAsync report no LAW file.
        _currentLawMeasurement = null;
        DropKeptResults();
    }

    /// <summary>Forgets the kept analysis, risk, audit and scenario results, so the next request works them out again.</summary>
    private void DropKeptResults()
    {
        // All four kept results are cleared together so no result outlives the data or settings it
        // came from.
        _cachedRiskAssessments = null;
        _cachedAuditSimulation = null;
        _cachedScenarios = null;
        _latestAnalysis = null;
    }

    /// <summary>Returns a summary of what data has been loaded.</summary>
    public async Task<DataImportStatus> GetImportStatusAsync()
    {
        // Only the user count comes from storage; the LAW flag reflects this instance's memory, so
        // it is false in a new instance even if engines are stored.
        return new DataImportStatus
        {
            UserCount = await _userRepo.GetCountAsync(),
            HasLawFile = _currentLawMeasurement != null
        };
    }

    /// <summary>Infer SAP module from TCode prefix.</summary>
    private static SapModule InferModule(string tCode)
    {
        // Blank or null codes map straight to Unknown.
        if (string.IsNullOrWhiteSpace(tCode)) return SapModule.Unknown;
        // Prefixes are compared on the upper-cased code, so "me21n" matches like "ME21N".
        var tc = tCode.ToUpperInvariant();

        // FI
        if (tc.StartsWith("FB") || tc.StartsWith("FK") || tc.StartsWith("FS") || tc.StartsWith("F-"))
            return SapModule.FI;
        // CO
        if (tc.StartsWith("KS") || tc.StartsWith("KP"))
            return SapModule.CO;
        // MM
        if (tc.StartsWith("ME") || tc.StartsWith("MB") || tc.StartsWith("MI") || tc.StartsWith("MM"))
            return SapModule.MM;
        // SD
        if (tc.StartsWith("VA") || tc.StartsWith("VL") || tc.StartsWith("VF"))
            return SapModule.SD;
        // PP
        if (tc.StartsWith("CO") || tc.StartsWith("MD") || tc.StartsWith("CR"))
            return SapModule.PP;
        // PM
        if (tc.StartsWith("IW") || tc.StartsWith("IA"))
            return SapModule.PM;
        // QM
        if (tc.StartsWith("QA") || tc.StartsWith("QM"))
            return SapModule.QM;
        // HCM
        if (tc.StartsWith("PA") || tc.StartsWith("PT") || tc.StartsWith("CAT"))
            return SapModule.HR;
        // BASIS/Admin
        if (tc.StartsWith("SM") || tc.StartsWith("ST") || tc.StartsWith("SU") || tc.StartsWith("PFCG"))
            return SapModule.BC;
        // ABAP Dev
        if (tc.StartsWith("SE")) return SapModule.ABAP;
        // WM
        if (tc.StartsWith("LT") || tc.StartsWith("LS")) return SapModule.WM;
        // PS
        if (tc.StartsWith("CJ") || tc.StartsWith("CN")) return SapModule.PS;

        // Codes matching no prefix, e.g. "ZREPORT", end here.
        return SapModule.Unknown;
    }

    /// <summary>Auto-imports all files from a folder with smart file detection.</summary>
    public async Task<Dictionary<string, int>> AutoImportFolderAsync(string folderPath)
    {
        // Maps each detected type, plus "LAW", to the number of records it imported; types that
        // fail or import nothing are absent.
        var results = new Dictionary<string, int>();
        var csvFiles = Directory.GetFiles(folderPath, "*.csv", SearchOption.TopDirectoryOnly);
        // A .txt file counts as a LAW file only if its first line contains "USMM"; these files are
        // read before the data is cleared.
        var lawFiles = Directory.GetFiles(folderPath, "*.law", SearchOption.TopDirectoryOnly)
            .Concat(Directory.GetFiles(folderPath, "*.txt", SearchOption.TopDirectoryOnly)
                .Where(f => File.ReadLines(f).FirstOrDefault()?.Contains("USMM") == true))
            .ToArray();

        // Clear before import to avoid duplicates
        await ClearAllDataAsync();

        var typedFiles = new List<(string File, string? Type)>();
        foreach (var file in csvFiles)
        {
            // Files whose header cannot be read are dropped; files of unknown type are kept with a
            // null type and skipped later.
            try { typedFiles.Add((file, await DetectFileTypeAsync(file))); }
            catch { /* Skip files that cannot be read */ }
        }

        // Sorting by position in ImportOrder runs clearing imports before those that add or
        // update; a null type has index -1 and sorts first. The sort is stable, so a later file of
        // a clearing type replaces an earlier one of the same type.
        foreach (var (file, fileType) in typedFiles.OrderBy(f => Array.IndexOf(ImportOrder, f.Type)))
        {
            try
            {
                // Files with no detected type produce no entry in the results.
                if (string.IsNullOrEmpty(fileType)) continue;

                var count = fileType switch
                {
                    "USR02" => await ImportUsersAsync(file),
                    "USR21" => await ImportUsr21Async(file),
                    "USR06" => await ImportUsr06Async(file),
                    "DEVACCESS" => await ImportDevAccessAsync(file),
                    "AGR_USERS" => await ImportRolesAsync(file),
                    "AGR_1251" => await ImportAgr1251Async(file),
                    "AGR_TCODES" => await ImportRoleTCodesAsync(file),
                    "AGR_DEFINE" => await ImportAgrDefineAsync(file),
                    "ST03N" => await ImportSt03nUsageAsync(file),
                    "TSTC" => await ImportTCodeMasterAsync(file),
                    "RFCDES" => await ImportRfcDestinationsAsync(file),
                    "EDIDC" => await ImportEdidcAsync(file),
                    _ => 0
                };
                // Zero counts are not recorded.
                if (count > 0) results[fileType] = count;
            }
            catch { /* Skip files that fail — some exports are optional */ }
        }

        // Only the first LAW file found is imported; its TotalUsers becomes the "LAW" result.
        foreach (var file in lawFiles.Take(1))
        {
            try
            {
                var m = await ImportLawFileAsync(file);
                results["LAW"] = m.TotalUsers;
            }
            catch { }
        }

        return results;
    }

    /// <summary>
    /// Detects what SAP table a CSV file contains based on its headers.
    /// </summary>
    private static async Task<string?> DetectFileTypeAsync(string filePath)
    {
        // Only the first line is read; the type is decided from its column names alone.
        using var reader = new StreamReader(filePath);
        var header = await reader.ReadLineAsync();
        if (string.IsNullOrWhiteSpace(header)) return null;

        // Quotes are removed and the line is split on comma, semicolon or tab, so
        // "\"BNAME\";\"USTYP\"" yields BNAME and USTYP.
        var hCols = header.ToUpperInvariant().Replace("\"", "")
            .Split(new[] { ',', ';', '\t' }, StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // ORDER MATTERS — check more specific signatures first

        // Tier 1: specific signatures (DEVACCESS, EDIDC, AGR_1251, AGR_DEFINE, RFCDES)
        if (hCols.Contains("DEVKEY") || (hCols.Contains("UNAME") && hCols.Contains("ACCESSKEY"))) return "DEVACCESS";
        // These pairs of columns identify their tables without overlap with the broader checks
        // that follow.
        if (hCols.Contains("DOCNUM") && hCols.Contains("MESTYP")) return "EDIDC";
        if (hCols.Contains("OBJECT") && hCols.Contains("FIELD") && hCols.Contains("LOW")) return "AGR_1251";
        if (hCols.Contains("PARENT_AGR") || hCols.Contains("AGR_TYPE")) return "AGR_DEFINE";
        if (hCols.Contains("RFCDEST")) return "RFCDES";

        // Tier 2: ST03N (COUNTER, STEPS) — before USR06 to avoid misclassification
        if ((hCols.Contains("COUNTER") || hCols.Contains("STEPS") || hCols.Contains("COUNT")) &&
            (hCols.Contains("USER") || hCols.Contains("BNAME") || hCols.Contains("ACCOUNT"))) return "ST03N";

        // Tier 3: USR06 (LIC_TYPE is the key marker)
        if (hCols.Contains("LIC_TYPE")) return "USR06";

        // Tier 4: USR21
        if (hCols.Contains("PERSNUMBER")) return "USR21";

        // Tier 5: AGR_TCODES vs AGR_USERS vs TSTC
        if (hCols.Contains("AGR_NAME") && hCols.Contains("TCODE") && !hCols.Contains("OBJECT")) return "AGR_TCODES";
        // A header with AGR_NAME and UNAME but no TCODE, e.g. "AGR_NAME,UNAME,FROM_DAT", is
        // AGR_USERS.
        if (hCols.Contains("AGR_NAME") && hCols.Contains("UNAME")) return "AGR_USERS";
        // TCODE alone is not enough; one of TTEXT, PGMNA or DESSION must also be present.
        if (hCols.Contains("TCODE") && (hCols.Contains("TTEXT") || hCols.Contains("PGMNA") || hCols.Contains("DESSION"))) return "TSTC";

        // Tier 6: generic USR02
        if (hCols.Contains("BNAME") && hCols.Contains("USTYP")) return "USR02";

        // Headers matching no rule give null, and AutoImportFolderAsync skips such files.
        return null;
    }
}
