using System.Runtime.InteropServices;

namespace CyroTo.Core.Usb;

/// <summary>P/Invoke к libusb-1.0 (имя файла подбирает <see cref="LibUsbEnumerator"/>).</summary>
internal static class LibUsbNative
{
    private const string Lib = "libusb-1.0";

    /// <summary>
    /// The field order and widths follow the 18-byte USB device descriptor. With sequential layout
    /// each ushort lands on an even offset (bcdUSB at 2, idVendor at 8), so reordering fields or
    /// changing a type shifts every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DeviceDescriptor
    {
        public byte bLength;
        public byte bDescriptorType;
        public ushort bcdUSB;
        public byte bDeviceClass;
        public byte bDeviceSubClass;
        public byte bDeviceProtocol;
        public byte bMaxPacketSize0;
        public ushort idVendor;
        public ushort idProduct;
        public ushort bcdDevice;
        public byte iManufacturer;
        public byte iProduct;
        public byte iSerialNumber;
        public byte bNumConfigurations;
    }

    /// <summary>
    /// ctx receives the libusb context that later calls take, and libusb_exit ends it.
    /// </summary>
    [DllImport(Lib)] internal static extern int libusb_init(out nint ctx);
    [DllImport(Lib)] internal static extern void libusb_exit(nint ctx);
    [DllImport(Lib)] internal static extern nint libusb_open_device_with_vid_pid(nint ctx, ushort vendorId, ushort productId);
    [DllImport(Lib)] internal static extern int libusb_set_auto_detach_kernel_driver(nint handle, int enable);
    [DllImport(Lib)] internal static extern int libusb_claim_interface(nint handle, int interfaceNumber);
    [DllImport(Lib)] internal static extern int libusb_release_interface(nint handle, int interfaceNumber);
    [DllImport(Lib)] internal static extern void libusb_close(nint handle);
    /// <summary>
    /// length is a ushort, like the 16-bit wLength of a setup packet, so one control transfer moves
    /// at most 65535 bytes.
    /// </summary>
    [DllImport(Lib)] internal static extern int libusb_control_transfer(nint handle, byte requestType, byte request, ushort value, ushort index, byte[] data, ushort length, uint timeout);
    [DllImport(Lib)] internal static extern int libusb_bulk_transfer(nint handle, byte endpoint, byte[] data, int length, out int transferred, uint timeout);
    /// <summary>
    /// Returns the device count or a negative libusb error. The list it hands back must be released
    /// with libusb_free_device_list.
    /// </summary>
    [DllImport(Lib)] internal static extern nint libusb_get_device_list(nint ctx, out nint list);
    [DllImport(Lib)] internal static extern void libusb_free_device_list(nint list, int unrefDevices);
    [DllImport(Lib)] internal static extern int libusb_get_device_descriptor(nint device, out DeviceDescriptor descriptor);
}
