using System;

namespace CyroTo.Core.Devices.FsBox;

/// <summary>Результат разбора ответа кассы.</summary>
/// <param name="WriteAck">Подтверждение записи: по смещению <see cref="FsBoxFrameCodec.WriteAckIndex"/> пришёл 'P'.</param>
public readonly record struct FsFrameResponse(bool ChecksumOk, bool Accepted, bool Nak, bool WriteAck, byte[] Payload);

/// <summary>
/// Кадрирование обмена с кассой по HID-фрейму фиксированной длины.
/// Смещения терминатора, подтверждения записи и области суммы зависят от ревизии аппаратуры.
/// </summary>
public sealed class FsBoxFrameCodec
{
    private const byte TerminatorOk = (byte)'$';
    private const byte TerminatorNak = (byte)'#';
    private const byte WriteAckPass = (byte)'P';

    /// <summary>Код команды.</summary>
    public const int CommandIndex = 2;

    /// <summary>Начало области данных.</summary>
    public const int PayloadIndex = 3;

    /// <param name="hardwareRev">Ревизия аппаратуры: 1 или более поздняя.</param>
    public FsBoxFrameCodec(int hardwareRev, int outputLength, int inputLength, byte outputReportId, byte inputReportId)
    {
        HardwareRev = hardwareRev;
        OutputLength = outputLength;
        InputLength = inputLength;
        OutputReportId = outputReportId;
        InputReportId = inputReportId;
    }

    public int HardwareRev { get; }
    public int OutputLength { get; }
    public int InputLength { get; }
    public byte OutputReportId { get; }
    public byte InputReportId { get; }

    // Смещения зависят от ревизии аппаратуры.
    private int Reserved => HardwareRev == 1 ? 0 : 1;
    private int ReqTermIndex => OutputLength - (HardwareRev == 1 ? 2 : 1);
    private int RespTermIndex => InputLength - (HardwareRev == 1 ? 1 : 2);
    public int WriteAckIndex => InputLength - (HardwareRev == 1 ? 4 : 5);

    /// <summary>Максимум байт полезной нагрузки запроса.</summary>
    public int MaxRequestPayload => ReqTermIndex - PayloadIndex;

    /// <summary>Собрать выходной фрейм команды. Остаток заполнен нулями.</summary>
    public byte[] BuildRequest(byte command, ReadOnlySpan<byte> payload = default)
    {
        // With OutputLength 64 and revision 1, the terminator is at 62, so at most 59 bytes fit
        // from index 3.
        if (payload.Length > MaxRequestPayload)
            throw new ArgumentException($"payload {payload.Length} > {MaxRequestPayload}", nameof(payload));

        var data = new byte[OutputLength];
        data[0] = OutputReportId;
        data[CommandIndex] = command;
        payload.CopyTo(data.AsSpan(PayloadIndex));
        data[ReqTermIndex] = TerminatorOk;
        // Computed last so it covers the command, payload and terminator.
        data[1] = Checksum(data, data.Length);
        return data;
    }

    /// <summary>Разбор входного фрейма.</summary>
    public FsFrameResponse ParseResponse(byte[] raw)
    {
        // Every offset derives from InputLength, so the frame length must match exactly.
        if (raw.Length != InputLength)
            throw new ArgumentException($"ожидалось {InputLength} байт, получено {raw.Length}", nameof(raw));

        // Later revisions leave the last input byte out of the sum. Revision 1 sums the whole
        // frame. Byte 1 is skipped in both cases.
        var checksumOk = raw[1] == Checksum(raw, raw.Length - Reserved);
        var term = raw[RespTermIndex];
        var accepted = term == TerminatorOk;
        var nak = term == TerminatorNak;

        // The payload is the raw frame shifted left by two, dropping the report id and the
        // checksum. The last two bytes are zero-filled. So payload[WriteAckIndex] is
        // raw[WriteAckIndex + 2].
        var payload = new byte[InputLength];
        for (var i = 0; i < payload.Length; i++)
            payload[i] = i < payload.Length - 2 ? raw[i + 2] : (byte)0;
        var writeAck = payload[WriteAckIndex] == WriteAckPass;

        return new FsFrameResponse(checksumOk, accepted, nak, writeAck, payload);
    }

    /// <summary>Собрать фрейм ответа для теста/симулятора.</summary>
    public byte[] BuildResponse(ReadOnlySpan<byte> payload, bool accepted = true, bool writePass = false)
    {
        var data = new byte[InputLength];
        data[0] = InputReportId;
        // With InputLength 64 and revision 1, the copy fills raw bytes 2..61, the ack sits at 62
        // and the terminator at 63. With a later revision, up to 59 bytes fill raw bytes 2..60,
        // the ack sits at 61 and the terminator at 62.
        var length = Math.Min(payload.Length, WriteAckIndex);
        payload[..length].CopyTo(data.AsSpan(2));
        data[RespTermIndex] = accepted ? TerminatorOk : TerminatorNak;
        if (writePass)
            data[WriteAckIndex + 2] = WriteAckPass;
        data[1] = Checksum(data, data.Length - Reserved);
        return data;
    }

    /// <summary>Байт суммы: сумма всех байт кадра кроме самого поля суммы, по модулю 256.</summary>
    private static byte Checksum(byte[] data, int count)
    {
        var sum = 0;
        for (var i = 0; i < count; i++)
        {
            if (i == 1) continue;
            sum += data[i];
        }

        return (byte)(sum & 0xFF);
    }
}
