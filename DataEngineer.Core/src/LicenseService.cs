/*
 * Runs the licence lifecycle against a remote licence server: activation, periodic validation,
 * deactivation and expiry warnings. Licence state lives in SettingsService.Current (key, token,
 * company, seat counts, start and expiry, last validation time), plus a per-user registry value
 * holding the SHA-256 hex of the key bound to this PC. Each licence call goes through Post, which
 * turns the HTTP response into an ApiResult marked as ok, hard deny or transient. ValidateAsync
 * uses that marking to refresh, re-activate, grant an offline grace period or wipe the stored
 * licence. After a successful activate or validate, service settings from the response and then
 * from a separate services endpoint are passed to ServiceSecrets.Apply.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DataEngineer.Core;

/// <summary>Lisans sunucusu ile aktivasyon ve token doğrulama.</summary>
public static class LicenseService
{
    /// <summary>Son başarılı doğrulamadan sonra en fazla bu kadar gün offline tolere edilir.</summary>
    private const int OfflineDays = 2;

    /// <summary>
    /// Minutes BeginBackgroundCheck waits between two validations.
    /// </summary>
    private const int BackgroundCheckMinutes = 15;

    /// <summary>
    /// TakeExpiryWarning returns a message only when the remaining days are between 0 and this
    /// value, both included.
    /// </summary>
    private const int ExpiryWarningDaysBefore = 7;

    /// <summary>
    /// Path under HKEY_CURRENT_USER where RememberBound writes the bound key's fingerprint and
    /// ReadBoundFp reads it.
    /// </summary>
    private const string BoundRegPath = "Software\\Ixrira\\DataEngineer";

    /// <summary>
    /// Value name under BoundRegPath that holds the uppercase SHA-256 hex of the normalized bound
    /// key.
    /// </summary>
    private const string BoundRegName = "BoundLicenseFp";

    /// <summary>
    /// One client is created when the class is first used and is shared by every request, including
    /// the background loop and the document AI reports.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();

    /// <summary>
    /// Reads JSON property names regardless of case, so ApiResult.SeatsUsed matches seatsUsed.
    /// Snake-case body members such as device_id already start lower-case, so the camel-case policy
    /// leaves them as written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private static HttpClient CreateHttp()
    {
        // The 20-second timeout bounds every request; a timeout throws, and Post then reports the
        // server as unreachable.
        var h = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        h.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "DataEngineer/" + UpdateChannel.CurrentVersion);
        h.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");
        return h;
    }

    /// <summary>Lisans API kökü (Web Hizmeti sitesi).</summary>
    public static string ServerUrl => UpdateChannel.SiteUrl;

    /// <summary>
    /// When false, ActivateAsync fails at once, ValidateAsync reports Ok, DeactivateAsync only
    /// clears local data and no background loop starts.
    /// </summary>
    public static bool ServerConfigured => UpdateChannel.Configured;

    /// <summary>Bu PC için sabit kimlik (makine + kullanıcı).</summary>
    public static string DeviceId
    {
        get
        {
            // The ID is computed once and kept in settings, so later changes to the machine or
            // user name do not change it.
            var cached = SettingsService.Current.LicenseDeviceId;
            if (!string.IsNullOrWhiteSpace(cached)) return cached;

            var id = ComputeDeviceId();
            SettingsService.Current.LicenseDeviceId = id;
            SettingsService.Save();
            return id;
        }
    }

    /// <summary>Yerel tokenda geçerli lisans var mı (sunucu ulaşılamıyorsa kısa süre).</summary>
    public static bool IsUsable
    {
        get
        {
            // Purely local check with no network call. It needs a key and a token, today inside
            // the start/expiry window, and a last successful validation under OfflineDays ago.
            // Example: validated at 10:00 UTC, it stays usable until 10:00 UTC two days later.
            var s = SettingsService.Current;
            if (string.IsNullOrWhiteSpace(s.LicenseKey) || string.IsNullOrWhiteSpace(s.LicenseToken))
                return false;

            if (!InValidityWindow(s.LicenseStartsAt, s.LicenseExpiresAt))
                return false;

            if (s.LicenseValidatedAt is not { } last)
                return false;

            return DateTime.UtcNow - last < TimeSpan.FromDays(OfflineDays);
        }
    }

    /// <summary>Açılışta + periyodik sunucu doğrulaması (fire-and-forget).</summary>
    public static void BeginBackgroundCheck()
    {
        // Without a configured server the loop is never started.
        if (!ServerConfigured)
            return;

        // Fire-and-forget loop: validate, then wait BackgroundCheckMinutes, again and again.
        // Errors from ValidateAsync are swallowed so one failed check does not end the loop; the
        // loop exits only if Task.Delay throws.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    await ValidateAsync().ConfigureAwait(false);
                }
                catch
                {
                }

                try
                {
                    await Task.Delay(TimeSpan.FromMinutes(BackgroundCheckMinutes))
                        .ConfigureAwait(false);
                }
                catch
                {
                    break;
                }
            }
        });
    }

    /// <summary>
    /// Synchronous wrappers start the async method on the thread pool and block on it. Its awaits
    /// then resume on pool threads rather than on the caller's synchronization context that is
    /// blocked here.
    /// </summary>
    public static LicenseStatus Activate(string licenseKey) =>
        Task.Run(() => ActivateAsync(licenseKey)).GetAwaiter().GetResult();

    public static LicenseStatus ValidateNow() =>
        Task.Run(ValidateAsync).GetAwaiter().GetResult();

    public static void Deactivate() =>
        Task.Run(DeactivateAsync).GetAwaiter().GetResult();

    public static async Task<LicenseStatus> ActivateAsync(string licenseKey)
    {
        if (!ServerConfigured)
            return new LicenseStatus
            {
                Ok = false,
                Error = UiLang.T(
                    "Lisans sunucusu adresi boş.",
                    "License server URL is empty."),
            };

        // Spaces are removed and the key is uppercased, the same normalization Fingerprint uses,
        // so "ab cd" and "ABCD" count as one key.
        var key = NormalizeKey(licenseKey);
        // Pins a key already stored in settings into the registry before any comparison, for
        // settings made before the registry binding existed.
        RememberBoundFromStored();

        // Bu PC'ye daha önce BAŞKA bir anahtar bağlandıysa, farklı anahtar giremez (sadece aynı anahtar aktivasyonu/portal sync'i geçer).
        if (IsOtherKeyOnThisPc(key))
        {
            // A key different from the bound one is refused before any request is sent.
            LogLicense("activate-bound-mismatch");
            return BoundMismatchStatus();
        }

        // The snake_case names here are sent unchanged; machine_label carries the Windows user
        // name and pc_name the machine name.
        var body = new
        {
            key,
            device_id = DeviceId,
            machine_label = Environment.UserName,
            pc_name = Environment.MachineName,
        };
        var result = await Post("/api/license/activate", body).ConfigureAwait(false);
        if (result.Ok)
        {
            // A response can be Ok and still be over quota. Example: SeatsUsed 6 and SeatsMax 5 is
            // refused with settings untouched; SeatsMax 0 skips the count comparison.
            if (result.QuotaFull
                || (result.SeatsMax > 0 && result.SeatsUsed > result.SeatsMax))
            {
                LogLicense(
                    $"activate-quota-full used={result.SeatsUsed} max={result.SeatsMax}");
                return new LicenseStatus
                {
                    Ok = false,
                    Error = QuotaFullMessage,
                    Company = result.Company,
                    SeatsUsed = result.SeatsUsed,
                    SeatsMax = result.SeatsMax,
                    StartsAt = result.StartsAt,
                    ExpiresAt = result.ExpiresAt,
                };
            }

            // Stores all licence data and stamps the validation time, which starts the OfflineDays
            // grace period used by IsUsable and ValidateAsync.
            var s = SettingsService.Current;
            s.LicenseKey = key;
            s.LicenseToken = result.Token;
            s.LicenseCompany = result.Company;
            s.LicenseSeatsUsed = result.SeatsUsed;
            s.LicenseSeatsMax = result.SeatsMax;
            s.LicenseStartsAt = result.StartsAt;
            s.LicenseExpiresAt = result.ExpiresAt;
            s.LicenseValidatedAt = DateTime.UtcNow;
            SettingsService.Save();
            // The key is bound to this PC only after a successful activation has been saved.
            RememberBound(key);
            // Applies the service settings carried in the activation response first.
            // RefreshServiceSecretsAsync then asks the services endpoint, and whatever it returns
            // is applied over them.
            ApplyLicenseServices(result);
            await RefreshServiceSecretsAsync().ConfigureAwait(false);
        }

        // On failure with QuotaFull set (409 or quota wording), the standard QuotaFullMessage
        // replaces the server's text.
        return new LicenseStatus
        {
            Ok = result.Ok,
            Error = result.QuotaFull ? QuotaFullMessage : result.Error,
            Company = result.Company,
            SeatsUsed = result.SeatsUsed,
            SeatsMax = result.SeatsMax,
            StartsAt = result.StartsAt,
            ExpiresAt = result.ExpiresAt,
        };
    }

    public static async Task<LicenseStatus> ValidateAsync()
    {
        // With no server configured the licence counts as valid.
        if (!ServerConfigured)
            return new LicenseStatus { Ok = true };

        var s = SettingsService.Current;
        RememberBoundFromStored();
        // Validation still runs when only one of key or token is present.
        if (string.IsNullOrWhiteSpace(s.LicenseKey) && string.IsNullOrWhiteSpace(s.LicenseToken))
            return new LicenseStatus { Ok = false, Error = UiLang.T("Lisans girilmedi.", "No license entered.") };

        var result = await Post("/api/license/validate", new
        {
            key = s.LicenseKey,
            device_id = DeviceId,
            token = s.LicenseToken,
        }).ConfigureAwait(false);

        if (result.Ok)
        {
            // Null company or dates in the response keep the stored values; seat counts are always
            // overwritten.
            s.LicenseCompany = result.Company ?? s.LicenseCompany;
            s.LicenseSeatsUsed = result.SeatsUsed;
            s.LicenseSeatsMax = result.SeatsMax;
            if (result.StartsAt is { } vs)
                s.LicenseStartsAt = vs;
            if (result.ExpiresAt is { } ve)
                s.LicenseExpiresAt = ve;
            s.LicenseValidatedAt = DateTime.UtcNow;
            SettingsService.Save();
            if (!string.IsNullOrWhiteSpace(s.LicenseKey))
                RememberBound(s.LicenseKey);
            ApplyLicenseServices(result);
            await RefreshServiceSecretsAsync().ConfigureAwait(false);
            return StatusFrom(result, s);
        }

        // A 401 that is not a hard deny, with a stored key still inside its validity window,
        // triggers one re-activation with the same key. It passes the bound-key check because the
        // fingerprints match. If it fails, the original validate result is handled below.
        if (!result.HardDeny
            && result.StatusCode == 401
            && !string.IsNullOrWhiteSpace(s.LicenseKey)
            && InValidityWindow(s.LicenseStartsAt, s.LicenseExpiresAt))
        {
            var activated = await ActivateAsync(s.LicenseKey).ConfigureAwait(false);
            if (activated.Ok)
                return activated;
        }

        if (result.HardDeny)
        {
            // Hard deny (403, 404, 409, quota, or revoked wording) wipes the local licence, so
            // IsUsable turns false at once.
            ClearLocal(save: true);
            return new LicenseStatus
            {
                Ok = false,
                Error = result.Error ?? UiLang.T("Lisans geçersiz.", "License is not valid."),
            };
        }

        if (result.Transient || !result.Reachable)
        {
            // Unreachable or transient failures keep the licence working only inside the offline
            // grace period and the validity window. Local data is not cleared in either branch, so
            // a later successful check can restore it.
            if (s.LicenseValidatedAt is { } lastOk
                && DateTime.UtcNow - lastOk < TimeSpan.FromDays(OfflineDays)
                && InValidityWindow(s.LicenseStartsAt, s.LicenseExpiresAt))
            {
                // Serves the last stored data but passes result.Error along so the caller can show
                // why the server was not used.
                return new LicenseStatus
                {
                    Ok = true,
                    Company = s.LicenseCompany,
                    SeatsUsed = s.LicenseSeatsUsed,
                    SeatsMax = s.LicenseSeatsMax,
                    StartsAt = s.LicenseStartsAt,
                    ExpiresAt = s.LicenseExpiresAt,
                    Error = result.Error,
                };
            }

            return new LicenseStatus
            {
                Ok = false,
                Error = result.Error ?? UiLang.T("Lisans sunucusuna ulaşılamadı.", "Could not reach the license server."),
                Company = s.LicenseCompany,
            };
        }

        // Any remaining failure, such as a 400 whose text matches none of the patterns, also wipes
        // local data.
        ClearLocal(save: true);
        return new LicenseStatus
        {
            Ok = false,
            Error = result.Error ?? UiLang.T("Lisans doğrulanamadı.", "License could not be validated."),
            Company = s.LicenseCompany,
        };
    }

    public static async Task DeactivateAsync()
    {
        var s = SettingsService.Current;
        // The server is told only when a key is stored; local data is cleared whatever happens
        // here.
        if (ServerConfigured
            && !string.IsNullOrWhiteSpace(s.LicenseKey))
        {
            try
            {
                // Post already turns network errors into a result, and the outcome is not
                // inspected.
                await Post("/api/license/deactivate", new { key = s.LicenseKey, device_id = DeviceId });
            }
            catch { /* idempotent */ }
        }

        ClearLocal(save: true);
    }

    public static string? TakeExpiryWarning()
    {
        // Each call writes the remaining days to the licence log. Example: 7 days gives a message
        // and 8 gives null; 0 gives the "expires today" text and any negative value gives null.
        var s = SettingsService.Current;
        if (string.IsNullOrWhiteSpace(s.LicenseKey))
            return null;

        var days = DaysUntilExpiry();
        LogLicense(
            $"expiry-warn remaining={days?.ToString() ?? "null"} exp={s.LicenseExpiresAt:o}");
        if (days is not { } d)
            return null;

        if (d < 0)
            return null;

        if (d > ExpiryWarningDaysBefore)
            return null;

        if (d == 0)
        {
            return UiLang.T(
                "Lisansınız bugün bitiyor.",
                "Your license expires today.");
        }

        return UiLang.T(
            $"Lisansınızın bitmesine {d} gün kaldı.",
            d == 1
                ? "Your license expires in 1 day."
                : $"Your license expires in {d} days.");
    }

    public static int? DaysUntilExpiry()
    {
        // Uses the stored expiry, or the token's exp claim when none is stored. The count is the
        // licence day minus today's local date; example: expiry day on the 15th seen on the 12th
        // gives 3.
        var effective = EffectiveExpiryUtc();
        if (LicenseDay(effective) is not { } expiryDay)
            return null;

        var today = DateTime.Today;

        return (int)(expiryDay - today).TotalDays;
    }

    public static string? FormatExpiryDate(DateTime? expiresAt)
    {
        // Uses the same day rule as DaysUntilExpiry, so the date shown matches the day count.
        if (LicenseDay(expiresAt) is not { } day)
            return null;

        return day.ToString("dd.MM.yyyy");
    }

    /// <summary>Bitiş anını takvim gününe çevirir: UTC 21:00 ve sonrası UTC günü, öncesi yerel gün sayılır.</summary>
    private static DateTime? LicenseDay(DateTime? value)
    {
        if (value is not { } exp)
            return null;

        // An instant at 21:30 UTC counts as that UTC date even where the local clock has already
        // passed midnight; at 20:00 UTC the local date is used.
        var utc = ToUtc(exp);
        var localDate = utc.ToLocalTime();
        if (utc.TimeOfDay >= TimeSpan.FromHours(21)) return utc.Date;
        return localDate.Date;
    }

    private static DateTime? EffectiveExpiryUtc()
    {
        var s = SettingsService.Current;
        // The expiry saved in settings wins over the token's exp claim.
        if (s.LicenseExpiresAt is { } fromSettings)
            return ToUtc(fromSettings);

        return ExpiryFromJwt(s.LicenseToken);
    }

    /// <summary>
    /// Unspecified values are taken as already in UTC, not converted.
    /// </summary>
    private static DateTime ToUtc(DateTime exp) => exp.Kind switch
    {
        DateTimeKind.Utc => exp,
        DateTimeKind.Local => exp.ToUniversalTime(),
        _ => DateTime.SpecifyKind(exp, DateTimeKind.Utc),
    };

    private static DateTime? ExpiryFromJwt(string? token)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(token))
                return null;

            var parts = token.Split('.');
            if (parts.Length < 2)
                return null;

            // Converts the base64url payload segment to standard base64 and restores padding:
            // length % 4 of 2 adds "==", of 3 adds "=". A remainder of 1 is not valid base64, so
            // decoding throws and the catch returns null.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            switch (payload.Length % 4)
            {
                case 2: payload += "=="; break;
                case 3: payload += "="; break;
            }

            var bytes = Convert.FromBase64String(payload);
            var json = Encoding.UTF8.GetString(bytes);
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("exp", out var expEl))
                return null;

            // Only a whole-number exp (seconds since the Unix epoch) is accepted; any other type
            // gives null.
            if (expEl.ValueKind != JsonValueKind.Number || !expEl.TryGetInt64(out var unix))
                return null;

            return DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Resets every licence field, including the warned-at stamp. The registry binding and DeviceId
    /// are left as they are, so a different key stays blocked after this.
    /// </summary>
    private static void ClearLocal(bool save)
    {
        var s = SettingsService.Current;
        s.LicenseKey = null;
        s.LicenseToken = null;
        s.LicenseCompany = null;
        s.LicenseSeatsUsed = 0;
        s.LicenseSeatsMax = 0;
        s.LicenseValidatedAt = null;
        s.LicenseStartsAt = null;
        s.LicenseExpiresAt = null;
        s.LicenseExpiryWarnedAt = null;
        if (save)
            SettingsService.Save();
    }

    private static bool InValidityWindow(DateTime? startsAt, DateTime? expiresAt)
    {
        // Compares local today with licence days. The window is closed when the start day is after
        // today or the expiry day is before today; the expiry day itself still counts as valid,
        // and a null bound never closes it.
        var today = DateTime.Today;
        if (startsAt is { } st && today < LicenseDay(st).GetValueOrDefault(today))
            return false;
        if (expiresAt is { } ex && today > LicenseDay(ex).GetValueOrDefault(today))
            return false;
        return true;
    }

    /// <summary>
    /// Values from the response win; company and dates fall back to the stored settings when the
    /// response leaves them null.
    /// </summary>
    private static LicenseStatus StatusFrom(ApiResult r, AppSettings s) => new()
    {
        Ok = true,
        Company = r.Company ?? s.LicenseCompany,
        SeatsUsed = r.SeatsUsed,
        SeatsMax = r.SeatsMax,
        StartsAt = r.StartsAt ?? s.LicenseStartsAt,
        ExpiresAt = r.ExpiresAt ?? s.LicenseExpiresAt,
    };

    /// <summary>Lisans yanıtındaki paylaşımlı ChatGPT/Document AI ayarlarını uygular.</summary>
    private static void ApplyLicenseServices(ApiResult parsed)
    {
        // With neither flag present in the response, the current service settings stay as they are
        // and only the reason is logged.
        if (parsed.OpenAiEnabled is null && parsed.DocumentAiEnabled is null)
        {
            LogLicense(string.IsNullOrWhiteSpace(parsed.ServicesError)
                ? "services fields missing"
                : "services err " + parsed.ServicesError);
            return;
        }

        // Once either flag is present, a null flag is passed as false, which switches that service
        // off.
        ServiceSecrets.Apply(
            parsed.OpenAiEnabled == true,
            parsed.OpenAiEndpoint,
            parsed.OpenAiApiKey,
            parsed.OpenAiModel,
            parsed.DocumentAiEnabled == true,
            parsed.DocumentAiEndpoint,
            parsed.DocumentAiKey,
            parsed.DocumentAiMonthlyPageCap);
        LogLicense(
            "services chat=" + (parsed.OpenAiEnabled == true)
            + " ep=" + (string.IsNullOrWhiteSpace(parsed.OpenAiEndpoint) ? "0" : "1")
            + " doc=" + (parsed.DocumentAiEnabled == true));
    }

    private static async Task RefreshServiceSecretsAsync()
    {
        var s = SettingsService.Current;
        // Skipped when there is no licence at all; a token or a key alone is enough to ask.
        if (string.IsNullOrWhiteSpace(s.LicenseToken) && string.IsNullOrWhiteSpace(s.LicenseKey))
            return;

        try
        {
            var body = new
            {
                key = s.LicenseKey,
                device_id = DeviceId,
                token = s.LicenseToken,
            };
            using var content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(ServerUrl + "/api/license/services?v=2", content).ConfigureAwait(false);
            // A failed or empty reply leaves in place whatever ApplyLicenseServices set. The log
            // holds a shortened error and only the token's length.
            if (!response.IsSuccessStatusCode)
            {
                var err = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                LogLicense("services http=" + (int)response.StatusCode + " " + ShortError(err)
                    + " token=" + (s.LicenseToken ?? "").Length);
                return;
            }

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var parsed = JsonSerializer.Deserialize<ServiceSecretResult>(json, Json);
            if (parsed is null || !parsed.Ok)
            {
                LogLicense("services empty");
                return;
            }

            ServiceSecrets.Apply(
                parsed.OpenAiEnabled,
                parsed.OpenAiEndpoint,
                parsed.OpenAiApiKey,
                parsed.OpenAiModel,
                parsed.DocumentAiEnabled,
                parsed.DocumentAiEndpoint,
                parsed.DocumentAiKey,
                parsed.DocumentAiMonthlyPageCap);
            LogLicense(
                "services chat=" + parsed.OpenAiEnabled
                + " ep=" + (string.IsNullOrWhiteSpace(parsed.OpenAiEndpoint) ? "0" : "1")
                + " doc=" + parsed.DocumentAiEnabled);
        }
        catch (Exception ex)
        {
            LogLicense("services fail " + ex.GetType().Name);
        }
    }

    private static async Task<ApiResult> Post(string path, object body)
    {
        var url = ServerUrl + path;
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(url, content).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            ApiResult? parsed = null;
            try
            {
                parsed = JsonSerializer.Deserialize<ApiResult>(json, Json);
            }
            catch
            {
                // geçersiz json
            }

            // Empty or invalid JSON leaves a default result with Ok false; the HTTP status still
            // drives the rest of the classification.
            parsed ??= new ApiResult();
            parsed.Reachable = true;
            parsed.StatusCode = (int)response.StatusCode;

            // A server-provided error is kept; otherwise the status code picks a message, with 401
            // and 403 getting the protected-deployment text.
            if (!response.IsSuccessStatusCode && string.IsNullOrWhiteSpace(parsed.Error))
            {
                var c = parsed.StatusCode;
                parsed.Error = c == 401 || c == 403
                    ? UiLang.T(
                        "Site lisansı reddetti (korumalı yayın). Vercel → Settings → Deployment Protection’ı kapatıp Redeploy edin.",
                        "The site blocked the license (protected deployment). Disable Vercel Deployment Protection and redeploy.")
                    : c == 404
                        ? UiLang.T("Lisans bulunamadı veya silindi.", "License was not found or was deleted.")
                        : c >= 500
                            ? UiLang.T(
                                "Lisans sunucusu yanıt veremedi. Biraz sonra tekrar deneyin.",
                                "The license server failed. Try again shortly.")
                            : $"HTTP {c}";
            }

            // Ok needs both the body's ok flag and a 2xx status.
            parsed.Ok = parsed.Ok && response.IsSuccessStatusCode;
            // QuotaFull can be set even on a successful reply, which ActivateAsync checks for
            // separately.
            parsed.QuotaFull = parsed.QuotaFull
                || parsed.StatusCode == 409
                || LooksQuotaFull(parsed.Error);
            if (!parsed.Ok && parsed.QuotaFull)
                parsed.Error = QuotaFullMessage;
            // Protected-deployment wording blocks a hard deny and makes the result transient.
            // Example: a 403 with no error body gets the protected message above, so it is treated
            // as transient, not as a revoked licence.
            var protectedDeploy = LooksProtectedDeploy(parsed.Error);
            parsed.HardDeny = !parsed.Ok
                && !protectedDeploy
                && (parsed.StatusCode is 403 or 404 or 409
                    || parsed.QuotaFull
                    || LooksRevoked(parsed.Error));
            // A 5xx, 401, 408 or 429 without revoked or quota wording is transient, and
            // ValidateAsync falls back to the grace period.
            parsed.Transient = !parsed.Ok
                && !parsed.HardDeny
                && (protectedDeploy
                    || parsed.StatusCode is >= 500 or 401 or 408 or 429);
            LogLicense(
                $"POST {path} http={parsed.StatusCode} ok={parsed.Ok} quota={parsed.QuotaFull} deny={parsed.HardDeny}");
            return parsed;
        }
        catch (Exception)
        {
            // Any exception, including a timeout, is reported as unreachable and transient, never
            // as a hard deny.
            LogLicense("POST " + path + " unreachable");
            return new ApiResult
            {
                Ok = false,
                Reachable = false,
                HardDeny = false,
                Transient = true,
                Error = UiLang.T("Lisans sunucusuna ulaşılamadı.", "Could not reach the license server."),
            };
        }
    }

    /// <summary>
    /// One shared text, so Post and ActivateAsync show the same quota message.
    /// </summary>
    public static string QuotaFullMessage => UiLang.T(
        "Bu lisansın kotası doludur. Yöneticinizle görüşünüz veya IXRIRA Arge ile iletişime geçiniz.",
        "This license has no seats left. Please contact your administrator or IXRIRA Arge.");

    private static void LogLicense(string line)
    {
        try
        {
            // Adds a line with the local time of day to license.log and also sends it to AppLog.
            // File errors are swallowed so logging never breaks a licence call.
            Directory.CreateDirectory(AppPaths.LogsRoot);
            File.AppendAllText(
                Path.Combine(AppPaths.LogsRoot, "license.log"),
                DateTime.Now.ToString("HH:mm:ss") + " " + line + Environment.NewLine);
        }
        catch
        {
            // kayıt tutulamadıysa sessizce yut
        }

        AppLog.Info("license", line);
    }

    /// <summary>Document AI kullanımını arka planda lisans sunucusuna bildirir.</summary>
    public static void ReportDocumentAi(
        string? fileName,
        string? model,
        string? outcome,
        string? detail,
        int pages)
    {
        // Runs in the background and never throws. It is skipped when no licence is stored; detail
        // is flattened to one line and cut to 160 characters, and only the file name part of the
        // path is sent.
        _ = Task.Run(async () =>
        {
            try
            {
                var s = SettingsService.Current;
                if (string.IsNullOrWhiteSpace(s.LicenseToken) && string.IsNullOrWhiteSpace(s.LicenseKey))
                    return;

                var shortDetail = (detail ?? "")
                    .Replace("\r", " ")
                    .Replace("\n", " ")
                    .Trim();
                if (shortDetail.Length > 160)
                    shortDetail = shortDetail.Substring(0, 160);

                var body = new
                {
                    key = s.LicenseKey,
                    device_id = DeviceId,
                    token = s.LicenseToken,
                    file_name = Path.GetFileName(fileName ?? ""),
                    model,
                    outcome,
                    detail = shortDetail,
                    pages,
                };
                using var content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
                using var response = await Http.PostAsync(ServerUrl + "/api/license/document-ai", content).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    LogLicense("docai http=" + (int)response.StatusCode);
            }
            catch (Exception ex)
            {
                LogLicense("docai fail " + ex.GetType().Name);
            }
        });
    }

    private static bool LooksQuotaFull(string? error)
    {
        // Case-insensitive substring match on Turkish and English quota wording; a null error
        // matches nothing.
        var t = (error ?? "").ToLowerInvariant();
        return t.Contains("kotası doldu")
            || t.Contains("kota doldu")
            || t.Contains("quota")
            || t.Contains("no seats");
    }

    private static bool LooksRevoked(string? error)
    {
        var t = (error ?? "").ToLowerInvariant();
        // Expiry wording counts as revoked only when it does not also mention a session or token,
        // so an expired login token does not wipe the licence.
        return t.Contains("lisans yok")
            || t.Contains("silindi")
            || t.Contains("iptal")
            || t.Contains("henüz başlamadı")
            || (t.Contains("süresi doldu") && !t.Contains("oturum"))
            || (t.Contains("süresi dolmuş") && !t.Contains("oturum"))
            || (t.Contains("expired") && !t.Contains("session") && !t.Contains("token") && !t.Contains("oturum"))
            || t.Contains("revoked")
            || t.Contains("not found")
            || t.Contains("deleted")
            || t.Contains("koltuk iptal");
    }

    private static bool LooksProtectedDeploy(string? error)
    {
        var t = (error ?? "").ToLowerInvariant();
        return t.Contains("korumalı")
            || t.Contains("deployment protection")
            || t.Contains("protected deployment");
    }

    /// <summary>
    /// Null becomes an empty string, which Fingerprint and IsOtherKeyOnThisPc treat as "no key".
    /// </summary>
    private static string NormalizeKey(string? raw) =>
        (raw ?? "").Replace(" ", "", StringComparison.Ordinal).Trim().ToUpperInvariant();

    private static string ReadBoundFp()
    {
        try
        {
            // A missing key, missing value, or read error all give an empty string, meaning
            // nothing is bound.
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(BoundRegPath);
            var v = Convert.ToString(k?.GetValue(BoundRegName))?.Trim();
            if (!string.IsNullOrWhiteSpace(v))
                return v;
        }
        catch { }

        return "";
    }

    /// <summary>Anahtarın SHA256 hex'ini bu kullanıcının kayıt defterine yazar.</summary>
    private static void RememberBound(string? licenseKey)
    {
        // Overwrites any earlier binding; an empty key writes nothing, and registry errors are
        // ignored.
        var fp = Fingerprint(licenseKey);
        if (string.IsNullOrWhiteSpace(fp))
            return;

        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(BoundRegPath);
            k?.SetValue(BoundRegName, fp, Microsoft.Win32.RegistryValueKind.String);
        }
        catch { }
    }

    /// <summary>Kayıt defterinde bağlı anahtar yoksa ayarlarda saklı anahtarı sabitler.</summary>
    private static void RememberBoundFromStored()
    {
        // An existing binding is never replaced here.
        if (!string.IsNullOrWhiteSpace(ReadBoundFp()))
            return;

        var stored = NormalizeKey(SettingsService.Current.LicenseKey);
        if (!string.IsNullOrWhiteSpace(stored))
            RememberBound(stored);
    }

    /// <summary>Bu PC'ye daha önce bağlanmış anahtar farklıysa true (kayıt yoksa önce saklı anahtarı sabitler).</summary>
    private static bool IsOtherKeyOnThisPc(string? incoming)
    {
        RememberBoundFromStored();
        var stored = ReadBoundFp();
        // With no binding or an empty incoming key, nothing counts as a conflict. Hex is compared
        // ignoring case.
        if (string.IsNullOrWhiteSpace(stored) || string.IsNullOrWhiteSpace(incoming))
            return false;

        return !string.Equals(stored, Fingerprint(incoming),
            StringComparison.OrdinalIgnoreCase);
    }

    private static string Fingerprint(string? licenseKey)
    {
        // Gives the full 64-character uppercase hex of the normalized key, the form stored in the
        // registry.
        var k = NormalizeKey(licenseKey);
        if (string.IsNullOrWhiteSpace(k))
            return "";

        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(k)));
    }

    /// <summary>
    /// BoundMismatch lets callers tell a refused second key apart from a server error.
    /// </summary>
    private static LicenseStatus BoundMismatchStatus() => new()
    {
        Ok = false,
        BoundMismatch = true,
        Error = UiLang.T(
            "Bu bilgisayarda zaten bir lisans anahtarı etkinleştirilmiş. Yeni bir anahtar giremezsiniz. Lütfen bu cihaz için doğru anahtarı yazın.",
            "This computer already has a license key. You cannot activate a different key. Enter the correct key for this device."),
    };

    private static string ComputeDeviceId()
    {
        // If MachineGuid cannot be read it stays empty, and the ID then depends only on machine
        // and user name.
        string machineGuid = "";
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography");
            machineGuid = Convert.ToString(k?.GetValue("MachineGuid")) ?? "";
        }
        catch { /* erişilemezse boş kalır */ }

        // SHA-256 of "guid|machine|user", keeping the first 32 hex characters (128 bits).
        var raw = $"{machineGuid}|{Environment.MachineName}|{Environment.UserName}";
        return Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(raw)))
            .Substring(0, 32);
    }

    private static string ShortError(string body)
    {
        var t = body ?? "";
        try
        {
            // A JSON body gives its error property. A body that is not JSON becomes "html" when it
            // contains '<', otherwise empty. The result is cut to 140 characters on one line.
            using var doc = JsonDocument.Parse(t);
            if (doc.RootElement.TryGetProperty("error", out var err))
                t = err.GetString() ?? "";
        }
        catch
        {
            t = t.Contains('<') ? "html" : "";
        }

        t = t.Replace("\r", " ").Replace("\n", " ").Trim();
        return t.Length > 140 ? t[..140] : t;
    }

    /// <summary>
    /// Deserialized server reply. Reachable, HardDeny, Transient, QuotaFull and StatusCode are
    /// overwritten by Post after parsing. The nullable service flags let ApplyLicenseServices tell
    /// a missing field from false.
    /// </summary>
    private sealed class ApiResult
    {
        public bool Ok { get; set; }
        public string? Error { get; set; }
        public string? Company { get; set; }
        public int SeatsUsed { get; set; }
        public int SeatsMax { get; set; }
        public string? Token { get; set; }
        public DateTime? StartsAt { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public bool Reachable { get; set; }
        public bool HardDeny { get; set; }
        public bool Transient { get; set; }
        public bool QuotaFull { get; set; }
        public int StatusCode { get; set; }
        public bool? OpenAiEnabled { get; set; }
        public string? OpenAiEndpoint { get; set; }
        public string? OpenAiApiKey { get; set; }
        public string? OpenAiModel { get; set; }
        public bool? DocumentAiEnabled { get; set; }
        public string? DocumentAiEndpoint { get; set; }
        public string? DocumentAiKey { get; set; }
        public int DocumentAiMonthlyPageCap { get; set; }
        public string? ServicesError { get; set; }
    }

    /// <summary>
    /// Reply of the services endpoint; flags are non-nullable, so a missing field reads as false.
    /// </summary>
    private sealed class ServiceSecretResult
    {
        public bool Ok { get; set; }
        public bool OpenAiEnabled { get; set; }
        public string? OpenAiEndpoint { get; set; }
        public string? OpenAiApiKey { get; set; }
        public string? OpenAiModel { get; set; }
        public bool DocumentAiEnabled { get; set; }
        public string? DocumentAiEndpoint { get; set; }
        public string? DocumentAiKey { get; set; }
        public int DocumentAiMonthlyPageCap { get; set; }
    }
}
