// Stand-in for the four-channel gas detector that the configurator talks to. The real detector is
// not available on these machines, so this console program plays it on one link of a socat
// pseudo-terminal pair while the program opens the other link as its serial port (see DEVICE.md in
// the project's shared folder, and start.sh beside this file, which sets the pair up).
//
// What it does: it keeps two banks of 65536 16-bit registers, holding and input, all zero unless
// the register file seeds them, and answers Modbus RTU requests:
//   3 read holding, 4 read input      -> address, function, byte count, data, CRC
//   6 write one holding register      -> echo of the request
//   16 write holding registers        -> address, function, start, count, CRC
//   any other function                -> exception 01 (address, function | 0x80, 01, CRC)
// Requests of functions 3, 4 and 6 are 8 bytes, function 16 is 7 + byte count + 2; a frame of
// another function ends at a silence. The CRC is Modbus CRC-16 (0xFFFF, 0xA001), low byte first.
// A frame with a bad CRC, or for another address, gets no reply. The address is the high byte of
// holding 0x0003 (the low byte is the baud index), so a write there moves the stand-in to the new
// address from the next request on. A write to holding 0x0005 (mode) copies bit 7 of the value
// into bit 7 of input 0x0106 (the mode bit of the state word). Bytes that form no frame are dropped
// after a silence of GapMs, so a request the program sends again after a timeout is still read.
// Each request and each reply is logged on standard output as one line of hex.
//
// Usage: dotnet run --project stubs/device -- <port path> [register file]
//    or: dotnet stubs/device/bin/Debug/net10.0/Device.dll <port path> [register file]
// The port is opened at 9600 8N1 (the speed means nothing on a pty).
//
// Register file: a JSON object with a "holding" and an "input" object, each mapping a register
// number to its value; other top-level keys (such as "about") are ignored. Register numbers are
// strings, hex with 0x or decimal; values are integers (-32768..65535) or such strings:
//   {"holding": {"0x0003": "0x0103", "0x0007": 400}, "input": {"0x0106": 0}}

using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Text.Json;

const int GapMs = 30;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: Device <port path> [register file]");
    return 2;
}

Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
var holding = new ushort[65536];
var input = new ushort[65536];
if (args.Length == 2) Load(args[1]);

using var port = new SerialPort(args[0], 9600, Parity.None, 8, StopBits.One);
try
{
    port.Open();
}
catch (Exception e)
{
    Console.Error.WriteLine($"cannot open {args[0]}: {e.Message}");
    return 1;
}
Console.WriteLine($"detector stand-in on {args[0]}, address {holding[3] >> 8}" +
                  (args.Length == 2 ? $", registers from {args[1]}" : ", all registers zero"));

var buf = new List<byte>();
var junk = new List<byte>();
var chunk = new byte[512];
var silence = Stopwatch.StartNew();
try
{
    while (true)
    {
        // Reads only what has arrived: a Read that times out can drop bytes it took at that moment.
        int n = port.BytesToRead > 0 ? port.Read(chunk, 0, chunk.Length) : 0;
        if (n > 0)
        {
            buf.AddRange(chunk.Take(n));
            silence.Restart();
            Scan(false);
        }
        else if (buf.Count > 0 && silence.ElapsedMilliseconds >= GapMs)
        {
            Scan(true);
        }
        else
        {
            Thread.Sleep(1);
        }
    }
}
catch (Exception e) when (e is IOException or InvalidOperationException)
{
    Console.Error.WriteLine($"port {args[0]} failed: {e.Message}");
    return 1;
}

// Length of the frame at the front of buf: 0 while too few bytes tell it, -1 for a function whose
// frames end only at a silence.
int FrameLength()
{
    if (buf.Count < 2) return 0;
    return buf[1] switch
    {
        3 or 4 or 6 => 8,
        16 => buf.Count < 7 ? 0 : 9 + buf[6],
        _ => -1,
    };
}

// Takes frames off the front of buf. A complete frame with a bad CRC loses its first byte, so a
// good frame behind it is still found. After a silence (quiet) nothing more is coming, so what
// cannot complete is dropped byte by byte too.
void Scan(bool quiet)
{
    while (buf.Count > 0)
    {
        int len = FrameLength();
        if (len > 0 && len <= buf.Count && CrcOk(buf, len)) { Handle(Take(len)); continue; }
        if (len > 0 && len <= buf.Count) { junk.Add(Take(1)[0]); continue; }
        if (!quiet) return;
        if (len < 0 && buf.Count >= 4 && CrcOk(buf, buf.Count)) { Handle(Take(buf.Count)); continue; }
        junk.Add(Take(1)[0]);
    }
    FlushJunk();
}

