/*
 * Runs one question-and-answer round for the window. It checks the input, resets the speech state
 * shared with the live stream sink, and records the question both in the history sent to the
 * server and in the displayed view. It then streams the answer through api.ChatStream under a
 * fresh cancellation source. On success it stores the reply and its metadata; on lost sign-in,
 * interruption, timeout or other failure it removes or replaces the pending user message. Finally
 * it re-enables sending and either waits for speech the stream already started or reads the final
 * answer aloud.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GarleTec;

public sealed partial class MainWindow : Window
{
/// <summary>
/// Sends the typed (or spoken) question with any attached files, shows
/// the answer when it arrives and, for a spoken question, reads it out.
/// </summary>
async Task AskAsync(bool voice, bool alwaysSpeak = false) {
    StopSpeaking();
    string q = Q.Text.Trim();
    // Because && binds tighter than ||, the empty check needs both no text and no files; any
    // in-flight answer or missing api or auth also returns silently.
    if (q.Length == 0 && files.Count == 0 || busy || api == null || auth == null) return;
    var systems = SelectedSystems();
    // A null result means no system filter at all; only an explicit empty selection is refused.
    if (systems != null && systems.Count == 0) {
        VoiceMsg("Pick at least one system to ask (the system buttons above the question box).", false);
        return;
    }
    if (q.Length == 0) q = files.Count == 1 ? "What is in this file?" : "What is in these files?";
    // The copy is taken before clearing so the attachments still travel with this request.
    var sent = files.ToList();
    files.Clear();
    RenderFiles();
    speakNow = voice && (prefs.readAloud || alwaysSpeak) && me?.app.speech.provider == "azure";
    // These fields are read by the stream sink and the speaking code, so they are cleared before
    // the new answer can start arriving.
    sayAny = false;
    serverSaid = 0;
    interrupted = false;
    sayQ.Clear();
    spokeAny = false;
    spokenThis.Clear();
    sayCount = 0;
    restNoted = false;
    spokenFinal = null;
    Q.Text = "";
    busy = true;
    Send.IsEnabled = false;
    currentQ = q;
    // Only the first question of a conversation sets its title, cut to 60 characters.
    if (cur.messages.Count == 0) cur.title = q.Length > 60 ? q.Substring(0, 60) : q;
    cur.messages.Add(new Msg("user",
        (cutOff ? "[I cut off your spoken answer to correct or change my question] " : "") + q));
    cutOff = false;

    var pics = new List<string>();
    foreach (Attachment f in sent.Where(f => f.mediaType.StartsWith("image/"))) {
        try {
            // A failed thumbnail is only traced, so that image is missing from the view but is
            // still sent.
            pics.Add(await Thumb(f.data));
        } catch (Exception ex) {
            App.Trace("thumb " + ex.Message);
        }
    }
    var docs = sent.Where(f => !f.mediaType.StartsWith("image/")).Select(f => f.name).ToList();
    cur.view.Add(new ViewItem {
        role = "user", text = q,
        pics = pics.Count > 0 ? pics : null,
        docs = docs.Count > 0 ? docs : null });
    Keep();
    liveSteps = new List<Step>();
    liveText = "";
    Render();

    // Follow-up questions look in the same places as the last answer did.
    var focus = (askAlsoFocus
            ?? cur.view.LastOrDefault(v => v.sources is { Count: > 0 })?.sources?.Select(s => s.id).ToList())
        ?.Where(InSystems(systems)).ToList();
    askAlsoFocus = null;
    // An empty list becomes null, which means no place restriction is passed.
    if (focus != null && focus.Count == 0) focus = null;

    cts = new CancellationTokenSource();
    var clock = Stopwatch.StartNew();
    bool timedOut = false;
    // waitGen is bumped again after the answer, so this gen value goes stale once the round ends.
    int gen = ++waitGen;
    if (voice && talking) StillLooking(gen);
    if (voice) {
        var mine = cts;
        // Voice questions get a 150000 ms (2½ minute) limit. The timer captures its own source, so
        // it cannot cancel a later question's request, and it sets timedOut so the matching catch
        // shows the timeout message.
        _ = Task.Delay(150000).ContinueWith(_ => {
            if (!mine.IsCancellationRequested) {
                timedOut = true;
                mine.Cancel();
            }
        });
    }

    try {
        string token = await auth.Token();
        JsonNode x = await api.ChatStream(token, cur.messages, focus, LiveSink(), cts.Token, voice,
            voice ? MyLang() : null, sent.Count > 0 ? sent : null, systems);
        string reply = x["reply"]?.GetValue<string>() ?? "(no answer)";
        App.Trace($"answer: {clock.ElapsedMilliseconds} ms, {reply.Length} chars");
        cur.messages.Add(new Msg("assistant", reply));
        // The number of sentences the server reports speaking becomes 0 when it is missing or not
        // an integer.
        serverSaid = x["said"] is JsonValue said && said.TryGetValue<int>(out int n) ? n : 0;
        spokenFinal = x["spoken"]?.GetValue<string>();
        SetTitle(cur, x["title"]?.GetValue<string>());
        var tuts = (x["trace"] as JsonArray)
            ?.Where(t => t?["tool"]?.GetValue<string>() == "dorlalor")
            .Select(t => t?["name"]?.GetValue<string>() ?? "")
            .Where(name => name.Length > 0)
            .Distinct().ToList();
        cur.view.Add(new ViewItem {
            role = "bot", text = reply,
            pending = x["pending"] is JsonObject pending ? pending.Deserialize<Pending>() : null,
            @ref = x["ref"]?.GetValue<string>(),
            tuts = tuts,
            steps = x["steps"]?.Deserialize<List<Step>>(),
            ms = x["ms"]?.GetValue<long>(),
            sources = x["sources"]?.Deserialize<List<Source>>(),
            made = x["files"]?.Deserialize<List<MadeFile>>() });
    } catch (SignInNeeded) {
        // The unanswered question leaves the history sent next time, but it stays in the view.
        cur.messages.RemoveAt(cur.messages.Count - 1);
        ShowSignIn("Please sign in again.");
    } catch (OperationCanceledException) when (interrupted) {
        // If nothing was heard, the question vanishes entirely. Otherwise the heard sentences are
        // kept as the answer, and cutOff prefixes the next question.
        if (!spokeAny) {
            cur.messages.RemoveAt(cur.messages.Count - 1);
            if (cur.view.LastOrDefault()?.role == "user") cur.view.RemoveAt(cur.view.Count - 1);
        } else {
            string heard = string.Join(" ", spokenThis);
            cur.messages.Add(new Msg("assistant", heard + " (interrupted)"));
            cur.view.Add(new ViewItem { role = "bot", text = heard + "\n\n⏹ You interrupted." });
            cutOff = true;
        }
    } catch (OperationCanceledException) when (timedOut) {
        cur.messages.RemoveAt(cur.messages.Count - 1);
        cur.view.Add(new ViewItem { role = "bot", text = "⚠ No answer after 2½ minutes. Please ask again." });
    } catch (Exception ex) {
        App.Trace($"answer failed after {clock.ElapsedMilliseconds} ms: {ex.Message}");
        cur.messages.RemoveAt(cur.messages.Count - 1);
        cur.view.Add(new ViewItem { role = "bot", text = "⚠ " + ex.Message });
    }
    busy = false;
    waitGen++;
    Send.IsEnabled = true;
    Keep();
    Render();

    // Let the answer be drawn before any speaking starts.
    var flushed = new TaskCompletionSource<bool>();
    // A low-priority queue item runs after pending rendering; if it cannot be queued, the method
    // continues at once.
    if (!DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => flushed.TrySetResult(true)))
        flushed.TrySetResult(true);
    await flushed.Task;

    if (interrupted) return;
    // When the server reported sentences, this waits up to 15 × 100 ms = 1.5 s for the first one
    // to arrive.
    for (int i = 0; i < 15 && !sayAny && serverSaid > 0 && speakNow; i++) await Task.Delay(100);
    if (sayAny) {
        if (pump != null && speakNow) await pump;
        return;
    }
    if (serverSaid > 0 && speakNow)
        App.Trace($"speak: server sent {serverSaid} sentences but none arrived - reading the answer instead");
    if (alwaysSpeak && !talking) return;
    if (voice && (prefs.readAloud || alwaysSpeak)) {
        ViewItem? last = cur.view.LastOrDefault();
        // Warnings and interrupted answers are never read; the server's spoken text is preferred
        // over the displayed reply.
        if (last != null && last.role == "bot" && !last.text.StartsWith("⚠") && !last.text.StartsWith("⏹"))
            await Speak(spokenFinal ?? last.text);
    }
}
}
