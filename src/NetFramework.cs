using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace TalkCaster;

/// <summary>
/// The .NET 6+ members the program uses that .NET Framework 4.8 lacks and the Polyfill package does
/// not give, so the same code builds for net48.
/// </summary>
static class NetFramework
{
    extension(StringSplitOptions)
    {
        /// <summary>Trims each part; the splits below do the trimming, since net48's own refuse the flag.</summary>
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    extension(string s)
    {
        public string[] Split(string separator, StringSplitOptions options) => Trimmed(s.Split([separator], options & ~StringSplitOptions.TrimEntries), options);
        public string[] Split(char separator, StringSplitOptions options) => Trimmed(s.Split([separator], options & ~StringSplitOptions.TrimEntries), options);

        public string Replace(string oldValue, string newValue, StringComparison comparison)
        {
            var result = new System.Text.StringBuilder();
            int from = 0;
            for (int at; (at = s.IndexOf(oldValue, from, comparison)) >= 0; from = at + oldValue.Length)
                result.Append(s, from, at - from).Append(newValue);
            return result.Append(s, from, s.Length - from).ToString();
        }
    }

    static string[] Trimmed(string[] parts, StringSplitOptions options)
    {
        if ((options & StringSplitOptions.TrimEntries) == 0) return parts;
        parts = parts.Select(p => p.Trim()).ToArray();
        return (options & StringSplitOptions.RemoveEmptyEntries) == 0 ? parts : parts.Where(p => p.Length > 0).ToArray();
    }

    extension(Path)
    {
        /// <summary>A drive or UNC path on Windows, a path from the root elsewhere.</summary>
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '\\'
            ? path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/') || path.StartsWith(@"\\", StringComparison.Ordinal)
            : path.StartsWith("/", StringComparison.Ordinal);
    }

    extension(FolderBrowserDialog d)
    {
        /// <summary>net48's dialog has no title of its own; the description says what to choose.</summary>
        public bool UseDescriptionForTitle { get => true; set { } }
        public string InitialDirectory { get => d.SelectedPath; set => d.SelectedPath = value; }
    }

    extension(System.Diagnostics.ProcessStartInfo start)
    {
        /// <summary>
        /// Mono's shell open finds xdg-open but never runs it, so there the file, folder or web address
        /// goes to xdg-open (looked up on PATH) itself; elsewhere the start is unchanged.
        /// </summary>
        public System.Diagnostics.ProcessStartInfo ForMono() => Type.GetType("Mono.Runtime") is null ? start : new("xdg-open", "\"" + start.FileName + "\"");
    }

    extension(TcpListener listener)
    {
        public async Task<TcpClient> AcceptTcpClientAsync(CancellationToken token)
        {
            using (token.Register(listener.Stop)) 
            {
                try { return await listener.AcceptTcpClientAsync(); }
                catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
            }
        }
    }
}

/// <summary>Compares by reference, whatever Equals says.</summary>
sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
{
    public static ReferenceEqualityComparer Instance { get; } = new();
    public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
    public int GetHashCode(object? o) => RuntimeHelpers.GetHashCode(o!);
}

static class MathF
{
    public static float Abs(float x) => Math.Abs(x);
    public static float Exp(float x) => (float)Math.Exp(x);
}

/// <summary>What the .NET 6 Windows Forms SDK generates for the program's start.</summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
