/*
 * Sends documents to a cloud document-analysis REST service in two cases: to fill in text tokens
 * and invoice fields when local extraction is thin, and to get table cell geometry for a selected
 * region of a page. TryEnrich and TryTable follow the same path. Each checks configuration and
 * file type, then looks for a result cached on disk. On a miss it reserves one unit of a monthly
 * quota, then submits and polls through Fetch, parses, caches and reports, and gives the unit back
 * if the request fails. The usage file, the report set and the blocked flag are shared static
 * state for the whole process; Gate guards the usage counter and the report set. Cell and word
 * polygons become PdfRect values in points, with Y measured up from the page bottom.
 */
using System.Net.Http;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DataEngineer.Core;

/// <summary>
/// Seyrek metinli belgeleri ve fatura alanlarini bulut belge okuma servisiyle tamamlar; tablo hucre geometrisini de alir.
/// </summary>
public static class AzureDocIntel
{
    /// <summary>
    /// Appended to every analyze URL; SafeUrl keeps only this query parameter when a URL is logged.
    /// </summary>
    private const string ApiVersion = "2024-11-30";
    /// <summary>
    /// One client for all calls; the four-minute timeout applies to each single POST or poll GET,
    /// not to the whole polling loop in Fetch.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(4) };
    /// <summary>
    /// Serializes the read-modify-write of the usage file in Reserve and ReleaseReserve, and the
    /// _reported set in Report, across threads of this process.
    /// </summary>
    private static readonly object Gate = new();
    // Onbellek sonucu ayni dosya icin yalniz bir kez raporlanir (oturum basina).
    private static readonly HashSet<string> _reported = new(StringComparer.OrdinalIgnoreCase);
    // Yanlis anahtar/uc nokta icin tek deneme: 401/403 bir daha gitmez (her sayfada ayni hatayi yememek icin).
    private static int _blocked;

    /// <summary>
    /// Returns the same profile object after Apply fills it, or null when nothing was sent or
    /// found. A request goes out only for an invoice that lacks Amount or InvoiceNumber, or for any
    /// document with fewer than 8 real tokens.
    /// </summary>
    public static DocumentProfile? TryEnrich(string path, DocumentProfile profile, int pageCount)
    {
        // Apply sets UsedCloud, so a profile is enriched at most once.
        if (profile.UsedCloud || _blocked != 0) return null;
        if (!Ready(out var endpoint, out var key, out var cap)) return null;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        if (!CanSend(path)) return null;

        var fileName = Path.GetFileName(path);
        // Any one of three signals is enough: an earlier flag on the profile, the text analyzer,
        // or a file name that matches a known invoice key.
        var invoice = profile.IsInvoice || InvoiceAnalyzer.IsLikelyInvoice(profile.FullText ?? "", fileName)
            || InvoiceKeys.HasMatchableFileKey(fileName);
        // Example: tokens "cid:7", "--" and "Total" give 1 real token, so the document counts as
        // sparse.
        var sparse = RealTokens(profile) < 8;
        var fieldGap = invoice && (string.IsNullOrWhiteSpace(profile.Amount) || string.IsNullOrWhiteSpace(profile.InvoiceNumber));
        // The two checks together mean: an invoice with 20 real tokens and both Amount and
        // InvoiceNumber set returns null, and so does a non-invoice with 20 tokens; a non-invoice
        // with 5 tokens goes on with prebuilt-read.
        if (!invoice && !sparse) return null;
        if (invoice && !fieldGap && !sparse) return null;

        // The invoice model also returns structured fields that Parse reads; the read model gives
        // only text and words. The cache key includes the model, so one file can hold an entry for
        // each.
        var model = invoice ? "prebuilt-invoice" : "prebuilt-read";
        var page = BestPage(profile);      // en cok yerel token olan sayfa
        var cached = LoadCache(path, model);
        if (cached == null)
        {
            // One quota unit is taken per request, whatever pageCount is; the "stored" log line
            // records the request as 1.
            if (!Reserve(cap))
            {
                Report(path, model, "hak", "aylık hak doldu", pageCount);
                return null;
            }
            try
            {
                // Fetch returns null for a non-202 submit, a failed status, a poll error or
                // polling running out; it throws on transport errors and on a poll body that is
                // not JSON.
                var json = Fetch(path, endpoint, key, model, fileName);
                if (json != null)
                {
                    using var doc = JsonDocument.Parse(json);
                    cached = Parse(doc.RootElement, model);
                }
            }
            catch (Exception ex)
            {
                // The unit goes back whenever no usable result came in, so failed attempts do not
                // use up the monthly cap.
                ReleaseReserve();
                Log($"fail {model} p{page} {ex.Message}");
                Report(path, model, "hata", ex.Message, pageCount);
                return null;
            }
            // Parse never returns null, so this is reached only when Fetch returned null.
            if (cached == null)
            {
                ReleaseReserve();
                Report(path, model, "hata", "yanıt yok", pageCount);
                return null;
            }
            // The result is cached before Apply, so later calls for the same unchanged file take
            // the cache branch and reserve nothing.
            SaveCache(path, model, cached);
            Log($"stored {model} pages={Math.Max(1, pageCount)} as 1 {fileName}");
            Report(path, model, "gitti", "", pageCount);
        }
        else
        {
            Log($"cache {model} {fileName}");
            // Report sends a cache hit only once per file and model for each process.
            Report(path, model, "onbellek", "aynı dosya", pageCount);
        }
        return Apply(profile, cached, page);
    }

