using System.Diagnostics;

namespace TalkCaster;

/// <summary>
/// FFmpeg filling the gap for the two formats .NET has no encoder for: Opus, and the ADTS AAC that
/// AAC+ streams. PCM in on stdin, encoded bytes out on stdout.
///
/// The executable is the fully qualified path chosen in the encoder settings.
/// </summary>
internal sealed class ExternalEncoder : IDisposable
{
    private readonly Process _process;
    public Stream Input => _process.StandardInput.BaseStream;
    public Task Output { get; }

    public ExternalEncoder(BroadcastSettings settings, Stream destination, CancellationToken token)
    {
        // A bare name would be searched for in the working directory and PATH; only the exact file
        // chosen in settings is run.
        if (!Path.IsPathFullyQualified(settings.FfmpegPath) || !File.Exists(settings.FfmpegPath))
            throw new InvalidOperationException("Choose an FFmpeg executable in the encoder settings.");

        var start = new ProcessStartInfo(settings.FfmpegPath)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        var opus = settings.Codec == AudioCodec.Opus;
        // Input is raw 16-bit little-endian PCM at 44100 Hz. Opus output is resampled to 48000
        // because Opus does not run at 44100. Flushing each packet keeps stdout live rather than
        // buffered.
        foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-f", "s16le", "-ar", "44100", "-ac",
            settings.Mono ? "1" : "2", "-i", "pipe:0", "-c:a", opus ? "libopus" : "aac",
            "-ar", opus ? "48000" : "44100", "-b:a", $"{settings.Bitrate}k", "-flush_packets", "1",
            "-f", opus ? "ogg" : "adts", "pipe:1" })
            start.ArgumentList.Add(a);
        _process = Process.Start(start) ?? throw new InvalidOperationException("FFmpeg could not start.");

        // drained continuously: an unread stderr fills, FFmpeg blocks writing to it, and the encoded output stops
        // Both pipes are read on threads of their own: a pipe read blocks its thread, and two encoders' reads on
        // the thread pool starved the program's other work (titles, listener counts) for seconds.
        var errors = Task.Factory.StartNew(_process.StandardError.ReadToEnd, TaskCreationOptions.LongRunning);
        Output = CopyOutput();

        // This task always ends faulted: on a live stream, even a clean FFmpeg exit means encoding
        // stopped. It reports stderr when there is any.
        async Task CopyOutput()
        {
            await Task.Factory.StartNew(() => _process.StandardOutput.BaseStream.CopyTo(destination), TaskCreationOptions.LongRunning);
            await _process.WaitForExitAsync(token);
            var message = (await errors).Trim();
            throw new InvalidOperationException(message.Length == 0 ? "FFmpeg stopped encoding." : message);
        }
    }

    public void Dispose()
    {
        // HasExited and Kill throw if the process has already gone, which can race with this
        // check.
        try { if (!_process.HasExited) _process.Kill(); } catch (InvalidOperationException) { }
        // Reading the exception marks the fault observed, so a killed encoder's failure does not
        // surface as an unobserved task exception.
        Output.ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
        _process.Dispose();
    }
}
