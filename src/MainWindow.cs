/*
 * Holds part of the chat window: conversation state, brushes, voice-talk state, and the startup
 * and sign-in flow. The constructor wires every control and restores saved layout preferences, and
 * the first activation runs Start, which connects to the server and then either loads the
 * signed-in user or shows sign-in. While a spoken question is open, a muted looping sound fades
 * in. AckSoon says one acknowledgement naming the databases being asked, and StillLooking repeats
 * a waiting line every 15 seconds until its generation no longer matches waitGen. Warm contacts
 * the server in the background, at most once every five minutes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using Microsoft.Identity.Client;

namespace GarleTec;

public sealed partial class MainWindow : Window
{
    List<Conversation> convs = new();
    /// <summary>
    /// The conversation on screen; New chat swaps in an empty one, and picking from the chat list
    /// swaps in an entry of shown.
    /// </summary>
    Conversation cur = new();
    List<Step> liveSteps = new();
    string liveText = "";

    SolidColorBrush Primary = B(27, 42, 74);
    SolidColorBrush Bubble = B(230, 243, 251);
    SolidColorBrush Link = B(27, 42, 74);
    SolidColorBrush Accent = B(42, 163, 224);
    Color brand = Color.FromArgb(255, 27, 42, 74);
    Color bubbleLight = Color.FromArgb(255, 230, 243, 251);
    /// <summary>
    /// Passed to Filled in the constructor: the dark pair for Sign in, New chat, Send, dictation OK
    /// and Download, and the red pair for End talk.
    /// </summary>
    readonly SolidColorBrush fill = B(27, 42, 74), fillHover = B(43, 61, 102), red = B(217, 45, 32), redHover = B(180, 35, 24), white = B(255, 255, 255);
    /// <summary>
    /// The player is created once, muted and looping. When sounds are on, each call restarts it at
    /// volume 0 and schedules 12 steps 50 ms apart up to 0.22, so step 6 sets 0.11 at 300 ms and
    /// the full level arrives at 600 ms.
    /// </summary>
    void StartThinking()
    {
        try
        {
            if (thinkPlayer == null)
            {
                thinkPlayer = new Windows.Media.Playback.MediaPlayer { IsLoopingEnabled = true, Volume = 0, AudioCategory = Windows.Media.Playback.MediaPlayerAudioCategory.Communications };
                thinkPlayer.Source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "thinking.wav")));
            }
            if (!prefs.sounds) return;  // sounds off: nothing you cannot hear, ever
            thinkPlayer.Volume = 0;
            thinkPlayer.Play();
            // Each delayed step captures this player and changes volume only while it is still
            // playing, so a StopThinking during the ramp stops the remaining steps.
            var p = thinkPlayer;
            for (int i = 1; i <= 12; i++)
            {
                double v = 0.22 * i / 12;
                System.Threading.Tasks.Task.Delay(50 * i).ContinueWith(_ =>
                {
                    // These continuations run off the UI thread, and any error from the player is
                    // swallowed.
                    try { if (p.PlaybackSession.PlaybackState == Windows.Media.Playback.MediaPlaybackState.Playing) p.Volume = v; } catch { }
                });
            }
        }
        catch (Exception ex) { App.Trace("thinking sound " + ex.Message); }
    }
    /// <summary>
    /// Only pauses; the next StartThinking resets the volume to 0 and fades in again.
    /// </summary>
    void StopThinking() { try { thinkPlayer?.Pause(); } catch { } }
    readonly List<string> askingNames = new();  // database names the in-flight question is asking
    /// <summary>
    /// Index of the last phrase used by AckSoon and StillLooking, so the next pick differs; -1
    /// means none yet.
    /// </summary>
    int lastAck = -1, lastWait = -1;
    /// <summary>
    /// MinValue lets the first Warm call through at once.
    /// </summary>
    DateTime warmedAt = DateTime.MinValue;
    List<Conversation> shown = new();
    double docWidth = 480;
    Prefs prefs = Store.LoadPrefs();
    string liveFailed = "";
    readonly double[] levels = new double[32];
    string phase = "listening";
    readonly List<string> spokenRecent = new();
    DateTime speakEnd = DateTime.MinValue;
    string lastPartial = "";
    string consumed = "";
    readonly List<string> spokenThis = new();
    readonly Queue<(string text, System.Threading.Tasks.Task<byte[]>)> sayQ = new();
    readonly System.Threading.SemaphoreSlim playLock = new(1, 1);
    readonly List<Attachment> files = new();
    List<string> settingLangs = new();

    /// Say a line aloud while "working", if the question is still in flight and
    /// the line has not been used recently.
    void AckSoon(string name)
    {
        // Names gather only until the acknowledgement has been said. The first call arms a 600 ms
        // timer, and later calls within that window just add their names.
        if (!acked && !askingNames.Contains(name)) askingNames.Add(name);
        if (acked || ackPending) return;
        ackPending = true;
        System.Threading.Tasks.Task.Delay(600).ContinueWith(_ =>
            DispatcherQueue.TryEnqueue(async () =>
            {
                ackPending = false;
                // If the talk ended, the phase moved on or no names remain after the 600 ms, the
                // collected names are dropped and nothing is said.
                if (acked || !talking || phase != "thinking" || askingNames.Count == 0) { askingNames.Clear(); return; }
                acked = true;
                var names = askingNames.ToList();
                askingNames.Clear();
                // Example: ["Sales", "HR", "Docs"] gives "Sales, HR and Docs", and two names give
                // "Sales and HR".
                string who = names.Count == 1 ? names[0]
                    : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];
                var forms = new[] {
                    "Checking {0}.", "Let me look in {0}.", "One moment, checking {0}.",
                    "Looking that up in {0}.", "Give me a second, I'm asking {0}.",
                    "On it, checking {0}.", "Let me check {0} for you.", "Pulling that from {0}."};
                int k;
                // Draws again until the index differs from the previous acknowledgement.
                do { k = new Random().Next(forms.Length); } while (k == lastAck && forms.Length > 1);
                lastAck = k;
                string line = string.Format(forms[k], who);
                App.Trace("ack: " + line);
                var audio = await Fetch(line);
                // Checked again after the audio fetch because the talk or phase can change while
                // it is awaited.
                if (audio == null || !talking || phase != "thinking") return;
                spokenRecent.Add(line);
                // Keeps only the 12 most recent spoken lines.
                if (spokenRecent.Count > 12) spokenRecent.RemoveAt(0);
                StopThinking();
                SetTalk(line);                  // the screen shows what is being said
                // acking covers the playback, and speakEnd records when it finished, even if
                // playback throws.
                acking = true;
                try { await PlayMp3(audio); }
                finally { acking = false;
                    speakEnd = DateTime.Now;
                }
                // The thinking sound comes back once the line has been heard.
                if (talking && phase == "thinking")
                {
                    StartThinking();
                    SetTalk(currentQ ?? "");     // back to showing the question
                }
            }));
    }

    // Keep waiting audibly: every so often, while the question is still open,
    // Tut says a fresh line about still working on it. Stops the moment an
    // answer starts, the talk ends, or a newer question replaces this one.
    async System.Threading.Tasks.Task StillLooking(int gen)
    {
        var forms = new[] {
            "Still on it.", "Still looking, this one takes a little longer.",
            "Almost there, thanks for waiting.", "Still checking, one moment.",
            "Still working on it.", "Bear with me, I'm still gathering that."};
        while (true)
        {
            await System.Threading.Tasks.Task.Delay(15000);
            // A bump of waitGen ends this loop, so only the newest question's loop keeps speaking.
            if (gen != waitGen || !talking || !busy || interrupted || sayAny || phase != "thinking") return;
            int k;
            do { k = new Random().Next(forms.Length); } while (k == lastWait);
            lastWait = k;
            string line = forms[k];
            App.Trace("still: " + line);
            var audioMsg = await Fetch(line);
            if (audioMsg == null) return;
            // The state is checked again after the fetch, since a newer question, an interruption
            // or another utterance may have started meanwhile.
            if (gen != waitGen || !talking || interrupted || sayAny || phase != "thinking") return;
            spokenRecent.Add(line);
            if (spokenRecent.Count > 12) spokenRecent.RemoveAt(0);
            StopThinking();
            SetTalk(line);
            acking = true;
            try { await PlayMp3(audioMsg); }
            finally { acking = false;
                speakEnd = DateTime.Now;
            }
            if (talking) { if (phase == "thinking") { StartThinking(); SetTalk(currentQ ?? ""); } }
        }
    }
    void Warm()
    {
        // warmedAt is set before the request, so a failed warm also waits the full five minutes
        // before retrying.
        if (api == null || auth == null || (DateTime.Now - warmedAt).TotalMinutes < 5) return;
        warmedAt = DateTime.Now;
        // The local copies tie the background task to the current connection, even if Connect
        // replaces api and auth meanwhile.
        var a = api; var au = auth;
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                var t0 = DateTime.Now;
                var res = await a.Warm(await au.Token());
                App.Trace($"warm: {res} in {(DateTime.Now - t0).TotalSeconds:0.0} s");
            }
            catch (Exception e) { App.Trace("warm " + e.Message); }
        });
    }

    /// <summary>
    /// Replaces the element's RenderTransform with a scale around its centre: 96% while pressed,
    /// back to 100% on release, exit, capture loss or cancel. Passing true registers for events
    /// that are already handled, so buttons that handle pointer input themselves still react.
    /// </summary>
    static void PressFeel(UIElement b)
    {
        b.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        var st = new ScaleTransform();
        b.RenderTransform = st;
        b.AddHandler(UIElement.PointerPressedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, __) => st.ScaleX = st.ScaleY = 0.96), true);
        b.AddHandler(UIElement.PointerReleasedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, __) => st.ScaleX = st.ScaleY = 1), true);
        b.AddHandler(UIElement.PointerExitedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, __) => st.ScaleX = st.ScaleY = 1), true);
        b.AddHandler(UIElement.PointerCaptureLostEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, __) => st.ScaleX = st.ScaleY = 1), true);
        b.AddHandler(UIElement.PointerCanceledEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, __) => st.ScaleX = st.ScaleY = 1), true);
    }

    void FitThread()
    {
        // Width is 0 before the first layout, so nothing is set then.
        double w = Scroll.ActualWidth;
        if (w <= 0) return;
        // The thread is centred by its own column; never exceed the panel, and leave the grip an empty lane.
        ThreadPanel.Width = Math.Min(820, w - 24);
        ThreadPanel.HorizontalAlignment = HorizontalAlignment.Center;
    }

    /// <summary>
    /// Activated fires every time the window gains focus; started makes Start run only once.
    /// </summary>
    void FirstActivated(object s, WindowActivatedEventArgs e)
    {
        if (started) return;
        started = true;
        App.Trace("start after activation");
        _ = Start();
    }

    /// <summary>
    /// Enter sends, while Shift+Enter is left to the text box.
    /// </summary>
    static bool IsShift() => Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    nint Hwnd => WindowNative.GetWindowHandle(this);

    public MainWindow()
    {
        InitializeComponent();
        CommMic.Phase = () => phase;
        // Speaks with the opposite voice to MyVoice, and returns null while there is no server
        // connection or sign-in.
        CommMic.Synth = async t => api == null || auth == null ? null : await api.SpeechAudio(await auth.Token(), t, MyVoice() == "female" ? "male" : "female", "en-US");
        Title = "GarleTec";
        // Failures setting the icon or size are ignored so construction continues.
        try { AppWindow.SetIcon("Assets/tut.ico"); AppWindow.Resize(new Windows.Graphics.SizeInt32(1200, 820)); } catch { }
        SignInButton.Click += async (_, _) => await SignIn();
        ChangeServer.Click += (_, _) => { ServerBox.Visibility = Visibility.Visible; ServerBox.Text = Store.Server; };

        NewChat.Click += (_, _) => { cur = new Conversation(); Render(); Q.Focus(FocusState.Programmatic); };
        Chats.SelectionChanged += (_, _) =>
        {
            // The bounds check covers shown and the list being out of step, and choosing the
            // current conversation does not render again.
            if (Chats.SelectedIndex >= 0 && Chats.SelectedIndex < shown.Count && shown[Chats.SelectedIndex] != cur)
            { cur = shown[Chats.SelectedIndex]; Render(); }
        };

        ChatSearch.TextChanged += (_, _) => RenderChats();

        SideToggle.Click += (_, _) =>
        {
            // The current column width decides the toggle: a visible list hides to 0, and a hidden
            // one comes back at 280.
            bool hide = SideCol.Width.Value > 0;
            SideCol.Width = new GridLength(hide ? 0 : 280);
            SideToggleIcon.Glyph = hide ? "\uE8A0" : "\uE89F";
            ToolTipService.SetToolTip(SideToggle, hide ? "Show the chat list" : "Hide the chat list");
            prefs.sideHidden = hide;
            Store.SavePrefs(prefs);
            FitThread();
        };
        if (prefs.sideHidden) { SideCol.Width = new GridLength(0); SideToggleIcon.Glyph = "\uE8A0"; ToolTipService.SetToolTip(SideToggle, "Show the chat list"); }

        // drag grip
        DocGrip.PointerEntered += (_, __) => { SetCursor(DocGrip, true); DocGripLine.Background = Accent; };
        DocGrip.PointerExited += (_, __) => { if (!gripping) { SetCursor(DocGrip, false); DocGripLine.Background = Line; } };
        DocGrip.PointerPressed += (s, e) => { gripping = true; DocGrip.CapturePointer(e.Pointer); e.Handled = true; };
        DocGrip.PointerMoved += (s, e) =>
        {
            if (!gripping) return;
            var x = e.GetCurrentPoint(Root).Position.X;
            // Example: Root 1600 wide, side 280, pointer at x 1000, gives 600 within 320 to 900; a
            // pointer at x 1500 gives 100 and is raised to 320. Math.Max keeps the upper bound at
            // least 320, since Math.Clamp throws when min exceeds max.
            double w = Math.Clamp(Root.ActualWidth - x, 320, Math.Max(320, Root.ActualWidth - SideCol.Width.Value - 420));
            DocCol.Width = new GridLength(w);
            docWidth = w;
            // Dragging leaves wide mode, so the dragged width is what shows.
            docWide = false;
            FitThread();
        };
        // The width is saved only on release, not on every move.
        DocGrip.PointerReleased += (s, e) => { gripping = false; DocGrip.ReleasePointerCapture(e.Pointer); DocGripLine.Background = Line; prefs.docWidth = docWidth; Store.SavePrefs(prefs); };

        // restore the saved side width (set at 480; a wider document override raises it for that open only)
        if (prefs.docWidth >= 320) docWidth = prefs.docWidth;

        // panel header buttons
        DocClose.Click += (_, _) => CloseDoc();
        DocWide.Click += (_, _) =>
        {
            docWide = !docWide;
            // Wide mode is at least 780 but leaves docWidth untouched, so toggling back restores
            // the chosen width.
            DocCol.Width = new GridLength(docWide ? Math.Max(780, docWidth) : docWidth);
            DocWideIcon.Glyph = docWide ? "\uE73F" : "\uE740";
        };

        SignOut.Click += async (_, _) =>
        {
            helloOk = false;  // a fresh sign-in is a fresh greeting
            // Voice talk, speech and listening are stopped before the account is signed out.
            MeButton.Flyout?.Hide(); talking = false; StopSpeaking(); CancelListening();
            if (auth != null) await auth.SignOut();
            me = null; ShowSignIn("");
        };

        Send.Click += (_, _) => Ask();
        Q.PreviewKeyDown += (_, e) => { if (e.Key == VirtualKey.Enter && !IsShift()) { e.Handled = true; Ask(); } };
        Mic.Click += async (_, _) => await MicClick();
        Plus.Click += async (_, _) => await PickFiles();
        Q.Paste += async (_, e) => { if (await PasteFiles()) e.Handled = true; };
        Q.ContextFlyout = QMenu();
        Talk.Click += async (_, _) => await TalkClick();
        DictOk.Click += (_, _) => StopListening();
        DictCancel.Click += (_, _) => CancelListening();
        EndBtn.Click += (_, _) => EndTalk();
        MuteBtn.Click += (_, _) => MuteClick();
        Activated += FirstActivated;
        // Adds the press-scale effect to each of these buttons.
        foreach (var b in new ButtonBase[] { SignInButton, NewChat, Send, Mic, Talk, Plus, DictOk, DictCancel, MuteBtn, EndBtn, MeButton, SignOut }) PressFeel(b);
        Scroll.SizeChanged += (_, _) => FitThread();
        // Buttons that must read solid regardless of theme: CTAs dark brand
        // (light-on-dark theme), End talk red, or Download which otherwise
        // inherits the app theme and can come out pale.
        foreach (var b in new Button[] { SignInButton, NewChat, Send, DictOk }) Filled(b, fill, fillHover, white);
        Filled(EndBtn, red, redHover, white);
        Filled(DocDownload, fill, fillHover, white);
        AboutBtn.Click += async (_, _) => { MeButton.Flyout?.Hide(); await ShowAbout(); };
        ApplyTheme();
        try
        {
            uiSettings = new Windows.UI.ViewManagement.UISettings();
            // The colour change is queued onto the window's dispatcher before the theme is
            // applied, and it only matters when the theme preference is empty.
            uiSettings.ColorValuesChanged += (_, _) => DispatcherQueue.TryEnqueue(() =>
            {
                if (prefs.theme == "") ApplyTheme();  // follow the system when set to automatic
            });
        }
        catch { }
    }

    /// <summary>
    /// Any failure in connecting or loading the user lands on the sign-in screen with the error
    /// message.
    /// </summary>
    async System.Threading.Tasks.Task Start()
    {
        try
        {
            App.Trace("connect " + Store.Server);
            await Connect(Store.Server);
            App.Trace("connected");
            if (auth != null && await auth.HasAccount()) await LoadMe(); else ShowSignIn("");
            App.Trace("start done");
        }
        catch (Exception e) { App.Trace("start error " + e); ShowSignIn(e.Message); }
    }

    async System.Threading.Tasks.Task Connect(string server)
    {
        var url = server.Trim().TrimEnd('/');
        if (!url.StartsWith("http")) url = "https://" + url;
        var a = new Api(url);
        var (tenant, clientId) = await a.Config();
        // api and auth are replaced only after Config succeeds, and the server is saved last, so a
        // failed connect keeps the previous connection and stored address.
        api = a;
        auth = new Auth(tenant, clientId, Hwnd);
        Store.Server = url;
    }

    async System.Threading.Tasks.Task SignIn()
    {
        SignInError.Text = "";
        SignInButton.IsEnabled = false;
        try
        {
            // A typed server address is used only when the server box is showing and not blank;
            // otherwise the stored server is used if nothing is connected yet.
            if (ServerBox.Visibility == Visibility.Visible && ServerBox.Text.Trim().Length > 0)
                await Connect(ServerBox.Text);
            if (auth == null) await Connect(Store.Server);
            await auth!.SignIn(freshNeeded);
            // freshNeeded is cleared only after a successful sign-in, so a failure asks again the
            // same way next time.
            freshNeeded = false;
            await LoadMe();
        }
        catch (Exception e) { App.Trace("sign-in error " + e); SignInError.Text = e.Message; }
        finally { SignInButton.IsEnabled = true; }
    }
}
