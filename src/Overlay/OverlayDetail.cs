/*
 * How much the taskbar strip shows, from the richest layout down to the single lowest reading.
 */
namespace BlueBat.Overlay;

internal enum OverlayDetail
{
    /// <summary>A name above each reading.</summary>
    Full,
    /// <summary>Glyph and reading per device.</summary>
    Compact,
    /// <summary>Only the device with the lowest reading.</summary>
    Lowest,
}
