/*
 * Builds the main window's own controls: the chip bar that chooses which tuts a question goes to,
 * the expandable line that reports each step's progress and timing, a card for a made file, and
 * small helpers for copying text and laying out key/value rows. The chip bar reads me.tuts and
 * prefs.offSystems, and each click saves prefs and redraws the whole bar. The other builders keep
 * no state; each call returns a new element that the caller places.
 */
using System.Net.Http.Json;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using NAudio.Wave;
using System.Text.RegularExpressions;
using Windows.ApplicationModel.DataTransfer; // Copy: DataPackage + Clipboard
using Windows.Storage;
using WinRT.Interop;
using System.Runtime.InteropServices;

namespace GarleTec;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shared palette built by B from red, green and blue bytes; being static, every instance draws
    /// with the same brushes.
    /// </summary>
    private static SolidColorBrush Ink = B(17, 24, 42);
    private static SolidColorBrush Muted = B(95, 103, 120);
    private static SolidColorBrush Mist = B(237, 241, 247);
    private static SolidColorBrush Line = B(227, 231, 239);
    private static SolidColorBrush Card = B(255, 255, 255);
    // The rating buttons: a sent thumbs-down, and the hover tints of thumbs-up and thumbs-down.
    private static SolidColorBrush Rose = B(225, 29, 72);
    private static SolidColorBrush Mint = B(209, 245, 226);
    private static SolidColorBrush Gold = B(250, 235, 196);

    /// <summary>
    /// Matches a sign-off at the very end of a sentence, such as ", thanks, that's all", with the
    /// punctuation and the thanks both optional.
    /// </summary>
    private static readonly Regex TrailingStop = new Regex(@"[,.!?]?\s*(thanks|thank you)?,?\s*(that's all|that is all|bye|goodbye)\W*$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches only when the whole text is a stop phrase, with any non-word characters allowed
    /// around it.
    /// </summary>
    private static readonly Regex StopWords = new Regex(@"^\W*(stop|stop talking|that's all|bye|goodbye|thanks,? that's all)\W*$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Each word's index is its value, so NumWords[12] is "twelve"; it covers zero through twenty.
    /// </summary>
    private static readonly string[] NumWords =
    {
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
        "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen", "twenty",
    };
    /// <summary>
    /// Matches a whole hesitation sound such as "umm" or "mhm"; unlike the other patterns it has no
    /// IgnoreCase, so it only matches lowercase.
    /// </summary>
    private static readonly Regex Filler = new Regex("^(m+|h?m+m|u+h+|u+m+|a+h+|e+r+|e+h+|hmm+|mhm|uh-huh)$");
    /// <summary>
    /// Maps a lowercase, dotted file extension to its MIME type; the default comparer is
    /// case-sensitive, so ".PNG" is not found.
    /// </summary>
    private static readonly Dictionary<string, string> Kinds = new()
    {
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif", [".webp"] = "image/webp", [".pdf"] = "application/pdf",
    };
    /// <summary>
    /// Language tags in language-region form.
    /// </summary>
    private static readonly string[] CommonLangs =
    {
        "en-US", "en-GB", "en-CA", "fr-CA", "fr-FR", "es-ES", "es-MX", "ar-EG", "ar-SA",
        "de-DE", "it-IT", "pt-BR", "hi-IN", "ur-PK", "tr-TR", "zh-CN", "ja-JP", "ko-KR",
    };

    // ---- what you're asking it (the system chip bar) --------------------------
    //
    // One chip per tut; a chip that's off leaves that tut out of the question.
    // With fewer than two tuts the bar isn't drawn at all.

    private void RenderSystems()
    {
        // Clearing first matters because each chip click calls RenderSystems again; without it the
        // chips would pile up.
        SysBar.Children.Clear();
        // A missing user also hides the bar; the Clear above has already removed any old chips.
        if (me is null || me.tuts.Count < 2) { SysBar.Visibility = Visibility.Collapsed; return; }
        SysBar.Visibility = Visibility.Visible;

        foreach (var t in me.tuts)
        {
            var on = !prefs.offSystems.Contains(t.id);
            // Drops a trailing " Tut" (four characters, space included), so "Math Tut" shows as
            // "Math".
            var name = t.name.EndsWith(" Tut") ? t.name[..^4] : t.name;
            var b = new Button
            {
                Content = (on ? "✓ " : "") + name,
                FontSize = 12, CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 3, 10, 3),
                Background = on ? Mist : new SolidColorBrush(Colors.Transparent),
                Foreground = on ? Link : Muted,
                BorderBrush = Line, BorderThickness = new Thickness(on ? 0 : 1),
            };
            ToolTipService.SetToolTip(b, on ? $"Ask {name} (click to leave it out)" : $"Not asking {name} (click to include it)");
            // on is captured when the chip is drawn, so a click adds the id when it was on and
            // removes it when it was off; it never adds the same id twice. The redraw then shows
            // the new state.
            b.Click += (_, _) => { if (on) prefs.offSystems.Add(t.id); else prefs.offSystems.Remove(t.id); Store.SavePrefs(prefs); RenderSystems(); };
            PressFeel(b);
            SysBar.Children.Add(b);
        }

        // The link reads "Unselect all" only when offSystems is empty.
        var allOn = prefs.offSystems.Count == 0;
        var all = new HyperlinkButton { Content = allOn ? "Unselect all" : "Select all", FontSize = 12 };
        all.Click += (_, _) =>
        {
            // Unselect puts every tut's id into offSystems; Select empties the list.
            prefs.offSystems = allOn ? me.tuts.Select(t => t.id).ToList() : new List<string>();
            Store.SavePrefs(prefs); RenderSystems();
        };
        SysBar.Children.Add(all);
    }

    // ---- transparency (what it's doing, and why it took a while) --------------
    //
    // A line under the bubble names the current step (or, once finished, the
    // tuts it asked and the total time). Clicking it opens the full list of
    // steps, each ticked off with its own timing.

    private UIElement StepsLine(List<Step> steps, long? totalMs)
    {
        // Picks the last running step, or else the last step; steps must not be empty, since Last
        // throws on an empty list.
        var current = steps.LastOrDefault(s => s.state == "running") ?? steps.Last();
        // Once a total is known, the head joins the texts of the "tut:" steps, or falls back to
        // the current step's text, and adds seconds to one decimal: 12345 ms gives "12.3 s".
        var head = totalMs is long total
            ? $"{string.Join(" · ", steps.Where(s => s.id.StartsWith("tut:")).Select(s => s.text).DefaultIfEmpty(current.text))} · {total / 1000d:0.0} s"
            : current.text;

        // The full list starts hidden and only opens through the toggle below.
        var list = new StackPanel { Spacing = 4, Visibility = Visibility.Collapsed, Margin = new Thickness(2, 4, 0, 0) };
        foreach (var step in steps)
        {
            // Any state other than done or error gets a plain bullet.
            var mark = step.state == "done" ? "✓ " : step.state == "error" ? "✕ " : "• ";
            // A step with no timing shows no seconds.
            var took = step.ms is long ms ? $"  ({ms / 1000d:0.0} s)" : "";
            list.Children.Add(new TextBlock { Text = mark + step.text + took, Foreground = Muted, FontSize = 12 });
        }

        var chev = new FontIcon { Glyph = "\uE70D", FontSize = 10, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(new TextBlock { Text = head, Foreground = Muted, FontSize = 13 });
        row.Children.Add(chev);

        var toggle = new Button
        {
            Content = row,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0), Padding = new Thickness(0, 2, 0, 2),
        };
        toggle.Click += (_, _) =>
        {
            // The list's own visibility serves as the open/closed flag, and each click swaps both
            // it and the chevron glyph.
            var opening = list.Visibility == Visibility.Collapsed;
            list.Visibility = opening ? Visibility.Visible : Visibility.Collapsed;
            chev.Glyph = opening ? "\uE70E" : "\uE70D";
        };

        var box = new StackPanel();
        box.Children.Add(toggle);
        box.Children.Add(list);
        return box;
    }

    // ---- a file it made ---------------------------------------------------------

    private UIElement FileCard(MadeFile f)
    {
        // Unknown formats get a generic "FILE" badge in the muted colour.
        var (tag, color) = f.format switch
        {
            "xlsx" => ("XLS", B(29, 111, 66)),
            "docx" => ("DOC", B(43, 87, 154)),
            "pdf" => ("PDF", B(196, 48, 43)),
            _ => ("FILE", Muted),
        };

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.Add(new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(9), Background = color,
            Child = new TextBlock
            {
                Text = tag, Foreground = new SolidColorBrush(Colors.White), FontWeight = FontWeights.Bold, FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        });
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = f.name, FontWeight = FontWeights.SemiBold, Foreground = Ink });
        // Integer division rounds the size down, with a floor of 1: 500 bytes shows as 1 KB and
        // 3000 bytes as 2 KB.
        text.Children.Add(new TextBlock { Text = $"{Math.Max(1L, f.size / 1024L)} KB · click to open · kept 24 h", Foreground = Muted, FontSize = 12 });
        row.Children.Add(text);

        var card = new Button
        {
            Content = row, Background = Card, BorderBrush = Line,
            CornerRadius = new CornerRadius(14), Padding = new Thickness(10),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        card.Click += (_, _) => OpenDoc(f);
        return card;
    }

    /// <summary>
    /// Puts plain text on the system clipboard by wrapping it in a DataPackage.
    /// </summary>
    private static void Copy(string text)
    {
        var data = new DataPackage();
        data.SetText(text);
        Clipboard.SetContent(data);
    }

    /// <summary>
    /// The key sits in a fixed 110-pixel column and the value fills the rest, wrapping and
    /// selectable so it can be copied.
    /// </summary>
    internal static Grid InfoRow(string k, string v)
    {
        var g = new Grid { ColumnSpacing = 16 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var key = new TextBlock { Text = k, FontWeight = FontWeights.SemiBold };
        var value = new TextBlock { Text = v, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        Grid.SetColumn(value, 1);
        g.Children.Add(key);
        g.Children.Add(value);
        return g;
    }

    /// <summary>
    /// Adds a space only when both parts are non-empty: ("", "hi") gives "hi". A null argument
    /// throws on Length.
    /// </summary>
    internal static string JoinWords(string a, string b)
    {
        if (a.Length == 0) return b;
        if (b.Length == 0) return a;
        return a + " " + b;
    }
}
