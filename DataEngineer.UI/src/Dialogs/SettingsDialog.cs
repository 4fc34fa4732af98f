/*
 * Edits the user-facing fields of SettingsService.Current and a MailAccount loaded once when the
 * dialog is created. The constructor fills the controls from both; Save copies them back, writes
 * the settings and then the mail account, and sets DialogResult to OK only when both writes
 * succeed. Every field, and the UI language through UiLang.SetTurkish, is assigned in memory
 * before either write. Cancel closes without touching either object.
 */
using DataEngineer.Core;
using static DataEngineer.UI.Dialogs.FeedbackDialog;

namespace DataEngineer.UI.Dialogs;

/// <summary>
/// The AppSettings fields a user sets (language, default currency, AI switches) and the mail
/// account that MailSender reads ("Settings -> Mail settings").
/// </summary>
public sealed class SettingsDialog : Form
{
    /// <summary>
    /// In the same order as the language list items: index 0 (Türkçe) maps to "tr", index 1
    /// (English) to "en".
    /// </summary>
    private static readonly string[] Languages = { "tr", "en" };
    /// <summary>
    /// A drop-down list, so the index is always one of the two entries; the currency box is
    /// editable and takes any typed code.
    /// </summary>
    private readonly ComboBox _language = new() { Name = "language", DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _currency = new() { Name = "currency" };
    private readonly CheckBox _tableAi = new() { Name = "aiTableAssist", AutoSize = true };
    private readonly CheckBox _documentAi = new() { Name = "documentAi", AutoSize = true };
    private readonly TextBox _from = new() { Name = "mailFrom" };
    private readonly TextBox _password = new() { Name = "mailPassword", UseSystemPasswordChar = true };
    private readonly TextBox _smtp = new() { Name = "mailSmtp" };
    private readonly TextBox _port = new() { Name = "mailPort" };
    private readonly MailAccount _account = MailAccount.Load();

    public SettingsDialog()
    {
        Text = UiText.SettingsTitle;
        Width = 560;
        Height = 470;
        Theme.StyleForm(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Theme.EnableCustomHeader(this);

        var s = SettingsService.Current;
        _language.Items.AddRange(new object[] { "Türkçe", "English" });
        // The preselected entry follows the current UI language, not the stored Language field.
        _language.SelectedIndex = UiLang.IsTurkish ? 0 : 1;
        _language.SetBounds(20, 40, 240, 28);
        _currency.Items.AddRange(new object[] { "TRY", "USD", "EUR", "GBP" });
        _currency.Text = s.DefaultCurrency;
        _currency.SetBounds(280, 40, 240, 28);
        _tableAi.Text = UiLang.T("Tablo sütun önerisi (AI)", "Table column suggestion (AI)");
        _tableAi.Checked = s.AiTableAssist;
        _tableAi.Location = new Point(20, 80);
        _documentAi.Text = UiLang.T("Belge okumada Document AI", "Document AI for reading documents");
        _documentAi.Checked = s.DocumentAiEnabled;
        _documentAi.Location = new Point(280, 80);

        _from.SetBounds(20, 168, 240, 28);
        _from.Text = _account.From;
        _password.SetBounds(280, 168, 240, 28);
        _password.Text = _account.Password;
        _smtp.SetBounds(20, 228, 240, 28);
        _smtp.Text = _account.Smtp;
        _smtp.PlaceholderText = UiLang.T("Boşsa gönderici adresinden", "Blank: from the sender's domain");
        _port.SetBounds(280, 228, 240, 28);
        // A port of 0 shows as a blank box, so the 587 placeholder appears.
        _port.Text = _account.Port > 0 ? _account.Port.ToString() : "";
        _port.PlaceholderText = "587";

        var save = Theme.PrimaryButton(UiText.Save, 120);
        save.Name = "save";
        save.Location = new Point(280, 360);
        save.Click += (_, _) => Save();
        var cancel = Theme.GhostButton(UiText.Cancel, 100);
        cancel.Location = new Point(420, 360);
        cancel.Click += (_, _) => Close();

        Controls.AddRange(new Control[]
        {
            L(UiLang.T("Dil", "Language"), 20), _language, L(UiLang.T("Varsayılan para birimi", "Default currency"), 20, 280), _currency, _tableAi, _documentAi,
            L(UiLang.T("Mail ayarı", "Mail settings"), 120), L(UiLang.T("Gönderici mail", "Sender email"), 148), _from, L(UiLang.T("Şifre (uygulama şifresi)", "Password (app password)"), 148, 280), _password,
            L(UiLang.T("SMTP sunucusu", "SMTP server"), 208), _smtp, L("Port", 208, 280), _port, save, cancel,
        });
    }

    private void Save()
    {
        var s = SettingsService.Current;
        // Math.Max turns an index of -1 (nothing selected) into 0, that is "tr".
        var language = Languages[Math.Max(0, _language.SelectedIndex)];
        // The chosen language applies at once, so the next window already opens in it.
        UiLang.SetTurkish(language == "tr");
        s.Language = language;
        // A blank currency keeps the one saved before.
        if (!string.IsNullOrWhiteSpace(_currency.Text))
            s.DefaultCurrency = _currency.Text.Trim().ToUpperInvariant();
        s.AiTableAssist = _tableAi.Checked;
        s.DocumentAiEnabled = _documentAi.Checked;

        _account.From = _from.Text.Trim();
        // The password is kept exactly as typed, spaces included.
        _account.Password = _password.Text;
        _account.Smtp = _smtp.Text.Trim();
        // 0 (blank or not a number) means the default port.
        _account.Port = int.TryParse(_port.Text.Trim(), out var port) && port > 0 ? port : 0;
        try
        {
            // Settings are written first; if that throws, the mail account is not written.
            SettingsService.Save();
            _account.Save();
        }
        catch (Exception ex)
        {
            // The dialog stays open and DialogResult stays unset, so the user can correct and save
            // again.
            MessageBox.Show(this, UiLang.T("Ayarlar kaydedilemedi: ", "Settings could not be saved: ") + ex.Message, "Data Engineer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Setting DialogResult on a modal form closes it and reports OK to the caller.
        DialogResult = DialogResult.OK;
    }
}
