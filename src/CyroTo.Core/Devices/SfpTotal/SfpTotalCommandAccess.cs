using System.Text;

using CyroTo.Core.Hal;

namespace CyroTo.Core.Devices.SfpTotal;

/// <summary>
/// Командный доступ к памяти модуля через прошивку SFP_Total: каждая команда —
/// ASCII-строка, завершённая CR; ответ — ASCII-текст до приглашения «&gt;».
/// Тип слоёв A/B задаёт, к какому разъёму / какой памяти адресуется команда.
/// </summary>
public sealed class SfpTotalCommandAccess : ITransceiverAccess, IModuleTypeAware, IModulePresence, ILaserControl
{
    private readonly ITransport _transport;
    private bool? _laserOn;

    /// Время ожидания первого байта ответа.
    internal int FirstByteTimeoutMs { get; set; } = 2000;

    /// Межбайтовая пауза, достаточная для решения о конце ответа.
    internal int InterByteQuietMs { get; set; } = 250;

    /// Число попыток отправки команды при сбое обмена.
    internal int BusRecoveryAttempts { get; set; } = 3;

    public SfpTotalCommandAccess(ITransport transport,
        SfpTotalType type = SfpTotalType.Sfp)
    {
        _transport = transport;
        Type = type;
    }

    /// <summary>Текущий выбранный тип слоёв A/B.</summary>
    public SfpTotalType Type { get; set; }

    /// <summary>
    /// Выбор типа слоёв по названию типа модуля; неизвестные названия
    /// оставляют текущий тип без изменений.
    /// </summary>
    public void SetModuleType(string moduleType)
    {
        // Matching ignores case. QSFP-DD maps to Qsfp, while SFP-DD has its own type.
        switch (moduleType.ToUpperInvariant())
        {
            case "SFP" or "SFP+" or "SFP28" or "GBIC": Type = SfpTotalType.Sfp; break;
            case "SFP-DD": Type = SfpTotalType.SfpDd; break;
            case "XFP": Type = SfpTotalType.Xfp; break;
            case "QSFP" or "QSFP+" or "QSFP28" or "QSFP-DD": Type = SfpTotalType.Qsfp; break;
            case "OSFP": Type = SfpTotalType.Osfp; break;
        }
    }

    public AccessKind Kind => AccessKind.CommandBased;

    public bool SelfValidating => true;

    public Task OpenAsync(CancellationToken ct = default) => _transport.OpenAsync(ct);

    public Task CloseAsync(CancellationToken ct = default) => _transport.CloseAsync(ct);

    /// <summary>
    /// Чтение: команда <c>r&lt;таб&gt;&lt;SS&gt;&lt;A&gt;&lt;смещ&gt;&lt;дл-1&gt;</c>,
    /// где SS — адрес устройства, A — страница.
    /// </summary>
    public async Task<byte[]> ReadAsync(byte deviceAddr, int page, int offset, int count,
        CancellationToken ct = default)
    {
        Validate(page, offset, count);
        // Validate keeps page and offset within 0..255, so these casts keep every bit.
        var cmd = SfpTotalCommands.BuildRead(Type, deviceAddr, unchecked((byte)page),
            unchecked((byte)offset), count);
        // Ответ считается полным, как только дамп содержит count байт.
        var response = await SendWithBusRecoveryAsync(cmd, ct,
            acc => SfpTotalCommands.ParseDump(acc, count).Length >= count);
        return SfpTotalCommands.ParseDump(response, count);
    }

    /// <summary>
    /// Запись: та же схема кадра, затем байты данных слитно; используется
    /// команда <c>w</c> без проверочного чтения.
    /// </summary>
    public async Task WriteAsync(byte deviceAddr, int page, int offset, ReadOnlyMemory<byte> data,
        CancellationToken ct = default)
    {
        Validate(page, offset, data.Length);
        var cmd = SfpTotalCommands.BuildWrite(Type, deviceAddr, unchecked((byte)page),
            unchecked((byte)offset), data, readBack: false);
        await SendWithBusRecoveryAsync(cmd, ct);
    }

    /// <summary>
    /// Присутствие модуля по ответу команды STATUS.
    /// </summary>
    public async Task<ModulePresence?> ReadPresenceAsync(CancellationToken ct = default)
        => SfpTotalStatus.Parse(await SendAsync("STATUS", ct,
            acc =>
            {
                // Строка OSFP — последняя в ответе; ответ полон, когда она завершена.
                var i = acc.IndexOf("OSFP", StringComparison.Ordinal);
                // Without a newline after "OSFP", reading continues until the prompt or a pause.
                return i >= 0 && acc.IndexOf('\n', i) >= 0;
            }));

