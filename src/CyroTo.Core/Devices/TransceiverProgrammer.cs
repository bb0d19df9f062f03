/*
 * Wraps one transceiver access object as a programmer. It tracks connection state, derives
 * capabilities from the access kind, exposes optional cage, status, laser and presence sources,
 * and performs identify, EEPROM read, write and verify, plus bank-level reads and writes. Every
 * module operation requires ConnectAsync first. Apart from IdentifyAsync and the one-byte
 * identifier read, each operation then passes a licence check that reads the module identifier and
 * asks the entitlement policy. All reads go through a chunked reader sized by MaxTransferBytes,
 * and writes are read back only when the access is not self-validating.
 */
using CyroTo.Core.Access;
using CyroTo.Core.Hal;
using CyroTo.Core.Licensing;

namespace CyroTo.Core.Devices;

public sealed class TransceiverProgrammer : ITransceiverProgrammer, IModuleTypeAware
{
    private readonly ITransceiverAccess _access;
    private bool _connected;
    /// <summary>
    /// Both delegates stay null until ConfigureLicensing is called. With _enforcement null,
    /// EnsureEntitledAsync returns at once; with _license null, the Start state is assumed.
    /// </summary>
    private Func<LicenseState>? _license;
    private Func<bool>? _enforcement;

    /// <summary>Подключает проверку лицензии: программатор сам проверяет права при операциях с модулем.</summary>
    public void ConfigureLicensing(Func<LicenseState> license, Func<bool> enforcement)
    {
        _license = license;
        _enforcement = enforcement;
    }

    public TransceiverProgrammer(ProgrammerInfo info, ITransceiverAccess access)
    {
        Info = info;
        _access = access;

        var warnings = new List<string>();
        // The warning list starts with a marker when the access does not validate its own writes,
        // followed by the access's own hardware warnings.
        if (!access.SelfValidating) warnings.Add("raw-bus-no-validation");
        warnings.AddRange(access.HardwareWarnings);

        // Raw I2C access is limited to 32-byte transfers and command-based access to 256.
        // ReadRangeAsync splits every read by this MaxTransferBytes.
        Capabilities = new DeviceCapabilities(
            Protocol: access.Kind == AccessKind.RawI2c ? "rawI2c" : "commandBased",
            SelfValidatingWrites: access.SelfValidating,
            RawI2cAccess: access.Kind == AccessKind.RawI2c,
            KnownDevices: new[] { "A0", "A2" },
            MaxTransferBytes: access.Kind == AccessKind.RawI2c ? 32 : 256,
            SupportedModuleTypes: new[] { "SFP", "SFP+", "SFP28" },
            KnownHardwareWarnings: warnings,
            HasPowerControl: access.CageControl != null);
    }

    public ProgrammerInfo Info { get; }
    public DeviceCapabilities Capabilities { get; }

    public ICageControl? Cage => _access.CageControl;

    /// <summary>
    /// Status and laser come from the access itself when it implements the interface, otherwise
    /// from a RawI2cAccess bus-level source, and are null otherwise.
    /// </summary>
    public IDeviceStatusSource? Status => _access as IDeviceStatusSource ?? (_access as RawI2cAccess)?.BusStatus;
    public ILaserControl? Laser => _access as ILaserControl ?? (_access as RawI2cAccess)?.BusLaser;

    public void SetModuleType(string moduleType) => (_access as IModuleTypeAware)?.SetModuleType(moduleType);

    public void ResetModuleState() => (_access as IModuleTypeAware)?.ResetModuleState();

    /// <summary>
    /// As a third fallback, presence comes from the cage status, which reports whether a module is
    /// present but not its kind.
    /// </summary>
    public IModulePresence? Presence =>
        _access as IModulePresence
        ?? (_access as RawI2cAccess)?.BusPresence
        ?? (Cage is { } cage ? new CagePresence(cage) : null);

    private sealed class CagePresence : IModulePresence
    {
        private readonly ICageControl _cage;
        public CagePresence(ICageControl cage) => _cage = cage;

        public async Task<ModulePresence> ReadPresenceAsync(CancellationToken ct = default)
        {
            var s = await _cage.ReadStatusAsync(ct);
            return new ModulePresence(s.ModulePresent, TransceiverKind.Unknown);
        }
    }

