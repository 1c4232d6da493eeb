/*
 * Runs the window's voice input: one-shot dictation from the mic button, and a talk mode that
 * loops listening, asking and answering until stopped. Talk mode starts a pre-roll microphone and
 * fetches a live token in parallel. Audio captured before the session exists is held in preBuf,
 * and StartSession drains it when it takes over that mic. Without a token, or if the session fails
 * to start, the plain dictation loop takes over. One level history drives two bar meters: the
 * dictation bar and the talk pane.
 */
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
namespace GarleTec;

public sealed partial class MainWindow : Window
{
    void Dictating(bool on)
    {
        // While talk mode owns the window, dictation leaves the buttons alone and only resets the
        // meter on stop.
        if (talking) { if (!on) { Array.Clear(levels); Draw(); } return; }
        DictBar.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        Talk.Visibility = Mic.Visibility = Send.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        // Bars are built once, one per level slot, so Draw can pair Bars.Children with levels by
        // index.
        if (on && Bars.Children.Count == 0)
            for (var i = 0; i < levels.Length; i++)
                Bars.Children.Add(new Rectangle { Width = 3, Height = 3, RadiusX = 1.5, RadiusY = 1.5, Fill = Muted, VerticalAlignment = VerticalAlignment.Center });
        if (!on) { Array.Clear(levels); Draw(); }
    }
    /// <summary>
    /// Shifts the history left and appends v, so the meter scrolls: levels [a,b,c] with Level(d)
    /// becomes [b,c,d].
    /// </summary>
    void Level(double v) { Array.Copy(levels, 1, levels, 0, levels.Length - 1); levels[^1] = v; Draw(); }
    /// <summary>
    /// Maps each 0..1 level to 3..24 px in the dictation bar and 6..56 px in the talk pane; each
    /// loop stops at the shorter of children and levels.
    /// </summary>
    void Draw()
    {
        for (var i = 0; i < Bars.Children.Count && i < levels.Length; i++)
            if (Bars.Children[i] is Rectangle r) r.Height = 3 + levels[i] * 21;
        for (var i = 0; i < TalkBars.Children.Count && i < levels.Length; i++)
            if (TalkBars.Children[i] is Rectangle r) r.Height = 6 + levels[i] * 50;
    }

    async Task MicClick()
    {
        StopSpeaking();   // interrupt a reply still speaking
        if (talking) { await TalkClick(); return; }   // the mic becomes stop while talking
        if (busy || api == null || auth == null) return;
        var said = await Listen(true);
        // Listen gives null on cancel and an empty string on silence; only silence shows a hint.
        if (said == null) { Q.Text = ""; return; }   // cancelled
        if (said.Length == 0) { VoiceMsg("I didn't hear anything. Click the mic and speak."); return; }
        Q.Text = said;
        await AskAsync(true);
    }

    async Task TalkClick()
    {
        if (talking) { EndTalk(); return; }
        if (busy || api == null || auth == null) return;
        if (me?.app.speech.provider != "azure")
        { VoiceMsg("Talk mode needs Azure Speech (your admin: Admin → Settings → Voice). The mic button still works."); return; }

        // Per-session flags are reset before anything can raise a final or a barge-in.
        talking = true; endAfter = false; muted = false; MuteIcon.Glyph = "\uE720";
        Warm();
        TalkTitle.Text = cur.view.Count == 0 ? "New chat" : cur.title;
        TalkPane.Visibility = Visibility.Visible;
        StartRings();
        TalkState("listening");
        SetTalk("");
        TalkCard.Visibility = Visibility.Collapsed;
        // Mic and speech-service connect at once, in parallel; words said meanwhile are held
        lock (preBuf) preBuf.Clear();
        // The pre-roll capture starts before awaiting Live, so capture overlaps the token fetch.
        preTask = StartPre();
        var tok = await Live();
        // The fallback records through Listen, so the pre-roll mic is released first.
        if (tok != null) { await TalkLive(tok); } else { await DropPre(); await TalkLoopFallback(); }
        // Does nothing once StartSession or the earlier DropPre has taken preTask.
        await DropPre();
        EndTalk();
    }

