/*
 * Declares the I2C bus, cage, bit-bang and serial-line abstractions that the bridges and access
 * layers use. BusyWait gives sub-millisecond delays by polling Stopwatch.
 */
using System.Diagnostics;

namespace CyroTo.Core.Hal;

public enum I2cSpeed { Low20k, Standard100k, Fast400k, Fast750k }

/// <summary>Мастер шины I2C: адреса 7-битные, запись и запись-чтение одним пакетом.</summary>
public interface II2cBus : IAsyncDisposable
{
    string Name { get; }
    /// <summary>
    /// Buses without warnings inherit this empty list, which RawI2cAccess passes on as
    /// HardwareWarnings.
    /// </summary>
    IReadOnlyList<string> Warnings => [];
    Task OpenAsync(CancellationToken ct = default);
    Task CloseAsync(CancellationToken ct = default);
    Task SetSpeedAsync(I2cSpeed speed, CancellationToken ct = default);
    /// <summary>
    /// An empty data buffer is an address-only write. RawI2cAccess uses it as an ACK probe and
    /// treats a HardwareException as a NACK.
    /// </summary>
    Task WriteAsync(byte address7, ReadOnlyMemory<byte> data, CancellationToken ct = default);
    Task<byte[]> WriteReadAsync(byte address7, ReadOnlyMemory<byte> write, int readCount, CancellationToken ct = default);
}

/// <summary>Управление клеткой модуля: питание, TX_DIS и линии состояния.</summary>
public interface ICageControl
{
    Task SetPowerAsync(bool on, CancellationToken ct = default);
    /// <summary>
    /// true disables the transmitter. CageLaser passes !on here.
    /// </summary>
    Task SetTxDisableAsync(bool disable, CancellationToken ct = default);
    Task<CageStatus> ReadStatusAsync(CancellationToken ct = default);
}

public sealed record CageStatus(bool ModulePresent, bool Rx, bool Tosa, bool ModuleTemperature, bool Rosa);

/// <summary>Синхронный bit-bang порт: сколько сэмплов отправлено, столько же прочитано.</summary>
public interface IBitBangPort : IDisposable
{
    string Chip { get; }
    void Open(byte outputMask);
    void SetSampleRate(int samplesPerSecond);
    /// <summary>
    /// The returned array has the same length as tx, one input sample for each output sample.
    /// </summary>
    byte[] Transfer(byte[] tx, CancellationToken ct = default);
    void Close();
}

/// <summary>Модемные линии последовательного порта.</summary>
public interface ISerialLines
{
    bool RtsEnable { get; set; }
    bool DtrEnable { get; set; }
    bool CtsHolding { get; }
}

/// <summary>Байтовый канал к плате; истёкший таймаут чтения — <see cref="TimeoutException"/>.</summary>
public interface ITransport : IAsyncDisposable
{
    Task OpenAsync(CancellationToken ct = default);
    Task CloseAsync(CancellationToken ct = default);
    Task DrainInputAsync(CancellationToken ct = default);
    Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default);
    /// <summary>
    /// Later ReadAsync calls throw TimeoutException once this many milliseconds pass without data.
    /// </summary>
    void SetReadTimeout(int milliseconds);
    Task<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default);
}

public static class BusyWait
{
    /// <summary>Активное ожидание: Thread.Sleep слишком груб для микросекунд.</summary>
    public static void ForMicroseconds(double microseconds)
    {
        // Converts microseconds to Stopwatch ticks: with a 10 MHz frequency, 50 µs gives 500
        // ticks.
        var ticks = (long)(microseconds * Stopwatch.Frequency / 1_000_000);
        var start = Stopwatch.GetTimestamp();
        // The thread spins and stays busy for the whole wait.
        while (Stopwatch.GetTimestamp() - start < ticks)
            Thread.SpinWait(10);
    }
}
