using System.Text.RegularExpressions;

namespace DataEngineer.Core;

/// <summary>Seçilen metni ayarlardaki doğrulama kurallarından (AppSettings.Rules) uygun olanla sınar.</summary>
public static class ValidationEngine
{
    /// <summary>
    /// The rule is picked by the text's shape: an IBAN, a date, a 10-11 digit tax number, an
    /// amount, and otherwise an invoice number.
    /// </summary>
    public static ValidationRule GuessRule(string text)
    {
        var t = (text ?? "").Trim();
        var compact = Regex.Replace(t, @"\s", "");
        string kind =
            Regex.IsMatch(compact, @"^[A-Za-z]{2}\d{2}") ? "iban"
            : Regex.IsMatch(t, @"\d{1,2}[./-]\d{1,2}[./-]\d{2,4}") ? "date"
            : Regex.IsMatch(compact, @"^\d{9,12}$") ? "tax"
            : Regex.IsMatch(t, @"^-?[\d.,\s]+$") ? "amount"
            : "invoice";
        var rules = SettingsService.Current.Rules;
        return rules.FirstOrDefault(r => r.Kind == kind)
            ?? AppSettings.DefaultRules().First(r => r.Kind == kind);
    }

    public static (bool Ok, string Detail) Validate(string text, ValidationRule rule)
    {
        var t = (text ?? "").Trim();
        // IBANs are written in groups of four; the rule checks the compact form.
        if (rule.Kind == "iban") t = Regex.Replace(t, @"\s", "").ToUpperInvariant();
        bool ok = t.Length > 0 && Regex.IsMatch(t, rule.Pattern);
        return ok ? (true, rule.Name + ": OK") : (false, rule.Name + ": " + rule.Message);
    }
}