    /// <summary>Sayfa imaji prebuilt-layout'a gonderilip tablo hucre geometrisi alinir.</summary>
    public static TableGrid? TryTable(string path, int page, PdfRect rect)
    {
        // Same flow as TryEnrich, but the cloud result for the whole page is cached, and PickTable
        // then chooses the one table that matches rect. Later selections on the same page
        // therefore cost no quota.
        if (_blocked != 0 || string.IsNullOrWhiteSpace(path) || !File.Exists(path) || !CanSend(path)) return null;
        if (!Ready(out var endpoint, out var key, out var cap)) return null;
        // Page numbers below 1 are clamped to the first page.
        if (page < 1) page = 1;
        var layout = LoadLayout(path, page);
        if (layout == null)
        {
            if (!Reserve(cap))
            {
                Report(path, "prebuilt-layout", "hak", "aylık hak doldu", 0);
                return null;
            }
            string? jpeg = null;
            try
            {
                // The PDF page size in points is read here so ParseLayout can scale pixel
                // coordinates. If no image is rendered, jpeg stays null and the original file is
                // sent instead.
                jpeg = RenderPageImage(path, page, out var ptsW, out var ptsH);
                var json = Fetch(jpeg ?? path, endpoint, key, "prebuilt-layout", $"{Path.GetFileName(path)} p{page}");
                layout = json == null ? null : ParseLayout(json, ptsW, ptsH);
                // Every table found is stamped with the requested page, so the page filter in
                // PickTable and the per-page cache agree on the page number.
                if (layout != null) foreach (var layoutTable in layout.Tables) layoutTable.Page = page;
            }
            catch (Exception ex)
            {
                ReleaseReserve();
                // Only the exception type and the first stack frame go to the local log; Report
                // receives the message.
                var first = ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim() ?? "";
                Log($"layout fail p{page} {ex.GetType().Name} {first}");
                Report(path, "prebuilt-layout", "hata", ex.Message, page);
                return null;
            }
            finally
            {
                // The temporary image is removed on every path, and a failed delete is ignored.
                if (jpeg != null) try { File.Delete(jpeg); } catch { }
            }
            // A page with no tables counts as a failure: the unit is returned and nothing is
            // cached, so the next call for this page asks the service again.
            if (layout == null || layout.Tables.Count == 0)
            {
                ReleaseReserve();
                Log($"layout empty p{page} {Path.GetFileName(path)}");
                Report(path, "prebuilt-layout", "hata", layout == null ? "yanıt yok" : "tablo yok", page);
                return null;
            }
            SaveLayout(path, page, layout);
            Log($"stored prebuilt-layout p{page} {Path.GetFileName(path)}");
            Report(path, "prebuilt-layout", "gitti", $"sayfa {page}", page);
        }
        else
        {
            Report(path, "prebuilt-layout", "onbellek", $"sayfa {page}", page);
        }
        var table = PickTable(layout, page, rect);
        if (table == null) Log($"layout miss p{page} tables={layout.Tables.Count}");
        return table;
    }

    /// <summary>
    /// Fills all three outputs even when it returns false. A configured cap of zero or below
    /// becomes 400. The service counts as ready only when enabled, with an https endpoint and a key
    /// longer than 10 characters.
    /// </summary>
    private static bool Ready(out string endpoint, out string key, out int cap)
    {
        endpoint = ServiceSecrets.DocumentAiEndpoint.Trim().TrimEnd('/');
        key = ServiceSecrets.DocumentAiKey.Trim();
        cap = ServiceSecrets.DocumentAiMonthlyPageCap <= 0 ? 400 : ServiceSecrets.DocumentAiMonthlyPageCap;
        return ServiceSecrets.DocumentAiEnabled
               && endpoint.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
               && key.Length > 10;
    }

    private static bool CanSend(string path)
    {
        // These extensions match the ones ContentType maps, and any other file is never sent.
        return Path.GetExtension(path).ToLowerInvariant() is ".pdf" or ".png" or ".jpg" or ".jpeg" or ".bmp" or ".tif" or ".tiff";
    }

    /// <summary>"cid:" icermeyen, harf ya da rakam tasiyan token sayisi.</summary>
    private static int RealTokens(DocumentProfile profile)
    {
        // A token whose text is null counts as empty, so it is never counted.
        int count = 0;
        foreach (var token in profile.Tokens)
        {
            var text = token.Text ?? "";
            if (text.Contains("cid:", StringComparison.OrdinalIgnoreCase)) continue;
            if (text.Any(char.IsLetterOrDigit)) count++;
        }
        return count;
    }

    private static int BestPage(DocumentProfile profile)
    {
        // The most common page number wins. OrderByDescending is stable, so on a tie the page
        // whose token appears first in the list is chosen.
        if (profile.Tokens.Count == 0) return 1;
        return profile.Tokens.GroupBy(t => t.Page)
            .OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault(1);
    }

    /// <summary>Aylik sayfa hakki HTTP isteginden once ayrilir.</summary>
    private static bool Reserve(int cap)
    {
        // Checks the count and raises it under the same lock, so two threads in this process
        // cannot both take the last free unit.
        lock (Gate)
        {
            var usage = LoadUsage();
            var month = DateTime.UtcNow.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            // When the stored month differs from the current UTC month, the counter restarts at 0
            // before the cap check.
            if (!string.Equals(usage.Month, month, StringComparison.Ordinal)) { usage.Month = month; usage.Pages = 0; }
            // Example with cap 400: a stored count of 400 is refused, while 399 becomes 400 and is
            // saved.
            if (usage.Pages >= cap)
            {
                Log($"cap {usage.Pages}/{cap}");
                return false;
            }
            usage.Pages++;
            SaveUsage(usage);
            return true;
        }
    }

    /// <summary>Istek basarisiz olursa ayrilan hak iade edilir.</summary>
    private static void ReleaseReserve()
    {
        lock (Gate)
        {
            var usage = LoadUsage();
            // The count never goes below zero, even if the usage file was reset between Reserve
            // and this call.
            if (usage.Pages > 0) usage.Pages--;
            SaveUsage(usage);
        }
    }

