/*
 * Keeps one viewer task pane per Excel window, keyed by window handle, and routes show, hide,
 * toggle, window-switch and shutdown requests to the matching pane. Each slot pairs a custom task
 * pane with its TaskPaneHost. Slots whose COM pane has gone away are detected by probing, then
 * dropped, and a new pane is built on demand. A new pane is created hidden, docked right and
 * widened to Excel's maximum before it is shown. Whether any pane here is visible is mirrored into
 * a per-process marker file in a shared folder. Other Excel processes read those markers to open
 * their own viewer when one is already open. A delayed warm-up can build a hidden pane early with
 * the session attached.
 */
using System.Windows.Forms;
using DataEngineer.Core;
using DataEngineer.UI;
using DataEngineer.UI.Controls;
using ExcelDna.Integration.CustomUI;
using Excel = Microsoft.Office.Interop.Excel;

namespace DataEngineer.ExcelAddIn;

/// <summary>
/// Her Excel penceresi kendine ait tam sayfa “viewer” paneli sahibidir.
/// </summary>
internal static class ViewerHost
{
    /// <summary>
    /// Keyed by Excel window handle, or by the host control's own handle when no Excel handle could
    /// be found.
    /// </summary>
    static readonly Dictionary<int, Slot> Slots = new();
    /// <summary>
    /// Last pane width set or read; PersistWidth writes it to settings.
    /// </summary>
    static int _width;
    /// <summary>
    /// Set while Follow is showing a pane, so a nested Follow call during that work returns at
    /// once.
    /// </summary>
    static bool _syncing;
    /// <summary>
    /// True from scheduling until the warm-up tick has finished, so ScheduleWarm never stacks a
    /// second warm-up.
    /// </summary>
    static bool _warming;
    /// <summary>
    /// Set the first time any pane is shown and reset by Shutdown. Until then, Warm hides the pane
    /// it prepares.
    /// </summary>
    static bool _userShown;
    /// <summary>
    /// Shared by ScheduleWarm and OpenIfAnotherExcelHasIt: scheduling either one stops and disposes
    /// whichever timer is pending.
    /// </summary>
    static System.Windows.Forms.Timer? _warmTimer;

    /// <summary>
    /// Resolved through the active Excel window on each read, so it is null whenever that window
    /// has no live slot.
    /// </summary>
    public static DocumentViewerControl? Viewer => Current()?.Viewer;

    public static bool IsVisible => IsVisibleFor(null);

    public static DocumentViewerControl? ViewerFor(Excel.Window? window)
    {
        return SlotFor(window)?.Viewer;
    }

    public static DocumentViewerControl? ViewerForHwnd(int hwnd)
    {
        // A nonzero handle without a live slot returns null; only 0 falls back to the active
        // window.
        var v = SlotForHwnd(hwnd)?.Viewer;
        // Tutamaç bilinmiyorsa (0) etkin pencerenin viewer’ına düş
        if (v is null && hwnd == 0)
        {
            var cur = Current();
            if (cur is not null)
            {
                return cur.Viewer;
            }
        }
        return v;
    }

    /// <summary>
    /// For a given window only that window's own slot counts; only a null window falls back to the
    /// active window's slot. Visibility also requires the host to be at least 180x160, so a
    /// collapsed pane counts as hidden.
    /// </summary>
    public static bool IsVisibleFor(Excel.Window? window)
    {
        return IsSlotVisible(SlotFor(window) ?? (window is null ? Current() : null));
    }

