/*
 * Wraps HidSharp so that HID devices can be found, opened and used by vendor and product ID.
 * HidSharpEnumerator locates a matching device, optionally choosing one interface by a number
 * parsed from its platform device path, opens a stream and hands it to HidSharpDevice.
 * HidSharpDevice pads outgoing reports to the device's maximum lengths. Its four report methods
 * turn exceptions into false or null.
 */
using System.Text.RegularExpressions;
using HidSharp;

namespace CyroTo.Core.Usb;

public sealed class HidSharpDevice : IHidDevice
{
    private readonly HidStream _stream;
    private readonly int _maxOut;
    private readonly int _maxFeature;

    internal HidSharpDevice(HidDevice device, HidStream stream)
    {
        _stream = stream;
        // One-second defaults. ReadReport overrides ReadTimeout on every attempt.
        _stream.ReadTimeout = 1000;
        _stream.WriteTimeout = 1000;
        // These lengths are read once. A value of 0 or less turns off padding in Pad.
        _maxOut = device.GetMaxOutputReportLength();
        _maxFeature = device.GetMaxFeatureReportLength();
    }

    public bool WriteReport(byte[] report)
    {
        try { _stream.Write(Pad(report, _maxOut)); return true; }
        catch { return false; }
    }

    public byte[]? ReadReport(byte reportId, int timeoutMs)
    {
        // Reads until a report whose first byte equals reportId arrives and drops any others, with
        // one deadline for all attempts. For example, a 500 ms call that drops another report
        // after 200 ms waits at most 300 ms more.
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            var remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
            if (remaining <= 0) return null;
            _stream.ReadTimeout = remaining;
            try
            {
                // A timeout or any other read error ends the call with null.
                var buffer = _stream.Read();
                if (buffer.Length > 0 && buffer[0] == reportId) return buffer;
            }
            catch { return null; }
        }
    }

    public bool SetFeature(byte[] report)
    {
        try { _stream.SetFeature(Pad(report, _maxFeature)); return true; }
        catch { return false; }
    }

    public byte[]? GetFeature(byte reportId)
    {
        try
        {
            // The buffer has the maximum feature length, or 64 bytes when the device reports none.
            // Its first byte carries the requested report ID, and the whole buffer is returned
            // with the ID included.
            var buffer = new byte[_maxFeature > 0 ? _maxFeature : 64];
            buffer[0] = reportId;
            _stream.GetFeature(buffer);
            return buffer;
        }
        catch { return null; }
    }

    /// <summary>Дополняет report нулями до максимальной длины report'а устройства.</summary>
    private static byte[] Pad(byte[] report, int length)
    {
        // A report that is already long enough, or that has no known length, is returned as is
        // without a copy. Otherwise a 3-byte report with length 65 becomes 65 bytes, the last 62
        // of them zero.
        if (length <= 0 || report.Length >= length) return report;
        var buf = new byte[length];
        Array.Copy(report, buf, report.Length);
        return buf;
    }

    public void Dispose() => _stream.Dispose();
}

public sealed class HidSharpEnumerator : IHidEnumerator
{
    public bool Exists(ushort vendorId, ushort productId)
    {
        try
        {
            // Any exception during enumeration counts as the device not being present.
            return DeviceList.Local.GetHidDeviceOrNull(vendorId, productId) is not null;
        }
        catch
        {
            return false;
        }
    }

    public IHidDevice? Open(ushort vendorId, ushort productId)
    {
        try
        {
            var device = DeviceList.Local.GetHidDeviceOrNull(vendorId, productId);
            if (device is null) return null;
            // Opens the device HidSharp returns for these IDs. A failed open returns null instead
            // of throwing.
            if (!device.TryOpen(out var stream)) return null;
            return new HidSharpDevice(device, stream);
        }
        catch
        {
            return null;
        }
    }

    public IHidDevice? OpenInterface(ushort vendorId, ushort productId, int interfaceNumber)
    {
        try
        {
            // Sorted by device path so the index fallback is stable.
            var devices = DeviceList.Local.GetHidDevices(vendorId, productId).OrderBy(d => d.DevicePath, StringComparer.Ordinal).ToList();
            // Prefers the device whose path names the wanted interface. Only when no path yields a
            // number is interfaceNumber used as an index into the sorted list, so 1 picks the
            // second path. If some paths have numbers but none match, the result is null.
            var device = devices.FirstOrDefault(d => InterfaceNumber(d.DevicePath) == interfaceNumber)
                         ?? (devices.All(d => InterfaceNumber(d.DevicePath) is null) && interfaceNumber < devices.Count
                             ? devices[interfaceNumber]
                             : null);
            if (device is null) return null;
            return device.TryOpen(out var stream) ? new HidSharpDevice(device, stream) : null;
        }
        catch
        {
            return null;
        }
    }

    internal static int? InterfaceNumber(string devicePath)
    {
        // Windows paths give the interface as hex after "mi_", so "&mi_02" gives 2. IOKit paths
        // give it as decimal after "IOUSBInterface@" or "IOUSBHostInterface@".
        var match = Regex.Match(devicePath, @"[&#]mi_([0-9a-f]{2})", RegexOptions.IgnoreCase);
        if (match.Success) return Convert.ToInt32(match.Groups[1].Value, 16);
        match = Regex.Match(devicePath, @"IOUSB(?:Host)?Interface@(\d+)");
        if (match.Success) return int.Parse(match.Groups[1].Value);
        // For a hidraw node, the sysfs device link is resolved and the number after the dot in the
        // last ":config.interface" segment is taken, so a target ending in ":1.3/name" gives 3.
        // Errors here are ignored and lead to null.
        if (devicePath.StartsWith("/dev/hidraw", StringComparison.Ordinal))
        {
            try
            {
                var real = new FileInfo(Path.Combine("/sys/class/hidraw", Path.GetFileName(devicePath), "device"))
                    .ResolveLinkTarget(true)?.FullName;
                if (real is not null)
                {
                    match = Regex.Match(real, @":\d+\.(\d+)/[^/]+$");
                    if (match.Success) return int.Parse(match.Groups[1].Value);
                }
            }
            catch
            {
            }
        }

        return null;
    }
}
