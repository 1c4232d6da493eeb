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
        public static SpeechConfig FromAuthorizationToken(string token, string region) => new();

        /// <summary>
        /// Ignores the property, unlike the Speech SDK, which stores it on the config and applies
        /// it to recognisers built from it.
        /// </summary>
        public void SetProperty(PropertyId id, string value) { }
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
        bool running;

        public SpeechRecognizer(SpeechConfig config, AutoDetectSourceLanguageConfig languages, AudioConfig audio) { }
        public SpeechRecognizer(SpeechConfig config, string language, AudioConfig audio) { }

        /// <summary>
        /// Raises SessionStarted and then an Error cancellation synchronously, before the task is
        /// returned, and never Recognizing or Recognized; the Speech SDK instead connects to the
        /// service and raises its events later from its own threads.
        /// </summary>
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
        public static PhraseListGrammar FromRecognizer(SpeechRecognizer r) => new();
        public void AddPhrase(string phrase) { }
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

    /// <summary>Takes the audio written to it; with no service here, nothing reads it.</summary>
    public class PushAudioInputStream : AudioInputStream
    {
        public void Write(byte[] data) { }
        public void Write(byte[] data, int offset, int count) { }
        public void Close() { }
    }

    public class AudioConfig
    {
        public static AudioConfig FromStreamInput(AudioInputStream stream) => new();
    }
}
