/*
 * Builds the chat thread on screen from the current conversation's view items and handles the
 * actions those items offer. Render throws away every control and rebuilds from cur.view on each
 * call: a greeting when the conversation is empty, otherwise user bubbles and bot messages, plus a
 * live block while busy. Bot messages can carry steps, source chips, "ask also" buttons, approval
 * cards and rating buttons. Their handlers (Decide, SendFeedback, AskAlso) change shared state
 * such as cur, busy and ViewItem fields, then call Keep and Render so the screen shows the change.
 * Pictures come either as inline base64 or as "url:"-prefixed addresses that are downloaded and
 * re-encoded before decoding.
 */
namespace GarleTec;

using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Dispatching;

public sealed partial class MainWindow
{
    /// <summary>
    /// Controls hold no state of their own between calls; anything typed into a control, such as a
    /// feedback note, is lost when Render runs again.
    /// </summary>
    void Render()
    {
        ChatTitle.Text = cur.view.Count == 0 ? "" : cur.title;
        ThreadPanel.Children.Clear();
        HelloHost.Children.Clear();
        HelloHost.Visibility = cur.view.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Scroll.Visibility = cur.view.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // An empty conversation shows only the greeting and returns early, so it never adds a live
        // block or scrolls.
        if (cur.view.Count == 0) { HelloHost.Children.Add(Hello()); return; }
        foreach (var it in cur.view) ThreadPanel.Children.Add(it.role == "user" ? UserBubble(it) : BotMessage(it));
        if (busy)
        {
            var live = new StackPanel { Spacing = 6 };
            // While no steps have arrived yet, a single placeholder step is shown, so the thinking
            // line is never blank.
            live.Children.Add(StepsLine(liveSteps.Count > 0 ? liveSteps : new List<Step> { new() { text = "Reading your question…" } }, null));
            // Partial answer text is drawn with null where BotMessage passes a copy callback.
            if (liveText.Length > 0) live.Children.Add(Markdown.Render(liveText, Ink, Link, null));
            ThreadPanel.Children.Add(WithAvatar(live));
        }
        // Queued at low priority so the scroll runs after the newly added children have had a
        // chance to lay out; the extra 2000 aims beyond the current ScrollableHeight.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => Scroll.ChangeView(null, Scroll.ScrollableHeight + 2000, null, true));
    }

