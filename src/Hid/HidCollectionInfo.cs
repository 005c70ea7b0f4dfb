/*
 * What enumeration learned about one HID collection: its interface path, ids, usage and the report
 * lengths that size every transfer.
 */
namespace BlueBat.Hid;

internal sealed record HidCollectionInfo(
    string Path,
    ushort VendorId,
    ushort ProductId,
    ushort UsagePage,
    ushort Usage,
    int InputLength,
    int OutputLength,
    int FeatureLength,
    string? Product);
