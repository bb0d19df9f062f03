/*
 * Drives an I²C bus through a CP2112 HID bridge, using HID reports for configuration and for each
 * transaction. SetSpeedAsync sends the configuration feature report and is the only step OpenAsync
 * performs. Writes and reads each send a transaction report, then WaitComplete polls the transfer
 * status until the bridge reports completion, an error or a timeout. Reads then repeat force-read
 * requests until they have collected the requested byte count. All report traffic after the
 * constructor runs under _sync, so status polls and force-reads belong to one transaction at a
 * time.
 */
using CyroTo.Core.Hal;
using CyroTo.Core.Usb;


namespace CyroTo.Core.Devices.Bridges;

/// <summary>
/// I²C-мост Silicon Labs CP2112 (VID 0x10C4 PID 0xEA90) — HID (AN495):
/// конфигурация 0x06, транзакции 0x11..0x17. Чтение: Write_Read со словом-адресом,
/// ожидание COMPLETE, затем принудительное чтение ответа порциями.
/// </summary>
public sealed class Cp2112I2cBus : II2cBus
{
    public const ushort VendorId = 0x10C4, ProductId = 0xEA90;

    /// <summary>
    /// The constants name the report IDs listed in the class summary, along with the status values
    /// WaitComplete compares against.
    /// </summary>
    private const byte RptSmbusConfig = 0x06;
    private const byte RptWriteRead = 0x11, RptForceRead = 0x12, RptReadResp = 0x13, RptWrite = 0x14;
    private const byte RptXferStatus = 0x15, RptXferResp = 0x16, RptCancel = 0x17;
    private const byte Status0Complete = 0x02, Status0Error = 0x03, Status1Success = 0x05;
    /// <summary>
    /// XferTimeoutMs bounds the whole status-polling loop. ResponseTimeoutMs bounds each individual
    /// report read.
    /// </summary>
    private const int XferTimeoutMs = 1200, PollGapMs = 2, ResponseTimeoutMs = 50;
    private const int MaxWriteData = 61;   // 64-байтный отчёт: 3 заголовка + данные
    private const int MaxTargetLen = 16;   // максимальная длина слова-адреса чтения

    private readonly IHidDevice _hid;
    private I2cSpeed _speed;
    private readonly object _sync = new();

    public Cp2112I2cBus(IHidDevice hid, I2cSpeed initialSpeed = I2cSpeed.Standard100k)
    {
        _hid = hid;
        _speed = initialSpeed;
    }

    public string Name => "CP2112 I2C (USB-HID)";

    public Task OpenAsync(CancellationToken ct = default) => SetSpeedAsync(_speed, ct);

    public Task CloseAsync(CancellationToken ct = default)
    {
        _hid.Dispose();
        return Task.CompletedTask;
    }

    public Task SetSpeedAsync(I2cSpeed speed, CancellationToken ct = default)
    {
        _speed = speed;
        var hz = speed switch
                 {
                     I2cSpeed.Low20k => 20_000,
                     I2cSpeed.Standard100k => 100_000,
                     I2cSpeed.Fast400k => 400_000,
                     I2cSpeed.Fast750k => 750_000,
                     _ => 100_000
                 };
        // Example: 400 kHz gives the bit-rate bytes 00 06 1A 80. The remaining bytes are sent
        // unchanged for every speed.
        var cfg = new byte[]
                  {
                      RptSmbusConfig,
                      (byte)(hz >> 24), (byte)(hz >> 16), (byte)(hz >> 8), (byte)hz,        // BitRate BE
                      0x02,
                      0x00, 0x03, 0xE8, 0x03, 0xE8,
                      0x01,
                      0x00, 0x00
                  };
        lock (_sync) if (!_hid.SetFeature(cfg)) throw new HardwareException("CP2112: не удалось задать конфигурацию SMBus (HID-канал потерян)");
        return Task.CompletedTask;
    }

