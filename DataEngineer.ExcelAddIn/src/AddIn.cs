using DataEngineer.Core;
using ExcelDna.Integration;

namespace DataEngineer.ExcelAddIn;

/// <summary>Eklentinin başlangıcı: Excel yüklerken AutoOpen, kapatırken AutoClose çağrılır.</summary>
public sealed class AddIn : IExcelAddIn
{
    public void AutoOpen()
    {
        // The language comes first, because the menu captions are read through UiText.
        ExcelLang.Apply();
        MenuFace.Apply();
        LicenseService.BeginBackgroundCheck();
        MailJob.Start();
        try { ExcelBridge.App.SheetSelectionChange += AddInRuntime.OnSelectionChange; }
        catch (Exception ex) { AppLog.Local("addin", "selection events " + ex.Message); }
        ViewerHost.ScheduleWarm();
        ViewerHost.OpenIfAnotherExcelHasIt();
    }

    public void AutoClose()
    {
        try { ExcelBridge.App.SheetSelectionChange -= AddInRuntime.OnSelectionChange; } catch { }
        ViewerHost.Shutdown();
        MailJob.Stop();
    }
}