    /// <summary>
    /// Submits the file bytes, reads the poll URL from Operation-Location and polls until the
    /// status is succeeded or failed. It returns the final JSON body, or null in every other
    /// ending. Every step is traced.
    /// </summary>
    private static string? Fetch(string path, string endpoint, string key, string model, string? label = null)
    {
        // The label only names the request in logs; the bytes always come from path.
        var file = string.IsNullOrWhiteSpace(label) ? Path.GetFileName(path) : label;
        var bytes = File.ReadAllBytes(path);
        var url = endpoint + "/documentintelligence/documentModels/" + model +
                  ":analyze?api-version=" + ApiVersion;
        // The request summary holds the cleaned URL, content type, size and name, but never the
        // key header.
        var summary = "POST " + SafeUrl(url) +
                      "\ncontent-type: " + ContentType(path) +
                      "\nbytes: " + bytes.Length + "\nfile: " + file;
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.TryAddWithoutValidation("Ocp-Apim-Subscription-Key", key);
        request.Content = new ByteArrayContent(bytes);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(ContentType(path));
        HttpResponseMessage response;
        try { response = Http.Send(request); }
        catch (Exception ex)
        {
            Trace(model, file, "POST", url, 0, summary, ex.GetType().Name + " " + ex.Message);
            throw;
        }
        using (response)
        {
            var submitBody = ReadBody(response);
            var submitResponse = "HTTP " + (int)response.StatusCode + "\n" + submitBody;
            // An auth rejection marks the whole class as blocked, so every later call returns
            // early without a request.
            if ((int)response.StatusCode is 401 or 403) { _blocked = 1; Trace(model, file, "POST", url, (int)response.StatusCode, summary, submitResponse); return null; }
            // The service is expected to accept analysis asynchronously with 202; a 200 or any
            // other status counts as no result.
            if (response.StatusCode != HttpStatusCode.Accepted)
            {
                Trace(model, file, "POST", url, (int)response.StatusCode, summary, submitResponse);
                return null;
            }
            var location = response.Headers.TryGetValues("Operation-Location", out var values)
                ? values.FirstOrDefault() ?? "" : "";
            Trace(model, file, "POST", url, (int)response.StatusCode, summary,
                "HTTP 202\noperation-location: " + SafeUrl(location) + "\n" + submitBody);
            // Without a poll URL there is nothing to wait on, so the call returns null after
            // tracing the 202.
            if (string.IsNullOrWhiteSpace(location)) return null;
            var poll = "GET " + SafeUrl(location);
            // Up to 150 polls. The first is immediate, the next seven wait 400 ms and the rest
            // wait 900 ms, about 2.8 s + 127.8 s = 130.6 s of sleeping plus request time.
            for (int i = 0; i < 150; i++)
            {
                if (i > 0) Thread.Sleep(i < 8 ? 400 : 900);
                using var get = new HttpRequestMessage(HttpMethod.Get, location);
                get.Headers.TryAddWithoutValidation("Ocp-Apim-Subscription-Key", key);
                using var result = Http.Send(get);
                var body = ReadBody(result);
                if (!result.IsSuccessStatusCode)
                {
                    Trace(model, file, "GET", location, (int)result.StatusCode, poll,
                        "HTTP " + (int)result.StatusCode + "\n" + body);
                    return null;
                }
                // A non-JSON body throws here, and the exception reaches the caller's catch, which
                // returns the reserved unit.
                using var doc = JsonDocument.Parse(body);
                var status = doc.RootElement.TryGetProperty("status", out var s) ? s.GetString() : "";
                if (string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    Trace(model, file, "GET", location, (int)result.StatusCode, poll, body);
                    return null;
                }
                // Any status other than failed or succeeded, including a missing one, means the
                // job is still running, so the loop polls again.
                if (!string.Equals(status, "succeeded", StringComparison.OrdinalIgnoreCase)) continue;
                // The trace gets only a short summary, while the caller gets the full body.
                Trace(model, file, "GET", location, (int)result.StatusCode, poll, SummarizeResult(body));
                return body;
            }
        }
        // Reached only when all 150 polls saw no final status; the trace records status 0 and
        // "timeout".
        Trace(model, file, "GET", url, 0, "GET " + SafeUrl(url), "timeout");
        return null;
    }

    private static void Trace(string model, string file, string method, string url, int status,
                              string request, string response)
    {
        Log($"{method} {status} {model} {file} {OneLine(response, 160)}");
        // Status 0, used for transport failures and polling timeouts, falls outside 200–299 and is
        // logged as an error.
        AppLog.DocAi(status < 200 || status >= 300 ? "error" : "info",
                     model, file, method, SafeUrl(url), status, request, response);
    }

