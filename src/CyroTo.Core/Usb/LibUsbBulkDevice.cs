/*
 * Talks to one interface of a USB device through libusb bulk and control transfers. TryOpen
 * creates a private libusb context, opens a device matching the vendor and product ID and claims
 * the interface. When a step fails, it releases what it set up and returns false, and Open turns
 * that false into an exception. Each transfer copies between spans and managed arrays around the
 * native call and maps libusb error codes to exceptions.
 */
using CyroTo.Core.Hal;

namespace CyroTo.Core.Usb;

public sealed class LibUsbBulkDevice : IUsbBulkDevice
{
    /// <summary>
    /// libusb's no-device code, which Error maps to DeviceDetachedException.
    /// </summary>
    const int ErrorNoDevice = -4;
    private readonly ushort _vid;
    private readonly ushort _pid;
    private readonly int _interface;
    private nint _ctx;
    private nint _handle;

    public LibUsbBulkDevice(ushort vid, ushort pid, int interfaceNumber = 0)
    {
        _vid = vid;
        _pid = pid;
        _interface = interfaceNumber;
    }

    internal bool TryOpen()
    {
        // A missing libusb library returns false, the same as a failed init.
        try { if (LibUsbNative.libusb_init(out _ctx) != 0) return false; }
        catch (DllNotFoundException) { return false; }

        _handle = LibUsbNative.libusb_open_device_with_vid_pid(_ctx, _vid, _pid);
        if (_handle == nint.Zero)
        {
            LibUsbNative.libusb_exit(_ctx);
            _ctx = nint.Zero;
            return false;
        }

        // Kernel HID driver may hold the interface; detach silently.
        LibUsbNative.libusb_set_auto_detach_kernel_driver(_handle, 1);
        // If the claim fails, Dispose closes the handle and exits the context, leaving the object
        // unopened.
        if (LibUsbNative.libusb_claim_interface(_handle, _interface) != 0)
        {
            Dispose();
            return false;
        }
        return true;
    }

    public void Open()
    {
        // If the device is already open, nothing happens. Otherwise a failed TryOpen becomes a
        // HardwareException.
        if (_handle == nint.Zero && !TryOpen())
            throw new HardwareException($"USB-устройство {_vid:X4}:{_pid:X4} не открыто (libusb/драйвер/права?)");
    }

    public int ControlTransfer(byte requestType, byte request, ushort value, ushort index, Span<byte> data)
    {
        var arr = data.ToArray();
        // data is copied to an array for the call, and the returned bytes are copied back, capped
        // at the length of data, so one span serves both directions. The timeout is 1000 ms, and a
        // negative result throws.
        var result = LibUsbNative.libusb_control_transfer(_handle, requestType, request, value, index, arr, (ushort)arr.Length, 1000);
        if (result < 0) throw Error("control transfer", result);
        arr.AsSpan(0, Math.Min(result, data.Length)).CopyTo(data);
        return result;
    }

    public void BulkWrite(byte endpoint, ReadOnlySpan<byte> data, int timeoutMs = 1000)
    {
        var arr = data.ToArray();
        // Any nonzero libusb result throws.
        var result = LibUsbNative.libusb_bulk_transfer(_handle, endpoint, arr, arr.Length, out _, (uint)timeoutMs);
        if (result != 0) throw Error("bulk write", result);
    }

    public int BulkRead(byte endpoint, Span<byte> buffer, int timeoutMs = 1000)
    {
        var arr = new byte[buffer.Length];
        var result = LibUsbNative.libusb_bulk_transfer(_handle, endpoint, arr, arr.Length, out var transferred, (uint)timeoutMs);
        if (result != 0) throw Error("bulk read", result);
        // Only the bytes transferred are copied into buffer, and the rest is left untouched. The
        // return value tells how many bytes are valid.
        arr.AsSpan(0, transferred).CopyTo(buffer);
        return transferred;
    }

    private HardwareException Error(string what, int code)
        => code == ErrorNoDevice
            ? new DeviceDetachedException($"USB-устройство {_vid:X4}:{_pid:X4} отключено ({what})")
            : new HardwareException($"USB {what} error {code}");

    public void Dispose()
    {
        // Each native resource is released once and its field is zeroed, so Dispose can run again,
        // as it does from TryOpen's failure path.
        if (_handle != nint.Zero)
        {
            LibUsbNative.libusb_release_interface(_handle, _interface);
            LibUsbNative.libusb_close(_handle);
            _handle = nint.Zero;
        }
        if (_ctx != nint.Zero)
        {
            LibUsbNative.libusb_exit(_ctx);
            _ctx = nint.Zero;
        }
    }
}
