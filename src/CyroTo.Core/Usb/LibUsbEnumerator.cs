/*
 * Finds and opens USB devices through libusb, loading the native library by platform-specific file
 * names. The static constructor registers Resolve for the assembly that holds the LibUsbNative
 * declarations, so lookups for libusb-1.0 try each candidate file in turn. Exists scans the device
 * list of one context, created on first use and shared across calls. Open and OpenInterface each
 * build a LibUsbBulkDevice with its own context and return it only if TryOpen succeeds.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace CyroTo.Core.Usb;

public sealed class LibUsbEnumerator : IUsbEnumerator
{
    /// <summary>
    /// Resolves libusb-1.0 by platform-specific file names, including the usual
    /// Homebrew and MacPorts locations on macOS.
    /// </summary>
    static LibUsbEnumerator()
    {
        NativeLibrary.SetDllImportResolver(typeof(LibUsbNative).Assembly, Resolve);
    }

    private static nint Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // For any other library name, returning zero leaves resolution to the default search.
        if (name != "libusb-1.0") return nint.Zero;

        var candidates = OperatingSystem.IsWindows()
            ? new[] { "libusb-1.0.dll" }
            : OperatingSystem.IsMacOS()
                ? new[] { "libusb-1.0.0.dylib", "libusb-1.0.dylib", "/opt/homebrew/lib/libusb-1.0.0.dylib", "/usr/local/lib/libusb-1.0.0.dylib", "/opt/local/lib/libusb-1.0.0.dylib" }
                : new[] { "libusb-1.0.so.0", "libusb-1.0.so" };

        foreach (var candidate in candidates)
        {
            // The first candidate that loads wins, and bare file names are tried before absolute
            // paths.
            if (NativeLibrary.TryLoad(candidate, out var handle)) return handle;
        }

        return nint.Zero;
    }

    // The shared context is never freed.
    private static readonly object CtxGate = new();
    private static nint _sharedCtx;

    private static nint SharedContext()
    {
        lock (CtxGate)
        {
            // Init runs under the lock. If it fails, zero is returned and the next call tries
            // again.
            if (_sharedCtx == nint.Zero && LibUsbNative.libusb_init(out var c) == 0) _sharedCtx = c;
            return _sharedCtx;
        }
    }

    public bool Exists(ushort vendorId, ushort productId)
    {
        try
        {
            var ctx = SharedContext();
            if (ctx == nint.Zero) return false;
            // A negative count, which is a libusb error, or an empty list means the device is not
            // found.
            var count = (long)LibUsbNative.libusb_get_device_list(ctx, out var listPtr);
            if (count <= 0 || listPtr == nint.Zero) return false;

            try
            {
                for (long i = 0; i < count; i++)
                {
                    // Reads the i-th pointer of the native array. With 8-byte pointers, entry 3
                    // sits at byte offset 24.
                    var devPtr = Marshal.ReadIntPtr(listPtr, checked((int)(i * nint.Size)));
                    if (LibUsbNative.libusb_get_device_descriptor(devPtr, out var desc) == 0 &&
                        desc.idVendor == vendorId && desc.idProduct == productId) return true;
                }
                return false;
            }
            finally
            {
                // Freeing with unref set to 1 drops the list's device references on every exit
                // from the scan, including the early return of true.
                LibUsbNative.libusb_free_device_list(listPtr, 1);
            }
        }
        catch
        {
            return false;
        }
    }

    public IUsbBulkDevice? Open(ushort vendorId, ushort productId)
    {
        var device = new LibUsbBulkDevice(vendorId, productId);
        // A failed open returns null, and TryOpen has already released the context.
        return device.TryOpen() ? device : null;
    }

    public IUsbBulkDevice? OpenInterface(ushort vendorId, ushort productId, int interfaceNumber)
    {
        var device = new LibUsbBulkDevice(vendorId, productId, interfaceNumber);
        return device.TryOpen() ? device : null;
    }
}
