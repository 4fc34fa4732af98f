/*
 * Adds a "Data Engineer" button to Excel's classic Worksheet and Chart menu bars through
 * late-bound COM command bars. Apply visits each bar, and Ensure reuses or recreates the button.
 * EnsurePopup builds the named popup from Items, and SetButtonPicture gives the button a 32x32
 * picture and mask cut from the logo. The picture and mask are built once and cached in static
 * fields. A per-bar result line is written to menu-icon.txt under the logs root.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Text;
using DataEngineer.Core;
using DataEngineer.UI;
using ExcelDna.Integration;

namespace DataEngineer.ExcelAddIn
{
    internal static class MenuFace
    {
        /// <summary>
        /// Passed as the control type to Controls.Add for both the bar button and the popup
        /// entries.
        /// </summary>
        private const int Button = 1;
        private const int IconAboveCaption = 11;
        private static Bitmap _color;
        private static Bitmap _mask;
        private static object _colorPic;
        private static object _maskPic;

        /// <summary>
        /// Order here is popup order: EnsurePopup reuses an existing popup only when its control
        /// count equals this length, and then maps entry i to control i + 1.
        /// </summary>
        private static readonly (string Id, string Action)[] Items =
        {
            ("btnImport", "CmdImport"),
            ("btnOrganize", "CmdOrganize"),
            ("btnTextSnip", "CmdText"),
            ("btnTableSnip", "CmdTable"),
            ("btnImageSnip", "CmdImageSnip"),
            ("btnException", "CmdException"),
            ("btnValidation", "CmdValidation"),
            ("btnSumCheck", "CmdSum"),
            ("btnMatching", "CmdMatch"),
            ("btnActivity", "CmdActivity"),
            ("btnViewer", "CmdViewer"),
            ("btnOcr", "CmdOcr"),
            ("btnLearn", "CmdLearn"),
            ("btnAssist", "CmdAssist"),
            ("btnFeedback", "CmdFeedback"),
            ("btnLicense", "CmdLicense"),
            ("btnSettings", "CmdSettings")
        };

        /// <summary>
        /// Each bar is tried on its own, so a failure on the Worksheet bar still lets the Chart bar
        /// be processed. The log is written even when the application lookup fails, and errors
        /// while writing it are ignored.
        /// </summary>
        public static void Apply()
        {
            var log = new StringBuilder();
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                foreach (string barName in new[] { "Worksheet Menu Bar", "Chart Menu Bar" })
                {
                    try
                    {
                        log.AppendLine(Ensure(app, app.CommandBars[barName], barName));
                    }
                    catch (Exception ex)
                    {
                        log.AppendLine(barName + ": " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                log.AppendLine(ex.ToString());
            }
            try
            {
                File.WriteAllText(Path.Combine(AppPaths.LogsRoot, "menu-icon.txt"), log.ToString());
            }
            catch {}
        }

        /// <summary>
        /// Walks controls from the last index down to 1 so that deleting one never shifts the
        /// indices still to be visited. The first control tagged DataEngineerButton is kept and
        /// returned at once. Untagged controls whose caption reads "Data Engineer" after removing
        /// ampersands, such as "&amp;Data Engineer", are deleted.
        /// </summary>
        private static string Ensure(dynamic app, dynamic bar, string barName)
        {
            int count = (int)bar.Controls.Count;
            for (int i = count; i >= 1; i--)
            {
                dynamic c = bar.Controls[i];
                string caption; string tag;
                // Caption and Tag reads are guarded because a control may throw on them; such a
                // control counts as empty.
                try { caption = Convert.ToString(c.Caption) ?? ""; } catch { caption = ""; }
                try { tag = Convert.ToString(c.Tag) ?? ""; } catch { tag = ""; }
                if (tag == "DataEngineerButton" || caption.Replace("&", "").Trim().Equals("Data Engineer", StringComparison.OrdinalIgnoreCase))
                {
                    if (tag == "DataEngineerButton") { EnsurePopup(app);
return barName + " var " + SetButtonPicture(c); }
                    try { c.Delete(); } catch { }
                }
            }

            // The final true is the Temporary argument of CommandBars Controls.Add.
            dynamic btn = bar.Controls.Add(Button, Missing.Value, Missing.Value, Missing.Value, true);
            btn.Caption = "Data Engineer";
            btn.Tag = "DataEngineerButton";
            btn.Style = IconAboveCaption;
            btn.OnAction = "CmdAddinsMenu";
            EnsurePopup(app);
            return barName + " dugme " + SetButtonPicture(btn);
        }

        /// <summary>
        /// Looking up a missing bar by name throws, so the catch creates the popup instead.
        /// </summary>
        private static void EnsurePopup(dynamic app)
        {
            dynamic popup;
            try { popup = app.CommandBars["Data Engineer Menu"]; }
            catch { popup = app.CommandBars.Add("Data Engineer Menu", 5, Missing.Value, true); }

            // Same count means the entries are assumed to be in place, so only their captions are
            // refreshed from UiText.
            if ((int)popup.Controls.Count == Items.Length)
            {
                for (int i = 0; i < Items.Length; i++)
                    popup.Controls[i + 1].Caption = UiText.RibbonLabel(Items[i].Id);
                return;
            }

            // Always deletes index 1 until the bar is empty; the break stops an endless loop if a
            // delete keeps failing.
            while ((int)popup.Controls.Count > 0)
            {
                try { popup.Controls[1].Delete(); }
                catch { break; }
            }

            foreach (var item in Items)
            {
                dynamic leaf = popup.Controls.Add(Button, Missing.Value, Missing.Value, Missing.Value, true);
                leaf.Caption = UiText.RibbonLabel(item.Id);
                leaf.Style = 2;
                leaf.OnAction = item.Action;
            }
        }

        /// <summary>
        /// Returns a short status for the log: a fixed word on success, otherwise the exception
        /// type and message.
        /// </summary>
        private static string SetButtonPicture(dynamic control)
        {
            EnsurePictures();
            try { control.Style = IconAboveCaption; } catch { }
            try { control.FaceId = 0; } catch { }
            try { control.Picture = _colorPic; control.Mask = _maskPic; return "resim"; }
            catch (Exception ex) { return ex.GetType().Name + ": " + ex.Message; }
        }

        /// <summary>
        /// The logo is cropped to its opaque area and stretched into 32x32, so a non-square crop
        /// changes the aspect ratio. A pixel with alpha 40 or less becomes white in both bitmaps. A
        /// pixel with alpha 41 or more keeps its RGB in the color bitmap and is black in the mask.
        /// </summary>
        private static void EnsurePictures()
        {
            if (_colorPic != null && _maskPic != null) return;

            Bitmap logo = Theme.LogoBitmap(128);
            Rectangle bounds = OpaqueBounds(logo);
            Bitmap scaled = new Bitmap(32, 32, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(scaled))
            {
                g.Clear(Color.Transparent);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(logo, new Rectangle(0, 0, 32, 32), bounds, GraphicsUnit.Pixel);
            }

            _color = new Bitmap(32, 32, PixelFormat.Format24bppRgb);
            _mask = new Bitmap(32, 32, PixelFormat.Format24bppRgb);
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    Color px = scaled.GetPixel(x, y);
                    bool opaque = px.A > 40;
                    _color.SetPixel(x, y, opaque ? Color.FromArgb(px.R, px.G, px.B) : Color.White);
                    _mask.SetPixel(x, y, opaque ? Color.Black : Color.White);
                }
            }
            _colorPic = PictureHost.From(_color);
            _maskPic = PictureHost.From(_mask);
        }

        /// <summary>
        /// Finds the box around pixels with alpha above 40 and falls back to the whole image when
        /// none qualify. Right and bottom get +1 because FromLTRB is exclusive. A single opaque
        /// pixel at (5,7) gives a 1x1 rectangle at (5,7).
        /// </summary>
        private static Rectangle OpaqueBounds(Bitmap logo)
        {
            int left = logo.Width;
            int top = logo.Height;
            int right = -1;
            int bottom = -1;
            for (int y = 0; y < logo.Height; y++)
            {
                for (int x = 0; x < logo.Width; x++)
                {
                    if (logo.GetPixel(x, y).A > 40)
                    {
                        if (x < left) left = x;
                        if (y < top) top = y;
                        if (x > right) right = x;
                        if (y > bottom) bottom = y;
                    }
                }
            }
            if (right < 0)
                return new Rectangle(0, 0, logo.Width, logo.Height);
            return Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }

        /// <summary>
        /// Subclasses AxHost only to reach its protected static GetIPictureDispFromPicture; the
        /// private constructor keeps it from being created elsewhere.
        /// </summary>
        private sealed class PictureHost : System.Windows.Forms.AxHost
        {
            private PictureHost() : base(string.Empty) { }

            public static object From(Image image)
            {
                return GetIPictureDispFromPicture(image);
            }
        }
    }
}
