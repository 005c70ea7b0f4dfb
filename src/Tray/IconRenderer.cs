/*
 * Draws the notification area icon: the lowest level as a number over a bar in the level's colour,
 * or a grey dash when no level is known. Text is dark on a light taskbar and white on a dark one.
 */
namespace BlueBat.Tray;

internal static class IconRenderer
{
    /// <summary>The colour of a device or icon without a level.</summary>
    public static Color Grey { get; } = Color.FromArgb(0x8A, 0x8A, 0x8A);

    public static Color ColorFor(int? percent) => DeviceIcons.ColorFor(percent);

    public static Icon Render(int? percent, int size, bool light)
    {
        using var bmp = new Bitmap(size, size);
        using (var g = Graphics.FromImage(bmp))
        {
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            var color = ColorFor(percent);
            // The bar along the bottom shows the level; 100 (drawn as "F") fills it.
            int barHeight = Math.Max(2, size / 6);
            using (var track = new SolidBrush(Color.FromArgb(90, Grey)))
                g.FillRectangle(track, 0, size - barHeight, size, barHeight);
            using (var fill = new SolidBrush(color))
                g.FillRectangle(fill, 0, size - barHeight, size * (percent ?? 0) / 100f, barHeight);

            var text = percent switch { null => "–", >= 100 => "F", var p => p.ToString() };
            using var font = new Font("Segoe UI Semibold", (size - barHeight) * 0.75f, GraphicsUnit.Pixel);
            using var brush = new SolidBrush(percent is null ? Grey : light ? Color.FromArgb(0x1B, 0x1B, 0x1B) : Color.White);
            var format = new StringFormat(StringFormat.GenericTypographic)
                { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(text, font, brush, new RectangleF(0, 0, size, size - barHeight), format);
        }
        // The icon from the handle doesn't own it; the clone does, so callers may dispose it.
        using var drawn = Icon.FromHandle(bmp.GetHicon());
        return (Icon)drawn.Clone();
    }
}
