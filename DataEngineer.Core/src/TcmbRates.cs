using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;

namespace DataEngineer.Core;

/// <summary>TCMB günlük döviz kurları.</summary>
/// <remarks>
/// Reads the bank's daily file <c>&lt;base&gt;/YYYYMM/DDMMYYYY.xml</c>. The base address is the
/// bank's unless the DE_TCMB_BASE_URL environment variable names another one (read on every call).
/// Files, and days that have none, are kept for the process, keyed by their full address.
/// </remarks>
public static class TcmbRates
{
    private const string DefaultBase = "https://www.tcmb.gov.tr/kurlar";
    /// <summary>
    /// No file is published on weekends and holidays; a bayram stretched over nine days plus the
    /// weekend around it is the longest gap, so at most ten earlier days are tried.
    /// </summary>
    private const int MaxStepBack = 10;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly object Gate = new();
    /// <summary>A null value means the server had no file for that day (404).</summary>
    private static readonly Dictionary<string, XDocument?> Files = new(StringComparer.OrdinalIgnoreCase);

    private static string BaseUrl =>
        (Environment.GetEnvironmentVariable("DE_TCMB_BASE_URL") is { Length: > 0 } env ? env : DefaultBase).TrimEnd('/');

    public static decimal? Buying(string currency, DateTime day) => Rate(currency, day, "ForexBuying");
    public static decimal? Selling(string currency, DateTime day) => Rate(currency, day, "ForexSelling");

    /// <summary>
    /// The rate of the latest file on or before <paramref name="day"/>. A day that cannot be read
    /// (server down, error status) gives null rather than an older day's rate.
    /// </summary>
    private static decimal? Rate(string currency, DateTime day, string field)
    {
        var code = (currency ?? "").Trim().ToUpperInvariant();
        if (code.Length == 0)
            return null;
        for (var back = 0; back <= MaxStepBack; back++)
        {
            var d = day.Date.AddDays(-back);
            if (!TryLoad(d, out var doc))
                return null;
            if (doc is null)
                continue;
            var node = doc.Root?.Elements("Currency")
                .FirstOrDefault(c => string.Equals((string?)c.Attribute("Kod"), code, StringComparison.OrdinalIgnoreCase));
            if (node is null)
                return null;
            if (!decimal.TryParse((string?)node.Element(field), NumberStyles.Number, CultureInfo.InvariantCulture, out var rate) || rate <= 0)
                return null;
            // Rates are quoted per Unit (100 for JPY); callers need the rate of one unit.
            return decimal.TryParse((string?)node.Element("Unit"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var unit) && unit > 1
                ? rate / unit
                : rate;
        }

        return null;
    }

    /// <summary>False when the day could not be read; true with a null document when it has no file.</summary>
    private static bool TryLoad(DateTime day, out XDocument? doc)
    {
        var url = $"{BaseUrl}/{day:yyyyMM}/{day:ddMMyyyy}.xml";
        lock (Gate)
        {
            if (Files.TryGetValue(url, out doc))
                return true;
        }

        try
        {
            // Task.Run keeps the blocking wait off a UI synchronization context.
            using var res = Task.Run(() => Http.GetAsync(url)).GetAwaiter().GetResult();
            if (res.StatusCode == HttpStatusCode.NotFound)
                doc = null;
            else if (!res.IsSuccessStatusCode)
                return false;
            else
                doc = XDocument.Load(res.Content.ReadAsStreamAsync().GetAwaiter().GetResult());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Xml.XmlException)
        {
            AppLog.Local("TcmbRates", url + ": " + ex.Message);
            doc = null;
            return false;
        }

        lock (Gate)
            Files[url] = doc;
        return true;
    }
}
