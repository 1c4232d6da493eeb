using System.Text.RegularExpressions;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
namespace GarleTec;

public sealed partial class MainWindow : Window
{
    async Task<bool> StartSession(LiveToken t)
    {
        try
        {
            var cfg = SpeechConfig.FromAuthorizationToken(t.token, t.region);
            // Silence this long ends a phrase
            cfg.SetProperty(PropertyId.Speech_SegmentationSilenceTimeoutMs, "1800");
            // A single language from MyLang wins; otherwise the token's list, then the app
            // language, then en-US.
            var langs = MyLang() is { } single ? new List<string> { single } : (t.languages.Count > 0 ? t.languages : new List<string> { me?.app.speech.language ?? "en-US" });
            tPush = AudioInputStream.CreatePushStream(AudioStreamFormat.GetWaveFormatPCM(16000, 16, 1));
            var audio = AudioConfig.FromStreamInput(tPush);
            if (langs.Count > 1) cfg.SetProperty(PropertyId.SpeechServiceConnection_LanguageIdMode, "Continuous");
            // Auto-detection takes at most the first four languages.
            tRec = langs.Count > 1
                ? new SpeechRecognizer(cfg, AutoDetectSourceLanguageConfig.FromLanguages(langs.Take(4).ToArray()), audio)
                : new SpeechRecognizer(cfg, langs[0], audio);
            var phrases = PhraseListGrammar.FromRecognizer(tRec);
            foreach (var p in t.phrases) phrases.AddPhrase(p);
            // Recognizer events arrive off the UI thread, so each handler is queued onto the
            // dispatcher.
            tRec.Recognizing += (_, e) => DispatcherQueue.TryEnqueue(() => OnPartial(e.Result.Text));
            tRec.Recognized += (_, e) => DispatcherQueue.TryEnqueue(() => OnFinal(e.Result.Text));
            // Reconnect only on an error while talking and not waiting for an answer.
            tRec.Canceled += (_, e) => DispatcherQueue.TryEnqueue(() => { App.Trace("talk canceled: " + e.Reason + " " + e.ErrorDetails); if (talking && e.Reason == CancellationReason.Error && !busy) ReconnectLive(); });
            tRec.SessionStarted += (_, _) => App.Trace("talk session started");
            tRec.SessionStopped += (_, _) => App.Trace("talk session stopped");
            var feed = tPush;   // local: the DataAvailable event below must not read a field nulled by shutdown on some other thread
            // Taking the pre-roll task here moves ownership of its mic to tComm. With preTask
            // null, DropPre leaves it alone.
            var got = preTask != null ? await preTask : null;
            preTask = null;
            if (got != null)   // words said while connecting - they lead the utterance
            {
                tComm = got;
                int kept;
                // The drain and the handler swap run under the same lock PreBuffer takes. Live
                // chunks are written only after the new handler is added, which comes after the
                // drain, so buffered audio always comes first.
                lock (preBuf)
                {
                    kept = preBuf.Count;
                    foreach (var b in preBuf) feed.Write(b);
                    preBuf.Clear();
                    got.Data -= PreBuffer;
                    got.Data += (pcm, lv) => feed.Write(pcm);
                }
                // Each buffered chunk counts as 50 ms, so 40 chunks are reported as 2000 ms.
                App.Trace($"talk mic: communications (echo cancelled), kept {kept * 50} ms said before speech was ready");
            }
            else try
            {
                tComm = await CommMic.Start();
                tComm.Data += (pcm, lv) => feed.Write(pcm);
                App.Trace("talk mic: communications (echo cancelled)");
            }
            catch (Exception ex)
            {
                App.Trace("talk mic: communications failed, plain mic: " + ex.Message);
                tComm = null;
                // Same format as the push stream: 16 kHz, 16-bit mono, in 50 ms buffers.
                tWave = new NAudio.Wave.WaveInEvent { WaveFormat = new NAudio.Wave.WaveFormat(16000, 16, 1), BufferMilliseconds = 50 };
                tWave.DataAvailable += (_, e) =>
                {
                    feed.Write(e.Buffer, 0, e.BytesRecorded);
                    var sum = 0.0;
                    // Little-endian 16-bit samples are summed as squares to get the RMS.
                    for (var i = 0; i < e.BytesRecorded; i += 2) { var s = (short)(e.Buffer[i] | (e.Buffer[i + 1] << 8)); sum += s * s; }
                    // An RMS of 6000 or more fills the bar; 3000 gives 0.5. Math.Max avoids
                    // dividing by zero on an empty buffer.
                    DispatcherQueue.TryEnqueue(() => Level(Math.Min(1, Math.Sqrt(sum / Math.Max(1, e.BytesRecorded / 2)) / 6000)));
                };
                tWave.StartRecording();
            }
            await tRec.StartContinuousRecognitionAsync();
            App.Trace("talk live started");
            return true;
        }
        catch (Exception ex) { App.Trace("talk start " + ex); StopSession(); VoiceMsg("Microphone not available: " + MicHint(ex)); return false; }
    }

