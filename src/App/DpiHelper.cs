/*
 * Computes a display scale factor relative to 96 DPI and applies it to pixel values, fonts and
 * control trees. GetScaleFactor first reads a DeviceDpi property through reflection when Control
 * has one. If that gives no positive value, it asks the device context for horizontal logical
 * pixels, and otherwise it assumes 96. The font and bounds helpers recurse through each control's
 * children.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace App
{
    internal static class DpiHelper
    {
        private const int LOGPIXELSX = 88;

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        /// <summary>
        /// Looked up once. If it is null, GetScaleFactor goes straight to the device-context query.
        /// </summary>
        private static readonly PropertyInfo DeviceDpiProperty = typeof(Control).GetProperty("DeviceDpi");

        internal static float GetScaleFactor(Control ctrl)
        {
            int dpi = 0;
            if (DeviceDpiProperty != null && ctrl != null)
            {
                try
                {
                    object val = DeviceDpiProperty.GetValue(ctrl, null);
                    if (val is int) dpi = (int)val;
                }
                catch { }
            }
            // A zero or negative reflected value also falls through to the device context.
            if (dpi <= 0)
            {
                dpi = QueryDpi(ctrl);
            }
            if (dpi <= 0) dpi = 96;
            // Example: 144 DPI gives a factor of 1.5.
            return dpi / 96f;
        }

        // Screen DPI from the display device context.
        private static int QueryDpi(Control ctrl)
        {
            IntPtr hdc = IntPtr.Zero;
            IntPtr hwnd = IntPtr.Zero;
            try
            {
                // Without a created handle, hwnd stays zero and GetDC returns the screen's DC.
                if (ctrl != null && ctrl.IsHandleCreated) hwnd = ctrl.Handle;
                // The finally block releases the DC with the same hwnd used to obtain it.
                hdc = GetDC(hwnd);
                if (hdc == IntPtr.Zero) return 0;
                return GetDeviceCaps(hdc, LOGPIXELSX);
            }
            catch { return 0; }
            finally { if (hdc != IntPtr.Zero) ReleaseDC(hwnd, hdc); }
        }

        internal static int ScaleValue(Control ctrl, float px)
        {
            // Example: 10 px at factor 1.25 gives 12.5, which Math.Round takes to the even value
            // 12.
            return (int)Math.Round(px * GetScaleFactor(ctrl));
        }

        // 96-DPI pixel size to a point-sized font
        internal static Font CreateScaledFont(FontFamily family, float px, FontStyle style)
        {
            // Example: 16 px gives 12 pt, and results below 1 pt are clamped to 1.
            float points = px * 72f / 96f;
            if (points < 1f) points = 1f;
            return new Font(family == null ? FontFamily.GenericSansSerif : family, points, style, GraphicsUnit.Point);
        }

        // Re-create pixel-sized fonts as point-sized fonts.
        internal static void ConvertFontsToPoints(Control root)
        {
            if (root == null) return;
            Font font = root.Font;
            // Only pixel-unit fonts are replaced, and their Size is the pixel value passed on.
            if (font != null && font.Unit == GraphicsUnit.Pixel)
            {
                root.Font = CreateScaledFont(font.FontFamily, font.Size, font.Style);
            }
            foreach (Control child in root.Controls) ConvertFontsToPoints(child);
        }

        internal static void ScaleControlBounds(Control parent, float scale)
        {
            if (parent == null) return;
            foreach (Control child in parent.Controls)
            {
                // Each value is rounded separately, so a scaled right edge can differ by a pixel
                // from left plus width.
                int left = (int)Math.Round(child.Left * scale);
                int top = (int)Math.Round(child.Top * scale);
                int width = (int)Math.Round(child.Width * scale);
                int height = (int)Math.Round(child.Height * scale);
                child.SetBounds(left, top, width, height);
                // Child positions are relative to their parent, so the same factor applies at
                // every depth.
                ScaleControlBounds(child, scale);
            }
        }
    }
}
