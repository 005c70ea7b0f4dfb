/*
 * One vendor reader's answer: a name, the level when known, and the reason when it is not.
 */
namespace BlueBat.Hid;

internal sealed record VendorReading(string Name, int? Level, bool Charging, string? Reason);
