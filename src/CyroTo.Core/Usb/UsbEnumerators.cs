/*
 * Declares the enumeration contracts that HidSharpEnumerator and LibUsbEnumerator implement.
 */
namespace CyroTo.Core.Usb;

public interface IHidEnumerator
{
    bool Exists(ushort vendorId, ushort productId);
    IHidDevice? Open(ushort vendorId, ushort productId);
    /// <summary>
    /// By default the interface number is ignored and the result of Open is returned.
    /// </summary>
    IHidDevice? OpenInterface(ushort vendorId, ushort productId, int interfaceNumber) => Open(vendorId, productId);
}

public interface IUsbEnumerator
{
    bool Exists(ushort vendorId, ushort productId);
    IUsbBulkDevice? Open(ushort vendorId, ushort productId);
    IUsbBulkDevice? OpenInterface(ushort vendorId, ushort productId, int interfaceNumber) => Open(vendorId, productId);
}
