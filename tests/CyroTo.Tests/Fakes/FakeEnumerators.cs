/*
 * Serves as both the HID and the USB enumerator in tests: a test registers one factory per (vendor
 * id, product id) pair in Hid or Usb, Exists reports whether that pair is registered, and Open
 * calls the factory, returning null for a pair nobody registered.
 */
using CyroTo.Core.Usb;

namespace CyroTo.Tests.Fakes;

/// <summary>HID and USB buses holding the devices the test plugs in, by VID/PID.</summary>
internal sealed class FakeUsbWorld : IHidEnumerator, IUsbEnumerator
{
    public Dictionary<(ushort, ushort), Func<IHidDevice>> Hid { get; } = new();
    public Dictionary<(ushort, ushort), Func<IUsbBulkDevice>> Usb { get; } = new();

    bool IHidEnumerator.Exists(ushort vendorId, ushort productId) => Hid.ContainsKey((vendorId, productId));
    /// <summary>
    /// The factory runs on every Open, so what each Open returns is whatever the factory builds at
    /// that moment.
    /// </summary>
    IHidDevice? IHidEnumerator.Open(ushort vendorId, ushort productId) => Hid.TryGetValue((vendorId, productId), out var f) ? f() : null;
    bool IUsbEnumerator.Exists(ushort vendorId, ushort productId) => Usb.ContainsKey((vendorId, productId));
    IUsbBulkDevice? IUsbEnumerator.Open(ushort vendorId, ushort productId) => Usb.TryGetValue((vendorId, productId), out var f) ? f() : null;
}
