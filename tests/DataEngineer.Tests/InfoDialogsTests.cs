/*
 * Opens the licence, settings, learn and assistant dialogs on an STA thread. Each test finds
 * controls by name, sets their values, clicks buttons and checks what the dialog shows or what was
 * saved. The constructor moves XDG_DATA_HOME to a new temp folder and DE_SITE_URL to an address
 * with no listener. Dispose puts both variables back and deletes the folder. Environment variables
 * are process-wide, so these changes are why the tests sit in their own collection.
 */
using System.Windows.Forms;
using DataEngineer.Core;
using DataEngineer.UI;
using DataEngineer.UI.Dialogs;
using Xunit;
using static DataEngineer.Tests.TestUi;

namespace DataEngineer.Tests;

/// <summary>
/// Points the process's app data (XDG_DATA_HOME, which Mono reads for LocalApplicationData) and
/// the licence server (DE_SITE_URL) elsewhere while it runs; no other test runs meanwhile.
/// </summary>
[CollectionDefinition("InfoDialogs")]
public class InfoDialogsCollection { }

[Collection("InfoDialogs")]
public sealed class InfoDialogsTests : IDisposable
{
    /// <summary>
    /// Field initialisers run before the constructor body, so the old values are captured before
    /// they are replaced.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), "de-info-" + Guid.NewGuid().ToString("N"));
    private readonly string? _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? _oldSite = Environment.GetEnvironmentVariable("DE_SITE_URL");

    public InfoDialogsTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        // 127.0.0.2 is loopback on this machine with nothing listening on port 9, so the licence
        // call fails to connect here. (UpdateChannel skips only localhost/127.0.0.1/::1.)
        Environment.SetEnvironmentVariable("DE_SITE_URL", "http://127.0.0.2:9");
    }

    public void Dispose()
    {
        // Setting a variable to null removes it, which restores a variable that was unset before.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);
        Environment.SetEnvironmentVariable("DE_SITE_URL", _oldSite);
        // A failed delete is ignored, so cleanup never fails a test.
        try { Directory.Delete(_data, true); } catch { }
    }

    [Fact]
    public void LicenseDialogShowsTheServersRefusal() => Sta(() =>
    {
        using var dialog = Shown(new LicenseDialog());
        var status = Find<Label>(dialog, "licenseStatus");
        Find<TextBox>(dialog, "licenseKey").Text = "ABCD-EFGH-IJKL";
        // The click goes to the unreachable server, so activation must fail.
        Find<Button>(dialog, "activate").PerformClick();
        // UiLang.T picks the Turkish or English text to match the current UI language.
        var refusal = UiLang.T("Lisans sunucusuna ulaşılamadı.", "Could not reach the license server.");
        // The status changes after the click returns, so messages are pumped until it does.
        Pump(() => status.Text == refusal);
        Assert.Equal(refusal, status.Text);
        Assert.False(LicenseService.IsUsable);
        // A failed activation stores no token.
        Assert.Null(SettingsService.Current.LicenseToken);
    });

    [Fact]
    public void SettingsDialogSavesAndReloadsAChangedValue() => Sta(() =>
    {
        var before = SettingsService.Current.DefaultCurrency;
        // Picks a value that differs from the current one, so a save that does nothing would be
        // caught.
        var changed = before == "EUR" ? "USD" : "EUR";
        // Captured so the finally block can restore language and settings even when an assertion
        // fails.
        var (turkish, language) = (UiLang.IsTurkish, SettingsService.Current.Language);
        try
        {
            // English in use while "tr" is saved: the list shows English, and choosing Türkçe applies it.
            SettingsService.Current.Language = "tr";
            UiLang.SetTurkish(false);
            using (var dialog = Shown(new SettingsDialog()))
            {
                var languages = Find<ComboBox>(dialog, "language");
                Assert.Equal("English", languages.Text);
                languages.SelectedIndex = 0;
                Find<ComboBox>(dialog, "currency").Text = changed;
                Find<TextBox>(dialog, "mailFrom").Text = "sender@mail.example";
                Find<Button>(dialog, "save").PerformClick();
            }

            Assert.True(UiLang.IsTurkish);
            // Read straight from the settings file rather than SettingsService.Current, which
            // shows the value reached disk.
            Assert.Equal(changed, JsonStore.Load(AppPaths.SettingsFile, () => new AppSettings()).DefaultCurrency);
            Assert.Equal("sender@mail.example", MailAccount.Load().From);
            // A fresh dialog has to load both values back from storage.
            using var again = new SettingsDialog();
            Assert.Equal(changed, Find<ComboBox>(again, "currency").Text);
            Assert.Equal("sender@mail.example", Find<TextBox>(again, "mailFrom").Text);
        }
        finally
        {
            SettingsService.Current.DefaultCurrency = before;
            SettingsService.Current.Language = language;
            UiLang.SetTurkish(turkish);
            // Saved again so later tests in this process see the settings as they were.
            SettingsService.Save();
        }
    });

    [Fact]
    public void LearnDialogShowsALessonWithItsPicture() => Sta(() =>
    {
        using var dialog = Shown(new LearnDialog());
        // The picture is drawn in the light theme; the user's dark theme stays.
        var dark = Theme.Dark;
        // The theme is forced dark while a lesson is picked, and put back before the asserts so a
        // failure can't leave it dark.
        Theme.SetDark(true);
        Find<ListBox>(dialog, "lessons").SelectedIndex = 4;
        var stayedDark = Theme.Dark;
        Theme.SetDark(dark);
        Assert.True(stayedDark);
        // Index 4 is the fifth lesson, the one selected above.
        var lesson = LearnKnowledge.Lessons[4];
        Assert.Equal(lesson.Title, Find<Label>(dialog, "lessonTitle").Text);
        // Steps are numbered from 1 in the lesson text.
        Assert.Contains("1. " + lesson.Steps[0], Find<TextBox>(dialog, "lessonText").Text);
        var picture = Find<PictureBox>(dialog, "lessonPicture");
        Assert.NotNull(picture.Image);
        // The picture is drawn at exactly the box's size.
        Assert.Equal(picture.Size, picture.Image.Size);
    });

    [Fact]
    public void AssistantAnswersFromTheLessonsWithoutAnAiService() => Sta(() =>
    {
        using var dialog = Shown(new AssistDialog());
        var chat = Find<TextBox>(dialog, "chat");
        Find<TextBox>(dialog, "question").Text = UiLang.T("Taranmış PDF için OCR nasıl çalışır?", "How does OCR work for a scanned PDF?");
        Find<Button>(dialog, "ask").PerformClick();
        // The answer must come from the local "ocr" knowledge chunk, with no AI service involved.
        var ocr = LearnKnowledge.Chunks.Single(c => c.Id == "ocr");
        Pump(() => chat.Text.Contains(ocr.Title));
        Assert.Contains(ocr.Text, chat.Text);
    });
}
