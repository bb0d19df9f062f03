using CyroTo.Core.Hal;

namespace CyroTo.Tests.Fakes;

/// <summary>
/// A transceiver's two EEPROMs (0x50 = A0, 0x51 = A2) as an I2C target, the way a real 24C02-like
/// part answers: the first written byte sets the pointer, writes wrap inside 8-byte pages, byte 127
/// selects the upper page, and after a write the part NACKs its address for a few polls.
/// </summary>
internal sealed class FakeModule
{
    private const int Half = 128, Pages = 17;
    /// <summary>
    /// Each part holds the lower 128 bytes plus 17 upper pages of 128 (2304 bytes), and upper page
    /// 0 starts at offset 128.
    /// </summary>
    private readonly Dictionary<int, byte[]> _memory = new() { [0x50] = new byte[Half * (Pages + 1)], [0x51] = new byte[Half * (Pages + 1)] };
    private int? _device;
    private bool _reading, _pointerSet, _wrote;
    private int _pointer, _busy;

    /// <summary>Address NACKs after each write, while the EEPROM programs.</summary>
    public int WriteCycleNacks { get; set; }

    /// <summary>Data bytes are refused (write-protected part).</summary>
    public bool WriteProtected { get; set; }

    public int Writes { get; private set; }

    /// <summary>The 256 bytes the part shows at <paramref name="address7"/> with <paramref name="page"/> in the upper half.</summary>
    public byte[] Image(int address7, int page = 0)
    {
        var mem = _memory[address7];
        // Image(0x50, 2) is bytes 0..127 followed by the stored bytes 384..511.
        return [.. mem.AsSpan(0, Half), .. mem.AsSpan(Half + page * Half, Half)];
    }

    public bool Start(byte addressByte)
    {
        _device = null;
        // While the write cycle runs, every address poll is NACKed and uses up one count, so after
        // WriteCycleNacks refused Starts the part answers again.
        if (_busy > 0)
        {
            _busy--;
            return false;
        }
        if (!_memory.ContainsKey(addressByte >> 1)) return false;
        _device = addressByte >> 1;
        _reading = (addressByte & 1) == 1;
        // A read start sends no pointer byte, so it goes on from the pointer left by the previous
        // write.
        _pointerSet = _reading;
        return true;
    }

    public bool Write(byte value)
    {
        if (_device is not { } device || _reading) return false;
        if (!_pointerSet)
        {
            _pointer = value;
            _pointerSet = true;
            return true;
        }
        // The pointer byte is still taken on a protected part; only data bytes are refused.
        if (WriteProtected) return false;
        _memory[device][Index(device, _pointer)] = value;
        // Only the low three bits advance, so three bytes written from 0x06 land at 0x06, 0x07 and
        // 0x00.
        _pointer = (_pointer & ~7) | ((_pointer + 1) & 7);
        _wrote = true;
        return true;
    }

    public byte Read()
    {
        if (_device is not { } device || !_reading) return 0xFF;
        var value = _memory[device][Index(device, _pointer)];
        // Reads wrap at 256 rather than inside a page: 0xFF is followed by 0x00.
        _pointer = (_pointer + 1) & 0xFF;
        return value;
    }

    public void Stop()
    {
        if (_wrote)
        {
            // The busy window and the Writes count start only after a STOP that followed a data
            // byte; a pointer-only write sets neither.
            _busy = WriteCycleNacks;
            Writes++;
        }
        _wrote = false;
        _device = null;
    }

    private int Index(int device, int offset) =>
        offset < Half ? offset : Half + Math.Min((int)_memory[device][127], Pages - 1) * Half + offset - Half;
}

/// <summary>An <see cref="II2cBus"/> wired straight to the module, recording what it is asked.</summary>
internal sealed class ModuleBus(FakeModule module) : II2cBus
{
    public List<byte[]> Writes { get; } = [];
    public string Name => "module";
    public Task OpenAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task CloseAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task SetSpeedAsync(I2cSpeed speed, CancellationToken ct = default) => Task.CompletedTask;

