namespace CyroTo.Core.Usb;

/// <summary>Открытое HID-устройство: отчёты с номером отчёта в первом байте.</summary>
public interface IHidDevice : IDisposable
{
    /// <summary>
    /// The first byte of every report is the report number.
    /// </summary>
    bool WriteReport(byte[] report);
    byte[]? ReadReport(byte reportId, int timeoutMs);
    bool SetFeature(byte[] report);
    byte[]? GetFeature(byte reportId);
}

/// <summary>Открытое USB-устройство с управляющими и bulk-передачами.</summary>
public interface IUsbBulkDevice : IDisposable
{
    void Open();
    /// <summary>
    /// data defaults to an empty span for requests that have no data stage.
    /// </summary>
    int ControlTransfer(byte requestType, byte request, ushort value = 0, ushort index = 0, Span<byte> data = default);
    void BulkWrite(byte endpoint, ReadOnlySpan<byte> data, int timeoutMs = 1000);
    int BulkRead(byte endpoint, Span<byte> buffer, int timeoutMs = 1000);
}

/// <summary>Вендорские запросы программатора EzCoding.</summary>
public interface IEzCodingTransport : IDisposable
{
    bool VendorOut(byte[] data);
    byte[]? VendorIn(int length);
}

/// <summary>Функции ftd2xx, через которые работает <see cref="FtdiD2xxBitBangPort"/>.</summary>
internal interface ID2xxNativeApi
{
    /// <summary>
    /// Every call returns the raw ftd2xx status, where 0 means success; the methods do not throw on
    /// failure.
    /// </summary>
    uint OpenEx(string arg, uint flags, out nint h);
    uint Close(nint h);
    uint GetDeviceInfo(nint h, out uint type, out uint id, byte[] serial, byte[] description, nint reserved);
    uint GetComPortNumber(nint h, out int com);
    uint ResetDevice(nint h);
    uint Purge(nint h, uint mask);
    uint SetUSBParameters(nint h, uint inSize, uint outSize);
    uint SetLatencyTimer(nint h, byte ms);
    uint SetTimeouts(nint h, uint readMs, uint writeMs);
    uint SetBaudRate(nint h, uint baud);
    uint SetBitMode(nint h, byte mask, byte mode);
    /// <summary>
    /// buffer is a reference to the first byte, and length says how many bytes follow it. length
    /// must not exceed what lies behind that byte.
    /// </summary>
    uint Write(nint h, ref byte buffer, uint length, out uint written);
    uint Read(nint h, ref byte buffer, uint length, out uint read);
}
