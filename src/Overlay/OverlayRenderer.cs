/*
 * Draws the battery strip into a new premultiplied-ARGB bitmap whose width is fitted to its
 * content. It measures each device's column on a 1×1 scratch bitmap, sizes the output from those
 * widths, then draws every column with the same widths. Detail selects the layout: Lowest keeps
 * only the device with the lowest known reading, and Full puts a shortened name above each
 * reading. Device icons, the battery glyph and the reading colour depend on the settings that also
 * make up SettingsKey.
 */
using System.Drawing.Text;
using BlueBat.Battery;
using BlueBat.Settings;
using BlueBat.Tray;

namespace BlueBat.Overlay;

/// <summary>Draws the battery strip that sits inside the taskbar.</summary>
internal static class OverlayRenderer
{
    private const int MaxNameChars = 16;
    private const char BoltGlyph = '\uE945';

    /// <summary>
    /// Settings that change what <see cref="Render"/> produces; a change of this key forces a redraw.
    /// </summary>
    public static string SettingsKey
    {
        get
        {
            AppSettings s = AppSettings.Current;
            // Any change to icons or the two percent thresholds alters this string.
            return $"{s.ShowDeviceIcons}|{s.LowPercent}|{s.MediumPercent}";
        }
    }

    public static Bitmap Render(IReadOnlyList<BtDevice> devices, OverlayDetail detail, bool lightTaskbar, float scale, int height)
    {
        Color fg = lightTaskbar ? Color.FromArgb(0x1B, 0x1B, 0x1B) : Color.White;
        Color dim = Color.FromArgb(170, fg);

        bool full = detail == OverlayDetail.Full;
        bool showIcons = AppSettings.Current.ShowDeviceIcons;
        // The drawn battery glyph shows in Full mode, or whenever device icons are off; compact
        // mode with icons shows only the text reading.
        bool showSwatch = full || !showIcons;

        using var nameFont = new Font("Segoe UI", 11f * scale, GraphicsUnit.Pixel);
        using var batteryFont = new Font("Segoe UI Semibold", 12.5f * scale, GraphicsUnit.Pixel);
        using var glyphFont = new Font(DeviceIcons.FontFamily, (full ? 16f : 14f) * scale, GraphicsUnit.Pixel);
        using var boltFont = new Font(DeviceIcons.FontFamily, 10f * scale, GraphicsUnit.Pixel);

        // In Lowest only the device with the lowest reading is shown.
        var shown = (detail == OverlayDetail.Lowest
            ? devices.Where(d => d.Battery.HasValue).OrderBy(d => d.Battery)
            : devices.AsEnumerable())
            .Take(detail == OverlayDetail.Lowest ? 1 : int.MaxValue).ToList();

        // Placeholder when there is nothing to show.
        bool empty = shown.Count == 0;
        // In Lowest, devices without a reading are filtered out, so with no readings at all the
        // strip still shows this single placeholder, and its icon slot is left out.
        if (empty)
            shown.Add(new BtDevice("", "Bluetooth", null, true, false, DeviceKind.Unknown, false));

        // Sizes are in DIPs scaled to pixels; at scale 1.5, padX is 9, swatch 24 and swatchH 12.
        int padX = Px(6f, scale), swatch = Px(16f, scale), swatchH = Px(8f, scale);
        int bolt = Px(9f, scale), gap = Px(4f, scale);
        int iconSlot = showIcons && !empty ? Px(full ? 16f : 14f, scale) : 0;
        // The icon column is the glyph slot plus a gap before the text: in Full at scale 1 that is
        // 16 + 7 = 23 px.
        int iconGap = iconSlot > 0 ? Px(full ? 7f : 5f, scale) : 0;

        var columnWidths = new List<int>(shown.Count);
        using (var probe = new Bitmap(1, 1))
        using (var g = Graphics.FromImage(probe))
        {
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            foreach (var d in shown)
            {
                // Reading width is the optional swatch plus gap, the measured battery text, and
                // room for the bolt when charging; at scale 1 with the swatch and a charging
                // device, that is 16 + 4 + text + 9.
                int readingW = (showSwatch ? swatch + gap : 0)
                    + (int)Math.Ceiling(Measure(g, d.BatteryText, batteryFont))
                    + (d.Charging ? bolt : 0);
                int nameW = full ? (int)Math.Ceiling(Measure(g, Shorten(d.Name), nameFont)) : 0;
                // In Full the name sits above the reading, so the column takes the wider of the
                // two, not their sum.
                columnWidths.Add(iconSlot + iconGap + Math.Max(nameW, readingW));
            }
        }

        int colGap = Px(full ? 14f : 10f, scale);
        // For two compact columns of 40 and 50 px at scale 1: 6·2 + 90 + 10·1 = 112 px.
        int width = padX * 2 + columnWidths.Sum() + colGap * (shown.Count - 1);
        // Both sizes are kept at least 1 because a Bitmap cannot be created with a zero dimension.
        var bmp = new Bitmap(Math.Max(width, 1), Math.Max(height, 1), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var gr = Graphics.FromImage(bmp);
        gr.Clear(Color.FromArgb(1, 0, 0, 0));  // near-invisible pixel keeps the layered bitmap hit-testable
        gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        gr.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        // The name line is drawn 1 px tighter; blockY centres name plus reading, so at height 40
        // with no name and a 17 px reading it is 11.5.
        float nameH = full ? nameFont.GetHeight(gr) - Px(1, scale) : 0;
        float readingH = batteryFont.GetHeight(gr);
        float blockY = (height - (nameH + readingH)) / 2f;
        float glyphH = glyphFont.GetHeight(gr);
        using var fgBrush = new SolidBrush(fg);
        using var dimBrush = new SolidBrush(dim);
        int x = padX;

        for (int k = 0; k < shown.Count; k++)
        {
            BtDevice d = shown[k];
            int textX = x;
            if (iconSlot > 0)
            {
                string ch = DeviceIcons.Glyph(d.Kind, d.IsUsbReceiver).ToString();
                // Full mode dims the glyph to sit with the dim name; it is centred on the whole
                // strip height with a 1 px downward nudge.
                gr.DrawString(ch, glyphFont, full ? dimBrush : fgBrush, x, (height - glyphH) / 2f + Px(1, scale), StringFormat.GenericTypographic);
                textX = x + iconSlot + iconGap;
            }
            if (full)
                gr.DrawString(Shorten(d.Name), nameFont, dimBrush, textX, blockY, StringFormat.GenericTypographic);

            float readingY = blockY + nameH;
            int rx = textX;
            if (showSwatch)
            {
                // The swatch is centred on the reading line, nudged down 1 px.
                float cy = readingY + (readingH - swatchH) / 2f + Px(1, scale);
                DrawBatteryGlyph(gr, rx, cy, swatch, swatchH, d.Battery, fg, scale);
                rx += swatch + gap;
            }
            // Without the battery glyph, a reading below the medium level takes its level colour.
            Color readingColor = !showSwatch && d.Battery is int pct && pct < AppSettings.Current.MediumPercent
                ? DeviceIcons.ColorFor(pct)
                : fg;
            using (var batteryBrush = new SolidBrush(readingColor))
                gr.DrawString(d.BatteryText, batteryFont, batteryBrush, rx, readingY, StringFormat.GenericTypographic);
            if (d.Charging)
            {
                // The bolt goes just past the measured text, in the bolt width reserved when the
                // column was measured.
                float boltX = rx + Measure(gr, d.BatteryText, batteryFont) + Px(1, scale);
                float boltY = readingY + (readingH - boltFont.GetHeight(gr)) / 2f + Px(1, scale);
                gr.DrawString(BoltGlyph.ToString(), boltFont, fgBrush, boltX, boltY, StringFormat.GenericTypographic);
            }
            // Advances by the width measured in the first pass, so drawing stays in step with the
            // bitmap width.
            x += columnWidths[k] + colGap;
        }
        return bmp;
    }

    /// <summary>
    /// Battery glyph: an outline, the positive terminal, and a fill that is clamped
    /// to 15–100 and left out when the reading is 0 or missing.
    /// </summary>
    private static void DrawBatteryGlyph(Graphics g, float x, float y, float w, float h, int? percent, Color fg, float scale)
    {
        // Terminal width and outline thickness are kept at least 1.5 px and 1 px at small scales.
        float term = Math.Max(1.5f, 2f * scale);
        float line = Math.Max(1f, scale);
        var outer = new RectangleF(x, y, w - term, h);
        using (var pen = new Pen(Color.FromArgb(200, fg), line))
            g.DrawRectangle(pen, outer.X, outer.Y, outer.Width, outer.Height);
        using (var tip = new SolidBrush(Color.FromArgb(200, fg)))
            g.FillRectangle(tip, outer.Right, y + h * 0.3f, term, h * 0.4f);

        if (percent is > 0)
        {
            float inset = line + Math.Max(1f, scale);
            // With swatch 16 at scale 1 the outline is 14 wide and the inset is 2, leaving 10 px:
            // 60% fills 6 px and 5% is clamped up to 15%, so 1.5 px.
            float fillW = (outer.Width - inset * 2) * Math.Clamp(percent.Value, 15, 100) / 100f;
            using var fill = new SolidBrush(DeviceIcons.ColorFor(percent));
            g.FillRectangle(fill, outer.X + inset, outer.Y + inset, fillW, outer.Height - inset * 2);
        }
    }

    /// <summary>
    /// Measured with the same typographic format used for drawing, so widths carry no extra
    /// padding.
    /// </summary>
    private static float Measure(Graphics g, string s, Font f) =>
        g.MeasureString(s, f, PointF.Empty, StringFormat.GenericTypographic).Width;

    /// <summary>
    /// A 20-character name becomes its first 15 characters, trailing spaces trimmed, plus an
    /// ellipsis, so at most 16 characters.
    /// </summary>
    private static string Shorten(string name) =>
        name.Length <= MaxNameChars ? name : name[..(MaxNameChars - 1)].TrimEnd() + "…";

    /// <summary>Converts DIPs to device pixels.</summary>
    private static int Px(float dip, float scale) => (int)Math.Round(dip * scale);
}