byte[] Take(int count)
{
    var frame = buf.GetRange(0, count).ToArray();
    buf.RemoveRange(0, count);
    return frame;
}

void FlushJunk()
{
    if (junk.Count == 0) return;
    Log("RX", junk, "(no valid frame: bad CRC or broken, no reply)");
    junk.Clear();
}

void Handle(byte[] frame)
{
    FlushJunk();
    byte address = (byte)(holding[3] >> 8);
    if (frame[0] != address)
    {
        Log("RX", frame, $"(address {frame[0]}, this is {address}: no reply)");
        return;
    }
    Log("RX", frame, "");
    byte[] reply = Answer(frame);
    port.Write(reply, 0, reply.Length);
    Log("TX", reply, "");
}

byte[] Answer(byte[] f)
{
    if (f[1] is not (3 or 4 or 6 or 16)) return Reply(f[0], (byte)(f[1] | 0x80), 1);
    int start = f[2] << 8 | f[3];
    int count = f[4] << 8 | f[5];
    switch (f[1])
    {
        case 3:
        case 4:
            var bank = f[1] == 3 ? holding : input;
            var data = new byte[3 + 2 * count];
            data[0] = f[0];
            data[1] = f[1];
            data[2] = (byte)(2 * count);
            for (int k = 0; k < count; k++)
            {
                ushort v = bank[(start + k) & 0xFFFF];
                data[3 + 2 * k] = (byte)(v >> 8);
                data[4 + 2 * k] = (byte)v;
            }
            return Reply(data);
        case 6:
            WriteHolding(start, (ushort)count);
            return (byte[])f.Clone();
        default:
            for (int k = 0; k < count; k++)
                WriteHolding((start + k) & 0xFFFF, (ushort)(f[7 + 2 * k] << 8 | f[8 + 2 * k]));
            return Reply(f[..6]);
    }
}

void WriteHolding(int register, ushort value)
{
    holding[register] = value;
    if (register == 0x0005)
        input[0x0106] = (ushort)((input[0x0106] & ~0x80) | (value & 0x80));
}

// The bytes given followed by their CRC, low byte first.
byte[] Reply(params byte[] body)
{
    ushort crc = Crc(body, body.Length);
    return [.. body, (byte)crc, (byte)(crc >> 8)];
}

bool CrcOk(IReadOnlyList<byte> bytes, int len)
{
    ushort crc = Crc(bytes, len - 2);
    return bytes[len - 2] == (byte)crc && bytes[len - 1] == (byte)(crc >> 8);
}

ushort Crc(IReadOnlyList<byte> bytes, int len)
{
    ushort crc = 0xFFFF;
    for (int i = 0; i < len; i++)
    {
        crc ^= bytes[i];
        for (int j = 0; j < 8; j++)
            crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
    }
    return crc;
}

void Log(string direction, IEnumerable<byte> bytes, string note)
{
    var line = new StringBuilder($"{DateTime.Now:HH:mm:ss.fff} {direction}");
    foreach (byte b in bytes) line.Append($" {b:X2}");
    if (note.Length > 0) line.Append(' ').Append(note);
    Console.WriteLine(line.ToString());
}

void Load(string path)
{
    using var doc = JsonDocument.Parse(File.ReadAllText(path));
    foreach (var (name, bank) in new[] { ("holding", holding), ("input", input) })
    {
        if (!doc.RootElement.TryGetProperty(name, out var registers)) continue;
        foreach (var entry in registers.EnumerateObject())
        {
            int register = Number(entry.Name, 0, 0xFFFF);
            int value = entry.Value.ValueKind == JsonValueKind.Number
                ? entry.Value.GetInt32()
                : Number(entry.Value.GetString() ?? "", -32768, 0xFFFF);
            if (value is < -32768 or > 0xFFFF) throw new FormatException($"{name} {entry.Name}: value {value} out of range");
            bank[register] = (ushort)value;
        }
    }
}

int Number(string text, int min, int max)
{
    int value = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
        ? Convert.ToInt32(text[2..], 16)
        : int.Parse(text);
    if (value < min || value > max) throw new FormatException($"{text} is out of range");
    return value;
}
