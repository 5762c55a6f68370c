using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace BrasaVia.Tests;

/// <summary>
/// The detector's stand-in (stubs/device) on its own socat pseudo-terminal pair, seeded with a
/// register file written here. Port is the end the program opens.
/// </summary>
internal sealed class DeviceStandIn : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("brasavia").FullName;
    private readonly Process socat;
    private readonly Process device;
    public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();

    public string Port => Path.Combine(dir, "app");

    /// <summary>
    /// A detector at address 1 (9600) with CH4 (%НКПР, one decimal), O2 (%об.д, one decimal), H2S
    /// (ppm, mg/m3 shown with two decimals) and an empty fourth slot; the overrides replace or add
    /// registers.
    /// </summary>
    public DeviceStandIn(IDictionary<int, int>? holding = null, IDictionary<int, int>? input = null)
    {
        Dictionary<int, int> h = new Dictionary<int, int>
        {
            [0x0003] = 0x0103,
            [0x2015] = 0x0103, [0x2020] = 'C' | 'H' << 8, [0x2021] = '4',
            [0x2115] = 0x0100, [0x2120] = 'O' | '2' << 8,
            [0x2215] = 0x0101, [0x2220] = 'H' | '2' << 8, [0x2221] = 'S', [0x2228] = 0x0900,
        };
        Dictionary<int, int> i = new Dictionary<int, int>();
        foreach (var pair in holding ?? new Dictionary<int, int>()) h[pair.Key] = pair.Value;
        foreach (var pair in input ?? new Dictionary<int, int>()) i[pair.Key] = pair.Value;
        string registers = Path.Combine(dir, "registers.json");
        File.WriteAllText(registers, JsonSerializer.Serialize(new
        {
            holding = h.ToDictionary(p => $"0x{p.Key:X4}", p => p.Value),
            input = i.ToDictionary(p => $"0x{p.Key:X4}", p => p.Value),
        }));

        socat = StartPtyPair(dir);

        device = new Process { StartInfo = new ProcessStartInfo("dotnet", $"\"{DeviceDll()}\" {dir}/dev {registers}")
            { UseShellExecute = false, RedirectStandardOutput = true } };
        using ManualResetEventSlim started = new ManualResetEventSlim();
        device.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            Log.Enqueue(e.Data);
            if (e.Data.StartsWith("detector stand-in on")) started.Set();
        };
        device.Start();
        device.BeginOutputReadLine();
        if (!started.Wait(TimeSpan.FromSeconds(20)))
            throw new InvalidOperationException("the stand-in did not start");
    }

    /// <summary>
    /// Starts socat with a pseudo-terminal pair linked as dir/dev and dir/app, once both links are there.
    /// </summary>
    internal static Process StartPtyPair(string dir)
    {
        Process socat = Process.Start(new ProcessStartInfo("socat",
            $"pty,raw,echo=0,link={dir}/dev pty,raw,echo=0,link={dir}/app") { UseShellExecute = false })!;
        for (int n = 0; n < 100 && !(File.Exists(Path.Combine(dir, "app")) && File.Exists(Path.Combine(dir, "dev"))); n++)
            Thread.Sleep(50);
        return socat;
    }

    private static string DeviceDll()
    {
        // The test runs from tests/BrasaVia.Tests/bin/<configuration>/net10.0; the stand-in is built
        // beside it into stubs/device/bin/<configuration>/net10.0.
        DirectoryInfo output = new DirectoryInfo(AppContext.BaseDirectory);
        string configuration = output.Parent!.Name;
        DirectoryInfo root = output;
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "device")))
            root = root.Parent!;
        return Path.Combine(root.FullName, "stubs", "device", "bin", configuration, "net10.0", "Device.dll");
    }

    /// <summary>
    /// The holding registers the program has written, in order, from the requests of functions 6
    /// and 16 in the stand-in's log; a write the program repeats at once (a retry) counts once.
    /// </summary>
    public List<(int Register, int Value)> Writes()
    {
        List<(int Register, int Value)> writes = new List<(int, int)>();
        void Add((int, int) write)
        {
            if (writes.Count == 0 || writes[^1] != write)
                writes.Add(write);
        }
        foreach (string line in Log)
        {
            string[] parts = line.Split(' ');
            if (parts.Length < 4 || parts[1] != "RX" || parts.Any(p => p.StartsWith("(")))
                continue;
            byte[] f = parts.Skip(2).Select(p => Convert.ToByte(p, 16)).ToArray();
            int start = f[2] << 8 | f[3];
            if (f[1] == 6)
                Add((start, f[4] << 8 | f[5]));
            else if (f[1] == 16)
                for (int k = 0; k < (f[4] << 8 | f[5]); k++)
                    Add((start + k, f[7 + 2 * k] << 8 | f[8 + 2 * k]));
        }
        return writes;
    }

    /// <summary>
    /// The last value written to each holding register.
    /// </summary>
    public Dictionary<int, int> Written()
    {
        Dictionary<int, int> written = new Dictionary<int, int>();
        foreach ((int register, int value) in Writes())
            written[register] = value;
        return written;
    }

    public void Dispose()
    {
        foreach (Process process in new[] { device, socat })
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
        Directory.Delete(dir, true);
    }
}
