/*
 * Drives an FTDI FT232R or FT-X chip in synchronous bit-bang mode through the D2XX driver on
 * Windows. A factory method or constructor records the serial number, plus an optional COM number
 * or PID to verify. Open then opens the device by serial, checks its identity and chip type,
 * configures it and switches on bit-bang with the caller's output mask. Transfer writes bytes in
 * chunks and reads back the same count for each chunk, and SetSampleRate turns a sample rate into
 * a baud rate. Close restores the reset bit mode before releasing the handle, and every native
 * call made by an instance goes through an ID2xxNativeApi.
 */
using System.Runtime.InteropServices;
using CyroTo.Core.Hal;

namespace CyroTo.Core.Usb;

/// <summary>
/// Synchronous bit-bang через ftd2xx.dll — FT232R / FT-X, только Windows.
/// Без ftd2xx.dll — IsAvailable == false.
/// </summary>
public sealed class FtdiD2xxBitBangPort : IBitBangPort
{
    private const string Dll = "ftd2xx.dll";
    /// <summary>
    /// Passed to FT_OpenEx so that its string argument is taken as a serial number.
    /// </summary>
    private const uint OpenBySerialNumber = 0x00000001;

    // FT_BITMODE_*
    private const byte ModeReset = 0x00;
    private const byte ModeSyncBitBang = 0x04;

    // FT_DEVICE — тип чипа
    private const uint TypeFt232R = 5;
    private const uint TypeFtX = 9; // FT-X series

    // частота выборок = baud × multiplier
    private const int MultiplierFt232R = 4;
    /// <summary>
    /// Open picks one of these by chip type, and SetSampleRate divides the requested rate by it.
    /// </summary>
    private const int MultiplierFtX = 16;

    /// <summary>
    /// Largest number of bytes Transfer writes and reads back in one step, so a 10000-byte buffer
    /// goes out as 4096, 4096 and 1808.
    /// </summary>
    private const int Chunk = 4096;

    private readonly string _serial;
    private readonly int _comNumber;
    private readonly uint? _expectedPid;
    private readonly ID2xxNativeApi _native;

    /// <summary>
    /// Native handle. Zero means closed, and Open, RequireOpen and Close all test for it.
    /// </summary>
    private nint _h;
    private bool _accepted; // bit mode мог быть изменён — Close его сбрасывает
    /// <summary>
    /// Holds the FT232R value until Open sets it from the detected chip type.
    /// </summary>
    private int _multiplier = MultiplierFt232R;

    /// <summary>
    /// Holds "FTDI" until Open identifies the chip.
    /// </summary>
    public string Chip { get; private set; } = "FTDI";

    // ---------------------- native API ----------------------
    [DllImport(Dll)] private static extern uint FT_OpenEx([MarshalAs(UnmanagedType.LPStr)] string arg, uint flags, out nint handle);
    [DllImport(Dll)] private static extern uint FT_Close(nint h);
    [DllImport(Dll)] private static extern uint FT_GetDeviceInfo(nint h, out uint type, out uint id, byte[] serial, byte[] description, nint reserved);
    [DllImport(Dll)] private static extern uint FT_GetComPortNumber(nint h, out int com);
    [DllImport(Dll)] private static extern uint FT_ResetDevice(nint h);
    [DllImport(Dll)] private static extern uint FT_Purge(nint h, uint mask);
    [DllImport(Dll)] private static extern uint FT_SetUSBParameters(nint h, uint inSize, uint outSize);
    [DllImport(Dll)] private static extern uint FT_SetLatencyTimer(nint h, byte ms);
    [DllImport(Dll)] private static extern uint FT_SetTimeouts(nint h, uint readMs, uint writeMs);
    [DllImport(Dll)] private static extern uint FT_SetBaudRate(nint h, uint baud);
    [DllImport(Dll)] private static extern uint FT_SetBitMode(nint h, byte mask, byte mode);
    [DllImport(Dll)] private static extern uint FT_Write(nint h, ref byte buffer, uint length, out uint written);
    [DllImport(Dll)] private static extern uint FT_Read(nint h, ref byte buffer, uint length, out uint read);