    public Task WriteAsync(byte address7, ReadOnlyMemory<byte> data, CancellationToken ct = default)
    {
        var payload = data.ToArray();
        // With this check the loop in WriteTransaction makes exactly one pass, and an empty
        // payload sends a report with count 0.
        if (payload.Length > MaxWriteData) throw new HardwareException($"CP2112: запись ≤ {MaxWriteData} байт за транзакцию");
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var target = (byte)((address7 << 1) & 0xFE);
            lock (_sync)
                if (!WriteTransaction(target, payload, ct))
                    throw new HardwareException($"CP2112: запись/адрес 0x{target:X2} не подтверждены (NACK или ошибка шины)");
        }, ct);
    }

    public Task<byte[]> WriteReadAsync(byte address7, ReadOnlyMemory<byte> write, int readCount, CancellationToken ct = default)
    {
        if (readCount < 1) throw new HardwareException("CP2112: длина чтения должна быть ≥ 1");
        var writeBytes = write.ToArray();
        // The sub-address length goes into one byte of the Write_Read report, capped here at 16.
        if (writeBytes.Length > MaxTargetLen) throw new HardwareException($"CP2112: слово-адрес чтения ≤ {MaxTargetLen} байт");
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            // The read direction bit is left clear, and the bridge is passed the 8-bit write
            // address for reads as well.
            var target = (byte)((address7 << 1) & 0xFE);
            lock (_sync)
                return ReadTransaction(target, writeBytes, readCount, ct) ?? throw new HardwareException($"CP2112: чтение с 0x{target:X2} не подтверждено (NACK или обрыв)");
        }, ct);
    }

    public ValueTask DisposeAsync()
    {
        _hid.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>Полная транзакция записи: запись + ожидание COMPLETE; NACK/ERROR — false.</summary>
    private bool WriteTransaction(byte slave, byte[] payload, CancellationToken ct)
    {
        var offset = 0;
        do
        {
            ct.ThrowIfCancellationRequested();
            var n = Math.Min(MaxWriteData, payload.Length - offset);
            var report = new byte[3 + n];
            report[0] = RptWrite;
            report[1] = slave;
            report[2] = (byte)n;
            Array.Copy(payload, offset, report, 3, n);
            // A failed HID write or an unsuccessful completion ends the transaction at once. The
            // caller turns false into a NACK error.
            if (!_hid.WriteReport(report) || !WaitComplete(ct)) return false;
            offset += n;
        } while (offset < payload.Length);   // пустая запись = только адрес

        return true;
    }

    /// <summary>Чтение со словом-адресом: выдача Write_Read, ожидание COMPLETE, затем
    /// принудительное чтение до набора readCount байт. Любой сбой — null.</summary>
    private byte[]? ReadTransaction(byte slave, byte[] write, int readCount, CancellationToken ct)
    {
        var n = write.Length;
        var setup = new byte[5 + n];
        setup[0] = RptWriteRead;
        setup[1] = slave;
        // The read length is big-endian in bytes 2–3, followed by the sub-address length and the
        // sub-address bytes.
        setup[2] = (byte)(readCount >> 8);
        setup[3] = (byte)readCount;   // BE
        setup[4] = (byte)n;
        Array.Copy(write, 0, setup, 5, n);
        // The status poll must report success before any force-read is sent.
        if (!_hid.WriteReport(setup) || !WaitComplete(ct)) return null;
        var result = new byte[readCount];
        var received = 0;
        while (received < readCount)
        {
            ct.ThrowIfCancellationRequested();
            var want = readCount - received;
            // Each request asks for everything still missing. The bridge may answer with fewer
            // bytes, and the loop repeats until the total is reached.
            var force = new byte[] { RptForceRead, (byte)(want >> 8), (byte)want };
            if (!_hid.WriteReport(force)) return null;
            var resp = _hid.ReadReport(RptReadResp, ResponseTimeoutMs);
            if (resp is null || resp.Length < 3) return null;
            var count = resp[2];
            // The per-report data count is taken from byte 2. A zero count, or a count that runs
            // past the report, aborts the whole read.
            if (count <= 0 || 3 + count > resp.Length) return null;
            var take = Math.Min(count, want);
            Array.Copy(resp, 3, result, received, take);
            received += take;
        }

        return result;
    }

    /// <summary>Опрос TransferStatus до COMPLETE/ERROR/таймаута. Ошибка шины или таймаут — отмена транзакции.</summary>
    private bool WaitComplete(CancellationToken ct)
    {
        // The deadline is measured from the first poll, so it covers every iteration, each spaced
        // at least 2 ms apart.
        var deadline = DateTime.UtcNow.AddMilliseconds(XferTimeoutMs);
        do
        {
            ct.ThrowIfCancellationRequested();
            if (!_hid.WriteReport(new byte[] { RptXferStatus, 0x01 })) return false;
            var resp = _hid.ReadReport(RptXferResp, ResponseTimeoutMs);
            if (resp is not null && resp.Length >= 3)
            {
                var status0 = resp[1];
                // COMPLETE counts as success only when the second status byte is also the success
                // value. Otherwise it fails without a cancel.
                if (status0 == Status0Complete) return resp[2] == Status1Success;
                if (status0 == Status0Error)
                {
                    Cancel();
                    return false;
                }
            }

            Thread.Sleep(PollGapMs);
        } while (DateTime.UtcNow < deadline);

        // A timeout sends a cancel before returning false, so the bridge is not left mid-transfer
        // when the next transaction starts.
        Cancel();
        return false;
    }

    /// <summary>
    /// The result of the cancel write is ignored, because the caller already treats the transaction
    /// as failed.
    /// </summary>
    private void Cancel() => _hid.WriteReport(new byte[] { RptCancel, 0x01, 0x00 });
}
