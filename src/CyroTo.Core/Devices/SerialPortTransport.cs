/*
 * Wraps a SerialPort in the ITransport and ISerialLines interfaces. Writes and reads run the
 * blocking SerialPort calls on the thread pool. The RTS, DTR and CTS properties map straight onto
 * the port.
 */
using System.IO.Ports;
using CyroTo.Core.Hal;

namespace CyroTo.Core.Devices;

/// <summary>
/// COM-порт (<see cref="SerialPort"/>) как байтовый канал платы (<see cref="ITransport"/>) и как
/// модемные линии (<see cref="ISerialLines"/>) для bit-bang I2C Whistle.
/// </summary>
public sealed class SerialPortTransport : ITransport, ISerialLines
{
    private readonly SerialPort _port;

    public SerialPortTransport(string portName, int baudRate = 115200)
    {
        // Uses the SerialPort default framing and a 1000 ms timeout for reads and writes.
        // SetReadTimeout can change the read timeout later.
        _port = new SerialPort(portName, baudRate) { ReadTimeout = 1000, WriteTimeout = 1000 };
    }

    public string PortName => _port.PortName;

    public Task OpenAsync(CancellationToken ct = default)
    {
        // Opening an already open port does nothing.
        if (_port.IsOpen) return Task.CompletedTask;
        try
        {
            _port.Open();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Open failures become a HardwareException that names the port. Other exception types
            // propagate unchanged.
            throw new HardwareException($"{_port.PortName}: порт не открыт ({ex.Message})");
        }
        return Task.CompletedTask;
    }

    public Task CloseAsync(CancellationToken ct = default)
    {
        if (_port.IsOpen) _port.Close();
        return Task.CompletedTask;
    }

    public Task DrainInputAsync(CancellationToken ct = default)
    {
        _port.DiscardInBuffer();
        return Task.CompletedTask;
    }

    public Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default)
    {
        // The data is copied on the caller's thread, because SerialPort.Write takes an array.
        var bytes = data.ToArray();
        // The token only stops the work from starting; a write already running is not interrupted
        // by it.
        return Task.Run(() => _port.Write(bytes, 0, bytes.Length), ct);
    }

    public void SetReadTimeout(int milliseconds) => _port.ReadTimeout = milliseconds;

    /// <summary>Чтение того, что уже пришло (хотя бы байт); истёк таймаут — <see cref="TimeoutException"/>.</summary>
    public Task<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) => Task.Run(() =>
    {
        // Read blocks until at least one byte arrives or ReadTimeout expires with a
        // TimeoutException. It returns as many bytes as are waiting, up to the buffer length.
        var bytes = new byte[buffer.Length];
        var n = _port.Read(bytes, 0, bytes.Length);
        bytes.AsSpan(0, n).CopyTo(buffer.Span);
        return n;
    }, ct);

    public bool RtsEnable
    {
        get => _port.RtsEnable;
        set => _port.RtsEnable = value;
    }

    public bool DtrEnable
    {
        get => _port.DtrEnable;
        set => _port.DtrEnable = value;
    }

    public bool CtsHolding => _port.CtsHolding;

    public ValueTask DisposeAsync()
    {
        // Disposing closes the port if it is open.
        _port.Dispose();
        return ValueTask.CompletedTask;
    }
}
