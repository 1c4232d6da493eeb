using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;
using Microsoft.Win32;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Composition;
using WinRT;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml.Documents;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.System;
using Windows.Storage.Streams;
using Windows.Media.SpeechSynthesis;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using NAudio.Wave;
using Windows.Security.Credentials.UI;
using Windows.Media;
using System.Diagnostics;

namespace GarleTec;

/// <summary>
/// DorlaLor on the desktop, streaming like the web app: the page opens an
/// SSE stream and shows each tool call as it starts, with its result.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>Talking: a big round Tut avatar with a pulsing ring while you talk.</summary>
    private void TalkState(string s)
    {
        var blue = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x2A, 0xA3, 0xE0));
        var gold = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xB8, 0x90, 0x2E));
        var speaking = s == "speaking";
        phase = s;
        Ring1.Fill = Ring2.Fill = speaking ? gold : blue;
        Orb.BorderThickness = new Thickness(speaking ? 4 : 0);
        Orb.BorderBrush = gold;

        TalkLabel.Text = s == "listening" ? (muted ? "MUTED" : "LISTENING")
            : s == "thinking" ? "LOOKING IT UP" : "TUT IS SPEAKING";
        TalkLabel.Foreground = speaking ? gold : s == "thinking" ? Muted : blue;
        TalkHint.Text = s == "listening"
             ? "Your words appear as you speak · a short pause sends it"
             : s == "thinking" ? "Tut is asking your systems…"
             : "Just start talking: Tut stops and listens";
        foreach (UIElement child in TalkBars.Children)
            if (child is Microsoft.UI.Xaml.Shapes.Rectangle r)
                r.Fill = speaking ? blue : Primary;

        if (speaking) { speakAnim ??= MakeSpeakAnim(); speakAnim.Start(); }
        else speakAnim?.Stop();

        if (s == "thinking" && talking) StartThinking(); else StopThinking();
        // The spoken acknowledgement is re-armed each time thinking ends.
        if (s != "thinking") acked = false;
        // Levels are cleared on thinking so the bars go flat while Tut looks things up.
        if (s == "thinking") { Array.Clear(levels); Draw(); }
    }

    private DispatcherTimer MakeSpeakAnim()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(70) };
        var rnd = new Random();
        t.Tick += (_, _) =>
        {
            animT += 0.35;
            // The level stays between 0.25 and 0.70. |sin| repeats every pi, which is about 9
            // ticks or 630 ms at 0.35 per 70 ms tick.
            Level(0.25 + 0.45 * Math.Abs(Math.Sin(animT)) * (0.6 + 0.4 * rnd.NextDouble()));
        };
        return t;
    }

    /// <summary>Two glowing rings pulsing outward - the app's logo, moving while you talk.</summary>
    private void StartRings()
    {
        if (rings == null)
        {
            rings = new Microsoft.UI.Xaml.Media.Animation.Storyboard { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true };
            // Ring2 starts 0.6 s late, half of the 1.2 s pulse, so the two rings alternate.
            foreach (var (ring, delay) in new[] { (Ring1, 0.0), (Ring2, 0.6) })
            {
                ring.RenderTransform = new ScaleTransform();
                ring.RenderTransformOrigin = new Point(0.5, 0.5);
                foreach (var (path, from, to) in new[] { ("(UIElement.RenderTransform).(ScaleTransform.ScaleX)", 1.0, 1.18),
                                                         ("(UIElement.RenderTransform).(ScaleTransform.ScaleY)", 1.0, 1.18),
                                                         ("Opacity", 0.55, 0.15) })
                {
                    var a = new DoubleAnimation { From = from, To = to, Duration = new Duration(TimeSpan.FromSeconds(1.2)),
                        BeginTime = TimeSpan.FromSeconds(delay) };
                    Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(a, ring);
                    Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(a, path);
                    rings.Children.Add(a);
                }
            }
        }
        // One bar is added per levels entry, and only the first time, so repeated calls don't add
        // more.
        if (TalkBars.Children.Count == 0)
            for (int i = 0; i < levels.Length; i++)
                TalkBars.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle { Width = 6, Height = 6, RadiusX = 3, RadiusY = 3,
                    Fill = Primary, VerticalAlignment = VerticalAlignment.Center });
        rings.Begin();
    }

    private void MuteClick()
    {
        muted = !muted;
        MuteIcon.Glyph = muted ? "\uF781" : "\uE720";
        // Only the listening label flips. Other states keep their own text.
        if (TalkLabel.Text is "LISTENING" or "MUTED")
            TalkLabel.Text = muted ? "MUTED" : "LISTENING";
    }

    private void OnSay(string text)
    {
        if (!speakNow || interrupted || string.IsNullOrWhiteSpace(text)) return;
        // The stream sends some answers twice (in its answer event and its own
        // end pass): word for word the same again, which we'd read aloud
        // twice. Only the same words, so a new, different line still plays.
        var key = string.Join(" ", Words(text));
        // Both spoken and still-queued lines are compared, so a repeat that arrives while the
        // first copy is waiting is also skipped.
        if (spokenThis.Concat(sayQ.Select(x => x.text)).Any(x => string.Join(" ", Words(x)) == key))
        { App.Trace("say: skipped repeat: " + text); return; }
        App.Trace("say: " + text);
        // The end of an answer restates it, since the model can't see which
        // bits were already read aloud: four notes are the most.
        if (++sayCount > 4)
        {
            // ...though that stops the very last read too when the model already
            // repeats the whole answer: "The full answer is on your screen." is
            // the *best* final line there, so keep it once.
            if (!restNoted && !spokenThis.Concat(sayQ.Select(x => x.text)).Concat(new[] { text })
                .Any(x => x.Contains("screen", StringComparison.OrdinalIgnoreCase)))
            { restNoted = true; sayQ.Enqueue(("The full answer is on your screen.", Fetch("The full answer is on your screen."))); if (pump == null || pump.IsCompleted) pump = Pump(); }
            return;
        }
        sayAny = true;
        // The fetch starts at enqueue, so audio downloads while earlier lines play. Pump awaits
        // the fetches in queue order, so lines are always spoken in the order they arrived.
        sayQ.Enqueue((text, Fetch(text)));
        // Only one pump runs at a time. A new one starts only when none exists or the last one has
        // finished.
        if (pump == null || pump.IsCompleted) pump = Pump();
    }

    private async Task<byte[]?> Fetch(string text)
    {
        // Markdown marks are stripped so they aren't read out.
        var plain = System.Text.RegularExpressions.Regex.Replace(text, "[*_#`>|\\[\\]]", "");
        // A failed fetch yields null, and Pump skips that line without stopping the queue.
        try { return await api.SpeechAudio(await auth.Token(), plain, MyVoice(), MyLang()); }
        catch (Exception e) { App.Trace("tts " + e.Message); return null; }
    }

    private async Task Pump()
    {
        // interrupted and speakNow are checked before every line, so a barge-in stops the rest of
        // the queue.
        while (sayQ.Count > 0 && !interrupted && speakNow)
        {
            var (text, t) = sayQ.Dequeue();
            var mp3 = await t;
            if (mp3 != null && !interrupted)
            {
                spokeAny = true;
                spokenThis.Add(text);
                if (talking)
                {
                    TalkState("speaking");
                    SetTalk(text);
                    spokenRecent.Add(text);
                    // Only the 12 newest lines are kept, and the oldest is dropped first.
                    if (spokenRecent.Count > 12) spokenRecent.RemoveAt(0);
                }
                await PlayMp3(mp3);
                speakEnd = DateTime.Now;
            }
        }
        // Still talking with nothing left queued: back to looking it up.
        if (talking && !interrupted && phase == "speaking") TalkState("thinking");
    }

    /// <summary>Plays a stream to the end and returns. If it runs over two minutes without saying it has finished, it is stopped and we move on.</summary>
    private async System.Threading.Tasks.Task Play(Windows.Storage.Streams.IRandomAccessStream stream, string type, byte[]? echoMp3 = null)
    {
        // One at a time: typed questions, your own dictation and scripted notes
        // all play on the same player, and letting them overlap garbles the
        // end of one another and then strands the talk state behind a stuck wait.
        var gen = stopGen;
        await playLock.WaitAsync();
        try
        {
            // gen is read before waiting on the lock. If a stop bumps stopGen while this call is
            // waiting, the stream is dropped instead of playing after the stop.
            if (gen != stopGen) { App.Trace("play: skipped (stopped while waiting)"); return; }
            // Tut's own voice is what the mic's echo cancellation has to remove,
            // so it is handed to the send-side reference too.
            if (echoMp3 != null) CommMic.Echo(echoMp3);
            await PlayOne(stream, type);
        }
        finally { if (echoMp3 != null) CommMic.EchoStop(); playLock.Release(); }
    }

    private async Task PlayOne(Windows.Storage.Streams.IRandomAccessStream stream, string type)
    {
        if (player == null)
        {
            player = new MediaPlayer { AudioCategory = MediaPlayerAudioCategory.Communications };
            player.MediaEnded += (_, _) => played?.TrySetResult(true);
            player.MediaFailed += (_, _) => played?.TrySetResult(false);
        }
        // A fresh source is made for each play. The player's handlers are wired only once and
        // complete whatever played holds at the time, so this must be set before Play starts.
        played = new TaskCompletionSource<bool>();
        player.Source = MediaSource.CreateFromStream(stream, type);
        player.Play();
        // While Tut speaks you can just start talking: watch the mic level and
        // quiet the voice the moment you do. No barge-in watcher in a live session.
        if (talking && !liveSession) StartWatch();
        // A read that doesn't say it has finished would otherwise leave the queue silent
        // for the rest of the question, so after two minutes it is stopped and we move on.
        var done = played;
        // The wait holds this call's own completion source in done, because the next PlayOne
        // replaces played. After 120 s the player is paused and the method returns, so the play
        // lock is never held for longer than that.
        if (await Task.WhenAny(done.Task, Task.Delay(120_000)) != done.Task)
        { App.Trace("play: no end after 120 s - stopped"); try { player.Pause(); } catch { } }
        StopWatch();
    }

    private void StartWatch()
    {
        if (watch != null) return;
        loud = 0;
        try
        {
            watch = new WaveInEvent { WaveFormat = new WaveFormat(16000, 16, 1), BufferMilliseconds = 50 };
            watch.DataAvailable += (_, e) =>
            {
                if (muted) return;
                double sum = 0; int n = e.BytesRecorded / 2;
                // The buffer holds 16-bit mono samples, so n counts samples. Each one is scaled to
                // -1..1 before the RMS is taken.
                for (int i = 0; i < n; i++) { double v = BitConverter.ToInt16(e.Buffer, i * 2) / 32768.0; sum += v * v; }
                // The RMS is multiplied by 6 and capped at 1. An RMS of 0.1 gives 0.6, which is
                // above the 0.45 bar.
                var lvl = n > 0 ? Math.Min(1, Math.Sqrt(sum / n) * 6) : 0;
                loud = lvl > 0.45 ? loud + 1 : 0;
                // It takes four loud buffers in a row, about 200 ms at 50 ms each, before the
                // voice is cut. Any quiet buffer resets the count to zero.
                if (loud < 4) return;
                // DataAvailable runs off the UI thread. The state is checked again on the
                // dispatcher because the talk may have ended or been interrupted in the meantime.
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (!talking || interrupted) return;
                    App.Trace("barge-in");
                    interrupted = true;
                    StopSpeaking();
                    try { cts?.Cancel(); } catch { }
                });
            };
            watch.StartRecording();
        }
        catch (Exception ex) { App.Trace("watch " + ex.Message); watch = null; }
    }

    private void StopWatch()
    {
        // The field is cleared before stopping so that a later StartWatch opens a new device
        // rather than returning early.
        var w = watch; watch = null;
        if (w != null) { try { w.StopRecording(); } catch { } w.Dispose(); }
    }

    private void RenderFiles()
    {
        FileChips.Children.Clear();
        FileChips.Visibility = files.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        FileScroll.Visibility = FileChips.Visibility;
        // The loop runs over a copy, and each remove button rebuilds the chips from the current
        // list.
        foreach (var f in files.ToList())
        {
            var chip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            chip.Children.Add(new FontIcon { Glyph = f.mediaType == "application/pdf" ? "\uE8A5" : "\uEB9F", FontSize = 14, Foreground = Link });
            chip.Children.Add(new TextBlock { Text = f.name.Length > 28 ? f.name.Substring(0, 28) + "…" : f.name, FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center });
            var remove = new Button { Content = new FontIcon { Glyph = "\uE711", FontSize = 10 }, Padding = new Thickness(4),
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0) };
            remove.Click += (_, _) => { files.Remove(f); RenderFiles(); };
            chip.Children.Add(remove);
            FileChips.Children.Add(new Border { Child = chip, Background = Mist, CornerRadius = new CornerRadius(14),
                Padding = new Thickness(10, 2, 2, 2) });
        }
    }

    /// <summary>Says what the microphone problem actually is, and how to fix it: it's almost always a Windows setting, not something in this app.</summary>
    private static string MicHint(Exception e)
    {
        if (e is UnauthorizedAccessException || e.HResult == unchecked((int)0x80070005)
            || e.Message.Contains("SPXERR_MIC") || e.Message.Contains("0x8007"))
            return "Windows blocked it. Settings → Privacy & security → Microphone → turn on \"Let desktop apps access your microphone\".";
        return e.Message;
    }

    private static byte[] Wav(byte[] pcm)
    {
        var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // This is a 44-byte RIFF header, so the RIFF size is 36 plus the data length. The pcm must
        // be 16 kHz, mono, 16-bit, and 32000 bytes make one second.
        w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + pcm.Length);
        w.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        w.Write(System.Text.Encoding.ASCII.GetBytes("fmt ")); w.Write(16);
        // Byte rate 32000 is 16000 samples times 2 bytes. Block align 2 is one 16-bit mono sample.
        w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
        w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(pcm.Length);
        // The writer must be flushed before ToArray, or the tail of the data could be missing.
        w.Write(pcm); w.Flush();
        return ms.ToArray();
    }

    private void SetupSettings()
    {
        // Clearing and filling the boxes fires SelectionChanged, so settingUp keeps SavePrefs from
        // saving half-filled values.
        settingUp = true;
        VoiceBox.Items.Clear();
        foreach (var v in new[] { "Company default", "Male", "Female" }) VoiceBox.Items.Add(v);
        VoiceBox.SelectedIndex = prefs.voice == "male" ? 1 : prefs.voice == "female" ? 2 : 0;

        // The language choices: the company's own set, or any of the common ones
        // people run DorlaLor in.
        var def = me?.app.speech.language is { Length: > 0 } l ? l : "en-US";
        settingLangs = (me?.app.speech.languages ?? new List<string>()).Concat(CommonLangs)
            .Where(x => x != def).Distinct().ToList();
        LangBox.Items.Clear();
        LangBox.Items.Add("Company default (" + LangName(def) + ")");
        foreach (var c in settingLangs) LangBox.Items.Add(LangName(c));
        var ix = settingLangs.IndexOf(prefs.language);
        // A saved language missing from the list falls back to the company default.
        LangBox.SelectedIndex = prefs.language.Length > 0 && ix >= 0 ? ix + 1 : 0;
        ReadAloud.IsOn = prefs.readAloud;
        SoundsToggle.IsOn = prefs.sounds;

        ThemeBox.Items.Clear();
        foreach (var t in new[] { "Same as Windows", "Light", "Dark" }) ThemeBox.Items.Add(t);
        ThemeBox.SelectedIndex = prefs.theme == "light" ? 1 : prefs.theme == "dark" ? 2 : 0;

        settingUp = false;
        // The method can run again to refresh values, but the handlers are attached only once.
        if (settingsWired) return;
        settingsWired = true;
        VoiceBox.SelectionChanged += (_, _) => SavePrefs();
        LangBox.SelectionChanged += (_, _) => SavePrefs();
        ReadAloud.Toggled += (_, _) => SavePrefs();
        SoundsToggle.Toggled += (_, _) => SavePrefs();
        ThemeBox.SelectionChanged += (_, _) => { SavePrefs(); ApplyTheme(); };
    }

    private void SavePrefs()
    {
        if (settingUp) return;
        prefs.voice = VoiceBox.SelectedIndex switch { 1 => "male", 2 => "female", _ => "" };
        // Index 0, or an index beyond the list, saves an empty language, meaning the company
        // default.
        prefs.language = LangBox.SelectedIndex > 0 && LangBox.SelectedIndex - 1 < settingLangs.Count
                       ? settingLangs[LangBox.SelectedIndex - 1] : "";
        prefs.readAloud = ReadAloud.IsOn;
        prefs.sounds = SoundsToggle.IsOn;
        prefs.theme = ThemeBox.SelectedIndex switch { 1 => "light", 2 => "dark", _ => "" };
        Store.SavePrefs(prefs);
    }

    private static string LangName(string code)
    {
        // An unknown code throws here, and the raw code is shown instead.
        try { return new System.Globalization.CultureInfo(code).DisplayName; }
        catch { return code; }
    }

    /// <summary>
    /// Reacts to one event from a chat stream. "step" upserts/removes a tool
    /// call in the transcript; "delta" streams answer text; "done"/"error" end it.
    /// </summary>
    private void OnLive(JsonNode o)
    {
        var type = o["type"]?.GetValue<string>();
        if (type == "step")
        {
            var step = JsonSerializer.Deserialize<Step>(o)!;
            // Say the specific thing we're after, not just that something is
            // happening.
            if (talking && phase == "thinking" && step.id.StartsWith("tut:")
                && step.text.StartsWith("Asking "))
                AckSoon(step.text["Asking ".Length..].TrimEnd('…', '.', ' '));
            var i = liveSteps.FindIndex(x => x.id == step.id);
            // Removing an id that isn't in the list does nothing.
            if (step.state == "removed") { if (i >= 0) liveSteps.RemoveAt(i); }
            else if (i >= 0) liveSteps[i] = step;
            else liveSteps.Add(step);
        }
        else if (type == "delta") liveText += o["text"]?.GetValue<string>();
        else if (type == "reset") liveText = ""; // a new turn: drop the previous answer's text
        else if (type == "say")
        {
            // What Tut says out loud now and then while it is looking things up.
            OnSay(o["text"]?.GetValue<string>() ?? "");
            // Say, say-reset and title return early because they don't change the transcript, so
            // no Render is needed.
            return;
        }
        else if (type == "say-reset")
        {
            // Drop whatever is still waiting to be spoken.
            App.Trace("say-reset (" + sayQ.Count + " waiting dropped)");
            // The queued fetches keep running, but their audio is never played.
            sayQ.Clear();
            return;
        }
        else if (type == "title") { SetTitle(cur, o["title"]?.GetValue<string>()); return; }
        Render();
    }
}
