/*
 * Part of the main window that handles light and dark theming, alongside the window's field block
 * for sign-in, Live Talk speech and audio, playback and animation state. ApplyTheme picks dark or
 * light mode from the saved preference or the system background. It then recolours the shared
 * named brushes in place and swaps the logo image. If a user is loaded, it re-renders the chat,
 * systems and files so existing content picks up the new colours. Mix, Filled and SystemDark are
 * the static helpers behind these colour choices and button styling.
 */
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using Microsoft.Identity.Client;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using NAudio.Wave;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Media.Playback;
using Windows.UI;
using Windows.UI.ViewManagement;
using Windows.Storage.Pickers;
using Windows.Storage;
using Windows.Storage.Streams;

namespace GarleTec;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// ApplyTheme checks me: while it is null, a theme change recolours brushes but re-renders
    /// nothing.
    /// </summary>
    Api api; Auth auth; Me? me;
    bool busy; CancellationTokenSource? cts; bool dark;
    readonly UISettings uiSettings = new();
    bool started; MediaPlayer? thinkPlayer;
    bool acked;
    bool ackPending;
    bool acking;
    int waitGen;
    int serverSaid;
    bool freshNeeded;
    bool helloOk;
    DispatcherTimer? signInWatch;
    string? docUrl;
    bool docWide; bool gripping;
    LiveToken? live; DateTime liveUntil;             // cached Live Talk grant, reused while valid
    SpeechRecognizer? rec;
    TaskCompletionSource<string?>? heard;            // single-shot (text-to-talk dictation + ASK AI Live fallback)
    bool talking; MediaPlayer? player;                // Live Talk reply (stop-able via StopSpeaking)
    TaskCompletionSource<bool>? played;
    Storyboard? pulse;
    bool liveOff;
    bool livePrompted;
    SpeechRecognizer? tRec; WaveInEvent? tWave; CommMic? tComm; PushAudioInputStream? tPush;
    string? nextQ;
    TaskCompletionSource<bool>? qReady;
    bool liveSession;
    bool endAfter;
    int restarts;
    bool liveBroke;
    Task<CommMic?>? preTask;
    bool echoGuard;
    DateTime lastPartialAt;
    DispatcherTimer? endTimer;
    bool FinalFromUs;
    string? currentQ;
    string? cancelledQ;
    bool spokeAny;
    DispatcherTimer? speakAnim; double animT;
    Storyboard? rings;
    bool muted;
    int sayCount;
    bool restNoted;
    bool cutOff;
    string? spokenFinal;
    List<string>? askAlsoFocus;
    Task? pump;
    bool speakNow, sayAny;
    bool interrupted;
    int stopGen;
    WaveInEvent? watch;
    int loud;
    bool settingUp;
    bool settingsWired;
    void ApplyTheme()
    {
        // Writes the first RGB triple in light mode and the second in dark mode into the existing
        // brush, so elements already using that brush change colour without being reassigned.
        void Set(SolidColorBrush br, byte r, byte g, byte b, byte r2, byte g2, byte b2)
            => br.Color = dark ? Color.FromArgb(255, r2, g2, b2) : Color.FromArgb(255, r, g, b);

        // "dark" forces dark and "light" forces light; any other value, including null, follows
        // SystemDark.
        dark = prefs.theme == "dark" || (prefs.theme != "light" && SystemDark());
        var t = dark ? ElementTheme.Dark : ElementTheme.Light;       // flips the native combo items too
        Root.RequestedTheme = t;
        SettingsPanel.RequestedTheme = t;                            // popup is its own root — match it
        Set(Ink, 17, 24, 42, 236, 239, 244);
        Set(Muted, 95, 103, 120, 160, 168, 184);
        Set(Mist, 237, 241, 247, 42, 47, 56);
        Set(Line, 227, 231, 239, 48, 53, 63);
        Set(Card, 255, 255, 255, 35, 39, 47);

        // In dark mode the light bubble colour is pulled 82% toward a dark grey; a channel of 255
        // becomes 255 + (27 − 255) × 0.82 ≈ 68.
        Bubble.Color = dark ? Mix(bubbleLight, Color.FromArgb(255, 27, 30, 36), 0.82) : bubbleLight;
        fill.Color = dark ? Mix(brand, Colors.White, 0.14) : brand;
        // Must run after fill.Color is set, because hover is derived from the current fill and is
        // always 14% lighter than it.
        fillHover.Color = Mix(fill.Color, Colors.White, 0.14);
        Link.Color = dark ? Mix(Accent.Color, Colors.White, 0.25) : brand;
        Markdown.CodeBg = Mist;

        var logo = new BitmapImage(new Uri(dark ? "ms-appx:///Assets/logo-white.png" : "ms-appx:///Assets/logo-navy.png"));
        SideLogo.Source = logo;
        SignInLogo.Source = logo;

        // Bubbles already drawn hold the old colours, so they are rebuilt once brushes are
        // updated.
        if (me is not null) { Render(); RenderSystems(); RenderFiles(); }   // recolour existing bubbles for the new mode
    }

    /// <summary>
    /// Builds a new fully opaque brush on each call, so callers get separate brush instances.
    /// </summary>
    static SolidColorBrush B(byte r, byte g, byte b) => new(Color.FromArgb(255, r, g, b));
    // Buttons keep their own state triggers, which use system brushes and ignore
    // RequestedTheme — theming only Background/Foreground leaves hover/press stuck
    // on the system light colors in dark mode. Override ThemeResource lookups too.
    static void Filled(Button b, Brush bg, Brush hover, Brush fg)
    {
        // Pointer-over and pressed share the hover brush for both background and border, while
        // every foreground state uses fg.
        b.Background = bg; b.Foreground = fg;
        b.Resources["ButtonBackground"] = bg;
        foreach (var k in new[] { "ButtonBackgroundPointerOver", "ButtonBackgroundPressed" })
            b.Resources[k] = hover;
        foreach (var k in new[] { "ButtonForeground", "ButtonForegroundPointerOver", "ButtonForegroundPressed" })
            b.Resources[k] = fg;
        foreach (var k in new[] { "ButtonBorderBrushPointerOver", "ButtonBorderBrushPressed" })
            b.Resources[k] = hover;
    }
    /// <summary>
    /// Linear blend per channel with alpha forced opaque; t = 0 gives a, t = 1 gives b, and the
    /// byte cast truncates, e.g. 17 toward 255 at 0.14 gives 50.32, stored as 50.
    /// </summary>
    static Windows.UI.Color Mix(Color a, Color b, double t) => Color.FromArgb(255,
        (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
    static bool SystemDark()
    {
        // Only the red channel of the system background is tested: below 128 counts as dark. Any
        // exception falls back to light.
        try { var c = new UISettings().GetColorValue(UIColorType.Background); return c.R < 128; }
        catch { return false; }
    }
}
