using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TalkCaster.Tests;

/// <summary>
/// The servers the server tests talk to, on 127.0.0.1, stopped again after the tests: the stand-in program
/// (stubs/Servers, built first) on free ports, Debian's icecast2 with stubs/Servers/icecast.xml on a free port, and
/// the SMTP script on port 25 (which needs root). TALKCASTER_WEB sends the program's fixed addresses to the stand-in.
/// </summary>
public sealed class Servers : IDisposable
{
    public const string IcecastPassword = "source-pass", ShoutcastPassword = "shout-pass", DriveUser = "dj@example.org", DrivePassword = "drive-pass";

    /// <summary>The stand-in's data folder, read again on every request, so each test writes what it needs.</summary>
    public string Data { get; } = Path.Combine(Path.GetTempPath(), "tc-servers-" + Guid.NewGuid().ToString("N"));
    /// <summary>One port for the whole run, so TALKCASTER_WEB is set before anything reads it.</summary>
    public static readonly int WebPort = FreePort();
    public int Web => WebPort;
    public int Shoutcast { get; } = FreePort();
    public int Icecast { get; } = FreePort();

    private readonly List<Process> _running = [];
    private readonly StringBuilder _output = new();

    /// <summary>Everything the servers printed so far; the SMTP server prints each mail it gets.</summary>
    public string Output { get { lock (_output) return _output.ToString(); } }

    public Servers()
    {
        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "Servers"))) root = Path.GetDirectoryName(root)!;
        string stubs = Path.Combine(root, "stubs", "Servers");
        Directory.CreateDirectory(Data);
        using (Process build = Start("dotnet", $"build \"{stubs}\" -nologo -v q"))
            if (!build.WaitForExit(300000) || build.ExitCode != 0) throw new InvalidOperationException("stubs/Servers did not build:\n" + Output);
        _running.Add(Start("dotnet", $"\"{Path.Combine(stubs, "bin", "Debug", "net10.0", "Servers.dll")}\" {Web} \"{Data}\" "
            + $"shoutcast={Shoutcast}:{ShoutcastPassword} opendrive={DriveUser}:{DrivePassword}"));
        string config = Path.Combine(Data, "icecast.xml");
        File.WriteAllText(config, File.ReadAllText(Path.Combine(stubs, "icecast.xml")).Replace("<port>8100</port>", $"<port>{Icecast}</port>"));
        _running.Add(Start("icecast2", $"-c \"{config}\""));
        _running.Add(Start("sh", $"\"{Path.Combine(stubs, "smtp.sh")}\""));
        Until(() => new[] { Web, Shoutcast + 1, Icecast, 25 }.All(Listening), "the servers to start");
    }

    private Process Start(string program, string arguments)
    {
        var p = new Process { StartInfo = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
        p.Start();
        // Each output is read on a thread of its own. Mono's BeginOutputReadLine blocks a thread-pool thread per
        // output for as long as the server runs: six for the class's tests, which starved the program's own pool
        // work (Mono adds a pool thread only every few seconds on a busy machine), so a title sent as an encoder
        // connected could time out.
        foreach (StreamReader output in new[] { p.StandardOutput, p.StandardError })
            new Thread(() => { for (string? line; (line = output.ReadLine()) != null;) lock (_output) _output.AppendLine(line); }) { IsBackground = true }.Start();
        return p;
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static bool Listening(int port)
    {
        try { using var c = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    /// <summary>Waits up to 30 seconds for the condition, then fails saying what never happened.</summary>
    public void Until(Func<bool> done, string what)
    {
        for (var waited = Stopwatch.StartNew(); !done(); Thread.Sleep(100))
            if (waited.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException("Waited in vain for " + what + ". The servers said:\n" + Output);
    }

    public void Dispose()
    {
        foreach (Process p in _running)
        {
            if (!p.HasExited) p.Kill();
            p.WaitForExit();
            p.Dispose();
        }
    }
}