    /// <summary>ftd2xx.dll загружается (только Windows).</summary>
    private static readonly Lazy<bool> Available = new(() =>
        OperatingSystem.IsWindows()
        && NativeLibrary.TryLoad(Dll, typeof(FtdiD2xxBitBangPort).Assembly, null, out _));

    /// <summary>
    /// Computed once and cached. It is false off Windows or when ftd2xx.dll cannot be loaded.
    /// </summary>
    public static bool IsAvailable => Available.Value;

    public FtdiD2xxBitBangPort(string serial, int comNumber = 0, uint? expectedPid = null)
        : this(serial, comNumber, expectedPid, new NativeApi())
    {
    }

    internal FtdiD2xxBitBangPort(string serial, int comNumber, uint? expectedPid, ID2xxNativeApi native)
    {
        _serial = serial;
        _comNumber = comNumber;
        _expectedPid = expectedPid;
        _native = native;
    }

    /// <summary>COM-порт → D2XX open_ex(serial из реестра, сверка номера COM'а).</summary>
    public static FtdiD2xxBitBangPort ForComPort(string port)
    {
        if (!OperatingSystem.IsWindows())
            throw new HardwareException("синхронный bit-bang через D2XX есть только в Windows");
        if (!IsAvailable)
            throw new HardwareException("нет ftd2xx.dll — драйвер FTDI D2XX не установлен");
        // Looks up the FTDI serial number recorded for this port name, and throws if there is
        // none.
        var serial = Devices.DevicePortFinder.FtdiSerialForPort(port)
            ?? throw new HardwareException($"{port}: серийный номер FTDI не найден в реестре");
        // Keeps the number after a leading "COM" so that Open can verify the port. "COM12" gives
        // 12, while a name that does not parse gives 0, which Open treats as no COM check.
        var com = port.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                  && int.TryParse(port.AsSpan(3), out var n) ? n : 0;
        return new FtdiD2xxBitBangPort(serial, com, null, new NativeApi());
    }

    /// <summary>Открытие по серийному номеру без COM-порта, со сверкой PID'а.</summary>
    public static FtdiD2xxBitBangPort ForUsb(string pidHex, string serial)
    {
        if (!OperatingSystem.IsWindows())
            throw new HardwareException("синхронный bit-bang через D2XX есть только в Windows");
        if (!IsAvailable)
            throw new HardwareException("нет ftd2xx.dll — драйвер FTDI D2XX не установлен");
        // The PID text is parsed as hexadecimal, so "1A2B" becomes 0x1A2B, and non-hex text makes
        // Convert throw a FormatException. The COM number is 0, so Open checks the PID instead of
        // the port.
        return new FtdiD2xxBitBangPort(serial, 0, Convert.ToUInt32(pidHex, 16), new NativeApi());
    }

    /// <summary>
    /// Другая программа может оставить FTDI в режиме bit-bang; сброс через D2XX
    /// возвращает UART (VCP): open_ex + SetBitMode(0x00). Молча ничего не делает без ftd2xx.dll или устройства.
    /// </summary>
    public static void TryResetToUart(string port)
    {
        if (!OperatingSystem.IsWindows() || !IsAvailable) return;
        var serial = Devices.DevicePortFinder.FtdiSerialForPort(port);
        if (serial == null) return;
        try
        {
            // Calls the P/Invoke functions directly, not through an ID2xxNativeApi. A nonzero open
            // status just returns.
            if (FT_OpenEx(serial, OpenBySerialNumber, out var h) != 0) return;
            FT_SetBitMode(h, 0, ModeReset);
            FT_Close(h);
        }
        catch { } // best effort
    }

