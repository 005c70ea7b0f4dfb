/*
 * What a listed device is, as far as ConfigManager data or its name tell; it picks the glyph and
 * the kind text shown for it.
 */
namespace BlueBat.Battery;

public enum DeviceKind
{
    Unknown,
    Headphones,
    Headset,
    Speaker,
    Keyboard,
    Mouse,
    Gamepad,
    Pen,
    Phone,
    Watch,
}