    void StopSession()
    {
        // The fields are nulled first so no later call reuses parts being torn down. Each step is
        // guarded, so one failure doesn't skip the rest.
        var r = tRec; var w = tWave; var p = tPush; var c = tComm;
        tRec = null; tWave = null; tPush = null; tComm = null;
        try { c?.Dispose(); } catch { }
        if (w != null) { try { w.StopRecording(); } catch { } w.Dispose(); }
        try { p?.Close(); } catch { }
        // Stopping the recognizer is awaited off the UI thread, and it is disposed only after
        // that.
        if (r != null) System.Threading.Tasks.Task.Run(async () => { try { await r.StopContinuousRecognitionAsync(); } catch { } r.Dispose(); });
    }

    // The recognizer dropped while talking: start the session again, and after three restarts, or
    // when starting fails, leave it to TalkLive's loop to switch to dictation.
    async void ReconnectLive()
    {
        StopSession();
        var t = ++restarts <= 3 ? await Live() : null;
        if (!talking) return;
        if (t != null && await StartSession(t)) { App.Trace("talk reconnected, restart " + restarts); return; }
        liveBroke = true;
        qReady?.TrySetResult(true);
    }

    // Lowercase words with spoken numbers as digits, fillers dropped
    static string[] Words(string s) => Regex.Matches(NumFix(s.ToLowerInvariant()), @"[\p{L}\p{N}']+").Select(m => m.Value).Where(w => !Filler.IsMatch(w)).ToArray();

    // Speech says numbers and names inconsistently - "f n o" and "fno" are the same word
    static string JoinSplitWords(string s) => Regex.Replace(Regex.Replace(s, @"(?<=\d)[,\u00A0 ](?=\d{3}\b)", ""), @"\bf\s*(&|and|n)\s*o\b", "fno", RegexOptions.IgnoreCase);

    // 1,000,000 and "one million" are the same thing - spoken numbers become digits for comparing
    static string NumFix(string s) => Regex.Replace(JoinSplitWords(s), @"\b(" + string.Join("|", NumWords) + @")\b", m => Array.IndexOf(NumWords, m.Value.ToLowerInvariant()).ToString(), RegexOptions.IgnoreCase);