    /// <summary>
    /// Unlike IsVisible, skips the host size check; any exception from the COM pane reads as
    /// closed.
    /// </summary>
    public static bool IsPaneOpen
    {
        get
        {
            try
            {
                var slot = Current();
                return slot is not null && SlotAlive(slot) && slot.Pane.Visible;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>Verilen viewer’ı barındıran canlı slotun pencere tutamacı; yoksa 0.</summary>
    public static int HwndOfViewer(DocumentViewerControl? viewer)
    {
        if (viewer is null)
        {
            return 0;
        }
        foreach (var slot in Slots.Values)
        {
            if (SlotAlive(slot) && ReferenceEquals(slot.Viewer, viewer))
            {
                return slot.Hwnd;
            }
        }
        return 0;
    }

    /// <summary>Açık her viewer’daki dosya listesini tazeler.</summary>
    public static void RefreshDocumentLists()
    {
        // Iterates over a snapshot of the slots; a failure in one viewer does not stop the others
        // from refreshing.
        foreach (var slot in Slots.Values.ToList())
        {
            if (!SlotAlive(slot))
            {
                continue;
            }
            try
            {
                slot.Viewer.RefreshDocumentList();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Excel açılırken viewer’ı hemen değil, kısa bir beklemeden sonra gizli olarak hazırlar.
    /// Hazırlık sürerken ya da canlı bir slot varken tekrar zamanlanmaz.
    /// </summary>
    public static void ScheduleWarm()
    {
        if (_warming || Slots.Values.Any(SlotAlive))
        {
            return;
        }
        _warming = true;
        try
        {
            _warmTimer?.Stop();
            _warmTimer?.Dispose();
            // Fires after 400 ms. The tick disposes its own timer before doing any work, so it
            // runs only once.
            _warmTimer = new System.Windows.Forms.Timer { Interval = 400 };
            _warmTimer.Tick += (_, _) =>
            {
                _warmTimer?.Stop();
                _warmTimer?.Dispose();
                _warmTimer = null;
                try
                {
                    Warm();
                }
                catch (Exception ex)
                {
                    Log("warm fail " + ex.Message);
                }
                finally
                {
                    // Cleared even when Warm throws, so a later ScheduleWarm can try again.
                    _warming = false;
                }
            };
            _warmTimer.Start();
        }
        catch
        {
            // If setting up the timer fails, the flag is cleared so that warming is not blocked
            // from then on.
            _warming = false;
        }
    }

    static void Warm()
    {
        // Bekleme sırasında bir slot oluştuysa hazırlığa gerek yok
        if (Slots.Values.Any(SlotAlive))
        {
            return;
        }
        // Gizli slot: oturumu önceden bağla, böylece kullanıcı açtığında viewer dolu gelir
        var window = ExcelBridge.ActiveExcelWindow();
        // Without a session, no pane is created at all.
        var session = AddInRuntime.Session;
        if (session is null)
        {
            return;
        }
        var slot = EnsureSlot(window, session);
        // Only before the user has shown any pane; after that, warming leaves the pane's
        // visibility alone.
        if (!_userShown)
        {
            try
            {
                slot.Pane.Visible = false;
            }
            catch
            {
                // oh well
            }
        }
        NativeDock.HideHostCaption(slot.Host);
        try
        {
            slot.Viewer.AttachSession(session);
        }
        catch
        {
            // oh well
        }
        Log("warmed hwnd=" + slot.Hwnd);
    }

    /// <summary>
    /// Returns the viewer of the pane for the given window, or for the active one, creating the
    /// pane if needed. wasVisible is captured before anything changes, so only a closed-to-open
    /// transition calls PrepareFreshOpen. Showing a pane that is already open keeps its current
    /// view.
    /// </summary>
    public static DocumentViewerControl Show(WorkbookSession session, Excel.Window? window = null)
    {
        window ??= ExcelBridge.ActiveExcelWindow();
        var wasVisible = false;
        try
        {
            var current = SlotFor(window) ?? (window is null ? Current() : null);
            wasVisible = current is not null && SlotAlive(current) && current.Pane.Visible;
        }
        catch
        {
            // pane may not exist yet
        }

        try
        {
            var slot = EnsureSlot(window, session);
            ShowSlot(slot, session);
            FitHalfPage(slot, window);
            if (!wasVisible)
            {
                // Aç: önceki seçimin sonucu değil dosya listesi ekrana gelir; arama temiz başlar.
                slot.Viewer.PrepareFreshOpen();
            }
            Log($"show hwnd={slot.Hwnd} panes={Slots.Count} fresh={!wasVisible}");
            return slot.Viewer;
        }
        catch (Exception ex)
        {
            Log("show fail " + ex.Message);
            // On failure, dead slots are purged and the whole sequence is retried once for COM or
            // dead-pane errors. An exception in the retry propagates, and any other error is
            // rethrown unchanged.
            DropDead();
            if (IsPaneDead(ex) || ex is System.Runtime.InteropServices.COMException)
            {
                // Kapatılmış; listeden çıkardık, aynı komut temiz pencereyle yeniden çakıyor.
                var slot = EnsureSlot(window ?? ExcelBridge.ActiveExcelWindow(), session);
                ShowSlot(slot, session);
                FitHalfPage(slot, window);
                if (!wasVisible)
                {
                    slot.Viewer.PrepareFreshOpen();
                }
                return slot.Viewer;
            }
            throw;
        }
    }

    /// <summary>
    /// When the window handle is known, the old slot is dropped and its pane deleted. Show then
    /// finds no slot for the window, so wasVisible is false and the new viewer opens fresh.
    /// </summary>
    public static DocumentViewerControl Recreate(WorkbookSession session, Excel.Window? window = null)
    {
        window ??= ExcelBridge.ActiveExcelWindow();
        var hwnd = ExcelBridge.HwndOf(window);
        if (hwnd != 0 && Slots.TryGetValue(hwnd, out var old))
        {
            DropSlot(old);
        }
        return Show(session, window);
    }

    public static void Hide(Excel.Window? window = null)
    {
        // The width saved here comes from the active window's slot, or from the first live one,
        // which is not necessarily the slot being hidden.
        PersistWidth();
        var slot = SlotFor(window) ?? (window is null ? Current() : null);
        if (slot is not null)
        {
            HideSlot(slot);
        }
    }

    public static void Attach(WorkbookSession session)
    {
        // Updates only the active window's slot and never creates a pane; it does nothing without
        // a live one.
        var slot = Current();
        if (slot is null || !SlotAlive(slot))
        {
            return;
        }
        try
        {
            slot.Viewer.AttachSession(session);
        }
        catch
        {
            // keep UI alive
        }
    }

    public static void Toggle(WorkbookSession session, Excel.Window? window = null)
    {
        // Uses the size-aware check, so a pane squeezed below 180x160 is shown again and
        // re-widened rather than hidden.
        if (IsVisibleFor(window))
        {
            Hide(window);
        }
        else
        {
            Show(session, window);
        }
    }

    /// <summary>
    /// Başka bir Excel süreci viewer’ı açık tutuyorsa, kısa bir beklemeden sonra bu pencerede de açar.
    /// Lisans kullanılamıyorsa, burada zaten açık bir viewer varsa ya da başka Excel’de yoksa hiçbir şey yapmaz.
    /// </summary>
    public static void OpenIfAnotherExcelHasIt()
    {
        try
        {
            _warmTimer?.Stop();
            _warmTimer?.Dispose();
            // Yeni pencerenin açılış zinciri tamamlansın diye kısa bir süre bekle
            _warmTimer = new System.Windows.Forms.Timer { Interval = 700 };
            _warmTimer.Tick += (_, _) =>
            {
                _warmTimer?.Stop();
                _warmTimer?.Dispose();
                _warmTimer = null;
                try
                {
                    // Checked when the timer fires rather than when it is scheduled, so a viewer
                    // opened in the meantime suppresses the automatic open.
                    if (!LicenseService.IsUsable || AnyVisible() || !OtherExcelHasViewer())
                    {
                        return;
                    }
                    var session = AddInRuntime.Session;
                    if (session is null)
                    {
                        return;
                    }
                    // Etkin pencerede aç
                    Show(session, null);
                    Log("opened for this excel because another excel already has the viewer");
                }
                catch (Exception ex)
                {
                    Log("peer " + ex.Message);
                }
            };
            _warmTimer.Start();
        }
        catch (Exception ex)
        {
            Log("peer schedule " + ex.Message);
        }
    }

    /// <summary>Kullanıcı başka Excel penceresine geçince viewer o pencerenin bölmesine bağlansın.</summary>
    public static void Follow(Excel.Window? window = null)
    {
        if (_syncing)
        {
            return;
        }
        window ??= ExcelBridge.ActiveExcelWindow();
        if (window is null)
        {
            return;
        }
        var hwnd = ExcelBridge.HwndOf(window);
        if (hwnd == 0)
        {
            return;
        }
        // Known window with a live slot: it is re-shown with that window's session, re-attaching
        // the session and syncing caption and theme. This happens only when the pane is currently
        // visible.
        if (Slots.TryGetValue(hwnd, out var slot) && SlotAlive(slot))
        {
            try
            {
                // Kullanıcının kapattığı bölmeyi yeniden açma
                if (!slot.Pane.Visible)
                {
                    return;
                }
            }
            catch
            {
                return;
            }

            _syncing = true;
            try
            {
                ShowSlot(slot, AddInRuntime.SessionForWindow(window));
            }
            catch (Exception ex)
            {
                Log("follow " + ex.Message);
            }
            finally
            {
                _syncing = false;
            }
            return;
        }
        // Yeni Excel penceresi: yalnızca bir viewer zaten açıksa (bu süreçte ya da başka bir Excel’de) açılır.
        if (!LicenseService.IsUsable || !AnyVisible() && !OtherExcelHasViewer())
        {
            return;
        }
        _syncing = true;
        try
        {
            Show(AddInRuntime.SessionForWindow(window), window);
            Log("opened own viewer hwnd=" + hwnd);
        }
        catch (Exception ex)
        {
            Log("follow new " + ex.Message);
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>
    /// Order matters here. The width is persisted before DropAll deletes the panes, because
    /// PersistWidth reads a live slot. The marker file is removed explicitly, even when there were
    /// no slots left to drop.
    /// </summary>
    public static void Shutdown()
    {
        try
        {
            _warmTimer?.Stop();
            _warmTimer?.Dispose();
            _warmTimer = null;
        }
        catch
        {
            // already gone
        }
        _warming = false;
        _userShown = false;
        PersistWidth();
        DropAll();
        NoteViewerClosed();
    }

    // ----- internals -----

    static Slot EnsureSlot(Excel.Window? window, WorkbookSession _)
    {
        // Falls back to the active window's handle when the given window has none.
        var hwnd = ExcelBridge.HwndOf(window);
        if (hwnd == 0)
        {
            hwnd = ExcelBridge.ActiveWindowHwnd();
        }

        // Reuses a live slot for the handle; otherwise dead slots are purged before a new pane is
        // built.
        if (hwnd != 0 && Slots.TryGetValue(hwnd, out var existing) && SlotAlive(existing))
        {
            return existing;
        }
        DropDead();

        var pane = CreatePane(window, hwnd);
        // Önce gizli oluştur, sağa yerleştir ve genişliği ayarla; sonra gösterilir
        try
        {
            pane.Visible = false;
        }
        catch
        {
            // pane not ready yet
        }
        pane.DockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
        try
        {
            pane.Width = MaxPaneWidth(pane);
        }
        catch
        {
            // Used when querying Excel's width limit throws.
            pane.Width = 1200;
        }
        _width = pane.Width;

        // ContentControl is the TaskPaneHost instance that Excel created from typeof(TaskPaneHost)
        // in CreatePane.
        var host = (TaskPaneHost)pane.ContentControl;
        host.Viewer.SnipCommitted += AddInRuntime.OnSnipCommitted;
        host.Viewer.ModeChanged += OnViewerModeChanged;
        host.Viewer.ManualReferenceRequested += AddInRuntime.OnManualReferenceRequested;

        // With no Excel handle, the host's own handle becomes the key. Current and SlotFor look up
        // Excel handles, so they do not find such a slot.
        var slot = new Slot
        {
            Hwnd = hwnd != 0 ? hwnd : host.Handle.ToInt32(),
            Pane = pane,
            Host = host,
        };
        Slots[slot.Hwnd] = slot;
        NativeDock.HideHostCaption(host);
        Log("pane created hwnd=" + slot.Hwnd);
        return slot;
    }

    static CustomTaskPane CreatePane(Excel.Window? window, int hwnd)
    {
        // Appending the handle gives panes of different windows different titles.
        var title = UiText.ViewerPaneTitle + (hwnd == 0 ? "" : " · " + hwnd);
        if (window is not null)
        {
            try
            {
                // Önce bölmeyi doğrudan verilen pencereye bağlayan overload denenir; olmazsa pencere
                // geçici olarak etkinleştirilip etkin pencere için oluşturulur, sonra önceki pencere geri alınır.
                return CustomTaskPaneFactory.CreateCustomTaskPane(typeof(TaskPaneHost), title, window);
            }
            catch (Exception ex)
            {
                Log("ctp parent " + ex.Message);
            }
            Excel.Window? previous = null;
            try
            {
                previous = ExcelBridge.App.ActiveWindow;
            }
            catch
            {
                // ignore
            }
            try
            {
                window.Activate();
                return CustomTaskPaneFactory.CreateCustomTaskPane(typeof(TaskPaneHost), title);
            }
            finally
            {
                try
                {
                    // The earlier active window is re-activated only if it is a different window
                    // from the target.
                    if (previous is not null && ExcelBridge.HwndOf(previous) != ExcelBridge.HwndOf(window))
                    {
                        previous.Activate();
                    }
                }
                catch
                {
                    // focus restore is best-effort
                }
            }
        }
        // With no window, the pane is created for whichever window is active.
        return CustomTaskPaneFactory.CreateCustomTaskPane(typeof(TaskPaneHost), title);
    }

    /// <summary>
    /// If showing the pane throws a dead-pane error, the slot is removed and rebuilt for the same
    /// handle, and the rebuilt slot is used for the remaining steps. Any other exception from
    /// Visible propagates to the caller.
    /// </summary>
    static void ShowSlot(Slot slot, WorkbookSession session)
    {
        try
        {
            slot.Pane.Visible = true;
        }
        catch (Exception ex) when (IsPaneDead(ex))
        {
            Slots.Remove(slot.Hwnd);
            slot = EnsureSlot(ExcelBridge.WindowByHwnd(slot.Hwnd), session);
            try
            {
                slot.Pane.Visible = true;
            }
            catch
            {
                // oh well
            }
        }
        _userShown = true;
        NativeDock.HideHostCaption(slot.Host);
        Theme.SyncOffice();
        slot.Viewer.AttachSession(session);
        SyncPresence();
    }

    /// <summary>
    /// A dead-pane error drops the slot entirely, while other failures are ignored. The marker file
    /// is synced in both cases.
    /// </summary>
    static void HideSlot(Slot slot)
    {
        try
        {
            if (SlotAlive(slot))
            {
                slot.Pane.Visible = false;
            }
        }
        catch (Exception ex) when (IsPaneDead(ex))
        {
            DropSlot(slot);
        }
        catch
        {
            // nothing to hide
        }
        SyncPresence();
    }

    /// <summary>
    /// No size check here: any live pane whose Visible is true counts.
    /// </summary>
    static bool AnyVisible()
    {
        foreach (var slot in Slots.Values)
        {
            try
            {
                if (SlotAlive(slot) && slot.Pane.Visible)
                {
                    return true;
                }
            }
            catch
            {
                // dead slot
            }
        }
        return false;
    }

    /// <summary>
    /// Başka, hâlâ çalışan bir Excel sürecinin viewer’ı açık tuttuğunu işaret dosyalarından anlar.
    /// Ölmüş süreçlerden kalan işaretleri temizler.
    /// </summary>
    static bool OtherExcelHasViewer()
    {
        // Files are named by process id and our own is skipped. Files with non-numeric names, or
        // for dead or non-Excel processes, are deleted. The loop returns at the first live match,
        // so stale files after it remain until a later call.
        try
        {
            var dir = PresenceDir();
            if (!Directory.Exists(dir))
            {
                return false;
            }
            var me = Environment.ProcessId.ToString();
            foreach (var file in Directory.EnumerateFiles(dir))
            {
                var name = Path.GetFileName(file);
                if (name == me)
                {
                    continue;
                }
                if (int.TryParse(name, out var pid) && ExcelProcessAlive(pid))
                {
                    return true;
                }
                // Çalışmayan bir süreçten kalan işaret — sil
                try
                {
                    File.Delete(file);
                }
                catch
                {
                    // yok artık
                }
            }
        }
        catch
        {
            // best effort
        }
        return false;
    }

    // ----- süreçler arası viewer durumu -----
    // Viewer açık olan her Excel süreci, kendi süreç numarasıyla adlandırılmış küçük bir işaret dosyası tutar.

    static void SyncPresence()
    {
        if (AnyVisible())
        {
            NoteViewerOpen();
        }
        else
        {
            NoteViewerClosed();
        }
    }

    static void NoteViewerOpen()
    {
        try
        {
            var dir = PresenceDir();
            Directory.CreateDirectory(dir);
            // The content is the UTC write time in round-trip format; the reader only ever uses
            // the file name.
            File.WriteAllText(Path.Combine(dir, Environment.ProcessId.ToString()), DateTime.UtcNow.ToString("O"));
        }
        catch
        {
            // best effort
        }
    }

    static void NoteViewerClosed()
    {
        try
        {
            var file = Path.Combine(PresenceDir(), Environment.ProcessId.ToString());
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
        catch
        {
            // best effort
        }
    }

    static string PresenceDir()
    {
        return Path.Combine(AppPaths.Root, "viewer-open");
    }

    /// <summary>
    /// Also requires EXCEL in the process name, case-insensitive, so a reused process id now held
    /// by another program counts as dead.
    /// </summary>
    static bool ExcelProcessAlive(int pid)
    {
        try
        {
            var process = System.Diagnostics.Process.GetProcessById(pid);
            return !process.HasExited && process.ProcessName.Contains("EXCEL", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    static Slot? Current()
    {
        return SlotForHwnd(ExcelBridge.ActiveWindowHwnd());
    }

    static Slot? SlotFor(Excel.Window? window)
    {
        return SlotForHwnd(ExcelBridge.HwndOf(window));
    }

    static Slot? SlotForHwnd(int hwnd)
    {
        // Handle 0 or a dead slot yields null; dead entries stay in the dictionary until DropDead
        // removes them.
        return hwnd != 0 && Slots.TryGetValue(hwnd, out var slot) && SlotAlive(slot) ? slot : null;
    }

    static bool IsSlotVisible(Slot? slot)
    {
        try
        {
            if (slot is null || !SlotAlive(slot))
            {
                return false;
            }
            if (!slot.Pane.Visible)
            {
                return false;
            }
            return slot.Host.Width >= 180 && slot.Host.Height >= 160;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Cheap managed checks come first. Reading Pane.Width and Host.IsHandleCreated then probes the
    /// live objects, and any exception marks the slot dead.
    /// </summary>
    static bool SlotAlive(Slot slot)
    {
        if (slot.Pane is null || slot.Host is null || slot.Viewer is { IsDisposed: true })
        {
            return false;
        }
        try
        {
            _ = slot.Pane.Width;
            _ = slot.Host.IsHandleCreated;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Every COMException counts as a dead pane. Other exceptions are matched case-insensitively on
    /// Turkish or English phrases in their message.
    /// </summary>
    static bool IsPaneDead(Exception ex)
    {
        if (ex is System.Runtime.InteropServices.COMException)
        {
            return true;
        }
        var text = ex.Message ?? "";
        return text.Contains("görev bölmesi", StringComparison.OrdinalIgnoreCase)
            || text.Contains("task pane", StringComparison.OrdinalIgnoreCase)
            || text.Contains("no longer valid", StringComparison.OrdinalIgnoreCase)
            || text.Contains("silindi", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sets the pane to Excel's maximum width immediately. It sets it again from a call posted via
    /// BeginInvoke, which runs once the host's message loop processes it. Both values are logged
    /// and stored in _width.
    /// </summary>
    static void FitHalfPage(Slot slot, Excel.Window? _)
    {
        try
        {
            var max = MaxPaneWidth(slot.Pane);
            slot.Pane.Width = max;
            _width = max;
            Log("pane max=" + max);
            if (!slot.Host.IsHandleCreated)
            {
                return;
            }
            slot.Host.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (!SlotAlive(slot))
                    {
                        return;
                    }
                    var max2 = MaxPaneWidth(slot.Pane);
                    slot.Pane.Width = max2;
                    _width = max2;
                    Log("pane max settled=" + max2);
                }
                catch (Exception ex)
                {
                    Log("pane max " + ex.Message);
                }
            }));
        }
        catch (Exception ex)
        {
            Log("pane max " + ex.Message);
        }
    }

    /// <summary>Excel’in izin verdiği en geniş bölme genişliği; en az 420.</summary>
    static int MaxPaneWidth(CustomTaskPane pane)
    {
        // Çok büyük bir genişlik iste; Excel kendi üst sınırına kırpar
        pane.Width = 20000;
        // Excel clamps the oversized request. If Excel caps the width at 1500, the result is 1500.
        // A cap of 300 returns 420, while the pane itself stays at 300.
        var max = pane.Width;
        return Math.Max(420, max);
    }

    static void PersistWidth()
    {
        try
        {
            var slot = Current() ?? Slots.Values.FirstOrDefault(SlotAlive);
            // Widths under 360 are not saved. The stored value is clamped to 360..2400, so 3000 is
            // saved as 2400 while _width keeps 3000.
            if (slot is null || slot.Pane.Width < 360)
            {
                return;
            }
            _width = slot.Pane.Width;
            SettingsService.Current.ViewerWidth = Math.Clamp(_width, 360, 2400);
            SettingsService.Save();
        }
        catch
        {
            // ignore
        }
    }

    static void Log(string message)
    {
        try
        {
            AppPaths.EnsureCreated();
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(AppPaths.LogsRoot, "viewer.log"),
                DateTime.Now.ToString("HH:mm:ss") + " viewer " + message + Environment.NewLine);
        }
        catch
        {
            // never fail the UX
        }
        // Outside the try: this call runs even when writing to the file fails.
        AppLog.Local("viewer", message);
    }

    static void DropDead()
    {
        // Iterates over a snapshot because DropSlot removes entries from the dictionary during the
        // loop.
        foreach (var slot in Slots.Values.ToList())
        {
            if (!SlotAlive(slot))
            {
                DropSlot(slot);
            }
        }
    }

    static void DropAll()
    {
        foreach (var slot in Slots.Values.ToList())
        {
            DropSlot(slot);
        }
        Slots.Clear();
    }

    static void OnViewerModeChanged(object? sender, EventArgs e)
    {
        RibbonController.InvalidateRibbon();
    }

    static void DropSlot(Slot slot)
    {
        // Removed first, so the SyncPresence call below no longer counts this slot as visible.
        Slots.Remove(slot.Hwnd);
        try
        {
            if (slot.Viewer is not null && !slot.Viewer.IsDisposed)
            {
                slot.Viewer.SnipCommitted -= AddInRuntime.OnSnipCommitted;
                slot.Viewer.ModeChanged -= OnViewerModeChanged;
            }
        }
        catch
        {
            // already gone
        }
        SyncPresence();
        try
        {
            if (slot.Pane is not null)
            {
                try
                {
                    slot.Pane.Visible = false;
                }
                catch
                {
                    // pane not ready yet
                }
                // Delete is attempted after hiding; if it throws, the pane stays hidden.
                try
                {
                    slot.Pane.Delete();
                }
                catch
                {
                    // host kept the window; hide is enough
                }
            }
        }
        catch
        {
            // already gone
        }
    }

    /// <summary>
    /// Viewer is not stored separately; it is always read through Host.
    /// </summary>
    sealed class Slot
    {
        public int Hwnd { get; set; }
        public CustomTaskPane Pane { get; init; } = null!;
        public TaskPaneHost Host { get; init; } = null!;
        public DocumentViewerControl Viewer => Host.Viewer;
    }
}
