/*
 * Feeds small in-memory SAP table exports to each parser and checks the records returned,
 * comparing several fields at once as tuples. The inputs mix semicolon, comma and tab separators,
 * quoted fields, blank lines, rows missing their key, header aliases and the pipe-separated USMM
 * LAW format.
 */
using System.Text;
using SAPGuard.Core.Constants;
using SAPGuard.Core.Enums;
using SAPGuard.Infrastructure.Parsers;

namespace SAPGuard.Tests;

public class ParserTests
{
    /// <summary>
    /// Encoding.UTF8.GetBytes adds no byte order mark, so the header text is the stream's first
    /// bytes.
    /// </summary>
    private static MemoryStream Csv(string text) => new(Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task Usr21_ReadsPersonAddressAndQuotedName()
    {
        var rows = await new Usr21CsvParser().ParseAsync(Csv(
            "MANDT;BNAME;PERSNUMBER;ADDRNUMBER;NAME_TEXT;SMTP_ADDR\n100;JDOE;P01;A01;\"Doe, John\";jdoe@example.com\n"));
        var r = Assert.Single(rows);
        Assert.Equal(("JDOE", "P01", "A01", "Doe, John", "jdoe@example.com"),
            (r.UserName, r.PersonNumber, r.AddressNumber, r.NameText, r.Email));
    }

    [Fact]
    public async Task SemicolonExports_KeepAnUnquotedCommaInItsField()
    {
        // With semicolons as separator, the unquoted commas in the USR21 name and the RFC
        // description must stay inside their fields.
        var usr21 = await new Usr21CsvParser().ParseAsync(Csv("BNAME;NAME_TEXT;SMTP_ADDR\nJROE;Roe, Jane;jroe@example.com\n"));
        var rfc = await new RfcDesCsvParser().ParseAsync(Csv("RFCDEST;RFCTYPE;RFCDOC;RFCOPTIONS\nSFDC;3;Salesforce CRM, sync;sfdc.example.com\n"));
        Assert.Equal(("Roe, Jane", "jroe@example.com"), (usr21[0].NameText, usr21[0].Email));
        Assert.Equal(("Salesforce CRM, sync", "sfdc.example.com"), (rfc[0].Description, rfc[0].TargetHost));
    }

    [Fact]
    public async Task Usr02_ReadsEachLockFlag()
    {
        // Row by row: 0 gives Unlocked, 32 and 64 LockedByAdmin, 128 LockedByFailedLogon and 192
        // LockedByBoth.
        var rows = await new Usr02CsvParser().ParseAsync(Csv("BNAME,UFLAG\nA,0\nB,32\nC,64\nD,128\nE,192\n"));
        Assert.Equal([UserLockStatus.Unlocked, UserLockStatus.LockedByAdmin, UserLockStatus.LockedByAdmin,
            UserLockStatus.LockedByFailedLogon, UserLockStatus.LockedByBoth], rows.Select(r => r.LockStatus));
    }

    [Fact]
    public async Task Usr06_ReadsUsmmLicenceTypeId()
    {
        // Tab-separated; the blank line and the last row, whose BNAME is empty, must both be
        // skipped, and JDOE loses its quotes.
        var rows = await new Usr06CsvParser().ParseAsync(Csv(
            "MANDT\tBNAME\tLIC_TYPE\tSURCHARGE\tVONDAT\tBISDAT\n100\t\"JDOE\"\t53\tX\t20240101\t99991231\n\n100\t\t52\t\t\t\n"));
        var r = Assert.Single(rows);
        Assert.Equal(("JDOE", "53", "X", "20240101", "99991231"), (r.UserName, r.LicenseType, r.SurchargeKey, r.ValidFrom, r.ValidTo));
        // LicenseType stays the raw id "53"; SapDefaults.UsmmTypeIdMap turns it into
        // LimitedProfessional.
        Assert.Equal(SapLicenseType.LimitedProfessional, SapDefaults.UsmmTypeIdMap[int.Parse(r.LicenseType)]);
    }

    [Fact]
    public async Task DevAccess_ReadsEitherHeaderForm()
    {
        // One file uses UNAME/ACCESSKEY with semicolons, the other BNAME/DEVKEY with commas; keys
        // stay text, so "0987" keeps its leading zero.
        var byAccessKey = await new DevAccessCsvParser().ParseAsync(Csv("UNAME;ACCESSKEY\n\"DEV1\";12345678901234567890\n"));
        var byDevKey = await new DevAccessCsvParser().ParseAsync(Csv("BNAME,DEVKEY\nDEV2,\"0987\"\n"));
        Assert.Equal(("DEV1", "12345678901234567890"), (byAccessKey[0].UserName, byAccessKey[0].DevKey));
        Assert.Equal(("DEV2", "0987"), (byDevKey[0].UserName, byDevKey[0].DevKey));
    }

    [Fact]
    public async Task Agr1251_ReadsAuthorizationValues()
    {
        var rows = await new Agr1251CsvParser().ParseAsync(Csv(
            "MANDT;AGR_NAME;OBJECT;FIELD;LOW;HIGH\n100;Z_FI;S_TCODE;TCD;FB03;\n100;\"Z_FI\";F_BKPF_BUK;BUKRS;1000;2000\n"));
        Assert.Equal(2, rows.Count);
        Assert.Equal(("Z_FI", "S_TCODE", "TCD", "FB03"), (rows[0].RoleName, rows[0].AuthObject, rows[0].Field, rows[0].ValueLow));
        Assert.Equal(("1000", "2000"), (rows[1].ValueLow, rows[1].ValueHigh));
    }

    [Fact]
    public async Task AgrDefine_ReadsParentAndType()
    {
        var rows = await new AgrDefineCsvParser().ParseAsync(Csv(
            "MANDT;AGR_NAME;PARENT_AGR;AGR_TYPE;TEXT\n100;Z_FI_1000;Z_FI;D;\"Finance; company 1000\"\n"));
        var r = Assert.Single(rows);
        Assert.Equal(("Z_FI_1000", "Z_FI", "D", "Finance; company 1000"), (r.RoleName, r.ParentRole, r.RoleType, r.Description));
    }

    [Fact]
    public async Task Edidc_TakesReceiverForOutboundAndSenderForInbound()
    {
        // DIRECT 1 (outbound) expects receiver CUST01/KU as partner, DIRECT 2 (inbound) the sender
        // VEND01/LI; "03" and "0002" keep their leading zeros.
        var rows = await new EdidcCsvParser().ParseAsync(Csv(
            "DOCNUM;MESTYP;IDOCTP;DIRECT;RCVPRN;RCVPRT;SNDPRN;SNDPRT;STATUS;CREDAT;CRETIM\n" +
            "0001;ORDERS;ORDERS05;1;CUST01;KU;SAPPRD;LS;03;20261201;101500\n" +
            "\"0002\";INVOIC;INVOIC02;2;SAPPRD;LS;VEND01;LI;53;20261202;090000\n"));
        Assert.Equal(("ORDERS", "CUST01", "KU", "03"), (rows[0].MessageType, rows[0].PartnerNumber, rows[0].PartnerType, rows[0].Status));
        Assert.Equal(("0002", "VEND01", "LI", "2"), (rows[1].DocNum, rows[1].PartnerNumber, rows[1].PartnerType, rows[1].Direction));
    }

    [Fact]
    public async Task St03n_ReadsCountsUnderAnyHeaderName()
    {
        var rows = await new St03nUsageCsvParser().ParseAsync(Csv(
            "ACCOUNT;TCODE;PERIOD;COUNTER;RESPTI\nJDOE;FB03;202611;\"1,250\";340\nJDOE;;202611;5;1\n"));
        var r = Assert.Single(rows);
        Assert.Equal(("JDOE", "FB03", "202611", 1250, 340), (r.UserName, r.TCode, r.Period, r.ExecutionCount, r.ResponseTime));
        // Tab-separated columns headed USER, ENTRY_ID and STEPS fill the same three fields.
        var steps = await new St03nUsageCsvParser().ParseAsync(Csv("USER\tENTRY_ID\tSTEPS\nAB\tME23N\t7\n"));
        Assert.Equal(("AB", "ME23N", 7), (steps[0].UserName, steps[0].TCode, steps[0].ExecutionCount));
    }

    [Fact]
    public async Task HeaderOnlyFiles_GiveNoRecords()
    {
        // A header alone and a wholly empty stream both give an empty list, not an error.
        Assert.Empty(await new Usr21CsvParser().ParseAsync(Csv("BNAME;PERSNUMBER\n")));
        Assert.Empty(await new Usr21CsvParser().ParseAsync(Csv("")));
    }

    [Fact]
    public async Task LawFile_CountsUsersPerUsmmTypeAndRatesEngines()
    {
        var law = await new LawFileParser().ParseAsync(Csv(string.Join('\n',
            "# USMM LAW export", "HD|PRD|20261130", "SI|PRD|Production ERP",
            "US|52|12", "US|53|30", "US|99|4",
            "EN|E1|Compliant engine|Users|100|100",
            "EN|E2|Over engine|Users|100|120",
            "EN|E3|Unused engine|Users|100|0",
            "EN|E4|Error engine|Users|100|150",
            "EN|E5|Under engine|Users|100|65")));
        Assert.Equal(("PRD", "Production ERP", new DateTime(2026, 11, 30)), (law.SystemId, law.SystemDescription, law.MeasurementDate));
        Assert.Equal(12, law.UserCountsByType[SapLicenseType.Professional]);
        Assert.Equal(30, law.UserCountsByType[SapLicenseType.LimitedProfessional]);
        // 42 is 12 + 30; the 4 users under id 99 are left out of the total.
        Assert.Equal(42, law.TotalUsers);
        // All five engines are licensed 100: measured 100, 120, 0, 150 and 65 give these statuses
        // in turn, and only the 0 and 150 ones are flagged suspicious.
        Assert.Equal(
            [EngineComplianceStatus.Compliant, EngineComplianceStatus.OverConsumed, EngineComplianceStatus.Unused,
             EngineComplianceStatus.MeasurementError, EngineComplianceStatus.UnderUtilized],
            law.Engines.Select(e => e.ComplianceStatus));
        Assert.Equal([false, false, true, true, false], law.Engines.Select(e => e.IsSuspicious));
    }
}