    /// <summary>
    /// Включение/выключение TX передачей <c>TX_DIS=</c>. «0» — передатчик
    /// разрешён: лазер включён.
    /// </summary>
    public async Task SetLaserAsync(bool on, CancellationToken ct = default)
    {
        await SendAsync("TX_DIS=" + (on ? "0" : "1"), ct);
        // Set only after the command succeeds; a QError leaves the cached state unchanged.
        // ReadLaserAsync returns null until the first successful call.
        _laserOn = on;
    }

    /// <summary>
    /// Возвращается последнее состояние, выставленное через этот класс.
    /// </summary>
    public Task<bool?> ReadLaserAsync(CancellationToken ct = default)
        => Task.FromResult(_laserOn);

    /// <summary>
    /// Отправка команды с повтором при сбое обмена (таймаут или внутренняя
    /// отмена транспорта) до <see cref="BusRecoveryAttempts"/> попыток.
    /// </summary>
    private async Task<string> SendWithBusRecoveryAsync(string command, CancellationToken ct,
        Func<string, bool>? complete = null)
    {
        // The loop exits only by returning a response or by an exception that the filters do not
        // catch.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await SendAsync(command, ct, complete);
            }
            catch (TimeoutException) when (attempt + 1 < BusRecoveryAttempts)
            {
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested
                && attempt + 1 < BusRecoveryAttempts)
            {
                // Отмена внутренним таймаутом транспорта, не внешним
                // токеном вызывающего: повтор.
            }
        }
    }

    private static void Validate(int page, int offset, int count)
    {
        if (page is < 0 or > 255)
            throw new ArgumentOutOfRangeException(nameof(page), "Страница вне диапазона 0..255");
        if (offset is < 0 or > 255)
            throw new ArgumentOutOfRangeException(nameof(offset), "Смещение вне карты 0..255");
        // A count of 0 is rejected, so an empty write throws. The end must stay inside the map:
        // offset 250 allows a count of at most 6.
        if (count < 1 || offset + count > 256)
            throw new ArgumentOutOfRangeException(nameof(count),
                "Выход за границу 256-байтовой карты устройства");
    }

    public ValueTask DisposeAsync() => _transport.DisposeAsync();

    /// <summary>
    /// Отправка команды с CR и чтение ответа; ответ-ошибка QError
    /// превращается в исключение.
    /// </summary>
    private async Task<string> SendAsync(string command, CancellationToken ct,
        Func<string, bool>? complete = null)
    {
        // Leftover bytes, for example from a reply cut off by the quiet gap, are discarded so they
        // are not read as part of this reply.
        await _transport.DrainInputAsync(ct);
        var payload = Encoding.ASCII.GetBytes(command + "\r");
        await _transport.WriteAsync(payload, ct);
        var response = await ReadResponseAsync(ct, complete);
        if (QErrorCatalog.IsQError(response))
            throw new SfpTotalQErrorException(QErrorCatalog.Code(response),
                QErrorCatalog.Describe(response));
        return response;
    }

    /// <summary>
    /// Накопление ответа до приглашения <c>&gt;</c> в начале строки, до QError,
    /// до признака полноты или до паузы: сначала таймаут первого байта,
    /// затем межбайтовая пауза.
    /// </summary>
    private async Task<string> ReadResponseAsync(CancellationToken ct,
        Func<string, bool>? complete)
    {
        var sb = new StringBuilder();
        var buffer = new byte[512];
        var scanned = 0;
        _transport.SetReadTimeout(FirstByteTimeoutMs);
        var gotFirst = false;
        while (true)
        {
            int read;
            try
            {
                read = await _transport.ReadAsync(buffer, ct);
            }
            catch (TimeoutException)
            {
                // A read timeout ends the response rather than failing it; if nothing arrives
                // within FirstByteTimeoutMs, an empty string is returned.
                break;
            }
            if (read <= 0) break;
            if (!gotFirst)
            {
                gotFirst = true;
                // After the first chunk, a silence of InterByteQuietMs is enough to end the
                // response.
                _transport.SetReadTimeout(InterByteQuietMs);
            }
            sb.Append(Encoding.ASCII.GetString(buffer, 0, read));
            var acc = sb.ToString();
            // The whole text is rebuilt after every chunk, so a QError or a satisfied completion
            // predicate ends reading before any prompt is looked for.
            if (QErrorCatalog.IsQError(acc) || complete?.Invoke(acc) == true)
                break;
            if (PromptSeen(sb, ref scanned))
                break;
        }
        return sb.ToString();
    }

    /// Приглашение <c>&gt;</c> засчитывается только в начале строки.
    /// Сканируется лишь новый хвост с заходом на одну позицию назад.
    private static bool PromptSeen(StringBuilder sb, ref int scanned)
    {
        for (var i = scanned; i < sb.Length; i++)
        {
            if (sb[i] == '>' && (i == 0 || sb[i - 1] is '\n' or '\r'))
                return true;
        }
        // The next call resumes at the last character already checked, so each character is tested
        // at most twice across calls.
        scanned = Math.Max(0, sb.Length - 1);
        return false;
    }
}
