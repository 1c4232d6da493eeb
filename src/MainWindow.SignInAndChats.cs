/*
 * Signs the user in, loads their profile, and runs the chat list and speech access for the main
 * window. LoadMe waits for a token and then the profile, enforcing the company's re-sign-in
 * interval and Windows Hello before it applies branding and shows the chats from `Store`. Any
 * failure or required re-sign-in clears `me` and shows the sign-in pane. Chat edits update
 * `convs`, save them under `me.upn` when a profile is loaded, and rebuild the list with
 * RenderChats. The speech token is cached in `live` until `liveUntil`, and a failure sets
 * `liveOff`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.UI;

namespace GarleTec;

public sealed partial class MainWindow : Window
{
    private async Task LoadMe()
    {
        try { App.Trace("load me: token");
              string tok = await auth.Token();
              App.Trace("load me: asking the service");
              var meTask = api.Me(tok);
              // The 2.5 second race only decides whether to show the waking notice, and `meTask`
              // keeps running. The second race waits on the same task, so a slow service gets
              // about 122.5 seconds in total before the timeout exception.
              if (await Task.WhenAny(meTask, Task.Delay(2500)) != meTask)
              { SignInError.Foreground = Muted;
                  SignInError.Text = "Waking up DorlaLor… this can take up to a minute.";
                  if (ChatPane.Visibility == Visibility.Visible) VoiceMsg("Waking up DorlaLor… this can take up to a minute.");
              }
              if (await Task.WhenAny(meTask, Task.Delay(120000)) != meTask)
                  throw new Exception("DorlaLor didn't answer in 2 minutes. Please try again.");
              me = await meTask; App.Trace("load me: ok");
            // NeedsFresh reads `me`, so it must run after `me` is assigned.
            if (NeedsFresh())
            {   App.Trace($"sign in again: last {Auth.LastSignIn()?.ToString("o") ?? "never"}, company rule every {me.app.signin.reauthHours} h");
                freshNeeded = true;
                // `h` is read before `me` is cleared because the message needs it. Only 168, 24
                // and 8 have their own wording, and any other value shows "every 30 days".
                int h = me.app.signin.reauthHours; me = null;
                ShowSignIn("Your company asks you to sign in again " +
                    (h == 168 ? "once a week" : h == 24 ? "once a day" : h == 8 ? "every 8 hours" : "every 30 days") + ".");
                return;
            }
            // `helloOk` limits the Hello prompt to one per sign-in; the watch timer resets it.
            if (me.app.signin.windowsHello && !helloOk)
            {   if (!await WindowsHello()) { me = null; ShowSignIn("Unlock with Windows Hello to continue: press Sign in."); return; }
                helloOk = true;
            }
            // The watch guards itself, so repeated LoadMe calls still run only one timer.
            StartSignInWatch();
            Warm();                                                   // wake it while the page loads
            SignInError.Foreground = new SolidColorBrush(Color.FromArgb(255, 180, 35, 24));
              SignInError.Text = ""; VoiceMsg("");                       // also clears any "Waking up…" message
        }
        catch (SignInNeeded) { ShowSignIn(""); return; }
        catch (Exception ex) { App.Trace("load me error " + ex.Message); SignInError.Foreground = new SolidColorBrush(Color.FromArgb(255, 180, 35, 24)); ShowSignIn(ex.Message); return; }
        // TryColor returns null for a malformed value, which keeps the default brand colours.
        if (TryColor(me.app.primary) is { } pc) { brand = pc; Primary = new SolidColorBrush(pc); }
        // `bubbleLight` moves each accent channel 86% of the way to white. For example, R = 0
        // gives 255 - 255 * 0.14 = 219.3, which truncates to 219.
        if (TryColor(me.app.accent)  is { } ac) { Accent.Color = ac; bubbleLight = Color.FromArgb(255,
            (byte)(255 - (255 - ac.R) * 0.14), (byte)(255 - (255 - ac.G) * 0.14), (byte)(255 - (255 - ac.B) * 0.14)); }
        ApplyTheme();
        UserName.Text = me.name ?? me.upn;
        Company.Text = string.IsNullOrEmpty(me.app.companyName) ? me.upn : me.app.companyName;
        Initial.Text = (me.name ?? me.upn)[..1].ToUpperInvariant();
        Disclaimer.Text = me.app.disclaimer ?? "";
        // `cur` starts as an empty conversation that is not in `convs` until Keep inserts it.
        convs = Store.Load(me.upn); cur = new Conversation();
        SetupSettings();
        RenderSystems();
        SignInPane.Visibility = Visibility.Collapsed; ChatPane.Visibility = Visibility.Visible;
        RenderChats(); Render(); Q.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Accepts only the form #RRGGBB. For example, "#1A2B3C" gives 26, 43, 60. A wrong length, a
    /// missing '#', or non-hex digits (Convert throws and the exception is caught) all give null.
    /// </summary>
    private static Windows.UI.Color? TryColor(string hex)
    {
        try { if (hex?.Length == 7 && hex[0] == '#') return Color.FromArgb(255,
            Convert.ToByte(hex.Substring(1, 2), 16), Convert.ToByte(hex.Substring(3, 2), 16), Convert.ToByte(hex.Substring(5, 2), 16)); } catch { }
        return null;
    }

    private bool NeedsFresh()
    {
        // Defaults to 24 hours when there is no profile or signin block; zero or a negative value
        // turns re-sign-in off.
        int hours = me?.app.signin?.reauthHours ?? 24;
        if (hours <= 0) return false;
        var last = Auth.LastSignIn();
        // A missing last sign-in counts as stale. For example, with an 8 hour rule and a sign-in
        // 8.5 hours ago, this returns true.
        return last == null || (DateTime.UtcNow - last.Value).TotalHours >= hours;
    }

    /// <summary>If the app stays open past the company's interval, require a fresh sign-in again.</summary>
    private void StartSignInWatch()
    {
        if (signInWatch != null) return;
        signInWatch = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
        signInWatch.Tick += (_, _) =>
        {
            // A skipped tick is retried on the next 15-minute tick, so a forced re-sign-in can lag
            // the interval by 15 minutes or more.
            if (me == null || busy || talking) return;              // never mid-question or mid-answer
            if (!NeedsFresh()) return;
            App.Trace("sign in again (app was open)");
            // Clearing `helloOk` makes LoadMe ask for Windows Hello again after the re-sign-in.
            freshNeeded = true; helloOk = false; me = null;
            ShowSignIn("Your company asks you to sign in again. Press Sign in.");
        };
        signInWatch.Start();
    }

    private void ShowSignIn(string err)
    {
        ChatPane.Visibility = Visibility.Collapsed; SignInPane.Visibility = Visibility.Visible;
        SignInError.Text = err;
    }

    private void RenderChats()
    {
        string term = ChatSearch.Text.Trim();
        // Matches the title or the text of any message, ignoring case. OrderByDescending is
        // stable, so pinned chats come first and keep their existing order within each group.
        shown = convs.Where(c => term.Length == 0 || c.title.Contains(term, StringComparison.OrdinalIgnoreCase)
            || c.view.Any(v => v.text.Contains(term, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(c => c.pinned).ToList();
        // The list is rebuilt from scratch, so item indexes line up with `shown`.
        Chats.Items.Clear();
        foreach (var c in shown)
        { var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            if (c.pinned) row.Children.Add(new FontIcon { Glyph = "\uE718", FontSize = 11, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = c.title, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            var menu = new Microsoft.UI.Xaml.Controls.MenuFlyout();
            var mRename = new MenuFlyoutItem { Text = "Rename", Icon = new FontIcon { Glyph = "\uE8AC" } };
            mRename.Click += async (_, _) => await RenameChat(c);
            var mPin = new MenuFlyoutItem { Text = c.pinned ? "Unpin" : "Pin to top", Icon = new FontIcon { Glyph = c.pinned ? "\uE77A" : "\uE718" } };
            // Each closure captures this iteration's `c`, because foreach gives every pass a fresh
            // variable.
            mPin.Click += (_, _) => { c.pinned = !c.pinned; if (me != null) Store.Save(me.upn, convs); RenderChats(); };
            menu.Items.Add(mRename); menu.Items.Add(mPin);
            // Delete is offered only when the company setting is exactly true.
            if (me?.app.allowDeleteChats == true)
            {   var mDel = new MenuFlyoutItem { Text = "Delete", Icon = new FontIcon { Glyph = "\uE74D" }, Foreground = red };
                mDel.Click += async (_, _) => await DeleteChat(c);
                menu.Items.Add(new MenuFlyoutSeparator());
                menu.Items.Add(mDel);
            }
            row.ContextFlyout = menu;
            var actions = new Grid { HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var more = new Button { Content = new FontIcon { Glyph = "\uE712", FontSize = 13 }, Width = 28, Height = 28, Padding = new Thickness(0),
                CornerRadius = new CornerRadius(14), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0), Opacity = c == cur ? 1 : 0.55,
                Flyout = menu };
            ToolTipService.SetToolTip(more, "Rename, pin or delete"); Grid.SetColumn(more, 1);
            actions.Children.Add(row); actions.Children.Add(more);
            Chats.Items.Add(actions);
        }
        if (term.Length > 0 && shown.Count == 0)
            Chats.Items.Add(new TextBlock { Text = "No chats match.", Foreground = Muted, FontSize = 12 });
        // IndexOf returns -1 when `cur` is unsaved or filtered out, which clears the selection.
        Chats.SelectedIndex = shown.IndexOf(cur);
    }

    private async Task DeleteChat(Conversation c)
    {
        var d = new ContentDialog
        {
            Title = "Delete this chat?",
            Content = "\"" + c.title + "\" will be removed permanently. The members of this chat, if any, will be notified that it was deleted, and so will you.",
            PrimaryButtonText = "Delete", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot, Background = Card, Foreground = Ink,
        };
        // Close is the default button, so pressing Enter cancels the delete.
        if (await d.ShowAsync() != ContentDialogResult.Primary) return;
        convs.Remove(c); Store.DeleteFiles(c);
        if (me != null) Store.Save(me.upn, convs);
        // Deleting the open chat switches to the first remaining chat, or to a new empty one if
        // none are left.
        if (c == cur) { cur = convs.Count > 0 ? convs[0] : new Conversation(); Render(); }
        RenderChats();
    }

    private void SetTitle(Conversation c, string t)
    {
        // Automatic titles never overwrite a title the user set (`named`). Blank titles and
        // unchanged titles are ignored, and the stored title is trimmed.
        if (string.IsNullOrWhiteSpace(t) || c.named || c.title == t) return;
        c.title = t.Trim();
        if (me != null) Store.Save(me.upn, convs);
        RenderChats();
        if (c == cur) ChatTitle.Text = c.title;
    }

    private async Task RenameChat(Conversation c)
    {
        // Preselects the whole title so typing replaces it.
        var tb = new TextBox { Text = c.title, SelectionStart = 0, SelectionLength = c.title.Length,
            MaxLength = 100, Width = 320 };
        var d = new ContentDialog
        {
            Title = "Rename chat", Content = tb, PrimaryButtonText = "Rename", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary, XamlRoot = Content.XamlRoot,
            Background = Card, Foreground = Ink,
        };
        if (await d.ShowAsync() != ContentDialogResult.Primary) return;
        string t = (tb.Text ?? "").Trim();
        if (t.Length == 0) return;
        // `named` locks the title against later SetTitle calls.
        c.named = true; c.title = t;
        if (me != null) Store.Save(me.upn, convs);
        RenderChats();
        if (c == cur) ChatTitle.Text = c.title;
    }

    /// <summary>
    /// Moves `cur` to the front, inserting it if it is new; Remove just returns false when `cur` is
    /// not in the list.
    /// </summary>
    private void Keep() { convs.Remove(cur); convs.Insert(0, cur); if (me != null) Store.Save(me.upn, convs); RenderChats(); }

    private static void SetCursor(UIElement el, bool resize)
    {
        // ProtectedCursor is not public, so it is set through reflection. Null restores the
        // default cursor, and any failure is ignored.
        try { typeof(UIElement).GetProperty("ProtectedCursor", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?.SetValue(el, resize ? Microsoft.UI.Input.InputSystemCursor.Create(Microsoft.UI.Input.InputSystemCursorShape.SizeWestEast) : null); }
        catch { }
    }

    private void OpenPic(string b64, string name)
    {
        docUrl = null;
        DocName.Text = name; DocNote.Text = "Picture you sent";
        DocWeb.Visibility = DocMsg.Visibility = Visibility.Collapsed;
        DocPicHost.Visibility = Visibility.Visible;
        LoadPic(DocPic, b64);
        // In wide mode the pane is at least 780 wide.
        DocCol.Width = new GridLength(docWide ? Math.Max(780, docWidth) : docWidth);
        DocPane.Visibility = Visibility.Visible;
    }

    private void CloseDoc()
    {
        DocPane.Visibility = Visibility.Collapsed; DocCol.Width = new GridLength(0);
        // Navigating to a blank page drops the previous document; errors are ignored.
        try { DocWeb.Source = new Uri("about:blank"); } catch { }
    }
    /// <summary>
    /// An async void wrapper lets event handlers start AskAsync without awaiting it.
    /// </summary>
    private async void Ask() => await AskAsync(false);

    private void VoiceMsg(string t, bool listening = false)
    {   VoiceStatus.Text = t; VoiceBar.Visibility = t.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        LiveDot.Visibility = listening ? Visibility.Visible : Visibility.Collapsed;
        if (listening)
        {   if (pulse == null)
            {   pulse = new Microsoft.UI.Xaml.Media.Animation.Storyboard { RepeatBehavior = Microsoft.UI.Xaml.Media.Animation.RepeatBehavior.Forever, AutoReverse = true };
                var a = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation { From = 1, To = 0.25, Duration = new Duration(TimeSpan.FromMilliseconds(600)) };
                Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(a, LiveDot); Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(a, nameof(UIElement.Opacity));
                pulse.Children.Add(a); }
            pulse.Begin(); }
        else pulse?.Stop();
        // Shows the stop icon only while listening and not speaking.
        MicIcon.Glyph = listening && !talking ? "\uE71A" : "\uE720";   // stop icon while listening, else mic
    }

    private void StopSpeaking()
    {
        stopGen++;
        sayQ.Clear();
        try { player?.Pause(); } catch { }
        // Completing `played` with false releases whatever awaits the current playback.
        played?.TrySetResult(false);
        CommMic.EchoStop();
    }

    private string MyLang()
    {
        // Precedence is the user's choice, then the company's setting, then en-US.
        if (prefs.language.Length > 0) return prefs.language;
        string lang = me?.app.speech.language;
        return string.IsNullOrEmpty(lang) ? "en-US" : lang;
    }

    /// <summary>
    /// Can return null when neither the user nor the company set a voice.
    /// </summary>
    private string MyVoice() => prefs.voice.Length > 0 ? prefs.voice : me?.app.speech.gender;

    private async Task<LiveToken> Live()
    {
        // Only the "azure" provider gets a live token.
        if (me?.app.speech.provider != "azure") return null;
        // The token is reused for 40 minutes by the local clock.
        if (live != null && DateTime.Now < liveUntil) return live;
        // Once a failure sets `liveOff`, later calls return null without retrying.
        if (liveOff) return null;
        try
        {   var info = await api.SpeechToken(await auth.Token());
            if (info.mode != "user" || info.resourceId.Length == 0) throw new Exception("service has no Speech resource");
            // An interactive prompt is allowed only on the first attempt.
            string pass = await auth.SpeechToken(info.scope, !livePrompted);
            livePrompted = true;
            try
            {   string body = pass.Split('.')[1].Replace('-', '+').Replace('_', '/');
                body += new string('=', (4 - body.Length % 4) % 4);
                var claims = JsonNode.Parse(Convert.FromBase64String(body));
                App.Trace($"speech pass for {claims["upn"] ?? claims["unique_name"] ?? claims["preferred_username"]} · tenant {claims["tid"]} · audience {claims["aud"]} · until {DateTimeOffset.FromUnixTimeSeconds((long)claims["exp"]).LocalDateTime:HH:mm}");
            }
            catch { }
            // The value passed on combines the resource id and the pass as "aad#resourceId#pass".
            info.token = "aad#" + info.resourceId + "#" + pass;
            live = info;
            liveUntil = DateTime.Now.AddMinutes(40);
            return live;
        }
        catch (Exception ex)
        {   App.Trace("speech access " + ex.Message);
            liveFailed = ex.Message; liveOff = true;
            return null;
        }
    }

    /// <summary>
    /// Finishing `heard` with the typed text ends listening and keeps what was heard.
    /// </summary>
    private void StopListening() => heard?.TrySetResult(Q.Text);

    private void CancelListening() => heard?.TrySetResult("\u0002");
}