    // ---------------------- IBitBangPort ----------------------
    public void Open(byte outputMask)
    {
        // Calling Open on a port that is already open does nothing, even with a different output
        // mask.
        if (_h != nint.Zero) return;
        var st = _native.OpenEx(_serial, OpenBySerialNumber, out var h);
        // Status 3 is reported as the device being held by another program, not with the generic
        // status message.
        if (st == 3) // FT_DEVICE_NOT_OPENED
            throw new HardwareException($"FTDI {_serial} занят: COM-порт открыт другой программой");
        Check(st, "FT_OpenEx");
        // The handle is stored before the remaining checks, so the Close in the catch block
        // releases it when a later step throws.
        _h = h;
        try
        {
            Check(_native.GetDeviceInfo(_h, out var type, out var id, new byte[16], new byte[64], nint.Zero), "FT_GetDeviceInfo");
            // Only the low 16 bits of the reported ID are compared with the expected PID. For a
            // COM-port open there is no expected PID, so this check is skipped.
            if (_expectedPid != null && (id & 0xFFFF) != _expectedPid.Value)
                throw new HardwareException(
                    $"по серийному номеру {_serial} открылась плата FTDI с PID {id & 0xFFFF:X4}, а не {_expectedPid:X4}: " +
                    "в системе две платы с одним номером — отключите лишнюю");
            // Chip types other than FT232R and FT-X are rejected here, before any setting is
            // changed.
            Chip = type switch
            {
                TypeFt232R => "FT232R",
                TypeFtX => "FT-X",
                _ => throw new HardwareException($"чип FTDI (тип D2XX {type}) без синхронного bit-bang")
            };
            // The COM number is checked only when one was given, which catches a serial number
            // that maps to a different port.
            if (_comNumber > 0)
            {
                Check(_native.GetComPortNumber(_h, out var com), "FT_GetComPortNumber");
                if (com != _comNumber)
                    throw new HardwareException($"FTDI {_serial} — это COM{com}, а не COM{_comNumber}");
            }

            // с этого момента Close сбрасывает bit mode
            _accepted = true;
            // _accepted is set just above this line, so if any setup step below throws, Close puts
            // the bit mode back to reset. Bit-bang mode is switched on last, after the reset,
            // buffer sizes, latency, timeouts, purge and a starting baud rate.
            Check(_native.ResetDevice(_h), "FT_ResetDevice");
            Check(_native.SetUSBParameters(_h, 65536, 65536), "FT_SetUSBParameters");
            Check(_native.SetLatencyTimer(_h, 2), "FT_SetLatencyTimer");
            Check(_native.SetTimeouts(_h, 1000, 1000), "FT_SetTimeouts");
            Check(_native.Purge(_h, 3), "FT_Purge");
            // A starting baud rate, which SetSampleRate replaces.
            Check(_native.SetBaudRate(_h, 9600), "FT_SetBaudRate");
            // outputMask is passed as the pin direction mask for bit-bang mode.
            Check(_native.SetBitMode(_h, outputMask, ModeSyncBitBang), "FT_SetBitMode");
            // Assigned only after every setup step has succeeded.
            _multiplier = type == TypeFtX ? MultiplierFtX : MultiplierFt232R;
        }
        catch
        {
            // Close releases the handle and, if _accepted is set, resets the bit mode. The
            // original exception is then rethrown.
            Close();
            throw;
        }
    }

    public void SetSampleRate(int samplesPerSecond)
    {
        RequireOpen();
        // baud = rate / multiplier, rounded, with a floor of 300. For example, 1,000,000 gives
        // 250000 on an FT232R and 62500 on an FT-X, while 1000 on an FT232R gives 250, which is
        // raised to 300.
        Check(_native.SetBaudRate(_h, (uint)Math.Max(300, Math.Round((double)samplesPerSecond / _multiplier))),
            "FT_SetBaudRate");
    }

