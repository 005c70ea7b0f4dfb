/*
 * Reads the standard Battery Service level of a connected low-energy device over WinRT GATT. Any
 * failure on the way (no device, no service, a refused read) gives null, and only the caller's
 * cancellation escapes.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace BlueBat.Battery;

internal static class GattBattery
{
    /// <summary>The first Battery Level characteristic that reads 0–100, or null.</summary>
    public static async Task<int?> ReadAsync(ulong address, CancellationToken ct)
    {
        try
        {
            using var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address).AsTask(ct).ConfigureAwait(false);
            if (device is null) return null;
            var services = await device.GetGattServicesForUuidAsync(GattServiceUuids.Battery, BluetoothCacheMode.Uncached)
                .AsTask(ct).ConfigureAwait(false);
            if (services.Status != GattCommunicationStatus.Success) return null;
            foreach (var service in services.Services)
            {
                using (service)
                {
                    var characteristics = await service.GetCharacteristicsForUuidAsync(
                        GattCharacteristicUuids.BatteryLevel, BluetoothCacheMode.Uncached).AsTask(ct).ConfigureAwait(false);
                    if (characteristics.Status != GattCommunicationStatus.Success) continue;
                    foreach (var characteristic in characteristics.Characteristics)
                    {
                        var read = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached).AsTask(ct).ConfigureAwait(false);
                        if (read.Status != GattCommunicationStatus.Success || read.Value.Length < 1) continue;
                        var level = DataReader.FromBuffer(read.Value).ReadByte();
                        if (level <= 100) return level;
                    }
                }
            }
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Log.Write($"GATT battery read failed for {address:X12}: {ex.Message}");
            return null;
        }
    }
}
