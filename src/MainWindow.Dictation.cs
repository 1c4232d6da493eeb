/*
 * Speech is turned into question text, and pictures and made documents are shown in the window.
 * Listen uses Windows dictation unless the admin set the speech provider to Azure; with Azure it
 * records the mic itself, publishes its completion source in heard so the ✓ click or key release
 * can finish it, then sends the recording to the server for text. It returns null on an error or
 * cancel, "" when nothing was said, and the text otherwise. ShowPicture and OpenDoc fill the image
 * and document panes.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.Storage;
using Windows.Media.SpeechRecognition;
using Windows.Media.SpeechSynthesis;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Foundation;
using Windows.UI;
using Windows.System;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using NAudio.Wave;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using WinRT.Interop;
using Windows.Storage.Streams;

namespace GarleTec
{
    /// The mic button and the Hold-to-talk key work like a walkie-talkie for the character:
    /// hold → listen → let go → speak.
    ///  - Azure speech is set up by the admin: your voice goes up over the normal sign-in and
    ///    comes back as text from the server.
    ///  - Otherwise: Windows dictation writes your words.
    public sealed partial class MainWindow
    {
        async Task<string?> Listen(bool untilDone = false)
        {
            // Anything other than "azure", including a missing me, takes the Windows path.
            if (me?.app.speech.provider != "azure")
            {
                // Older admin.json: Windows dictation, same as it always has.
                try
                {
                    VoiceMsg("Listening…", true);
                    using var r = new Windows.Media.SpeechRecognition.SpeechRecognizer();
                    await r.CompileConstraintsAsync();
                    var res = await r.RecognizeAsync();
                    VoiceMsg("");
                    return res.Text ?? "";
                }
                catch (Exception ex)
                {
                    App.Trace("dictation " + ex);
                    VoiceMsg("Windows speech isn't available: turn on Settings → Privacy & security → Speech → Online speech recognition, or ask your admin to set up Azure Speech.");
                    return null;
                }
            }
            // pcm collects every buffer the mic hands over and is locked because the DataAvailable
            // callback and this method both touch it.
            var pcm = new MemoryStream();
            var h = new TaskCompletionSource<string?>();
            // Storing h in heard lets other handlers end the recording; the callback below ends it
            // on silence or timeout.
            heard = h;
            // 16 kHz, 16-bit mono with 50 ms buffers gives 1600 bytes, or 800 samples, per
            // callback.
            var mic = new WaveInEvent { WaveFormat = new WaveFormat(16000, 16, 1), BufferMilliseconds = 50 };
            bool spoke = false;
            var lastLoud = DateTime.Now;
            var start = DateTime.Now;
            mic.DataAvailable += (_, a) =>
            {
                lock (pcm) pcm.Write(a.Buffer, 0, a.BytesRecorded);
                // walkie-talkie only: simple loudness check picks up soft speech; give talking ~1.6 s to finish
                if (!untilDone)
                {
                    // Sums squared 16-bit samples, two bytes each, for a root-mean-square
                    // loudness.
                    double sum = 0; for (int i = 0; i + 1 < a.BytesRecorded; i += 2) { double s = BitConverter.ToInt16(a.Buffer, i); sum += s * s; }
                    // The +1 keeps an empty buffer from dividing by zero; for 1600 bytes the
                    // divisor is 801.
                    double rms = Math.Sqrt(sum / (a.BytesRecorded / 2 + 1));
                    if (rms > 250) spoke = true;
                    if (spoke && rms > 250) lastLoud = DateTime.Now;
                    // After the first buffer above 250, 1.6 s with no loud buffer ends listening;
                    // a 30 s cap ends it even if nobody spoke.
                    if (spoke && (DateTime.Now - lastLoud).TotalMilliseconds > 1600) h.TrySetResult("");
                    if ((DateTime.Now - start).TotalSeconds > 30) h.TrySetResult("");
                }
            };
            Q.Text = "";
            Dictating(true);
            if (!talking) VoiceMsg("Listening… your words appear when you click ✓");
            // If the mic can't start, heard is cleared and dictation mode undone before returning
            // null, since nothing else will complete h.
            try { mic.StartRecording(); }
            catch (Exception ex)
            {
                App.Trace("mic start " + ex);
                heard = null;
                Dictating(false);
                VoiceMsg("Microphone not available: " + MicHint(ex));
                return null;
            }
            // The callback's automatic ends complete h with "" to mark a normal stop.
            var wav = await h.Task;
            // Stopping can throw; it is ignored, since the recorded bytes are already in pcm.
            try { mic.StopRecording(); } catch { }
            mic.Dispose();
            heard = null;
            Dictating(false);
            // A "\x02" result ends with null and no message, skipping speech to text.
            if (wav == "\x02") { VoiceMsg(""); return null; }
            byte[] p;
            lock (pcm) p = pcm.ToArray();
            // 16000 bytes is half a second of audio; shorter, or no loud buffer in walkie-talkie
            // mode, counts as silence and returns "".
            if (p.Length < 16000 || (!untilDone && !spoke)) { VoiceMsg(""); return ""; }   // nothing said, no error
            if (talking) SetTalk("…"); else VoiceMsg("Writing down your words…");
            try
            {
                // A fresh token is fetched for each upload, and Wav(p) is what api.SpeechText
                // receives.
                string tok = await auth.Token();
                string t = (await api.SpeechText(tok, Wav(p))).Trim();
                VoiceMsg("");
                return t;
            }
            catch (Exception ex)
            {
                App.Trace("stt " + ex);
                VoiceMsg("Speech to text failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// async void, so every failure is caught and only traced; the image then keeps its old
        /// source.
        /// </summary>
        async void ShowPicture(string b64, Image img)
        {
            try
            {
                var bytes = Convert.FromBase64String(b64);
                var ms = new InMemoryRandomAccessStream();
                using var dw = new DataWriter(ms);
                dw.WriteBytes(bytes);
                await dw.StoreAsync();
                // Detaching keeps ms open when the writer is disposed, and Seek(0) rewinds it so
                // the bitmap reads from the start.
                dw.DetachStream();
                ms.Seek(0);
                var bmp = new BitmapImage();
                await bmp.SetSourceAsync(ms);
                img.Source = bmp;
            }
            catch (Exception e) { App.Trace("picture " + e.Message); }
        }

        async void OpenDoc(MadeFile f)
        {
            if (api == null) return;
            docUrl = api.Base + f.url;
            DocName.Text = f.name;
            // A server preview wins; a PDF without one is viewed through its own url with
            // "&view=1", and other formats get no view.
            string? view = f.preview ?? (f.format == "pdf" ? f.url + "&view=1" : null);
            DocNote.Text = f.format == "pdf" ? "PDF" : view != null ? "Shown as a PDF copy · Download gives the real " + (f.format == "xlsx" ? "Excel" : "Word") + " file" : "No preview for this file · use Download";
            // In wide mode the pane is at least 780 wide, for example 780 when docWidth is 500.
            DocCol.Width = new GridLength(docWide ? Math.Max(780, docWidth) : docWidth);
            DocPane.Visibility = Visibility.Visible;
            DocPicHost.Visibility = Visibility.Collapsed;
            // With no view the web view is hidden and a message shown, but docUrl is still set for
            // Download.
            if (view == null) { DocWeb.Visibility = Visibility.Collapsed; DocMsg.Text = "This file can't be shown here. Use Download to open it."; DocMsg.Visibility = Visibility.Visible; return; }
            DocMsg.Visibility = Visibility.Collapsed; DocWeb.Visibility = Visibility.Visible;
            try
            {
                // The web view's core must be ready before Source is set.
                await DocWeb.EnsureCoreWebView2Async();
                DocWeb.Source = new Uri(api.Base + view);
            }
            catch (Exception e) { App.Trace("doc view " + e.Message); DocWeb.Visibility = Visibility.Collapsed; DocMsg.Text = "Couldn't show the file here (" + e.Message + "). Use Download."; DocMsg.Visibility = Visibility.Visible; }
        }
    }
}
