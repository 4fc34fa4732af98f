/*
 * Holds a process-wide light or dark scheme and turns it into colours, fonts, styled WinForms
 * controls and a custom borderless title bar. The scheme starts from registry theme values read in
 * the static constructor. SyncOffice or SetDark change it and raise Changed only when it flips.
 * Forms wired through StyleForm or EnableCustomHeader subscribe to Changed, re-apply colours on
 * the UI thread, and unsubscribe when disposed. Logos are loaded once per scheme from embedded
 * resources with near-black pixels made transparent, and scaled copies are cached per scheme and
 * size for headers and window icons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Linq;

namespace DataEngineer.UI;

public static class Theme
{
    /// <summary>
    /// Every scheme-dependent colour property reads this flag on each access, so new values appear
    /// immediately after a flip. Callers that stored a colour must re-read it on Changed.
    /// </summary>
    private static bool _dark;
    /// <summary>
    /// Filled lazily by LogoDark and LogoLight, each holding the black-cleared full-size logo,
    /// decoded once and kept for the process lifetime.
    /// </summary>
    private static Bitmap? _logoDark;
    private static Bitmap? _logoLight;

    /// <summary>One decoded copy per (scheme, size); avoids re-decoding every paint.</summary>
    private static readonly Dictionary<(bool Dark, int Size), Bitmap> _logoSized = new();

    /// <summary>
    /// Raised with a null sender on whichever thread called SetDark. Handlers that touch controls
    /// must marshal to the UI thread, as StyleForm and EnableCustomHeader do.
    /// </summary>
    public static event EventHandler? Changed;

    public static bool Dark => _dark;

    /// <summary>
    /// Colours are computed properties rather than stored values, so each read reflects the current
    /// scheme without any refresh step.
    /// </summary>
    public static Color Teal => _dark ? Color.FromArgb(38, 166, 164) : Color.FromArgb(14, 124, 123);
    public static Color TealDark => _dark ? Color.FromArgb(168, 214, 212) : Color.FromArgb(10, 90, 90);
    public static Color TealSoft => _dark ? Color.FromArgb(42, 54, 54) : Color.FromArgb(224, 242, 241);
    public static Color Header => _dark ? Color.FromArgb(55, 55, 55) : Color.FromArgb(245, 247, 250);
    public static Color Border => _dark ? Color.FromArgb(78, 78, 78) : Color.FromArgb(210, 216, 222);
    public static Color Text => _dark ? Color.FromArgb(232, 232, 232) : Color.FromArgb(33, 37, 41);
    public static Color Muted => _dark ? Color.FromArgb(168, 168, 168) : Color.FromArgb(108, 117, 125);
    public static Color Canvas => _dark ? Color.FromArgb(45, 45, 45) : Color.FromArgb(232, 234, 237);
    public static Color Surface => _dark ? Color.FromArgb(50, 50, 50) : Color.White;
    public static Color Bar => _dark ? Color.FromArgb(59, 59, 59) : Color.FromArgb(243, 244, 246);
    public static Color Input => _dark ? Color.FromArgb(40, 40, 40) : Color.White;
    public static Color Hover => _dark ? Color.FromArgb(74, 74, 74) : Color.FromArgb(226, 228, 232);
    public static Color Icon => _dark ? Color.FromArgb(214, 214, 214) : Color.FromArgb(70, 78, 86);
    public static Color Slot => _dark ? Color.FromArgb(58, 58, 58) : Color.FromArgb(200, 204, 210);
    public static Color Page => Color.White;
    public static Color Ghost => _dark ? Color.FromArgb(50, 50, 50) : Color.White;
    /// <summary>
    /// SnipFill, ExceptionFill, ValidationFill and SumFill carry an alpha below 255, so they tint
    /// whatever lies beneath them. They and SnipBorder stay the same in both schemes.
    /// </summary>
    public static Color SnipFill { get; } = Color.FromArgb(90, 79, 195, 247);
    public static Color SnipBorder { get; } = Color.FromArgb(25, 118, 210);
    public static Color ExceptionFill { get; } = Color.FromArgb(80, 229, 57, 53);
    public static Color ValidationFill { get; } = Color.FromArgb(80, 67, 160, 71);
    public static Color SumFill { get; } = Color.FromArgb(80, 255, 179, 0);
    public static Color SelectionDash => _dark ? Color.FromArgb(220, 220, 220) : Color.FromArgb(30, 30, 30);

    /// <summary>
    /// Fonts are created once and shared by every styled control; they do not change with the
    /// scheme.
    /// </summary>
    public static Font Ui { get; } = new Font("Segoe UI", 9F);
    public static Font UiBold { get; } = new Font("Segoe UI Semibold", 9F);
    public static Font Title { get; } = new Font("Segoe UI Semibold", 10.5F);

    /// <summary>
    /// Detecting here means the first access to any Theme member fixes the starting scheme before
    /// any form is styled.
    /// </summary>
    static Theme()
    {
        _dark = DetectOfficeDark();
    }

    /// <summary>Re-detect Office colors; raises Changed only when the scheme flips.</summary>
    public static bool SyncOffice()
    {
        // Returns true only when the detected scheme differs from the current one, and in that
        // case Changed has already fired.
        return SetDark(DetectOfficeDark());
    }

    /// <summary>Set scheme explicitly (tests); raises Changed only when it flips.</summary>
    public static bool SetDark(bool dark)
    {
        // Setting the same value returns early, so subscribers never restyle for a no-op.
        if (_dark == dark)
        {
            return false;
        }

        // The flag is set before raising Changed, so handlers already read the new colours.
        _dark = dark;
        Changed?.Invoke(null, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Checks the 16.0 key before the 15.0 key, and the first key that holds a theme value decides
    /// the result; keys without one are skipped. Any exception while reading, including a value
    /// Convert.ToInt32 rejects, abandons the whole search and falls through to the Windows app
    /// setting.
    /// </summary>
    public static bool DetectOfficeDark()
    {
        try
        {
            foreach (var root in new[] { @"Software\Microsoft\Office\16.0\Common", @"Software\Microsoft\Office\15.0\Common" })
            {
                using var key = Registry.CurrentUser.OpenSubKey(root);
                if (key is null)
                {
                    continue;
                }

                // "UI Theme" takes precedence over "Theme" when both exist.
                var value = key.GetValue("UI Theme") ?? key.GetValue("Theme");
                if (value is null)
                {
                    continue;
                }

                var n = value switch
                {
                    int i => i,
                    _ => Convert.ToInt32(value),
                };

                // 1, 2, 6 and 7 map to dark, 4 defers to the Windows app setting, and 3 or any
                // other value maps to light. For example, a stored 4 with AppsUseLightTheme = 0
                // yields dark.
                return n switch
                {
                    1 or 2 or 6 or 7 => true,
                    3 => false,
                    4 => SystemDark(),
                    _ => false,
                };
            }
        }
        catch
        {
        }

        // Reached when neither key exists, neither key holds a theme value, or reading threw.
        return SystemDark();
    }

    /// <summary>
    /// Dark only when AppsUseLightTheme is an int equal to 0. A missing key, a missing value,
    /// another type or any exception all read as light.
    /// </summary>
    private static bool SystemDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var light = key?.GetValue("AppsUseLightTheme");
            return light is int i && i == 0;
        }
        catch
        {
            return false;
        }
    }

    public static void StyleForm(Form form)
    {
        form.Font = Ui;
        form.BackColor = Surface;
        form.ForeColor = Text;
        form.StartPosition = FormStartPosition.CenterParent;
        form.ShowIcon = true;
        // Before the handle exists this only sets the icon. The HandleCreated hook below applies
        // the DWM caption colours once a handle exists, and again if the handle is recreated.
        ApplyWindowChrome(form);
        form.HandleCreated += (_, _) => ApplyWindowChrome(form);
        // Shared by the direct and the marshalled paths, so both apply identical colours.
        Action applyFormTheme = () =>
        {
            form.BackColor = Surface;
            form.ForeColor = Text;
            ApplyWindowChrome(form);
        };
        EventHandler onThemeChanged = (_, _) =>
        {
            // Changed can arrive while the form is being torn down; a disposed form is skipped.
            if (form.IsDisposed)
            {
                return;
            }

            // Changed may be raised off the UI thread. BeginInvoke posts the update without
            // blocking the thread that raised it.
            if (form.InvokeRequired)
            {
                form.BeginInvoke(applyFormTheme);
                return;
            }

            applyFormTheme();
        };
        // Changed is static, so this subscription keeps the form reachable; the Disposed handler
        // removes it.
        Changed += onThemeChanged;
        form.Disposed += (_, _) => Changed -= onThemeChanged;
    }

    /// <summary>
    /// Replaces the native title bar with a drawn one. The border is removed, existing controls
    /// move into a content panel below a 44-pixel header row, and drag, double-click maximise and
    /// caption buttons are wired up. A second call is a no-op because the named header is already
    /// found.
    /// </summary>
    public static void EnableCustomHeader(Form form)
    {
        if (form.Controls.Find("customHeader", true).Length > 0)
        {
            return;
        }

        // Captured before FormBorderStyle becomes None, because afterwards the original
        // resizability can no longer be read. The maximise button, double-click and edge resizing
        // all depend on it.
        var resizable = form.FormBorderStyle is FormBorderStyle.Sizable or FormBorderStyle.SizableToolWindow;
        var maximizable = form.MaximizeBox;
        var minimizable = form.MinimizeBox;
        var collapsedHeight = form.Height;

        form.SuspendLayout();
        form.FormBorderStyle = FormBorderStyle.None;
        // The 1-pixel padding insets the docked shell, leaving a strip where the form's own
        // BackColor shows around the edges.
        form.Padding = new Padding(1);
        form.Height = collapsedHeight + 12;

        var shell = new TableLayoutPanel
        {
            Name = "customHeaderShell",
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Row 0 is the fixed header; row 1 takes all remaining height for the content.
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var content = new Panel
        {
            Name = "customHeaderContent",
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            BackColor = Surface,
        };
        var header = new Panel
        {
            Name = "customHeader",
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Cursor = Cursors.SizeAll,
        };
        var logo = new PictureBox
        {
            Name = "customHeaderLogo",
            SizeMode = PictureBoxSizeMode.Zoom,
            Bounds = new Rectangle(8, 4, 36, 36),
            BackColor = Color.Transparent,
            Cursor = Cursors.SizeAll,
        };
        var title = new Label
        {
            Name = "customHeaderTitle",
            AutoEllipsis = true,
            Bounds = new Rectangle(52, 11, Math.Max(80, form.ClientSize.Width - 160), 22),
            BackColor = Color.Transparent,
            Cursor = Cursors.SizeAll,
        };
        // These buttons show no text. Their glyphs come from paint delegates assigned in
        // ApplyCustomHeaderTheme.
        var close = HeaderButton("X");
        var max = HeaderButton("□");
        var min = HeaderButton("—");
        close.Name = "customHeaderClose";
        max.Name = "customHeaderMax";
        min.Name = "customHeaderMin";

        close.Click += (_, _) => form.Close();
        // The button and the header double-click pass the same flag, so a fixed-size or
        // non-maximisable form never changes state from the header.
        max.Click += (_, _) => ToggleMaximize(form, resizable && maximizable);
        min.Click += (_, _) => { if (minimizable) form.WindowState = FormWindowState.Minimized; };

        header.DoubleClick += (_, _) => ToggleMaximize(form, resizable && maximizable);
        // Dragging starts from the header background, the logo or the title. Caption buttons do
        // not forward mouse-down, so they still receive clicks.
        header.MouseDown += (_, e) => BeginDrag(form, e);
        logo.MouseDown += (_, e) => BeginDrag(form, e);
        title.MouseDown += (_, e) => BeginDrag(form, e);

        // Max and min are added only when allowed; LayoutHeader checks membership and skips the
        // absent ones.
        header.Controls.AddRange(new Control[] { logo, title, close });
        if (resizable && maximizable)
        {
            header.Controls.Add(max);
        }

        if (minimizable)
        {
            header.Controls.Add(min);
        }

        // ToList takes a snapshot, because adding a child to content removes it from form.Controls
        // and would otherwise change the collection during enumeration.
        foreach (var child in form.Controls.Cast<Control>().ToList())
        {
            content.Controls.Add(child);
        }

        shell.Controls.Add(header, 0, 0);
        shell.Controls.Add(content, 0, 1);
        form.Controls.Add(shell);
        ControlEventHandler? headerForwardingHandler = null;
        // Moves any control later added directly to the form into the content panel, so it appears
        // below the header. The handler detaches itself while moving the control and reattaches in
        // finally, even if Add throws.
        headerForwardingHandler = (sender, e) =>
        {
            // The shell must stay a direct child of the form; moving it into content would nest it
            // inside itself.
            if (ReferenceEquals(e.Control, shell))
            {
                return;
            }

            form.ControlAdded -= headerForwardingHandler;
            try
            {
                content.Controls.Add(e.Control);
            }
            finally
            {
                form.ControlAdded += headerForwardingHandler;
            }
        };
        form.ControlAdded += headerForwardingHandler;
        // Re-laying out on every resize keeps the buttons pinned to the right edge and the title
        // width in step.
        form.Resize += (_, _) => LayoutHeader(form, header, title, close, max, min);
        form.TextChanged += (_, _) => title.Text = form.Text;
        // BorderlessResize needs a live handle, so it is created on HandleCreated. The instance is
        // not stored; it releases itself when the handle is destroyed.
        form.HandleCreated += (_, _) =>
        {
            if (resizable)
            {
                // Keep edge/corner resize (NCHITTEST) that FormBorderStyle.None would drop.
                _ = new BorderlessResize(form);
            }
        };
        // Layout runs again on Shown, since the header's final size is settled only once the form
        // is displayed.
        form.Shown += (_, _) => LayoutHeader(form, header, title, close, max, min);
        EventHandler onThemeChanged = (_, _) =>
        {
            if (form.IsDisposed)
            {
                return;
            }

            if (form.InvokeRequired)
            {
                form.BeginInvoke(new Action(() => ApplyCustomHeaderTheme(form, header, content, logo, title, close, max, min, resizable && maximizable, minimizable)));
            }
            else
            {
                ApplyCustomHeaderTheme(form, header, content, logo, title, close, max, min, resizable && maximizable, minimizable);
            }
        };
        Changed += onThemeChanged;
        form.Disposed += (_, _) => Changed -= onThemeChanged;
        // Theme and layout are applied directly once, so the header is correct before any Changed
        // arrives.
        ApplyCustomHeaderTheme(form, header, content, logo, title, close, max, min, resizable && maximizable, minimizable);
        LayoutHeader(form, header, title, close, max, min);
        form.ResumeLayout(true);
    }

    /// <summary>
    /// The dark scheme uses a pure black header and white title instead of the Header and Text
    /// palette, matching the caption colours ApplyWindowChrome sends to DWM.
    /// </summary>
    private static void ApplyCustomHeaderTheme(Form form, Panel header, Panel content, PictureBox logo, Label title, Button close, Button max, Button min, bool showMax, bool showMin)
    {
        form.BackColor = Surface;
        form.ForeColor = Text;
        content.BackColor = Surface;
        header.BackColor = _dark ? Color.Black : Header;
        title.Text = form.Text;
        title.ForeColor = _dark ? Color.White : Text;
        // LogoBitmap returns the cached instance for the current scheme and size. The reference
        // check skips reassigning Image, and the repaint that causes, when the bitmap is
        // unchanged.
        var bmp = LogoBitmap(96);
        if (!ReferenceEquals(logo.Image, bmp))
        {
            logo.Image = bmp;
        }

        StyleHeaderButton(close, Color.FromArgb(220, 53, 69), PaintCloseGlyph);
        if (showMax)
        {
            StyleHeaderButton(max, Color.FromArgb(25, 118, 210), PaintMaximizeGlyph);
        }

        if (showMin)
        {
            StyleHeaderButton(min, _dark ? Color.FromArgb(200, 200, 200) : Color.FromArgb(70, 78, 86), PaintMinimizeGlyph);
        }
    }

    /// <summary>
    /// Places buttons right to left, each 30 wide with a 2-pixel gap. Height is header height minus
    /// 12, clamped to 22..28, so the 44-pixel header gives 28 at top 8. With header width 400,
    /// close sits at x 364, max at 332 and min at 300, and the title starts at 52 with width
    /// max(60, 300 − 60) = 240.
    /// </summary>
    private static void LayoutHeader(Form form, Panel header, Label title, Button close, Button max, Button min)
    {
        var buttonHeight = Math.Min(28, Math.Max(22, header.Height - 12));
        var top = Math.Max(4, (header.Height - buttonHeight) / 2);
        close.SetBounds(header.Width - 30 - 6, top, 30, buttonHeight);
        var right = close.Left;
        if (header.Controls.Contains(max))
        {
            max.SetBounds(right - 32, top, 30, buttonHeight);
            right = max.Left;
        }

        if (header.Controls.Contains(min))
        {
            min.SetBounds(right - 32, top, 30, buttonHeight);
            right = min.Left;
        }

        title.SetBounds(52, Math.Max(8, (header.Height - 22) / 2), Math.Max(60, right - 60), 22);
    }

    private static Button HeaderButton(string _)
    {
        return new Button
        {
            Text = string.Empty,
            FlatStyle = FlatStyle.Flat,
            TabStop = false,
            Cursor = Cursors.Hand,
        };
    }

    /// <summary>
    /// The paint delegate is kept in Tag and read by the shared HeaderButtonPaint. Removing the
    /// handler before adding it keeps exactly one per button across repeated theme applications.
    /// Hover uses the accent at alpha 40; press uses a darkened accent.
    /// </summary>
    private static void StyleHeaderButton(Button button, Color accent, Action<Graphics, Rectangle, Color>? paint)
    {
        button.Text = string.Empty;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = Color.Transparent;
        button.ForeColor = accent;
        button.Cursor = Cursors.Hand;
        button.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(accent);
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(40, accent);
        button.Tag = paint;
        button.Paint -= HeaderButtonPaint;
        button.Paint += HeaderButtonPaint;

        button.Invalidate();
    }

    /// <summary>
    /// Draws the glyph in the button's ForeColor, which StyleHeaderButton set to the accent. A
    /// button whose Tag holds no delegate gets nothing extra.
    /// </summary>
    private static void HeaderButtonPaint(object? sender, PaintEventArgs e)
    {
        if (sender is not Button button || button.Tag is not Action<Graphics, Rectangle, Color> paint)
        {
            return;
        }

        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        paint(e.Graphics, button.ClientRectangle, button.ForeColor);
    }

    private static void PaintCloseGlyph(Graphics g, Rectangle r, Color color)
    {
        using var pen = new Pen(color, 1.7F) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // The inset is a third of the smaller side, at least 8. A 30×28 button gives pad 9, so one
        // stroke runs from (9,9) to (20,18).
        var pad = Math.Max(8, Math.Min(r.Width, r.Height) / 3);
        g.DrawLine(pen, r.X + pad, r.Y + pad, r.Right - pad - 1, r.Bottom - pad - 1);
        g.DrawLine(pen, r.Right - pad - 1, r.Y + pad, r.X + pad, r.Bottom - pad - 1);
    }

    private static void PaintMaximizeGlyph(Graphics g, Rectangle r, Color color)
    {
        using var pen = new Pen(color, 1.7F) { Alignment = PenAlignment.Inset, LineJoin = LineJoin.Miter };
        // For a 30×28 button, pad is 9 and the square is 11×9 at (9,9). A glyph of 4 pixels or
        // less on either side is not drawn, so tiny buttons stay blank.
        var pad = Math.Max(7, Math.Min(r.Width, r.Height) / 3);
        var glyph = new Rectangle(r.X + pad, r.Y + pad, r.Width - (pad * 2) - 1, r.Height - (pad * 2) - 1);
        if (glyph.Width > 4 && glyph.Height > 4)
        {
            g.DrawRectangle(pen, glyph);
        }
    }

    private static void PaintMinimizeGlyph(Graphics g, Rectangle r, Color color)
    {
        using var pen = new Pen(color, 1.7F) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        var y = r.Y + (r.Height / 2);
        // The side inset is a quarter of the width, at least 7. A 30-wide button draws from x+7 to
        // x+23 at half height.
        var pad = Math.Max(7, r.Width / 4);
        g.DrawLine(pen, r.X + pad, y, r.Right - pad, y);
    }

    private static void BeginDrag(Form form, MouseEventArgs e)
    {
        // Only the left button starts a window move.
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // 0xA1 with wParam 2 posts a non-client left-button-down on the caption, so Windows runs
        // its own move loop; capture must be released first or the control keeps the mouse.
        // Without user32 (Mono) the window just does not move.
        try
        {
            ReleaseCapture();
            SendMessage(form.Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
        }
        catch
        {
        }
    }

    private static void ToggleMaximize(Form form, bool enabled)
    {
        // When maximising is not allowed, the call leaves the window state untouched.
        if (!enabled)
        {
            return;
        }

        form.WindowState = form.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
    }

    /// <summary>
    /// Sets SplitterDistance within the range the control currently accepts, or leaves it alone.
    /// The lower bound is Panel1MinSize (at least 1); the upper bound is width minus Panel2MinSize
    /// minus splitter width. For width 500, Panel2MinSize 100 and splitter 4, a preferred 450
    /// becomes 396. If the container is too narrow for both minimums, nothing changes.
    /// </summary>
    public static void TrySetSplitter(SplitContainer split, int preferred)
    {
        if (split.IsDisposed)
        {
            return;
        }

        var panel1Min = Math.Max(1, split.Panel1MinSize);
        var maxDistance = split.Width - split.Panel2MinSize - split.SplitterWidth;
        if (maxDistance < panel1Min)
        {
            return;
        }

        var clamped = Math.Clamp(preferred, panel1Min, maxDistance);
        // An equal value returns early, avoiding a redundant assignment.
        if (split.SplitterDistance == clamped)
        {
            return;
        }

        try
        {
            split.SplitterDistance = clamped;
        }
        catch (ArgumentOutOfRangeException)
        {
            // Still no room (e.g. host panel resizing).
        }
    }

    /// <summary>
    /// Teal fill with white text. BindFlatButtonColors then takes over the colours when the enabled
    /// state changes and draws the disabled state.
    /// </summary>
    public static Button PrimaryButton(string text, int width = 120)
    {
        var b = new Button
        {
            Text = text,
            Width = width,
            Height = 32,
            FlatStyle = FlatStyle.Flat,
            BackColor = Teal,
            ForeColor = Color.White,
            Font = UiBold,
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false,
        };
        b.FlatAppearance.BorderSize = 0;
        BindFlatButtonColors(b, true);
        return b;
    }

    public static Button GhostButton(string text, int width = 120)
    {
        var b = new Button
        {
            Text = text,
            Width = width,
            Height = 32,
            FlatStyle = FlatStyle.Flat,
            BackColor = Ghost,
            ForeColor = Text,
            Font = UiBold,
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false,
        };
        b.FlatAppearance.BorderColor = Teal;
        BindFlatButtonColors(b);
        return b;
    }

    /// <summary>Flat buttons keep a fixed fill; WinForms disabled paint ignores it. Tag + EnabledChanged pick colors.</summary>
    public static void BindFlatButtonColors(Button btn, bool accent = false)
    {
        // The Tag marker records that handlers are already attached, so a repeat call only
        // refreshes the kind and colours. Calling again with a different accent switches the
        // button between primary and ghost. Any earlier Tag value is overwritten.
        var wasBound = btn.Tag is string s && s.Contains("themeFlatBound", StringComparison.Ordinal);
        btn.Tag = accent ? "themeFlatBound|primary" : "themeFlatBound|ghost";
        btn.UseVisualStyleBackColor = false;
        ApplyFlatButtonColors(btn);

        if (wasBound)
        {
            return;
        }

        btn.EnabledChanged += (_, _) =>
        {
            ApplyFlatButtonColors(btn);
            btn.Invalidate();
        };

        // While the button is disabled, this draws over the whole button: background, border when
        // BorderSize is above zero, and centred text. The text is translucent white for primary
        // buttons and Muted for ghost buttons, replacing the default disabled look.
        btn.Paint += (_, e) =>
        {
            if (btn.Enabled)
            {
                return;
            }

            var g = e.Graphics;
            var r = btn.ClientRectangle;
            using (var bg = new SolidBrush(btn.BackColor))
            {
                g.FillRectangle(bg, r);
            }

            if (btn.FlatAppearance.BorderSize > 0)
            {
                using var pen = new Pen(btn.FlatAppearance.BorderColor);
                g.DrawRectangle(pen, 0, 0, r.Width - 1, r.Height - 1);
            }

            var foreColor = IsPrimaryFlat(btn) ? Color.FromArgb(180, 255, 255, 255) : Muted;
            TextRenderer.DrawText(
                g,
                btn.Text,
                btn.Font,
                r,
                foreColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        };
    }

    /// <summary>
    /// The kind is read from Tag, and a button without the primary marker, including one never
    /// bound, is styled as ghost. Colours come from the current scheme, so calling this again after
    /// Changed refreshes the button.
    /// </summary>
    public static void ApplyFlatButtonColors(Button btn)
    {
        btn.UseVisualStyleBackColor = false;
        if (IsPrimaryFlat(btn))
        {
            btn.BackColor = Teal;
            btn.ForeColor = btn.Enabled ? Color.White : Color.FromArgb(180, 255, 255, 255);
            return;
        }

        btn.BackColor = Ghost;
        btn.ForeColor = btn.Enabled ? Text : Muted;
        btn.FlatAppearance.BorderColor = Border;
    }

    private static bool IsPrimaryFlat(Button btn)
    {
        return btn.Tag is string s && s.Contains("|primary", StringComparison.Ordinal);
    }

    public static DataGridView Grid()
    {
        // Colours are captured at creation. A grid built before a scheme flip keeps the old
        // colours, since nothing here subscribes it to Changed.
        return new DataGridView
        {
            Dock = DockStyle.Fill,
            BackgroundColor = Surface,
            BorderStyle = BorderStyle.None,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            EnableHeadersVisualStyles = false,
            ColumnHeadersDefaultCellStyle =
            {
                BackColor = TealSoft,
                ForeColor = TealDark,
                Font = UiBold,
            },
            DefaultCellStyle =
            {
                BackColor = Surface,
                ForeColor = Text,
                SelectionBackColor = _dark ? Color.FromArgb(14, 124, 123) : Color.FromArgb(178, 223, 219),
                SelectionForeColor = _dark ? Color.White : Text,
            },
        };
    }

    /// <summary>Decoded per size and cached; bounded by distinct (scheme, size) pairs, so no eviction needed.</summary>
    public static Bitmap LogoBitmap(int size = 64)
    {
        // Because the scheme is part of the key, a flip picks the other logo without clearing
        // entries. A cached bitmap that fails BitmapAlive, for example one disposed elsewhere, is
        // rebuilt and replaces its entry.
        var key = (_dark, size);
        if (_logoSized.TryGetValue(key, out var cached))
        {
            if (BitmapAlive(cached))
            {
                return cached;
            }
        }

        var source = CurrentLogo();
        var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Transparent);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(source, 0, 0, size, size);
            _logoSized[key] = bmp;
            return bmp;
        }
    }

    private static bool BitmapAlive(Bitmap bmp)
    {
        try
        {
            // Reading Width from a disposed GDI+ Bitmap throws ArgumentException, which is taken
            // to mean the bitmap is no longer usable.
            return bmp.Width > 0;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Window/taskbar icon built from the theme-appropriate logo.</summary>
    public static Icon AppIcon()
    {
        // GetHicon creates an unmanaged icon handle. Clone makes a managed copy that does not
        // depend on that handle, so the handle can be destroyed right away.
        var hicon = LogoBitmap(96).GetHicon();
        var icon = (Icon)System.Drawing.Icon.FromHandle(hicon).Clone();
        NativeMethods.DestroyIcon(hicon);
        return icon;
    }

    public static Bitmap CurrentLogo()
    {
        // The dark scheme uses the light logo and the light scheme uses the dark one, so the logo
        // contrasts with its background.
        return _dark ? LogoLight() : LogoDark();
    }

    private static Bitmap LogoDark() => _logoDark ??= LoadLogo("DataEngineer.UI.Assets.logo-dark.png");

    private static Bitmap LogoLight() => _logoLight ??= LoadLogo("DataEngineer.UI.Assets.logo-light.png");

    private static Bitmap LoadLogo(string resource)
    {
        // A missing resource throws with the resource name as the message. The ??= in the callers
        // stores only a successful result, so a failed load is retried on the next call.
        using var stream = typeof(Theme).Assembly.GetManifestResourceStream(resource) ?? throw new InvalidOperationException(resource);
        using var source = new Bitmap(stream);
        return ClearBlack(source);
    }

    /// <summary>
    /// Copies pixel by pixel, making every pixel whose R, G and B are all below 16 fully
    /// transparent. For example, (10, 12, 15) becomes transparent while (10, 12, 16) keeps its
    /// colour and alpha.
    /// </summary>
    private static Bitmap ClearBlack(Bitmap src)
    {
        var bmp = new Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        for (var y = 0; y < src.Height; y++)
        {
            for (var x = 0; x < src.Width; x++)
            {
                var c = src.GetPixel(x, y);
                bmp.SetPixel(x, y, c.R < 16 && c.G < 16 && c.B < 16 ? Color.Transparent : c);
            }
        }

        return bmp;
    }

    /// <summary>
    /// Setting the icon needs no handle, and a failure there is swallowed. DWM attributes need a
    /// handle, so before creation only the icon changes. Dark asks DWM for dark mode with a black
    /// caption and white text; light uses Header and Text. DWM return codes are ignored, so an
    /// attribute that fails simply leaves that part of the frame unchanged.
    /// </summary>
    private static void ApplyWindowChrome(Form form)
    {
        try
        {
            form.Icon = AppIcon();
        }
        catch
        {
        }

        if (!form.IsHandleCreated)
        {
            return;
        }

        try
        {
            int dark = _dark ? 1 : 0;
            NativeMethods.DwmSetWindowAttribute(form.Handle, NativeMethods.DwmwaUseImmersiveDarkMode, ref dark, sizeof(int));
            int caption = ColorTranslator.ToWin32(_dark ? Color.Black : Header);
            NativeMethods.DwmSetWindowAttribute(form.Handle, NativeMethods.DwmwaCaptionColor, ref caption, sizeof(int));
            int text = ColorTranslator.ToWin32(_dark ? Color.White : Text);
            NativeMethods.DwmSetWindowAttribute(form.Handle, NativeMethods.DwmwaTextColor, ref text, sizeof(int));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Subclasses the form's window to answer hit tests near the edges, because
    /// FormBorderStyle.None provides no resize border. The handle is released when the form's
    /// handle is destroyed.
    /// </summary>
    private sealed class BorderlessResize : NativeWindow
    {
        private readonly Form _form;

        public BorderlessResize(Form form)
        {
            _form = form;
            AssignHandle(form.Handle);
            form.HandleDestroyed += (_, _) => ReleaseHandle();
        }

        protected override void WndProc(ref Message m)
        {
            const int WM_NCHITTEST = 0x84;
            const int HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;

            // Only a window in the normal state gets edge hit tests; maximised or minimised
            // windows keep the default behaviour.
            if (m.Msg == WM_NCHITTEST && _form.WindowState == FormWindowState.Normal)
            {
                base.WndProc(ref m);
                // Only a client-area result (1) is reinterpreted; any other result from the
                // default handler passes through unchanged.
                if ((int)m.Result != 1)
                {
                    return;
                }

                // LParam packs screen X in the low 16 bits and Y in the high 16, each signed.
                // Casting to short keeps negative coordinates correct on monitors left of or above
                // the primary one.
                var point = _form.PointToClient(new Point((short)((long)m.LParam & 0xFFFF), (short)(((long)m.LParam >> 16) & 0xFFFF)));
                // A 6-pixel band inside each client edge counts as border, and corners are checked
                // before sides. On an 800×600 client, point (3, 598) is both left and bottom,
                // giving HTBOTTOMLEFT. A point outside every band keeps the client result.
                bool left = point.X <= 6, right = point.X >= _form.ClientSize.Width - 6;
                bool top = point.Y <= 6, bottom = point.Y >= _form.ClientSize.Height - 6;
                if (left && top) m.Result = (IntPtr)HTTOPLEFT;
                else if (right && top) m.Result = (IntPtr)HTTOPRIGHT;
                else if (left && bottom) m.Result = (IntPtr)HTBOTTOMLEFT;
                else if (right && bottom) m.Result = (IntPtr)HTBOTTOMRIGHT;
                else if (left) m.Result = (IntPtr)HTLEFT;
                else if (right) m.Result = (IntPtr)HTRIGHT;
                else if (top) m.Result = (IntPtr)HTTOP;
                else if (bottom) m.Result = (IntPtr)HTBOTTOM;
                return;
            }

            base.WndProc(ref m);
        }
    }

    /// <summary>
    /// ReleaseCapture and SendMessage are used only by BeginDrag.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    private static class NativeMethods
    {
        /// <summary>
        /// Attribute IDs passed to DwmSetWindowAttribute, each with a 4-byte int value.
        /// </summary>
        public const int DwmwaUseImmersiveDarkMode = 20;
        public const int DwmwaCaptionColor = 35;
        public const int DwmwaTextColor = 36;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int valueSize);
    }
}