    // Words during the connecting gap, drained at session start
    readonly List<byte[]> preBuf = new();
    void PreBuffer(byte[] pcm, double level)
    {
        // Locked because Data arrives off the UI thread while StartSession drains the list under
        // the same lock.
        lock (preBuf) if (preBuf.Count < 400) preBuf.Add(pcm);   // ~20 s, then stop
        DispatcherQueue.TryEnqueue(() => { if (phase == "listening") Level(level); });
    }
    async Task<CommMic?> StartPre()
    {
        try
        {
            var m = await CommMic.Start();
            m.Data += PreBuffer;
            return m;
        }
        catch (Exception ex) { App.Trace("pre-roll mic " + ex.Message); return null; }
    }
    async Task DropPre()
    {
        var t = preTask; preTask = null;
        if (t == null) return;
        var m = await t;
        if (m == null) return;
        m.Data -= PreBuffer;
        // A mic that StartSession adopted as tComm stays open for the session; any other is
        // disposed here.
        if (!ReferenceEquals(m, tComm)) m.Dispose();
    }

    async Task TalkLive(LiveToken t)
    {
        liveSession = true; restarts = 0; liveBroke = false;
        if (!await StartSession(t)) { liveSession = false; await TalkLoopFallback(); return; }
        while (talking)
        {
            if (nextQ == null)
            {
                // A fresh completion source for each wait; OnFinal, ReconnectLive and EndTalk
                // complete it.
                qReady = new TaskCompletionSource<bool>();
                if (phase != "listening") TalkState("listening");
                // No speech for 5 seconds after an interrupted question: bring that question back
                while (talking && !qReady.Task.IsCompleted)
                {
                    var idleSince = DateTime.Now;
                    await Task.WhenAny(qReady.Task, Task.Delay(5000));
                    // The 4.9 s check tells a full idle delay from an early wake, and an empty Q
                    // means nothing new was typed.
                    if (!qReady.Task.IsCompleted && cancelledQ != null && (DateTime.Now - idleSince).TotalSeconds >= 4.9 && Q.Text.Length == 0)
                    {
                        App.Trace("resume: " + cancelledQ);
                        nextQ = cancelledQ; cancelledQ = null;
                        break;
                    }
                }
            }
            if (!talking) break;
            // liveBroke is set by ReconnectLive once restarts run out or a restart fails.
            if (liveBroke && nextQ == null)
            {
                StopSession(); liveSession = false;
                VoiceMsg("Live words are off - your words appear after you stop.");
                await TalkLoopFallback(); return;
            }
            // Here qReady was completed by OnFinal or the resume rule, both of which set nextQ.
            var q = nextQ!; nextQ = null;
            if (!string.IsNullOrWhiteSpace(q))
            {
                App.Trace("talk ask: " + q);
                echoGuard = false;
                SetTalk(q);
                TalkCard.Visibility = Visibility.Collapsed;
                // during the wait only the bars show
                TalkState("thinking");
                Q.Text = q;
                await AskAsync(true, true);
                if (talking && !interrupted)
                {
                    // An answer with a table - point to it with a card
                    var tb = cur.view.LastOrDefault();
                    // A line starting with "|" after a newline marks a table row in the reply.
                    if (tb != null && tb.role == "bot" && tb.text.Contains("\n|"))
                    {
                        TalkCardText.Text = "The table is in the chat" +
                            (tb.sources is { Count: > 0 } ss ? " · " + string.Join(", ", ss.Select(x => x.name)) : "");
                        TalkCard.Visibility = Visibility.Visible;
                    }
                }
                // endAfter comes from a trailing stop phrase in OnFinal, so the loop ends only
                // after that answer completes.
                if (endAfter && !interrupted) { endAfter = false; App.Trace("talk: ended after the answer"); talking = false; break; }
                if (talking && nextQ == null)
                {
                    TalkState("listening");
                    if (!interrupted) SetTalk("");   // keep the words that interrupted us, if any
                }
            }
        }
        // Reached when talking turns false; the session is torn down before TalkClick calls
        // EndTalk.
        StopSession(); liveSession = false;
    }
}