    public bool IsConnected => _connected;

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        await _access.OpenAsync(ct);
        // Подаём питание на модуль, если есть управление клеткой; ошибка питания подключению не мешает.
        if (_access.CageControl is { } cage)
        {
            // A failed power-on is swallowed, so the connection still counts as made while the
            // access stays open.
            try { await cage.SetPowerAsync(true, ct); } catch { }
        }
        _connected = true;
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        // The flag is cleared before closing, so even if CloseAsync throws, later operations fail
        // in EnsureConnected.
        _connected = false;
        await _access.CloseAsync(ct);
    }

    // ── Высокий уровень ───────────────────────────────────

    /// <summary>Опознание модуля по SFF-8024 индикатору типа и полям A0.</summary>
    public async Task<TransceiverInfo> IdentifyAsync(CancellationToken ct = default)
    {
        EnsureConnected();
        // Only the first 96 bytes of A0 are read, which covers the 16-byte text fields at 20, 40
        // and 68. No licence check runs here.
        var a0 = await ReadRangeAsync(0xA0, 0, 96, ct);
        var kind = a0.Length > 0 ? Sff8024.Classify(a0[0]) : TransceiverKind.Unknown;
        // ReadRangeAsync returns exactly 96 bytes or throws, so all three fields lie fully inside
        // the buffer. Each is decoded as ASCII and trimmed.
        string S(int off, int len) => off < a0.Length
            ? System.Text.Encoding.ASCII.GetString(a0, off, Math.Min(len, a0.Length - off)).Trim()
            : "";
        return new TransceiverInfo(S(20, 16), S(40, 16), S(68, 16), kind);
    }

    public async Task<byte[]> ReadEepromAsync(CancellationToken ct = default)
    {
        EnsureConnected();
        await EnsureEntitledAsync(ModuleOperation.Read, null, ct);
        return await ReadRangeAsync(0xA0, 0, 256, ct);
    }

    public async Task WriteEepromAsync(byte[] image, IProgress<OperationProgress>? progress = null, CancellationToken ct = default)
    {
        EnsureConnected();
        // The image must fit the 256-byte A0 map, and it is always written from offset 0.
        if (image.Length > 256)
            throw new HardwareException("Образ больше 256 байт карты 0xA0");

        // Байт 0 образа — идентификатор модуля: права проверяются и по нему.
        await EnsureEntitledAsync(ModuleOperation.Write, image.Length > 0 ? image[0] : null, ct);

        // For example, a 20-byte image is written at offsets 0, 8 and 16 with lengths 8, 8 and 4,
        // reporting 40, 80 and 100 percent.
        const int chunk = 8; // запись страницами по 8 байт
        for (int off = 0; off < image.Length; off += chunk)
        {
            ct.ThrowIfCancellationRequested();
            int n = Math.Min(chunk, image.Length - off);
            await _access.WriteAsync(0xA0, 0, off, image.AsMemory(off, n), ct);
            // An empty image skips the loop, so no division by zero occurs, and only the final 100
            // percent is reported.
            progress?.Report(new OperationProgress("write", (off + n) * 100 / image.Length, $"Записано {off + n}/{image.Length} Б"));
        }

        // Если доступ сам не проверяет запись — контрольное чтение.
        if (!_access.SelfValidating)
        {
            // The read-back covers the image length from offset 0, and any differing byte throws
            // HardwareException.
            var back = await ReadRangeAsync(0xA0, 0, image.Length, ct);
            if (!image.AsSpan().SequenceEqual(back))
                throw new HardwareException("Верификация после записи не прошла: прочитано не то, что записано");
        }
        progress?.Report(new OperationProgress("write", 100, "Запись завершена"));
    }

    public async Task<bool> VerifyAsync(byte[] image, CancellationToken ct = default)
    {
        EnsureConnected();
        await EnsureEntitledAsync(ModuleOperation.Read, null, ct);
        var back = await ReadRangeAsync(0xA0, 0, image.Length, ct);
        // ReadRangeAsync returns exactly image.Length bytes or throws, so the whole image is
        // compared and any differing byte gives false.
        return image.AsSpan().SequenceEqual(back.AsSpan(0, Math.Min(image.Length, back.Length)));
    }

    // ── Низкий уровень ────────────────────────────────────

    public async Task<byte[]> ReadAsync(string bank, int page, int offset, int length, CancellationToken ct = default)
    {
        EnsureConnected();
        // Чтение одного байта идентификатора (A0, страница 0, байт 0) лицензией не ограничено.
        if (!(bank.Equals("A0", StringComparison.OrdinalIgnoreCase) && page == 0 && offset == 0 && length == 1))
            await EnsureEntitledAsync(ModuleOperation.Read, null, ct);
        // BankAddr accepts only A0 or A2 in any letter case, and it rejects other names only after
        // the licence check has already read the module.
        return await ReadRangeAsync(BankAddr(bank), page, offset, length, ct);
    }

    public async Task WriteAsync(string bank, int page, int offset, byte[] data, CancellationToken ct = default)
    {
        EnsureConnected();
        // Запись в байт 0 (идентификатор) меняет тип модуля — права проверяются и по новому значению.
        await EnsureEntitledAsync(ModuleOperation.Write, TargetIdentifier(bank, page, offset, data), ct);
        // Unlike WriteVerifiedAsync, nothing is read back here, even for an access that is not
        // self-validating.
        await _access.WriteAsync(BankAddr(bank), page, offset, data, ct);
    }

    /// <summary>Write + если access не SelfValidating — read-back в том же вызове.</summary>
    public async Task WriteVerifiedAsync(string bank, int page, int offset, byte[] data, CancellationToken ct = default)
    {
        EnsureConnected();
        // См. WriteAsync: байт 0 (идентификатор) меняет тип модуля.
        await EnsureEntitledAsync(ModuleOperation.Write, TargetIdentifier(bank, page, offset, data), ct);
        await _access.WriteAsync(BankAddr(bank), page, offset, data, ct);
        if (!_access.SelfValidating)
        {
            // The read-back uses the same bank, page and offset as the write, so a mismatch
            // anywhere in data throws.
            var back = await ReadRangeAsync(BankAddr(bank), page, offset, data.Length, ct);
            if (!data.AsSpan().SequenceEqual(back))
                throw new HardwareException("Верификация после записи не прошла: прочитано не то, что записано");
        }
    }

    // ── Лицензирование ────────────────────────────────────

    private async Task EnsureEntitledAsync(ModuleOperation operation, byte? target, CancellationToken ct)
    {
        // Проверка выключена — работаем без ограничений.
        if (_enforcement?.Invoke() != true) return;
        // Тип модуля определяем по байту 0.
        var kind = Sff8024.Classify((await ReadRangeAsync(0xA0, 0, 1, ct))[0]);
        // The module kind comes from the current byte 0, read through ReadRangeAsync. For writes
        // that change byte 0, the policy chooses the governing kind from the current kind and the
        // new identifier.
        if (operation == ModuleOperation.Write && target is { } id)
            kind = EntitlementPolicy.ResolveWriteGoverningKind(kind, id);
        // Without a licence delegate, the Start state is evaluated. A denied decision throws
        // LicenseDeniedException, built from the decision and the kind.
        var decision = EntitlementPolicy.Evaluate(_license?.Invoke() ?? LicenseState.Start, kind, operation);
        if (!decision.Allowed) throw LicenseDeniedException.From(decision, kind);
    }

    // Новое значение идентификатора, если запись затрагивает байт 0 банка A0 страницы 0; иначе null.
    private static byte? TargetIdentifier(string bank, int page, int offset, byte[] data) =>
        !bank.Equals("A0", StringComparison.OrdinalIgnoreCase) || page != 0 || offset != 0 || data.Length == 0
            ? null
            : data[0];

    public ValueTask DisposeAsync() => _access.DisposeAsync();

    private static byte BankAddr(string bank) => bank.ToUpperInvariant() switch
    {
        "A0" => 0xA0,
        "A2" => 0xA2,
        _ => throw new HardwareException($"Неизвестный банк {bank}"),
    };

    /// <summary>
    /// This overload reads page 0, which is used by identify, EEPROM reads, verification and the
    /// entitlement lookup.
    /// </summary>
    private Task<byte[]> ReadRangeAsync(byte deviceAddr, int offset, int count, CancellationToken ct)
        => ReadRangeAsync(deviceAddr, 0, offset, count, ct);

    /// <summary>Полное чтение по чанкам.
    /// Неполный чанк = обмен уже оборван → отказ, чтобы не достроить «нули».</summary>
    private async Task<byte[]> ReadRangeAsync(byte deviceAddr, int page, int offset, int count, CancellationToken ct)
    {
        // Each chunk is requested at the start offset plus the bytes already read. For example,
        // 256 bytes over raw I2C take eight 32-byte reads. A count of 0 returns an empty array
        // without touching the access.
        var result = new byte[count];
        int read = 0;
        while (read < count)
        {
            int chunk = Math.Min(Capabilities.MaxTransferBytes, count - read);
            var part = await _access.ReadAsync(deviceAddr, page, offset + read, chunk, ct);
            // Longer replies are accepted, but only the requested chunk bytes are copied.
            if (part.Length < chunk)
                throw new HardwareException($"Чтение вернуло {part.Length} из {chunk} байт (смещение {offset + read}) — обмен оборван");
            Array.Copy(part, 0, result, read, chunk);
            read += chunk;
        }
        return result;
    }

    private void EnsureConnected()
    {
        if (!_connected) throw new HardwareException("Программатор не подключён");
    }
}
