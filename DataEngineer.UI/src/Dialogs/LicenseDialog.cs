/*
 * Shows a licence key box and a status label, with buttons to activate the typed key, check the
 * stored licence, or remove it, each through LicenseService. All three go through Run, which
 * disables them, awaits the call on a pool thread, then shows either the error of a failed status
 * or the stored-licence text that Describe builds from SettingsService.Current. The key box is
 * filled from the saved key and cleared after a removal.
 */
using DataEngineer.Core;

namespace DataEngineer.UI.Dialogs;

/// <summary>
/// Licence key entry. The dialog decides nothing itself: it sends the key through LicenseService to
/// the licence server and shows that answer, or the stored licence fields of AppSettings.
/// </summary>
public sealed class LicenseDialog : Form
{
    private readonly TextBox _key = new() { Name = "licenseKey" };
    private readonly Label _status = new() { Name = "licenseStatus" };
    private readonly Button _activate = Theme.PrimaryButton(UiLang.T("Etkinleştir", "Activate"), 120);
    private readonly Button _check = Theme.GhostButton(UiLang.T("Doğrula", "Check"), 100);
    private readonly Button _deactivate = Theme.GhostButton(UiLang.T("Kaldır", "Remove"), 100);
    private readonly Button _close = Theme.GhostButton(UiText.Close, 100);

    public LicenseDialog()
    {
        Text = UiText.RibbonLabel("btnLicense");
        Width = 560;
        Height = 330;
        Theme.StyleForm(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Theme.EnableCustomHeader(this);

        var intro = new Label { Left = 20, Top = 16, Width = 500, Height = 40, ForeColor = Theme.Muted, Text = UiText.RibbonSuper("btnLicense") };
        var keyLabel = new Label { Left = 20, Top = 64, AutoSize = true, Font = Theme.UiBold, ForeColor = Theme.TealDark, Text = UiLang.T("Lisans anahtarı", "License key") };
        _key.SetBounds(20, 84, 500, 28);
        // Empty when no key is saved.
        _key.Text = SettingsService.Current.LicenseKey ?? "";
        _status.SetBounds(20, 124, 500, 80);
        // The first status comes from the stored fields alone, without contacting the server.
        _status.Text = Describe();

        _activate.Name = "activate";
        _activate.Location = new Point(20, 224);
        _activate.Click += async (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(_key.Text))
            {
                SetStatus(UiLang.T("Lisans anahtarını yazın.", "Enter the license key."), false);
                return;
            }

            // The text is read here on the UI thread, because the call itself runs on a pool
            // thread inside Run.
            var key = _key.Text;
            await Run(async () => await LicenseService.ActivateAsync(key));
        };
        _check.Location = new Point(150, 224);
        _check.Click += async (_, _) => await Run(async () => await LicenseService.ValidateAsync());
        _deactivate.Location = new Point(260, 224);
        _deactivate.Click += async (_, _) =>
        {
            if (MessageBox.Show(this, UiLang.T("Lisans bu bilgisayardan kaldırılsın mı?", "Remove the license from this computer?"), "Data Engineer", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // Deactivate has no status of its own: the cleared local fields are shown afterwards.
            await Run(async () => { await LicenseService.DeactivateAsync(); return null; });
            // Runs whether or not the removal failed, since Run catches the call's exceptions.
            _key.Clear();
        };
        _close.Location = new Point(420, 224);
        _close.Click += (_, _) => Close();

        Controls.AddRange(new Control[] { intro, keyLabel, _key, _status, _activate, _check, _deactivate, _close });
    }

    /// <summary>
    /// Runs a licence call off the UI thread (it waits on the network) and shows its answer; a null
    /// or successful answer shows the stored licence.
    /// </summary>
    private async Task Run(Func<Task<LicenseStatus?>> call)
    {
        // Close is not in this set and stays usable while a call is pending.
        foreach (var b in new[] { _activate, _check, _deactivate })
            b.Enabled = false;
        SetStatus(UiLang.T("Lisans sunucusuna bağlanılıyor…", "Contacting the license server…"), true);
        LicenseStatus? status;
        try
        {
            // Task.Run unwraps the returned task, so status is the call's own result, and the
            // await resumes on the UI thread before controls are touched.
            status = await Task.Run(call);
        }
        catch (Exception ex)
        {
            // A thrown exception becomes a failed status, so it is shown by the same path as a
            // refusal from the server.
            status = new LicenseStatus { Ok = false, Error = ex.Message };
        }

        // No finally is needed: every exception of the call was caught above.
        foreach (var b in new[] { _activate, _check, _deactivate })
            b.Enabled = true;
        // Only Ok false shows an error; a null status (removal) or Ok true shows the stored
        // licence. A failed status with no Error gets the generic message.
        if (status is { Ok: false })
            SetStatus(status.Error ?? UiLang.T("Lisans doğrulanamadı.", "License could not be validated."), false);
        else
            SetStatus(Describe(), true);
    }

    private void SetStatus(string text, bool ok)
    {
        // Red text for failures, the theme's text colour otherwise.
        _status.ForeColor = ok ? Theme.Text : Color.FromArgb(192, 57, 43);
        _status.Text = text;
    }

    /// <summary>The licence as AppSettings holds it after the last server answer.</summary>
    private static string Describe()
    {
        var s = SettingsService.Current;
        // An unusable licence is reported as either no key at all or a key the server has not
        // validated.
        if (!LicenseService.IsUsable)
            return string.IsNullOrWhiteSpace(s.LicenseKey)
                ? UiLang.T("Lisans girilmedi.", "No license entered.")
                : UiLang.T("Lisans sunucuda doğrulanmadı.", "The license is not validated by the server.");

        var text = UiLang.T("Lisans etkin", "License active");
        if (!string.IsNullOrWhiteSpace(s.LicenseCompany))
            text += " — " + s.LicenseCompany;
        // Seats appear only with a positive maximum; 3 used of 10 shows "Seats used: 3 / 10" on
        // its own line.
        if (s.LicenseSeatsMax > 0)
            text += Environment.NewLine + UiLang.T("Kullanılan koltuk: ", "Seats used: ") + s.LicenseSeatsUsed + " / " + s.LicenseSeatsMax;
        // When FormatExpiryDate gives null the expiry line is left out.
        if (LicenseService.FormatExpiryDate(s.LicenseExpiresAt) is { } until)
            text += Environment.NewLine + UiLang.T("Bitiş: ", "Expires: ") + until;
        return text;
    }
}