    UIElement Hello() => new StackPanel
    { Spacing = 10, Margin = new Thickness(0, 120, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, Children =
        { new Border { Width = 64, Height = 64, CornerRadius = new CornerRadius(32), Background = Primary, HorizontalAlignment = HorizontalAlignment.Center,
              Child = new Image { Width = 42, Height = 42, Source = new BitmapImage(new Uri("ms-appx:///Assets/head-white.png")) } },
          new TextBlock { Text = "What can I find for you, " + (me?.name ?? "").Split(' ')[0] + "?", FontSize = 24, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center },
          new TextBlock { Text = "Ask once. DorlaLor asks the right systems for you.", Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Center } } };

    UIElement UserBubble(ViewItem v)
    {
        // Right-aligned column capped at 620 wide: pictures first, then document names, then the
        // text bubble.
        var wrap = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, MaxWidth = 620 };
        if (v.pics?.Count > 0)
        {
            var row = new WrapPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (var pic in v.pics)
            {
                var img = new Image { MaxHeight = 180, MaxWidth = 260, Stretch = Stretch.Uniform };
                // LoadPic is fire-and-forget, so the image starts empty and fills in when decoding
                // finishes, or stays empty if that fails.
                LoadPic(img, pic);
                var hit = new Button { Padding = new Thickness(0), BorderThickness = new Thickness(0), Background = new SolidColorBrush(Colors.Transparent),
                    Content = new Border { CornerRadius = new CornerRadius(12), Child = img, BorderBrush = Line, BorderThickness = new Thickness(1) } };
                hit.Click += (_, _) => OpenPic(pic, "Picture");
                row.Children.Add(hit);
            }
            wrap.Children.Add(row);
        }
        // A null docs list counts as empty; each entry is shown as its plain string next to a file
        // glyph.
        foreach (var doc in v.docs ?? new())
        {
            var file = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            file.Children.Add(new FontIcon { Glyph = "\uE8A5", FontSize = 14, Foreground = Link });
            file.Children.Add(new TextBlock { Text = doc, FontSize = 13, Foreground = Ink });
            wrap.Children.Add(new Border { Child = file, Background = Mist, CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 6, 12, 6), HorizontalAlignment = HorizontalAlignment.Right });
        }
        // With empty text no bubble is added, so a message made only of attachments shows just
        // those.
        if (v.text.Length > 0)
        {
            wrap.Children.Add(new Border
            {
                Background = Bubble, CornerRadius = new CornerRadius(18), Padding = new Thickness(16, 10, 16, 10),
                HorizontalAlignment = HorizontalAlignment.Right,
                Child = new TextBlock { Text = v.text, TextWrapping = TextWrapping.Wrap, Foreground = Ink, FontSize = 15, IsTextSelectionEnabled = true },
            });
        }
        return wrap;
    }

    /// <summary>
    /// Returns right away with no image set when Thumb gives null (a failed download); bytes that
    /// do not decode as base64 or as a picture are swallowed the same way.
    /// </summary>
    static async void LoadPic(Image img, string b64)
    {
        var png = await Thumb(b64);
        if (png == null) return;
        try
        {
            var bmp = new BitmapImage();
            await bmp.SetSourceAsync(new MemoryStream(Convert.FromBase64String(png)).AsRandomAccessStream());
            img.Source = bmp;
        }
        catch { /* undecodable */ }
    }

    /// <summary>
    /// A string without the "url:" prefix is taken as base64 already and returned unchanged;
    /// otherwise everything after the first four characters is fetched and re-encoded as base64, so
    /// LoadPic has one decoding path. A failed fetch yields null.
    /// </summary>
    static async Task<string?> Thumb(string b64)
    {
        if (!b64.StartsWith("url:")) return b64;
        try { using var http = new HttpClient(); return Convert.ToBase64String(await http.GetByteArrayAsync(b64[4..])); }
        catch { return null; }
    }

    // Wraps content in the avatar row. Used for bot messages and the thinking line.
    UIElement WithAvatar(UIElement content)
    {
        // Fixed auto column for the 32-pixel avatar, star column so the content takes the rest of
        // the width.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new Border
        {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Background = Primary,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new Image { Width = 22, Height = 22, Source = new BitmapImage(new Uri("ms-appx:///Assets/head-white.png")) },
        });
        // The cast throws if the content is not a FrameworkElement; every caller here passes a
        // StackPanel.
        Grid.SetColumn((FrameworkElement)content, 1);
        grid.Children.Add(content);
        return grid;
    }

    UIElement BotMessage(ViewItem v)
    {
        // Stacked in order: steps, answer text, made-file cards, source chips, "ask also" buttons,
        // approval card, then the copy and rating row.
        var col = new StackPanel { Spacing = 8 };
        if (v.steps is { Count: > 0 }) col.Children.Add(StepsLine(v.steps, v.ms));
        col.Children.Add(Markdown.Render(v.text, Ink, Link, t => Copy(t)));
        foreach (var m in v.made ?? new()) col.Children.Add(FileCard(m));
        if (v.sources is { Count: > 0 })
        {
            var chips = new WrapPanel { Spacing = 6 };
            foreach (var s in v.sources)
            {
                var chip = new Button
                {
                    Content = "✓ " + s.name, FontSize = 12, Background = Mist, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(12),
                };
                // One asked line per row, then the time in seconds to one decimal when known, e.g.
                // ms 2340 gives "2.3 s".
                ToolTipService.SetToolTip(chip, string.Join("\n", s.asked) + (s.ms is { } ms ? $"\n{ms / 1000.0:0.0} s" : ""));
                chips.Children.Add(chip);
            }
            col.Children.Add(chips);
        }
        // The "ask also" row is offered only on the last item of the thread, only when it had
        // sources and a user is loaded.
        if (v.sources is { Count: > 0 } && me != null && v == cur.view.LastOrDefault())
        {
            // Offers the user's tuts whose id is not already among this answer's sources, at most
            // eight of them.
            var others = me.tuts.Where(t => !v.sources.Any(s => s.id == t.id)).ToList();
            if (others.Count > 0)
            {
                var row = new WrapPanel { Spacing = 6 };
                foreach (var t in others.Take(8))
                {
                    // A trailing " Tut" is dropped for display, e.g. "Billing Tut" becomes
                    // "Billing"; AskAlso trims names the same way.
                    var name = t.name.EndsWith(" Tut") ? t.name[..^4] : t.name;
                    var btn = new Button { Content = "+ " + name, FontSize = 12, Background = new SolidColorBrush(Colors.Transparent), BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Foreground = Link };
                    ToolTipService.SetToolTip(btn, "Ask " + name + " too");
                    btn.Click += (_, _) => AskAlso(t, v);
                    row.Children.Add(btn);
                }
                col.Children.Add(row);
            }
        }

        if (v.pending is { } p)
        {
            var card = new StackPanel { Spacing = 8 };
            // The heading falls back to a generic line without a tut name and appends the action
            // after a colon when one is given.
            card.Children.Add(new TextBlock { Text = (p.tutName != null ? p.tutName + " wants to make a change" : "A change needs your approval") + (p.action != null ? ": " + p.action : ""), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            if (p.input != null) card.Children.Add(new TextBlock { Text = p.input.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), FontFamily = new FontFamily("Consolas"), FontSize = 12, Foreground = Muted, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
            // Decide sets decided before its request, so the buttons are replaced by "Answered."
            // on the next render even if the request then fails.
            if (v.decided) card.Children.Add(new TextBlock { Text = "Answered.", Foreground = Muted, FontSize = 12 });
            else
            {
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                var ok = new Button { Content = "Approve", CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 6, 16, 6) };
                Filled(ok, fill, fillHover, white);
                var no = new Button { Content = "Deny", Background = Mist, CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 6, 16, 6) };
                ok.Click += async (_, _) => await Decide(v, true);
                no.Click += async (_, _) => await Decide(v, false);
                PressFeel(ok); PressFeel(no);
                actions.Children.Add(ok); actions.Children.Add(no);
                card.Children.Add(actions);
            }
            col.Children.Add(new Border { Child = card, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(14), Background = Card });
        }

        // Errors are not answers and there is no message to rate; no copy/feedback row under them.
        if (!v.text.StartsWith("⚠"))
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            var copy = new Button { Content = "⧉ Copy", FontSize = 12, Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0), Foreground = Muted, Padding = new Thickness(4, 2, 4, 2) };
            copy.Click += (_, _) => Copy(v.text);
            row.Children.Add(copy);
            // Rating buttons appear only when the message has a ref; the copy button does not need
            // one.
            if (v.@ref != null)
            {
                // Paint fills the button when the stored rating equals its value; hovering
                // previews Mint or Gold unless already chosen, and leaving restores the painted
                // state.
                Button Rate(string glyph, int value, string tip)
                {
                    var icon = new FontIcon { Glyph = glyph, FontSize = 14 };
                    var b = new Button { Content = icon, CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 4, 10, 5) };
                    ToolTipService.SetToolTip(b, tip);
                    void Paint()
                    {
                        bool on = v.fb == value;
                        icon.Foreground = on ? white : Muted;
                        b.Background = on ? (value > 0 ? fill : Rose) : Mist;
                    }
                    Paint();
                    b.PointerEntered += (_, _) => { if (v.fb != value) b.Background = value > 0 ? Mint : Gold; };
                    b.PointerExited += (_, _) => Paint();
                    return b;
                }
                var good = Rate("\uE8E1", 1, "Good answer");
                var bad = Rate("\uE8E0", -1, "Bad answer");
                // Clicking thumbs-up again while it is already 1 sends 0, clearing the rating.
                good.Click += async (_, _) => await SendFeedback(v, v.fb == 1 ? 0 : 1, null);
                var note = new TextBox { PlaceholderText = "What was wrong? (optional)", Width = 280, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 120 };
                var snd = new Button { Content = "Send", CornerRadius = new CornerRadius(8) };
                Filled(snd, fill, fillHover, white);
                var panel = new StackPanel { Spacing = 8 };
                panel.Children.Add(note); panel.Children.Add(snd);
                var fly = new Flyout { Content = panel };
                // Thumbs-down opens the flyout instead of rating at once; -1 is sent only from
                // Send, with the note text, which may be empty.
                bad.Flyout = fly;
                snd.Click += async (_, _) => { fly.Hide(); await SendFeedback(v, -1, note.Text); };
                row.Children.Add(good);
                row.Children.Add(bad);
            }
            col.Children.Add(row);
        }

        return WithAvatar(col);
    }

    async Task Decide(ViewItem v, bool approved)
    {
        // Ignored while another request runs, when nothing is pending, or without api or auth.
        if (busy || v.pending == null || api == null || auth == null) return;
        v.decided = true;
        // Setting busy before Render shows the live block while the decision is sent.
        busy = true; Render();
        try
        {
            var token = await auth.Token();
            var json = await api.Decide(token, v.pending.id, approved);
            var reply = json["reply"]?.GetValue<string>() ?? "(no answer)";
            // Both lines go into the message history, but only the bot reply is added to the view.
            cur.messages.Add(new("user", approved ? "(I approved the change.)" : "(I denied the change.)"));
            cur.messages.Add(new("assistant", reply));
            cur.view.Add(new ViewItem
            {
                role = "bot",
                text = reply,
                pending = json["pending"] is JsonObject po ? JsonSerializer.Deserialize<Pending>(po) : null,
                @ref = json["ref"]?.GetValue<string>(),
            });
        }
        catch (SignInNeeded) { ShowSignIn("Please sign in again."); }
        catch (Exception e) { cur.view.Add(new ViewItem { role = "bot", text = "⚠ " + e.Message }); }
        // Reached after success and after either catch, so busy is cleared and the thread redrawn
        // on those paths.
        busy = false;
        Keep(); Render();
    }

    async Task SendFeedback(ViewItem v, int rating, string? note)
    {
        if (api == null || auth == null) return;
        // If v is not in the view, IndexOf gives -1, Max makes it 0, Take(0) is empty and the
        // question becomes "".
        var i = cur.view.IndexOf(v);
        var q = cur.view.Take(Math.Max(0, i)).LastOrDefault(x => x.role == "user")?.text ?? "";
        // The rating shows at once; if the request fails it is set to 0, not to its earlier value,
        // and an error is voiced.
        v.fb = rating; Keep(); Render();
        try
        {
            var token = await auth.Token();
            // A missing ref is sent as "" and missing tuts as an empty list.
            await api.Feedback(token, rating, q, v.text, note, v.@ref ?? "", v.tuts ?? new());
        }
        catch (Exception e)
        {
            v.fb = 0; Keep(); Render();
            VoiceMsg("Could not send feedback: " + e.Message, false);
        }
    }

    void AskAlso(TutInfo t, ViewItem v)
    {
        if (busy) return;
        var name = t.name.EndsWith(" Tut") ? t.name[..^4] : t.name;
        // Focus list is the ids already used as sources plus the new tut id, set before Ask runs.
        askAlsoFocus = (v.sources ?? new List<Source>()).Select(x => x.id).Append(t.id).ToList();
        Q.Text = "Also check " + name + " for that.";
        Ask();
    }

    /// <summary>
    /// Null when no user is loaded or nothing is switched off; otherwise the user's tut ids minus
    /// the off ones, e.g. tuts a, b, c with b off gives [a, c], and all off gives an empty list
    /// rather than null.
    /// </summary>
    List<string>? SelectedSystems()
        => me is { } m && prefs.offSystems.Count > 0
            ? m.tuts.Select(t => t.id).Where(id => !prefs.offSystems.Contains(id)).ToList()
            : null;
}
