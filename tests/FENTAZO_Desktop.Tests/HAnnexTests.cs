/*
 * Exercises the H annex worksheet: validation of shareholder participation and of per-section row
 * limits, approval into a run whose payload is hashed with SHA-256, and reuse of the approved run
 * by the IR-2 draft. Worksheets are built from small helpers, and issues are read back by
 * severity. Approval is refused while blocking issues remain or while warnings have no reviewer.
 */
using System.Security.Cryptography;
using System.Text;
using FENTAZO_Desktop.Fiscal;
using Xunit;

public class HAnnexTests
{
    /// <summary>
    /// Builds a complete row for a person with a cédula. A null participation leaves the row
    /// incomplete, as the first test shows.
    /// </summary>
    private static HAnnexEntry Person(string section, string id, decimal? participation) => new HAnnexEntry
    {
        Section = section, DocumentType = "CED", DocumentId = id, Name = "Socio " + id,
        Nationality = "DO", Address = "Santo Domingo", Participation = participation
    };

    /// <summary>
    /// Contact data is always the same, so each test varies only the entries.
    /// </summary>
    private static HAnnexData Worksheet(params HAnnexEntry[] entries)
    {
        var data = new HAnnexData { Phone1 = "809-555-0101", Email = "fiscal@empresa.example", Street = "Av. Churchill" };
        data.Entries.AddRange(entries);
        return data;
    }

    private static string[] Codes(HAnnexReport report, A1IssueSeverity severity)
        => report.Issues.Where(i => i.Severity == severity).Select(i => i.Code).ToArray();

    [Fact]
    public void Validation_sums_shareholder_participation_and_enforces_section_limits()
    {
        // Section B totals 60 + 50 = 110, which is blocking and stops approval.
        var over = HAnnexService.Validate(Worksheet(Person("B", "00100000009", 60m), Person("B", "00200000008", 50m),
            Person("C", "00100000009", 60m)), 2025, "101000001");
        Assert.Contains("H_SHAREHOLDERS_OVER_100", Codes(over, A1IssueSeverity.Blocking));
        Assert.False(over.CanApprove);

        // 60 + 30 + (none) = 90: only a warning.
        var under = HAnnexService.Validate(Worksheet(Person("B", "00100000009", 60m), Person("B", "00200000008", 30m),
            Person("B", "00300000007", null), Person("C", "00100000009", 60m)), 2025, "101000001");
        Assert.Contains("H_SHAREHOLDERS_UNDER_100", Codes(under, A1IssueSeverity.Warning));
        // The B row with no participation blocks on its own, even though the sum only warns.
        Assert.Contains("H_ROW_INCOMPLETE", Codes(under, A1IssueSeverity.Blocking));

        var atLimit = Worksheet(Person("C", "00100000009", 100m));
        // Exactly Limit("E") rows are accepted. The one added next must raise a single issue that
        // points at box E.
        for (int i = 0; i < HAnnexSections.Limit("E"); i++) atLimit.Entries.Add(new HAnnexEntry { Section = "E", Name = "Actividad " + i });
        Assert.DoesNotContain("H_ROWS_EXCEEDED", Codes(HAnnexService.Validate(atLimit, 2025, "101000001"), A1IssueSeverity.Blocking));
        atLimit.Entries.Add(new HAnnexEntry { Section = "E", Name = "Una de más" });
        var exceeded = HAnnexService.Validate(atLimit, 2025, "101000001");
        Assert.Single(exceeded.Issues, i => i.Code == "H_ROWS_EXCEEDED" && i.BoxCode == "E");
    }

    [Fact]
    public void Approval_saves_a_run_whose_payload_hash_is_its_sha256_and_reaches_the_IR2_draft()
    {
        var db = TestDb.Create();
        var store = HAnnexService.OpenStore(db);
        // The D row writes the same cédula with dashes, so the beneficiary count below is 1 only
        // if IDs are compared without them.
        var data = Worksheet(Person("B", "00100000009", 100m), Person("C", "00100000009", 100m), Person("D", "001-0000000-9", null));

        // The last argument is not null, which lets a run with warnings be approved. The refusal
        // test passes null here and is refused.
        var run = HAnnexService.Approve(store, data, 2025, "tester", "tester");

        Assert.Matches("^[0-9a-f]{64}$", run.PayloadHash);
        // The hash is lower-case hex of SHA-256 over the UTF-8 bytes of PayloadJson, so it can be
        // recomputed from the stored JSON alone.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(run.PayloadJson))).ToLowerInvariant(), run.PayloadHash);
        Assert.True(run.IsApproved);
        var approved = HAnnexService.LoadApproved(store, 2025, out A1RunInfo loaded);
        Assert.Equal(run.Revision, loaded.Revision);
        Assert.Equal(1, HAnnexService.BeneficiaryCount(approved)); // the same person in C and D
        Assert.Empty(HAnnexService.VerifyRun(loaded));
        // Month 0 asks for the annual IR-2. Its H0 line counts beneficiaries from the approved run
        // and names that run's revision.
        var h0 = FiscalDeclarationService.Generate(db, string.Empty, 0, 2025, FiscalFormCodes.IR2).Find("H", "H0");
        Assert.Equal(("OK", 1), (h0.LineStatus, h0.Count));
        Assert.EndsWith("revisión " + run.Revision, h0.Formula);

        // Changing the payload without re-hashing must be reported as a SHA-256 mismatch.
        loaded.PayloadJson = loaded.PayloadJson.Replace("Santo Domingo", "Santiago");
        Assert.Contains(HAnnexService.VerifyRun(loaded), p => p.Contains("SHA-256"));
    }

    [Fact]
    public void Approval_refuses_blocking_issues_and_unreviewed_warnings()
    {
        var store = HAnnexService.OpenStore(TestDb.Create(), "EMPRESA");
        var blocked = Worksheet(Person("B", "00100000009", 70m), Person("B", "00200000008", 70m), Person("C", "00100000009", 70m));
        Assert.Throws<InvalidOperationException>(() => HAnnexService.Approve(store, blocked, 2025, "tester", "tester"));

        var warned = Worksheet(Person("B", "00100000009", 90m), Person("C", "00100000009", 90m));
        // 90 in section B only warns, yet approval with a null last argument still throws. Neither
        // refusal leaves an approved run.
        Assert.Throws<InvalidOperationException>(() => HAnnexService.Approve(store, warned, 2025, "tester", null));
        Assert.Null(HAnnexService.LoadApproved(store, 2025, out _));
    }
}