    public byte[] Transfer(byte[] tx, CancellationToken ct = default)
    {
        RequireOpen();
        // In synchronous bit-bang, each written byte yields one read byte, so the result is as
        // long as tx and each chunk expects back exactly as many bytes as it wrote.
        var rx = new byte[tx.Length];
        for (var off = 0; off < tx.Length; off += Chunk)
        {
            // Cancellation is checked only between chunks, so a chunk that has started runs to
            // completion.
            ct.ThrowIfCancellationRequested();
            var n = Math.Min(Chunk, tx.Length - off);
            CheckIo(_native.Write(_h, ref tx[off], (uint)n, out var written), "FT_Write");
            // A short write throws at once and is not retried.
            if (written != n)
                throw new HardwareException($"FTDI: записано {written} тактов из {n}");

            var got = 0;
            // FT_Read may return fewer bytes than asked, so the loop reads into the rest of the
            // chunk until it is full. A zero-byte read, as after the 1000 ms read timeout set in
            // Open, counts as no response.
            while (got < n)
            {
                CheckIo(_native.Read(_h, ref rx[off + got], (uint)(n - got), out var read), "FT_Read");
                if (read == 0)
                    throw new HardwareException($"FTDI: нет ответа bit-bang (получено {got} из {n})");
                got += (int)read;
            }
        }
        return rx;
    }

    public void Close()
    {
        if (_h == nint.Zero) return;
        // _h is cleared before any native call, so a second Close returns at once.
        var h = _h;
        _h = nint.Zero;
        try
        {
            // The bit mode is reset only if Open got past the identity checks. The finally block
            // closes the handle even if this call throws.
            if (_accepted) _native.SetBitMode(h, 0, ModeReset);
        }
        finally
        {
            _accepted = false;
            _native.Close(h);
        }
    }

    public void Dispose() => Close();

    private void RequireOpen()
    {
        if (_h == nint.Zero) throw new HardwareException("FTDI bit-bang: устройство не открыто");
    }

    private static void Check(uint status, string call)
    {
        if (status != 0)
            throw new HardwareException($"{call}: FT_STATUS={status}");
    }

    /// <summary>Write/Read: FT_STATUS 1, 2 или 4 — устройство отключено.</summary>
    private static void CheckIo(uint status, string call)
    {
        // Statuses 1, 2 and 4 become a DeviceDetachedException, which callers can catch apart from
        // other failures. Any other nonzero status falls through to Check.
        if (status is 1 or 2 or 4)
            throw new DeviceDetachedException($"Whistle (FTDI) отключён ({call}: FT_STATUS={status})");
        Check(status, call);
    }

    /// <summary>Вызовы native-функций через ID2xxNativeApi.</summary>
    private sealed class NativeApi : ID2xxNativeApi
    {
        /// <summary>
        /// Each member forwards its arguments unchanged to the matching P/Invoke declaration.
        /// </summary>
        public uint OpenEx(string arg, uint flags, out nint h) => FT_OpenEx(arg, flags, out h);
        public uint Close(nint h) => FT_Close(h);
        public uint GetDeviceInfo(nint h, out uint type, out uint id, byte[] serial, byte[] description, nint reserved)
            => FT_GetDeviceInfo(h, out type, out id, serial, description, reserved);
        public uint GetComPortNumber(nint h, out int com) => FT_GetComPortNumber(h, out com);
        public uint ResetDevice(nint h) => FT_ResetDevice(h);
        public uint Purge(nint h, uint mask) => FT_Purge(h, mask);
        public uint SetUSBParameters(nint h, uint inSize, uint outSize) => FT_SetUSBParameters(h, inSize, outSize);
        public uint SetLatencyTimer(nint h, byte ms) => FT_SetLatencyTimer(h, ms);
        public uint SetTimeouts(nint h, uint readMs, uint writeMs) => FT_SetTimeouts(h, readMs, writeMs);
        public uint SetBaudRate(nint h, uint baud) => FT_SetBaudRate(h, baud);
        public uint SetBitMode(nint h, byte mask, byte mode) => FT_SetBitMode(h, mask, mode);
        public uint Write(nint h, ref byte buffer, uint length, out uint written) => FT_Write(h, ref buffer, length, out written);
        public uint Read(nint h, ref byte buffer, uint length, out uint read) => FT_Read(h, ref buffer, length, out read);
    }
}