    private static string SafeUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "";
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return url.Length <= 400 ? url : url[..400];
        string? version = null;
        var query = uri.Query;
        var index = query.IndexOf("api-version=", StringComparison.OrdinalIgnoreCase);
        if (index >= 0)
        {
            var start = index + "api-version=".Length;
            var end = query.IndexOf('&', start);
            version = "?api-version=" + (end < 0 ? query[start..] : query[start..end]);
        }
        var host = uri.IsDefaultPort ? uri.Host : uri.Host + ":" + uri.Port;
        return uri.Scheme + "://" + host + uri.AbsolutePath + version;
    }

    /// <summary>Basarili sonuc icin kisa ozet; aksi halde kirpilmis JSON.</summary>
    private static string SummarizeResult(string json)
    {
        // On success this returns counts only. A failed status or a missing analyzeResult returns
        // the raw JSON up to 16000 characters, and a parse error returns up to 4000.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var status = root.TryGetProperty("status", out var s) ? s.GetString() : "";
            if (string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase) ||
                !root.TryGetProperty("analyzeResult", out var result))
                return json.Length <= 16000 ? json : json[..16000];
            int pages = result.TryGetProperty("pages", out var pg) && pg.ValueKind == JsonValueKind.Array
                ? pg.GetArrayLength() : 0;
            int tables = result.TryGetProperty("tables", out var tb) && tb.ValueKind == JsonValueKind.Array
                ? tb.GetArrayLength() : 0;
            int content = result.TryGetProperty("content", out var ct) && ct.ValueKind == JsonValueKind.String
                ? ct.GetString()?.Length ?? 0 : 0;
            return "status=" + status + " pages=" + pages + " tables=" + tables + " contentChars=" + content;
        }
        catch { return json.Length <= 4000 ? json : json[..4000]; }
    }

    private static string ReadBody(HttpResponseMessage response)
    {
        // Blocks on the async read because callers here are synchronous; any read error gives an
        // empty body.
        try { return response.Content.ReadAsStringAsync().GetAwaiter().GetResult() ?? ""; }
        catch { return ""; }
    }

    private static string OneLine(string? text, int max)
    {
        // Splitting on an empty separator array splits on whitespace, so "a\n   b" becomes "a b"
        // before it is cut to max characters.
        var compact = string.Join(" ", (text ?? "").Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
        return compact.Length > max ? compact[..max] : compact;
    }

    private static string ContentType(string path)
    {
        // Anything that is not a known image extension is sent as PDF.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".bmp" => "image/bmp",
            ".tif" or ".tiff" => "image/tiff",
            _ => "application/pdf",
        };
    }

    /// <summary>
    /// Always returns an object. Text and word tokens come from any model, and the invoice fields
    /// are read only for prebuilt-invoice from the first entry in documents.
    /// </summary>
    private static CloudHit Parse(JsonElement root, string model)
    {
        var hit = new CloudHit();
        if (!root.TryGetProperty("analyzeResult", out var result)) return hit;
        if (result.TryGetProperty("content", out var content)) hit.Text = content.GetString();
        if (result.TryGetProperty("pages", out var pages)) hit.Tokens = ReadWords(pages);
        if (!string.Equals(model, "prebuilt-invoice", StringComparison.Ordinal)) return hit;
        if (!result.TryGetProperty("documents", out var docs) || docs.GetArrayLength() == 0) return hit;
        var document = docs[0];
        if (!document.TryGetProperty("fields", out var fields)) return hit;
        hit.Number = Field(fields, "InvoiceId");
        hit.Date = Field(fields, "InvoiceDate");
        hit.Vendor = Field(fields, "VendorName");
        hit.TaxId = Field(fields, "VendorTaxId");
        (hit.Amount, hit.Currency) = Total(fields);
        return hit;
    }

    /// <summary>
    /// The recognized text in content comes first; valueString is used only when content is absent
    /// or blank. Both are trimmed.
    /// </summary>
    private static string? Field(JsonElement fields, string name)
    {
        if (!fields.TryGetProperty(name, out var field)) return null;
        if (field.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String)
        {
            var text = content.GetString()?.Trim();
            if (!string.IsNullOrWhiteSpace(text)) return text;
        }
        return field.TryGetProperty("valueString", out var asString) && asString.ValueKind == JsonValueKind.String
            ? asString.GetString()?.Trim() : null;
    }

    /// <summary>
    /// Example: valueCurrency amount 1234.5 with code "EUR" gives ("1234.50", "EUR"). If content
    /// holds non-blank text, that text replaces the formatted amount while the currency code stays.
    /// </summary>
    private static (string? amount, string? currency) Total(JsonElement fields)
    {
        if (!fields.TryGetProperty("InvoiceTotal", out var field)) return (null, null);
        string? currency = null;
        string? amount = null;
        if (field.TryGetProperty("valueCurrency", out var value))
        {
            if (value.TryGetProperty("currencyCode", out var code)) currency = code.GetString();
            if (value.TryGetProperty("amount", out var number) && number.TryGetDecimal(out var number2))
                amount = number2.ToString("0.00", CultureInfo.InvariantCulture);
        }
        if (field.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String)
        {
            var text = content.GetString()?.Trim();
            if (!string.IsNullOrWhiteSpace(text)) amount = text;
        }
        return (amount, currency);
    }

    /// <summary>
    /// Collects one token per word, across pages, in response order, and stops at 8000 tokens so
    /// very large documents stay bounded.
    /// </summary>
    private static List<TextToken> ReadWords(JsonElement pages)
    {
        var tokens = new List<TextToken>();
        foreach (var page in pages.EnumerateArray())
        {
            var no = page.TryGetProperty("pageNumber", out var p) ? p.GetInt32() : 1;
            // A missing width or height becomes 0, and Box then rejects every word on that page.
            var width = page.TryGetProperty("width", out var w) ? w.GetDouble() : 0;
            var height = page.TryGetProperty("height", out var h) ? h.GetDouble() : 0;
            var unit = page.TryGetProperty("unit", out var u) ? u.GetString() : "inch";
            // Inch units are turned into points at 72 per inch; pixel units use a fixed 0.75
            // factor.
            var scale = string.Equals(unit, "pixel", StringComparison.OrdinalIgnoreCase) ? 0.75 : 72d;
            if (!page.TryGetProperty("words", out var words)) continue;
            foreach (var word in words.EnumerateArray())
            {
                var text = word.TryGetProperty("content", out var c) ? c.GetString() : null;
                if (string.IsNullOrWhiteSpace(text) || !word.TryGetProperty("polygon", out var poly)) continue;
                if (!Box(poly, width, height, scale, out var rect)) continue;
                tokens.Add(new TextToken { Text = text.Trim(), Page = no, Bounds = rect });
                if (tokens.Count >= 8000) return tokens;
            }
        }
        return tokens;
    }

    /// <summary>
    /// Turns a polygon of x,y pairs into its enclosing rectangle and flips Y so it is measured from
    /// the page bottom. Example: [1,1, 3,1, 3,1.5, 1,1.5] on an 11-inch page at scale 72 gives X
    /// 72, Y (11−1.5)×72 = 684, Width 144, Height 36.
    /// </summary>
    private static bool Box(JsonElement poly, double pageW, double pageH, double scale, out PdfRect rect)
    {
        rect = new PdfRect();
        var raw = poly.EnumerateArray().Select(n => n.GetDouble()).ToArray();
        // At least four corners are needed, and a page without a positive size cannot be flipped.
        if (raw.Length < 8 || pageW <= 0 || pageH <= 0) return false;
        var left = raw.Where((_, i) => i % 2 == 0).Min();
        var right = raw.Where((_, i) => i % 2 == 0).Max();
        var top = raw.Where((_, i) => i % 2 == 1).Min();
        var bottom = raw.Where((_, i) => i % 2 == 1).Max();
        rect = new PdfRect
        {
            X = left * scale,
            Y = (pageH - bottom) * scale,
            Width = Math.Max(1, (right - left) * scale),
            Height = Math.Max(1, (bottom - top) * scale),
        };
        return rect.Width > 0 && rect.Height > 0;
    }

    /// <summary>
    /// Stored with JsonStore as the per-page layout cache, so its properties need public setters.
    /// </summary>
    private sealed class LayoutPage
    {
        public List<LayoutTable> Tables { get; set; } = new();
    }

    private sealed class LayoutTable
    {
        public int Page { get; set; } = 1;
        public PdfRect Bounds { get; set; } = new();
        public TableGrid Grid { get; set; } = new();
    }

    /// <summary>
    /// Returns null when analyzeResult is missing, so TryTable reports no response. A result
    /// without tables gives an empty page, and tables whose grid has no rows are skipped.
    /// </summary>
    private static AzureDocIntel.LayoutPage? ParseLayout(string json, double pdfWidthPts = 0, double pdfHeightPts = 0)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("analyzeResult", out var result)) return null;
        if (!result.TryGetProperty("tables", out var tables)) return new LayoutPage();
        var sizes = PageSizes(result, pdfWidthPts, pdfHeightPts);
        var layout = new LayoutPage();
        foreach (var table in tables.EnumerateArray())
        {
            var grid = GridFromTable(table, sizes);
            if (grid.Rows.Count == 0) continue;
            layout.Tables.Add(new LayoutTable
            {
                Page = TablePage(table),
                Bounds = grid.Bounds,
                Grid = grid,
            });
        }
        return layout;
    }

    /// <summary>
    /// Maps each page number to its size and to the factor that turns its units into points.
    /// </summary>
    private static Dictionary<int, (double widthIn, double heightIn, double scale)> PageSizes(JsonElement result,
        double pdfWidthPts = 0, double pdfHeightPts = 0)
    {
        var sizes = new Dictionary<int, (double, double, double)>();
        if (!result.TryGetProperty("pages", out var pages)) return sizes;
        foreach (var page in pages.EnumerateArray())
        {
            var no = page.TryGetProperty("pageNumber", out var p) ? p.GetInt32() : 1;
            // A missing size defaults to 8.5 × 11, read in the page's own unit.
            var width = page.TryGetProperty("width", out var w) ? w.GetDouble() : 8.5;
            var height = page.TryGetProperty("height", out var h) ? h.GetDouble() : 11;
            var unit = page.TryGetProperty("unit", out var u) ? u.GetString() : "inch";
            var pixel = string.Equals(unit, "pixel", StringComparison.OrdinalIgnoreCase);
            // Piksel biriminde PDF boyutu biliniyorsa olcek imaj boyutuna gore PDF noktalarindan hesaplanir.
            var scale = pixel ? 0.75 : 72d;
            // For a rendered image the factor comes from the real PDF size. Example: a
            // 1400-pixel-wide image of a 612-point page gives 612 / 1400 ≈ 0.437 instead of the
            // fixed 0.75; the height is used only when the width is unusable.
            if (pixel && pdfWidthPts > 10 && width > 10) scale = pdfWidthPts / width;
            else if (pixel && pdfHeightPts > 10 && height > 10) scale = pdfHeightPts / height;
            sizes[no] = (width, height, scale);
        }
        return sizes;
    }

    /// <summary>
    /// Builds text, style and rectangle arrays of rowCount × columnCount, fills them from the
    /// listed cells, and derives header rows, overall bounds and column width shares. A missing or
    /// non-positive size returns an empty grid.
    /// </summary>
    private static TableGrid GridFromTable(JsonElement table,
        Dictionary<int, (double widthIn, double heightIn, double scale)> sizes)
    {
        var rows = table.TryGetProperty("rowCount", out var rc) ? rc.GetInt32() : 0;
        var cols = table.TryGetProperty("columnCount", out var cc) ? cc.GetInt32() : 0;
        var grid = new TableGrid();
        if (rows <= 0 || cols <= 0 || !table.TryGetProperty("cells", out var cells)) return grid;
        // Every slot is filled first, so cells the service leaves out, such as those covered by a
        // span, read as "" with default style and an empty rectangle.
        var raw = new string[rows][];
        var styles = new TableCellStyle[rows][];
        var cellRects = new PdfRect[rows][];
        for (int r = 0; r < rows; r++)
        {
            raw[r] = new string[cols];
            styles[r] = new TableCellStyle[cols];
            cellRects[r] = new PdfRect[cols];
            for (int c = 0; c < cols; c++) { raw[r][c] = ""; styles[r][c] = new TableCellStyle(); cellRects[r][c] = new PdfRect(); }
        }
        var headerRows = 0;
        PdfRect? all = null;
        foreach (var cell in cells.EnumerateArray())
        {
            var row = cell.TryGetProperty("rowIndex", out var ri) ? ri.GetInt32() : -1;
            var col = cell.TryGetProperty("columnIndex", out var ci) ? ci.GetInt32() : -1;
            // Cells outside the declared size are skipped instead of growing the arrays.
            if (row < 0 || col < 0 || row >= rows || col >= cols) continue;
            // A spanning cell's text goes only into its top-left slot; ColSpan and RowSpan there
            // record how far it reaches.
            raw[row][col] = (cell.TryGetProperty("content", out var ct) ? ct.GetString() ?? "" : "").Trim();
            int cs = cell.TryGetProperty("columnSpan", out var csp) ? Math.Max(1, csp.GetInt32()) : 1;
            int rs = cell.TryGetProperty("rowSpan", out var rsp) ? Math.Max(1, rsp.GetInt32()) : 1;
            styles[row][col].ColSpan = cs;
            styles[row][col].RowSpan = rs;
            var kind = cell.TryGetProperty("kind", out var k) ? k.GetString() : "";
            if (string.Equals(kind, "columnHeader", StringComparison.OrdinalIgnoreCase))
            {
                styles[row][col].Bold = true;
                // The header count runs to the lowest header row. Example: columnHeader cells in
                // rows 0 and 1 give 2, so rows 0–1 are styled Header.
                headerRows = Math.Max(headerRows, row + 1);
            }
            if (CellBox(cell, sizes, out var box))
            {
                cellRects[row][col] = box;
                // The table bounds are the union of every cell rectangle that could be computed.
                all = all == null ? box : Union(all, box);
            }
        }
        grid.Rows = raw.ToList();
        grid.FromCloud = true;
        grid.CellStyles = styles.ToList();
        grid.CellBounds = cellRects.ToList();
        grid.HeaderRowCount = headerRows;
        for (int r = 0; r < rows; r++)
            grid.RowStyles.Add(new TableRowStyle { Kind = r < headerRows ? TableRowKind.Header : TableRowKind.Data });
        if (all != null) grid.Bounds = all;
        var width = ColumnWidths(cellRects, styles, rows, cols);
        var sum = width.Sum();
        // The shares add up to 1. Example: widths 80, 70 and 60 give about 0.381, 0.333 and 0.286.
        if (sum > 0) grid.ColumnWidthShare = width.Select(w => w / sum).ToList();
        return grid;
    }

    /// <summary>Sutun genisligi tek sutunlu hucrelerin en darindan alinir; eksik kalan sutunlar birlesik hucrelerden paylastirilir.</summary>
    private static double[] ColumnWidths(PdfRect[][] bounds, TableCellStyle[][] styles, int rowCount, int colCount)
    {
        // Example with 3 columns. Row 0 has col 0 at 100 and col 1 spanning 2 at 120; row 1 has
        // col 0 at 80 and col 1 at 70. The first pass gives [80, 70, 0]. The second gives col 2
        // the share 120 / 2 = 60, which makes [80, 70, 60].
        var width = new double[colCount];
        for (int r = 0; r < rowCount; r++)
            for (int c = 0; c < colCount; c++)
            {
                // The span is clamped so it cannot reach past the last column, which keeps width[c
                // + k] inside the array.
                var span = Math.Clamp(styles[r][c].ColSpan, 1, colCount - c);
                var box = bounds[r][c];
                if (span != 1 || box == null || box.Width <= 1) continue;
                // Any width of 1 or below counts as unset, matching the 1-point minimum that Box
                // gives.
                width[c] = width[c] <= 1 ? box.Width : Math.Min(width[c], box.Width);
            }
        for (int r = 0; r < rowCount; r++)
            for (int c = 0; c < colCount; c++)
            {
                var span = Math.Clamp(styles[r][c].ColSpan, 1, colCount - c);
                var box = bounds[r][c];
                if (span <= 1 || box == null || box.Width <= 1) continue;
                var share = box.Width / span;
                for (int k = 0; k < span; k++)
                    if (width[c + k] <= 1) width[c + k] = share;
            }
        // Every column gets at least 1, so the sum used for shares is always positive.
        for (int c = 0; c < colCount; c++) if (width[c] <= 1) width[c] = 1;
        return width;
    }

    /// <summary>
    /// Uses only the first bounding region of the cell and its page's size. An unknown page falls
    /// back to the first known size, and no sizes at all fall back to 8.5 × 11 inches at 72.
    /// </summary>
    private static bool CellBox(JsonElement cell,
        Dictionary<int, (double widthIn, double heightIn, double scale)> sizes, out PdfRect rect)
    {
        rect = new PdfRect();
        if (!cell.TryGetProperty("boundingRegions", out var regions) || regions.GetArrayLength() == 0) return false;
        var region = regions[0];
        if (!region.TryGetProperty("polygon", out var poly)) return false;
        int pageNo = region.TryGetProperty("pageNumber", out var pn) ? pn.GetInt32() : 1;
        if (!sizes.TryGetValue(pageNo, out var size)) size = sizes.Values.FirstOrDefault();
        if (size.heightIn <= 0) size = (8.5, 11, 72);
        return Box(poly, size.widthIn, size.heightIn, size.scale, out rect);
    }

    private static PdfRect Union(PdfRect a, PdfRect b)
    {
        double x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
        double r = Math.Max(a.X + a.Width, b.X + b.Width), bt = Math.Max(a.Y + a.Height, b.Y + b.Height);
        // Result is the smallest rectangle that contains both a and b.
        return new PdfRect { X = x, Y = y, Width = r - x, Height = bt - y };
    }

    private static int TablePage(JsonElement table)
    {
        if (table.TryGetProperty("boundingRegions", out var regions) && regions.GetArrayLength() > 0 &&
            regions[0].TryGetProperty("pageNumber", out var pn)) return Math.Max(1, pn.GetInt32());
        return 1;
    }

    /// <summary>
    /// Keeps tables on the page whose overlap with rect is over 40 square points and covers at
    /// least 35% of the table or 50% of the selection, then picks the largest overlap. Example: a
    /// 200×100 table and a 100×100 selection overlapping 100×80 gives 8000, cov 0.4 and sel 0.8, so
    /// it qualifies.
    /// </summary>
    private static TableGrid? PickTable(LayoutPage layout, int page, PdfRect rect)
    {
        // A zero-size selection counts as area 1, which avoids a division by zero.
        double selArea = Math.Max(1, rect.Width * rect.Height);
        return layout.Tables
            .Where(t => t.Page == page && t.Bounds.Width > 1 && t.Grid.Rows.Count > 0)
            .Select(t =>
            {
                double ov = Overlap(t.Bounds, rect);
                double den = Math.Max(1, t.Bounds.Width * t.Bounds.Height);
                return (t.Grid, ov, cov: ov / den, sel: ov / selArea);
            })
            .Where(x => x.ov > 40 && (x.cov >= 0.35 || x.sel >= 0.5))
            .OrderByDescending(x => x.ov)
            .Select(x => x.Grid)
            .FirstOrDefault();
    }

    private static double Overlap(PdfRect a, PdfRect b)
    {
        // A negative extent means the rectangles do not meet; clamping it to 0 gives an overlap of
        // 0.
        double w = Math.Max(0, Math.Min(a.X + a.Width, b.X + b.Width) - Math.Max(a.X, b.X));
        double h = Math.Max(0, Math.Min(a.Y + a.Height, b.Y + b.Height) - Math.Max(a.Y, b.Y));
        return w * h;
    }

    private static LayoutPage? LoadLayout(string path, int page)
    {
        try
        {
            // The key includes the page, so each page of a file has its own cache entry.
            var cache = CachePath(path, "prebuilt-layout-p" + page);
            if (!File.Exists(cache)) return null;
            // Any read or deserialize error gives null, which TryTable treats as a cache miss.
            return JsonStore.Deserialize<LayoutPage>(File.ReadAllText(cache));
        }
        catch { return null; }
    }

    private static void SaveLayout(string path, int page, LayoutPage layout)
    {
        try
        {
            var cache = CachePath(path, "prebuilt-layout-p" + page);
            Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
            // A write failure is ignored, so the only effect is a fresh request next time.
            JsonStore.Save(cache, layout);
        }
        catch { }
    }

    /// <summary>Prebuilt-layout'a butun pdf yerine sayfa imaji gider; PDF sayfa boyutu olcek icin okunur.</summary>
    private static string? RenderPageImage(string source, int page, out double pdfWidthPts, out double pdfHeightPts)
    {
        // The PDF size stays 0 when it cannot be read, and PageSizes then keeps its fixed pixel
        // factor.
        pdfWidthPts = 0; pdfHeightPts = 0;
        TryPdfPoints(source, page, out pdfWidthPts, out pdfHeightPts);

        return SavePageJpeg(source, page, 1400);
    }

    /// <summary>Sayfayi gecici bir JPEG dosyasina cizer.</summary>
    private static string? SavePageJpeg(string source, int page, int width)
    {
        // Renders the page 1400 pixels wide. A null bitmap makes TryTable send the original file
        // instead.
        using var bitmap = WindowsPdfRenderer.Render(source, page, width, 45000, rotateToLandscape: true);
        if (bitmap == null) return null;
        // A new GUID name per call keeps concurrent renders from overwriting each other's files.
        var path = Path.Combine(Path.GetTempPath(), "de-azure-" + Guid.NewGuid().ToString("N") + ".jpg");
        var encoder = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
            .First(c => c.MimeType == "image/jpeg");
        using var parameters = new System.Drawing.Imaging.EncoderParameters(1);
        // Saves with JPEG quality 82.
        parameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 82L);
        bitmap.Save(path, encoder, parameters);
        return path;
    }

    private static bool TryPdfPoints(string source, int page, out double width, out double height)
    {
        width = 0; height = 0;
        try
        {
            // Opens the file with PdfPig. For an image or unreadable file this throws and the
            // sizes stay 0.
            using var doc = UglyToad.PdfPig.PdfDocument.Open(source);
            var pg = doc.GetPage(page);
            width = pg.Width; height = pg.Height;
            return width > 10 && height > 10;
        }
        catch { return false; }
    }

    private static DocumentProfile Apply(DocumentProfile profile, CloudHit hit, int page)
    {
        // Cloud tokens replace the local ones only when the local set is sparse and the cloud
        // found at least 8 words. All of them get the single page BestPage chose, and the text is
        // then analyzed again locally.
        if (RealTokens(profile) < 8 && hit.Tokens.Count >= 8)
        {
            foreach (var token in hit.Tokens) token.Page = page;
            profile.Tokens = hit.Tokens;
            profile.FullText = string.IsNullOrWhiteSpace(hit.Text)
                ? string.Join(" ", hit.Tokens.Select(t => t.Text)) : hit.Text;
            var structure = InvoiceAnalyzer.FromTokens(profile.Tokens, profile.FullText);
            profile.IsInvoice = structure.IsInvoice || profile.IsInvoice;
            // ??= fills only fields that are null, so an empty string from the first pass stays
            // until the blank checks below.
            profile.InvoiceNumber ??= structure.InvoiceNumber;
            profile.Date ??= structure.Date;
            profile.Vendor ??= structure.Vendor;
            profile.TaxId ??= structure.TaxId;
            profile.Amount ??= structure.Amount;
            profile.Currency ??= structure.Currency;
        }
        // Fields from the cloud invoice model fill any value that is still null or blank. They
        // never overwrite a value that is already set.
        if (string.IsNullOrWhiteSpace(profile.InvoiceNumber)) profile.InvoiceNumber = hit.Number;
        if (string.IsNullOrWhiteSpace(profile.Date)) profile.Date = hit.Date;
        if (string.IsNullOrWhiteSpace(profile.Vendor)) profile.Vendor = hit.Vendor;
        if (string.IsNullOrWhiteSpace(profile.TaxId)) profile.TaxId = hit.TaxId;
        if (string.IsNullOrWhiteSpace(profile.Amount)) profile.Amount = hit.Amount;
        if (string.IsNullOrWhiteSpace(profile.Currency)) profile.Currency = hit.Currency;
        // A found number or amount is enough to mark the document as an invoice.
        if (!string.IsNullOrWhiteSpace(profile.InvoiceNumber) || !string.IsNullOrWhiteSpace(profile.Amount))
            profile.IsInvoice = true;
        profile.UsedOcr = true;
        profile.UsedCloud = true;
        return profile;
    }

    private static CloudHit? LoadCache(string path, string model)
    {
        try
        {
            var cache = CachePath(path, model);
            if (!File.Exists(cache)) return null;
            // Any read or deserialize error gives null, so TryEnrich takes the request path again.
            return JsonStore.Deserialize<CloudHit>(File.ReadAllText(cache));
        }
        catch { return null; }
    }

    private static void SaveCache(string path, string model, CloudHit hit)
    {
        try
        {
            var cache = CachePath(path, model);
            Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
            // A write failure is ignored, so the only effect is that the next call requests again.
            JsonStore.Save(cache, hit);
        }
        catch { }
    }

    private static string CachePath(string path, string model)
    {
        var info = new FileInfo(path);
        // The key combines path, size, last write time and model, so editing or replacing the file
        // leads to a new cache entry.
        var key = $"v2|{path}|{info.Length}|{info.LastWriteTimeUtc.Ticks}|{model}";
        // The first 40 hex characters (160 bits) of the SHA-256 digest become the file name.
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..40];
        return Path.Combine(AppPaths.Root, "azure-doc", name + ".json");
    }

    /// <summary>
    /// The parsed invoice fields, text and tokens, saved per file and model as the TryEnrich cache.
    /// </summary>
    private sealed class CloudHit
    {
        public string? Number { get; set; }
        public string? Date { get; set; }
        public string? Vendor { get; set; }
        public string? TaxId { get; set; }
        public string? Amount { get; set; }
        public string? Currency { get; set; }
        public string? Text { get; set; }
        public List<TextToken> Tokens { get; set; } = new();
    }

    /// <summary>
    /// Persisted quota state: units used and the "yyyy-MM" UTC month they belong to.
    /// </summary>
    private sealed class AzureUsage
    {
        public int Pages { get; set; }
        public string Month { get; set; } = "";
    }

    private static AzureUsage LoadUsage()
    {
        try
        {
            var file = Path.Combine(AppPaths.Root, "azure-usage.json");
            // A missing, unreadable or empty file gives a fresh record, so the count restarts at
            // 0.
            return File.Exists(file) ? JsonStore.Deserialize<AzureUsage>(File.ReadAllText(file)) ?? new AzureUsage() : new AzureUsage();
        }
        catch { return new AzureUsage(); }
    }

    private static void SaveUsage(AzureUsage usage)
    {
        try
        {
            AppPaths.EnsureCreated();
            // A failed save is ignored, so the in-memory increment is lost and the next Load reads
            // the old count.
            JsonStore.Save(Path.Combine(AppPaths.Root, "azure-usage.json"), usage);
        }
        catch { }
    }

    private static void Report(string path, string model, string outcome, string detail, int pages)
    {
        try
        {
            // Only cache hits are deduplicated, on outcome, model and path ignoring case;
            // requests, quota stops and errors are reported every time.
            if (outcome == "onbellek")
            {
                var key = outcome + "|" + model + "|" + path;
                lock (Gate) { if (!_reported.Add(key)) return; }
            }
            // A negative page count is sent as 0. Any failure in reporting is swallowed so it
            // cannot break analysis.
            LicenseService.ReportDocumentAi(path, model, outcome, detail, Math.Max(0, pages));
        }
        catch { }
    }

    private static void Log(string message)
    {
        try
        {
            // Appends a timestamped line to a local log file and, even when that write fails,
            // forwards the message to the application log.
            Directory.CreateDirectory(AppPaths.LogsRoot);
            File.AppendAllText(Path.Combine(AppPaths.LogsRoot, "azure-doc.log"),
                DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
        }
        catch { }
        // A message counts as an error when it contains fail, empty or timeout, or starts with one
        // of the listed lowercase prefixes; everything else is info.
        var warn = message.Contains("fail", StringComparison.OrdinalIgnoreCase)
            || message.Contains("empty", StringComparison.OrdinalIgnoreCase)
            || message.Contains("timeout", StringComparison.OrdinalIgnoreCase)
            || message.StartsWith("http 4", StringComparison.Ordinal)
            || message.StartsWith("http 5", StringComparison.Ordinal)
            || message.StartsWith("auth ", StringComparison.Ordinal);
        AppLog.Write("document-ai", warn ? "error" : "info", message, remote: true);
    }
}