    // One transcription error still counts; a second means a different word
    static bool Near(string a, string b)
    {
        if (a == b) return true;
        // Words under five letters must match exactly, and so must pairs whose lengths differ by
        // more than two.
        if (a.Length < 5 || b.Length < 5 || Math.Abs(a.Length - b.Length) > 2) return false;
        // "invoice" and "invoise" differ by one edit and count as near. Eight-letter words allow
        // two edits.
        var allow = Math.Min(a.Length, b.Length) >= 8 ? 2 : 1;   // longer words garble more
        // Edit distance kept in one row; prev holds the diagonal cell.
        var d = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) d[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            var prev = d[0]; d[0] = i; var rowMin = d[0];
            for (var j = 1; j <= b.Length; j++)
            {
                var x = d[j];
                d[j] = Math.Min(Math.Min(d[j] + 1, d[j - 1] + 1), prev + (a[i - 1] == b[j - 1] ? 0 : 1));
                prev = x; if (d[j] < rowMin) rowMin = d[j];
            }
            // Stops early once every cell in the row is over the allowance.
            if (rowMin > allow) return false;
        }
        return d[b.Length] <= allow;
    }

    // What Tut has said, in speaking order
    IEnumerable<string> TutText()
    {
        foreach (var v in cur.view) if (v.role == "bot") yield return v.text;
        // While an answer is underway, the part already spoken counts as well.
        if (busy && spokenThis.Count > 0) yield return string.Join(" ", spokenThis);
    }
    // Cuts leading echo: heard text that starts with a run of at least four words from one of Tut's recent answers
    string TutPrefix(string heard)
    {
        // Word positions index NumFix(heard). low below is the same string, so the cut lands on a
        // word boundary. The kept text keeps numbers as digits.
        var hw = Regex.Matches(NumFix(heard), @"[\p{L}\p{N}']+").ToList();
        if (hw.Count < 4) return heard;
        var hwl = hw.Select(m => m.Value.ToLowerInvariant()).ToList();
        var best = 0;
        foreach (var t in TutText().Reverse().Take(4))   // the last few answers
        {
            var tw = Words(t).ToList();
            if (tw.Count < 4) continue;
            // The run must start at the first heard word, but it can start anywhere in Tut's text.
            for (var off = 0; off < tw.Count; off++)
            {
                var k = 0;
                while (k < hwl.Count && off + k < tw.Count && (tw[off + k] == hwl[k] || Near(tw[off + k], hwl[k]))) k++;
                if (k > best) best = k;
            }
        }
        if (best < 4) return heard;
        var low = NumFix(heard);
        var rest = best >= hw.Count ? "" : low[hw[best].Index..].Trim();
        App.Trace($"echo cut (Tut's words first): \"{low[..(best >= hw.Count ? low.Length : hw[best].Index)].Trim()}\" kept: \"{rest}\"");
        return rest;
    }

    // Cuts Tut's own words from the start of what was heard - while Tut speaks or shortly after, or when forced
    string StripEcho(string heard, bool force = false)
    {
        // Without force, nothing is stripped unless Tut is speaking, acking, or finished under 4 s
        // ago.
        if (!force && phase != "speaking" && !acking && (DateTime.Now - speakEnd).TotalSeconds > 4) return heard;
        var tut = new List<string[]>();
        foreach (var t in (new[] { string.Join(" ", spokenRecent) }).Concat(TutText().Reverse().Take(6))) if (Words(t) is { Length: > 0 } w) tut.Add(w);   // words Tut has said recently
        // Digits match inside a longer token. Prefixes of three or more letters match, because
        // partials cut words off. Near allows a transcription error.
        bool Same(string a, string b) => a == b || (a.All(char.IsDigit) && b.Contains(a)) || (a.Length >= 3 && b.Length >= 4 && (b.StartsWith(a) || a.StartsWith(b))) || Near(a, b);
        if (tut.Count == 0) return heard;
        heard = NumFix(heard);
        var hw = Regex.Matches(heard, @"[\p{L}\p{N}']+").ToList();
        // Punctuation alone counts as nothing heard.
        if (hw.Count == 0) return "";
        var words = hw.Select(m => m.Value.ToLowerInvariant()).ToList();
        int best = 0;
        foreach (var tw in tut)
            for (var start = 0; start < tw.Length; start++)
                if (Same(words[0], tw[start]))
                {
                    // Walk forward, allowing a few skipped words
                    int end = start + 1, length = 1, gap = 0, matched = 1;
                    for (var w = 1; w < words.Count; w++)
                    {
                        int at = -1;
                        // Looks up to four of Tut's words ahead, so skipped words are allowed. Two
                        // misses in a row end the walk.
                        for (var j = end; j < Math.Min(tw.Length, end + 4); j++) if (Same(words[w], tw[j])) { at = j; break; }
                        // matched grows only while at least 70% of the heard words so far were
                        // found; 10 heard words need 7 hits.
                        if (at >= 0) { end = at + 1; length++; gap = 0; if (length >= Math.Ceiling((w + 1) * 0.7)) matched = w + 1; }
                        else if (++gap >= 2) break;
                    }
                    if (matched > best) best = matched;
                }
        if (best == 0) return heard;
        // All of what was heard was echo
        if (best >= hw.Count) return "";
        if (best < 2) return heard;   // one shared word could be a word the student really said
        // The text returned is the NumFix form of what was heard.
        var rest = heard[hw[best].Index..].Trim();
        App.Trace($"echo cut: \"{heard[..hw[best].Index].Trim()}\" kept: \"{rest}\"");
        return rest;
    }

    // Words this turn already resolved - the cancelled question and everything gathered since
    string Unconsumed(string t)
    {
        if (consumed.Length == 0) return t;
        // consumed holds words EndCheck already committed. The service keeps repeating them in
        // partials until its own final.
        if (t.StartsWith(consumed, StringComparison.OrdinalIgnoreCase)) return t[consumed.Length..].TrimStart(' ', ',', '.', '?', '!');
        // The service often punctuates between finals - compare the words, not the punctuation
        var tw = Words(t); var cw = Words(consumed);
        if (tw.Length >= cw.Length && tw.Take(cw.Length).SequenceEqual(cw))
        {
            var ms = Regex.Matches(t, @"[\p{L}\p{N}']+");
            // Cuts just past the last consumed word in the original text: at the first word whose
            // preceding words are the consumed ones, as fillers, letter runs and digit groups make
            // raw and compared word counts differ.
            var cut = ms.FirstOrDefault(m => Words(t[..m.Index]).SequenceEqual(cw));
            return cut == null ? "" : t[cut.Index..];
        }
        return t;
    }

    // Partials don't always arrive after a pause - the recognizer sometimes goes quiet between words
    void EndCheck()
    {
        if (!talking || phase != "listening" || lastPartial.Length == 0) return;
        // A phrase ends after 2200 ms with no new partial; the timer checks every 300 ms.
        if ((DateTime.Now - lastPartialAt).TotalMilliseconds < 2200) return;
        var item = lastPartial; lastPartial = "";
        App.Trace("end by quiet: " + item);
        var newConsumed = consumed.Length > 0 ? consumed + " " + item : item;
        // FinalFromUs keeps OnFinal from resetting consumed. The committed words are added to
        // consumed afterwards, so later partials show only what follows them.
        FinalFromUs = true; OnFinal(item); FinalFromUs = false;
        consumed = newConsumed;
    }

    // Words said that aren't what Tut just said - an echo restates Tut, a new question doesn't.
    // Measured against everything Tut has said, not just the last turn
    int NewWords(string heard)
    {
        // Every heard word counts when Tut is quiet and has been for over 4 s.
        if (phase != "speaking" && !acking && (DateTime.Now - speakEnd).TotalSeconds > 4) return Words(heard).Length;   // Tut isn't on air - every word is new
        var said = TutText().SelectMany(Words).ToHashSet();
        // Counts heard words that never appear in anything Tut has said.
        return said.Count == 0 ? Words(heard).Length : Words(heard).Count(w => !said.Contains(w));
    }

    void OnPartial(string text)
    {
        if (!talking) return;
        text = Unconsumed(text);
        if (text.Length == 0) return;   // nothing new since the interrupted question
        if (endTimer == null)
        {
            endTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            endTimer.Tick += (_, _) => EndCheck();
            endTimer.Start();
        }
        if (phase == "listening" && echoGuard) text = StripEcho(text, true);   // echo gate on: Tut's words are gone before they're dictated
        if (phase == "listening") { text = TutPrefix(text); if (text.Length == 0) return; }
        if (phase == "listening") { lastPartial = text; lastPartialAt = DateTime.Now; }
        // A question cut off earlier is shown ahead of the new words.
        if (phase == "listening") { SetTalk((cancelledQ != null ? cancelledQ + " " : "") + text); return; }
        // Thinking or speaking - hearing the student finish a question is the barge-in
        var fixedText = StripEcho(text);
        var nw = NewWords(fixedText);
        // Barging in takes three words while Tut is speaking or acking, two while thinking, and
        // always at least two new words.
        if (Words(fixedText).Length >= (phase == "speaking" || acking ? 3 : 2) && nw >= 2)
        {
            App.Trace("barge-in (" + phase + "): " + fixedText);
            if (phase == "speaking" || acking) echoGuard = true;   // speaker audio reaches the mic inside spoken answers too
            Interrupt();
            SetTalk((cancelledQ != null ? cancelledQ + " " : "") + fixedText);
        }
    }
    void OnFinal(string text)
    {
        if (!talking) return;
        // The service's own final commits the turn as it stands; only what is new since the last commit counts
        if (!FinalFromUs) { text = Unconsumed(text); consumed = ""; lastPartial = ""; if (text.Trim().Length == 0) return; }
        var clean = TutPrefix(StripEcho(text.Trim(), echoGuard));
        if (clean.Length == 0)
        {
            if (text.Trim().Length > 0) App.Trace("echo ignored: " + text);
            return;
        }
        if (Words(clean).Length == 0) { App.Trace("filler ignored: " + clean); return; }
        // Tut's own words coming back through the microphone are not a new question - while speaking
        // and up to 4 s after. "stop" itself still always reaches the stop check.
        if (!StopWords.IsMatch(clean) && NewWords(clean) < 2 && (phase == "speaking" || acking || (DateTime.Now - speakEnd).TotalSeconds <= 4))
        { App.Trace("echo ignored (no new words): " + clean); return; }
        if (StopWords.IsMatch(clean))
        {
            App.Trace("talk stop word");
            talking = false; qReady?.TrySetResult(true);
            EndTalk();
            return;
        }
        // "That's all" at the end: answer this one, then stop
        var tail = TrailingStop.Match(clean);
        // The trailing stop phrase counts only when at least two words come before it.
        if (tail is { Success: true } && Words(clean[..tail.Index]).Length >= 2)
        {
            clean = clean[..tail.Index].TrimEnd(' ', ',', '.');
            endAfter = true;
            App.Trace("talk: ends after this answer");
        }
        if (phase != "listening") Interrupt();   // interjection or barge-in - stop the answer
        var nextText = cancelledQ != null ? cancelledQ + " " + clean
                    : nextQ != null ? nextQ + " " + clean : clean;
        cancelledQ = null;   // merged into nextText - the resume rule must not speak these words a second time
        nextQ = nextText;
        SetTalk(nextText);
        qReady?.TrySetResult(true);
    }

    void Interrupt()
    {
        // Only the first cut-off question is kept, and only if none of its answer was spoken yet.
        if (busy && !spokeAny && currentQ != null && cancelledQ == null) cancelledQ = currentQ;
        interrupted = true;
        StopSpeaking();
        try { cts?.Cancel(); } catch { }
        TalkState("listening");
    }

    // No live session - the same loop with plain dictation
    async Task TalkLoopFallback()
    {
        while (talking)
        {
            TalkState("listening");
            SetTalk("");
            var said = await Listen();
            // Null ends talk mode; an empty result just listens again.
            if (!talking || said == null) break;
            if (said.Length == 0) continue;
            if (StopWords.IsMatch(said)) break;
            SetTalk(said);
            TalkState("thinking");
            Q.Text = said;
            await AskAsync(true, true);
        }
    }

    void EndTalk()
    {
        // Returns early when talk mode is already ended and its pane hidden, so a second call does
        // nothing.
        if (!talking && TalkPane.Visibility == Visibility.Collapsed) return;
        talking = false; speakNow = false;
        StopThinking();
        qReady?.TrySetResult(true);
        StopSession();
        endTimer?.Stop(); endTimer = null; lastPartial = ""; consumed = "";
        CancelListening();
        StopSpeaking();
        StopWatch();
        speakAnim?.Stop(); rings?.Stop();
        Q.Text = "";
        VoiceMsg("");
        Render();
        FitThread();
        ChatPane.UpdateLayout();
        Scroll.ChangeView(null, Scroll.ScrollableHeight, null, true);   // to the end of the chat
        Scroll.UpdateLayout();
        // Low priority, so the pane hides after the layout and scroll above have run.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => TalkPane.Visibility = Visibility.Collapsed);   // hide once the chat is laid out
    }

    void SetTalk(string t)
    {
        t = t ?? "";
        TalkText.FontSize = t.Length > 140 ? 20 : t.Length > 70 ? 24 : 28;   // bigger as the question shortens
        // Over 260 characters, only the last 250 are shown, after an ellipsis.
        TalkText.Text = t.Length > 260 ? "…" + t[^250..].TrimStart() : t;
    }
}
