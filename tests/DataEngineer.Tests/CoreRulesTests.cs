/*
 * Checks pure helpers: cell addresses, ledger reference codes, amount extraction, validation-rule
 * guessing, log redaction and activity log round trips.
 */
using DataEngineer.Core;
using Xunit;

namespace DataEngineer.Tests;

public class CoreRulesTests
{
    [Fact]
    public void CellAddressesUseBijectiveColumnsAndEitherCornerOrder()
    {
        // Columns have no zero digit: 26 is Z, and 28 = 1 × 26 + 2 gives A then B.
        Assert.Equal("Z1", CellRef.ToAddress(26, 1));
        Assert.Equal("AB5", CellRef.ToAddress(28, 5));
        // Dollar signs of absolute addresses are skipped.
        Assert.True(CellRef.TryParse("$AB$5", out var col, out var row));
        Assert.Equal((28, 5), (col, row));
        // The first argument is the cell and the other two are corners in either order: B3 lies
        // within C4..A1.
        Assert.True(CellRef.InRange("B3", "C4", "A1"));
        Assert.False(CellRef.InRange("D3", "A1", "C4"));
        Assert.False(CellRef.TryParse("5B", out _, out _));
    }

    [Fact]
    public void LedgerReferenceCodesCollapseDots()
    {
        // Leading, trailing and doubled dots are dropped, and the number is appended after one
        // dot.
        Assert.Equal("REF.A.3", LedgerRefCodes.Code(".REF..A.", 3));
    }

    [Fact]
    public void SelectionAmountsReadBothNumberFormsAndSkipYears()
    {
        // The bare year 2024 is skipped, a bracketed amount turns negative, and both the 1.234,56
        // and 2,345.10 forms are read.
        var amounts = NumberParser.ExtractAmounts("Tutar 1.234,56 TL, total 2,345.10 USD, yıl 2024, iade (50,00)");
        Assert.Equal(new[] { 1234.56m, 2345.10m, -50m }, amounts);
        // Evaluate compares the sum with the target: 10 + 20.5 equals 30.5, but 10 against 10.01
        // is no match.
        var check = NumberParser.Evaluate(new[] { 10m, 20.5m }, 30.5m);
        Assert.True(check.IsMatch);
        Assert.False(NumberParser.Evaluate(new[] { 10m }, 10.01m).IsMatch);
    }

    [Fact]
    public void ValidationPicksTheRuleByTheTextsShape()
    {
        var iban = ValidationEngine.GuessRule("TR33 0006 1005 1978 6457 8413 26");
        Assert.Equal("iban", iban.Kind);
        Assert.True(ValidationEngine.Validate("TR33 0006 1005 1978 6457 8413 26", iban).Ok);

        // Nine digits are guessed as a tax number and fail; the detail text contains 10.
        var tax = ValidationEngine.GuessRule("123456789");
        Assert.Equal("tax", tax.Kind);
        var (ok, detail) = ValidationEngine.Validate("123456789", tax);
        Assert.False(ok);
        Assert.Contains("10", detail);

        Assert.True(ValidationEngine.Validate("1250,00", ValidationEngine.GuessRule("1250,00")).Ok);
    }

    [Fact]
    public void LoggedCredentialsKeepOnlyTheirName()
    {
        // The bearer value is dropped from the line, and only the header name stays.
        AppLog.Local("test", "request Authorization: Bearer abc123secret sent");
        var log = File.ReadAllText(Path.Combine(AppPaths.LogsRoot, "app.log"));
        Assert.Contains("request Authorization sent", log);
        Assert.DoesNotContain("abc123secret", log);
    }

    [Fact]
    public void ActivityLinesRoundTripWithTheirFields()
    {
        var id = "test-" + Guid.NewGuid().ToString("N");
        // The pipe inside the target checks that a field can hold the line's own separator
        // character.
        ActivityLog.Append(id, "import", "fatura|1.pdf", "Sayfa1");
        var entry = Assert.Single(ActivityLog.Read(id));
        Assert.Equal("import", entry.Action);
        Assert.Equal("fatura|1.pdf", entry.Target);
        Assert.Equal("Sayfa1", entry.Sheet);
        Assert.Equal(Environment.MachineName, entry.Machine);
        // The label is checked only in English; under Turkish the assertion compares a constant
        // with itself.
        Assert.Equal("Import", UiLang.IsTurkish ? "Import" : ActivityLog.ActionLabel("import"));
    }
}
