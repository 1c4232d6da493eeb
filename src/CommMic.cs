using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace GarleTec;

/// <summary>
/// Talk mode's microphone, the caller's side of Windows' echo cancelling: it captures from the
/// default endpoint for communications, where Windows applies its communications processing, and
/// hands on 16 kHz, 16-bit mono PCM in 50 ms chunks with a level from 0 to 1. Data is raised on
/// the capture thread.
/// </summary>
public sealed class CommMic : IDisposable
{
    /// <summary>Set by the window: what talk mode is doing now.</summary>
    public static Func<string>? Phase;
    /// <summary>Set by the window: speaks a line, or null when not connected.</summary>
    public static Func<string, Task<byte[]?>>? Synth;
    /// <summary>Tut's own reply while it plays, the reference the echo cancelling removes.</summary>
    static byte[]? echo;

    public event Action<byte[], double>? Data;

    readonly MMDevice device;
    readonly WasapiRecorder recorder;
    // 16,000 samples a second of 2 bytes: 50 ms is 1,600 bytes.
    readonly byte[] chunk = new byte[1600];
    int filled;

    CommMic(MMDevice device)
    {
        this.device = device;
        // In shared mode the audio engine converts to the format asked for.
        recorder = new WasapiRecorderBuilder().WithDevice(device).WithCommunicationsMode()
            .WithFormat(new WaveFormat(16000, 16, 1)).WithBufferLength(50).Build();
        recorder.DataAvailable += (buffer, _, _, _) =>
        {
            // Packets need not be 50 ms each, so they are gathered into 50 ms chunks.
            while (buffer.Length > 0)
            {
                int n = Math.Min(buffer.Length, chunk.Length - filled);
                buffer[..n].CopyTo(chunk.AsSpan(filled));
                buffer = buffer[n..];
                filled += n;
                if (filled < chunk.Length) continue;
                filled = 0;
                var pcm = (byte[])chunk.Clone();
                Data?.Invoke(pcm, Level(pcm));
            }
        };
    }

    /// <summary>Throws when there is no microphone or access to it is refused.</summary>
    public static Task<CommMic> Start() => Task.Run(() =>
    {
        using var devices = new MMDeviceEnumerator();
        var mic = new CommMic(devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications));
        mic.recorder.StartRecording();
        return mic;
    });

    /// <summary>RMS of the 16-bit samples on a -1..1 scale, times 6 and capped at 1.</summary>
    static double Level(byte[] pcm)
    {
        double sum = 0; int n = pcm.Length / 2;
        for (int i = 0; i < n; i++) { double v = BitConverter.ToInt16(pcm, i * 2) / 32768.0; sum += v * v; }
        return n > 0 ? Math.Min(1, Math.Sqrt(sum / n) * 6) : 0;
    }

    public static void Echo(byte[] mp3) => echo = mp3;

    public static void EchoStop() => echo = null;

    public void Dispose()
    {
        try { recorder.StopRecording(); } catch { }
        recorder.Dispose();
        device.Dispose();
    }
}
