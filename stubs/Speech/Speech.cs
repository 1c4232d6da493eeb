// Stand-in for the Azure Speech SDK (Microsoft.CognitiveServices.Speech), which no package served
// here provides. It holds only what src/ calls, and it recognises nothing: once started, a
// recogniser reports that no speech service is here, so talk mode takes its own reconnect and
// dictation path.
namespace Microsoft.CognitiveServices.Speech
{
    using Microsoft.CognitiveServices.Speech.Audio;

    public enum PropertyId { Speech_SegmentationSilenceTimeoutMs, SpeechServiceConnection_LanguageIdMode }

    public enum CancellationReason { Error }

    public class SpeechConfig
    {
        readonly Dictionary<PropertyId, string> properties = new();

        public static SpeechConfig FromAuthorizationToken(string token, string region) => new();

        public void SetProperty(PropertyId id, string value) => properties[id] = value;
    }

    public class AutoDetectSourceLanguageConfig
    {
        public static AutoDetectSourceLanguageConfig FromLanguages(string[] languages) => new();
    }

    public class SpeechRecognitionResult
    {
        public string Text { get; init; } = "";
    }

    public class SessionEventArgs : EventArgs { }

    public class SpeechRecognitionEventArgs : EventArgs
    {
        public SpeechRecognitionResult Result { get; init; } = new();
    }

    public class SpeechRecognitionCanceledEventArgs : SpeechRecognitionEventArgs
    {
        public CancellationReason Reason { get; init; }
        public string ErrorDetails { get; init; } = "";
    }

    public class SpeechRecognizer : IDisposable
    {
        public event EventHandler<SpeechRecognitionEventArgs>? Recognizing;
        public event EventHandler<SpeechRecognitionEventArgs>? Recognized;
        public event EventHandler<SpeechRecognitionCanceledEventArgs>? Canceled;
        public event EventHandler<SessionEventArgs>? SessionStarted;
        public event EventHandler<SessionEventArgs>? SessionStopped;
        internal readonly List<string> Phrases = new();
        bool running;

        public SpeechRecognizer(SpeechConfig config, AutoDetectSourceLanguageConfig languages, AudioConfig audio) { }
        public SpeechRecognizer(SpeechConfig config, string language, AudioConfig audio) { }

        public Task StartContinuousRecognitionAsync()
        {
            running = true;
            SessionStarted?.Invoke(this, new SessionEventArgs());
            Canceled?.Invoke(this, new SpeechRecognitionCanceledEventArgs
            {
                Reason = CancellationReason.Error,
                ErrorDetails = "No speech service is here (stand-in Speech SDK).",
            });
            return Task.CompletedTask;
        }

        public Task StopContinuousRecognitionAsync()
        {
            if (running) SessionStopped?.Invoke(this, new SessionEventArgs());
            running = false;
            return Task.CompletedTask;
        }

        public void Dispose() => running = false;
    }

    public class PhraseListGrammar
    {
        readonly SpeechRecognizer recognizer;
        PhraseListGrammar(SpeechRecognizer r) { recognizer = r; }
        public static PhraseListGrammar FromRecognizer(SpeechRecognizer r) => new(r);
        public void AddPhrase(string phrase) => recognizer.Phrases.Add(phrase);
    }

    /// <summary>Named by the window in a using alias only.</summary>
    public class SpeechSynthesizer { }
}

namespace Microsoft.CognitiveServices.Speech.Audio
{
    public class AudioStreamFormat
    {
        public static AudioStreamFormat GetWaveFormatPCM(uint samplesPerSecond, byte bitsPerSample, byte channels) => new();
    }

    public class AudioInputStream
    {
        public static PushAudioInputStream CreatePushStream(AudioStreamFormat format) => new();
    }

    /// <summary>Holds what is written until it is closed; nothing reads it here.</summary>
    public class PushAudioInputStream : AudioInputStream
    {
        readonly MemoryStream buffer = new();
        bool closed;
        internal PushAudioInputStream() { }

        public void Write(byte[] data) => Write(data, 0, data.Length);
        public void Write(byte[] data, int offset, int count) { lock (buffer) if (!closed) buffer.Write(data, offset, count); }
        public void Close() { lock (buffer) { closed = true; buffer.SetLength(0); } }
    }

    public class AudioConfig
    {
        public static AudioConfig FromStreamInput(AudioInputStream stream) => new();
    }
}