    public Task WriteAsync(byte address7, ReadOnlyMemory<byte> data, CancellationToken ct = default)
    {
        Writes.Add(data.ToArray());
        // All stops at the first refused byte, but Stop still runs, so a partial write also starts
        // the write cycle.
        var ok = module.Start((byte)(address7 << 1)) && data.ToArray().All(module.Write);
        module.Stop();
        return ok ? Task.CompletedTask : throw new HardwareException("NACK");
    }

    public Task<byte[]> WriteReadAsync(byte address7, ReadOnlyMemory<byte> write, int readCount, CancellationToken ct = default)
    {
        // The write sets the pointer, then a repeated start with the read bit set begins the read.
        var ok = module.Start((byte)(address7 << 1)) && write.ToArray().All(module.Write) && module.Start((byte)((address7 << 1) | 1));
        // Bytes are read even after a NACK, but the throw below drops them.
        var data = Enumerable.Range(0, readCount).Select(_ => module.Read()).ToArray();
        module.Stop();
        return ok ? Task.FromResult(data) : throw new HardwareException("NACK");
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>
/// The module seen bit by bit on SCL/SDA (open drain: the line is low when either side pulls it):
/// START/STOP, address and data bits on the rising edge, ACK and read bits driven after the falling edge.
/// </summary>
internal sealed class I2cLineSlave(FakeModule module)
{
    private enum Phase { Idle, Receive, AckOut, Send, AckIn }

    private Phase _phase;
    private bool _scl = true, _sda = true, _drive, _first, _reading, _masterAck;
    private int _bits, _shift;
    private byte _out;

    /// <summary>The master sets its levels; returns the level of the SDA line.</summary>
    public bool Step(bool scl, bool sdaMaster)
    {
        // Open drain: SDA is high only when the master releases it and the module is not pulling
        // it low.
        var sda = sdaMaster && !_drive;
        // An SDA change while SCL stays high is a START (falling) or a STOP (rising). A repeated
        // START also restarts reception of the address byte.
        if (scl && _scl && sda != _sda)
        {
            if (sda)
            {
                module.Stop();
                _phase = Phase.Idle;
            }
            else
            {
                (_phase, _bits, _shift, _first) = (Phase.Receive, 0, 0, true);
            }
        }
        else if (scl && !_scl)
        {
            // Bits are sampled on the rising edge, MSB first.
            if (_phase == Phase.Receive) (_shift, _bits) = ((_shift << 1) | (sda ? 1 : 0), _bits + 1);
            else if (_phase == Phase.AckIn) _masterAck = !sda;
        }
        else if (!scl && _scl)
        {
            Fall();
            // Fall may have changed what the module drives, so the level is worked out again and
            // the new ACK or data bit shows in this same step.
            sda = sdaMaster && !_drive;
        }
        (_scl, _sda) = (scl, sda);
        return sda;
    }

    private void Fall()
    {
        switch (_phase)
        {
            case Phase.Receive when _bits == 8:
                var ack = _first ? module.Start((byte)_shift) : module.Write((byte)_shift);
                if (_first) _reading = (_shift & 1) == 1;
                _first = false;
                // ACK means pulling SDA low for the ninth clock. A NACK releases the line and goes
                // idle until the next START.
                _drive = ack;
                _phase = ack ? Phase.AckOut : Phase.Idle;
                break;
            case Phase.AckOut:
                _drive = false;
                if (_reading) Load();
                else (_phase, _bits, _shift) = (Phase.Receive, 0, 0);
                break;
            case Phase.Send:
                _bits++;
                // After the falling edge of bit n the module drives bit n+1, and after the eighth
                // bit it releases SDA for the master's ACK.
                _drive = _bits < 8 && ((_out >> (7 - _bits)) & 1) == 0;
                if (_bits == 8) _phase = Phase.AckIn;
                break;
            case Phase.AckIn:
                // A master ACK asks for the next byte; a NACK ends the read.
                if (_masterAck) Load();
                else _phase = Phase.Idle;
                break;
        }
    }

    private void Load()
    {
        _out = module.Read();
        (_phase, _bits, _drive) = (Phase.Send, 0, (_out & 0x80) == 0);
    }
}
