// The helper protocol. DspChain starts the helper at DspChain.HelperPath and speaks to it over the
// helper's standard input and output, in binary as BinaryWriter writes it: little-endian numbers,
// strings with a length prefix, UTF-8.
//   Start:      int count, then count plug-in paths   -> for each: bool loaded, string name or what went wrong
//   Process:    byte 1, int n, n floats (44.1 kHz interleaved stereo)   -> int n, the n floats processed
//   Configure:  byte 2, string path   -> no answer; the helper opens that plug-in's own settings
// The helper ends when its standard input closes.
using System.Diagnostics;

namespace TalkCaster;

/// <summary>A Winamp DSP plug-in in the settings: its DLL, and whether it goes on the air.</summary>
public sealed class DspPlugin
{
    public string Path { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>The name to show: the DLL's file name.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);
}

/// <summary>
/// The enabled DSP plug-ins on the air. Winamp plug-ins load in a helper program beside TalkCaster,
/// which this class starts and feeds the on-air sound through.
/// </summary>
public sealed class DspChain : IDisposable
{
    /// <summary>How long Process waits for the helper; the device asks for 150 ms at a time.</summary>
    const int AnswerMs = 100;
    readonly Process _helper;
    readonly BinaryWriter _to;
    readonly BinaryReader _from;
    readonly AutoResetEvent _answered = new(false);
    byte[] _request = [], _reply = [];
    int _dead;

    public static string HelperPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DspHost.exe");

    /// <summary>The working plug-ins' names, joined.</summary>
    public string Names { get; }
    /// <summary>For each plug-in: whether it loaded, and its name or what went wrong.</summary>
    public List<(bool, string)> Status { get; } = new();
    public bool Dead => Volatile.Read(ref _dead) != 0;
    /// <summary>Fires once, on any thread, with the reason, when the helper exits or stops answering.</summary>
    public event Action<string>? Died;

    /// <summary>Starts the helper with the plug-ins and waits for it to load them.</summary>
    public DspChain(List<DspPlugin> enabled)
    {
        // Under Mono the helper is a .NET program that Mono runs.
        bool mono = Type.GetType("Mono.Runtime") != null;
        _helper = System.Diagnostics.Process.Start(new ProcessStartInfo(mono ? "mono" : HelperPath, mono ? "\"" + HelperPath + "\"" : "")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true,
        })!;
        _to = new BinaryWriter(_helper.StandardInput.BaseStream);
        _from = new BinaryReader(_helper.StandardOutput.BaseStream);
        _to.Write(enabled.Count);
        foreach (DspPlugin p in enabled) _to.Write(p.Path);
        _to.Flush();
        foreach (DspPlugin _ in enabled) Status.Add((_from.ReadBoolean(), _from.ReadString()));
        Names = string.Join(", ", Status.Where(s => s.Item1).Select(s => s.Item2));
        new Thread(Listen) { IsBackground = true, Name = "DSP helper" }.Start();
    }

    /// <summary>Takes the helper's answers as they come, until it exits.</summary>
    void Listen()
    {
        try
        {
            while (true)
            {
                int bytes = _from.ReadInt32() * 4;
                if (_reply.Length < bytes) _reply = new byte[bytes];
                for (int got = 0, n; got < bytes; got += n)
                    if ((n = _from.Read(_reply, got, bytes - got)) == 0) throw new EndOfStreamException();
                _answered.Set();
            }
        }
        catch (Exception) { }
        Die("The DSP plugins stopped working");
    }

    /// <summary>Sends the sound through the plug-ins, in place; false when nothing was processed.</summary>
    public bool Process(float[] buf, int offset, int count)
    {
        if (Dead) return false;
        lock (_to)
        {
            int bytes = count * 4;
            if (_request.Length < bytes) _request = new byte[bytes];
            Buffer.BlockCopy(buf, offset * 4, _request, 0, bytes);
            try
            {
                _to.Write((byte)1);
                _to.Write(count);
                _to.Write(_request, 0, bytes);
                _to.Flush();
            }
            catch (Exception) { }
            if (!_answered.WaitOne(AnswerMs)) Die("The DSP plugins stopped answering");
            if (Dead) return false;
            Buffer.BlockCopy(_reply, 0, buf, offset * 4, bytes);
            return true;
        }
    }

    /// <summary>Asks the helper to open the plug-in's own settings.</summary>
    public void Configure(DspPlugin plugin)
    {
        lock (_to)
        {
            try
            {
                _to.Write((byte)2);
                _to.Write(plugin.Path);
                _to.Flush();
            }
            catch (Exception) { }
        }
    }

    void Die(string why)
    {
        if (Interlocked.Exchange(ref _dead, 1) != 0) return;
        Stop();
        Died?.Invoke(why);
    }

    /// <summary>Ends the helper; a waiting Process gives false at once.</summary>
    void Stop()
    {
        _answered.Set();
        try { _helper.Kill(); }
        catch (Exception) { }
    }

    /// <summary>Puts the chain away without Died.</summary>
    public void Dispose()
    {
        Interlocked.Exchange(ref _dead, 1);
        Stop();
        _helper.Dispose();
    }
}
