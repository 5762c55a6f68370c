using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace BrasaVia.Tests;

/// <summary>
/// The far end of a socat pair answered by the test itself: each request frame goes to answer,
/// and the bytes it returns (none for null) go back. For replies the stand-in never gives.
/// Requests are Modbus frames of functions 3, 6 and 16 unless frameLength fixes their length;
/// with chunkPause (ms) the reply goes out 100 bytes at a time, as a slow line delivers it.
/// </summary>
internal sealed class ScriptedPeer : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("brasavia").FullName;
    private readonly Process socat;
    private readonly SerialPort peer;
    private readonly Thread thread;
    private volatile bool stopping;

    public string Port => Path.Combine(dir, "app");

    public ScriptedPeer(Func<byte[], byte[]?> answer, int frameLength = 0, int chunkPause = 0)
    {
        socat = DeviceStandIn.StartPtyPair(dir);
        peer = new SerialPort(dir + "/dev", 9600);
        peer.Open();
        thread = new Thread(() =>
        {
            while (!stopping)
            {
                byte[] head = Read(frameLength > 0 ? frameLength : 7);
                if (head.Length == 0)
                    continue;
                int length = frameLength > 0 ? frameLength : head[1] == 16 ? 9 + head[6] : 8;
                byte[] rest = Read(length - head.Length);
                if (rest.Length == 0 && length > head.Length)
                    continue;
                byte[] frame = new byte[length];
                head.CopyTo(frame, 0);
                rest.CopyTo(frame, head.Length);
                byte[]? reply = answer(frame);
                for (int sent = 0; reply != null && sent < reply.Length; sent += 100)
                {
                    peer.Write(reply, sent, Math.Min(100, reply.Length - sent));
                    Thread.Sleep(chunkPause);
                }
            }
        });
        thread.Start();
    }

    private byte[] Read(int count)
    {
        byte[] bytes = new byte[count];
        for (int read = 0; read < count;)
        {
            if (stopping)
                return Array.Empty<byte>();
            // Reads only what has arrived: a Read that times out can drop bytes it took at that moment.
            if (peer.BytesToRead == 0)
                Thread.Sleep(1);
            else
                read += peer.Read(bytes, read, count - read);
        }
        return bytes;
    }

    /// <summary>
    /// The body followed by its Modbus CRC, low byte first.
    /// </summary>
    public static byte[] WithCrc(params byte[] body)
    {
        byte[] frame = new byte[body.Length + 2];
        body.CopyTo(frame, 0);
        byte[] crc = new byte[2];
        new Modbus.modbus().GetCRC(frame, ref crc);
        frame[^2] = crc[0];
        frame[^1] = crc[1];
        return frame;
    }

    public void Dispose()
    {
        stopping = true;
        thread.Join();
        peer.Dispose();
        socat.Kill();
        socat.Dispose();
        Directory.Delete(dir, true);
    }
}
