/*
 * Turns a small subset of Markdown into a vertical stack of WinUI elements. Render walks the lines
 * and groups fenced code and pipe tables into blocks, while headings, list items and plain lines
 * each become one element. Running text goes through InlineText, which styles inline code, bold
 * and links. When a copy callback is given, it receives a table as tab-separated text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using MediaFontFamily = Microsoft.UI.Xaml.Media.FontFamily;

namespace GarleTec;

public static class Markdown
{
    public static SolidColorBrush CodeBg = new(Color.FromArgb(0xFF, 237, 241, 247));
    /// <summary>
    /// Group 1 is backtick code, group 2 is double-star bold, and groups 3 and 4 are a link's text
    /// and its http or https URL; InlineText tells them apart by which group succeeded.
    /// </summary>
    static readonly Regex Tok = new("`([^`]+)`|\\*\\*([^*]+)\\*\\*|\\[([^\\]]+)\\]\\((https?://[^)\\s]+)\\)");

    public static FrameworkElement Render(string src, SolidColorBrush ink, SolidColorBrush accent, Action<string>? copy = null)
    {
        var stack = new StackPanel { Spacing = 6 };
        // Carriage returns are dropped so that CRLF and LF input split into the same lines.
        var lines = src.Replace("\r", "").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var l = lines[i]; var t = l.Trim();
            if (t.StartsWith("```"))
            {
                // Lines up to the closing fence are kept verbatim, and the for loop's increment
                // then steps past that fence. An unclosed fence takes every remaining line. Any
                // text after the opening backticks is ignored.
                var code = new List<string>(); i++;
                while (i < lines.Length && !lines[i].Trim().StartsWith("```")) code.Add(lines[i++]);
                stack.Children.Add(new Border { Background = CodeBg, CornerRadius = new CornerRadius(6), Padding = new Thickness(8), Child = new TextBlock { Text = string.Join("\n", code), FontFamily = new MediaFontFamily("Consolas"), FontSize = 13, IsTextSelectionEnabled = true } });
            }
            else if (t.StartsWith("|"))
            {
                var rows = new List<string[]>();
                while (i < lines.Length && lines[i].Trim().StartsWith("|"))
                {
                    var cells = lines[i].Trim().Trim('|').Split('|').Select(c => c.Trim()).ToArray();
                    if (!cells.All(c => Regex.IsMatch(c, "^:?-{2,}:?$"))) rows.Add(cells);   // skip the |---|---| border
                    i++;
                }
                // Steps back so that the for loop's increment lands on the first line after the
                // table.
                i--;
                if (copy is not null)
                {
                    var tsv = string.Join("\n", rows.Select(r => string.Join("\t", r.Select(c => c.Replace("**", "")))));
                    var btn = new HyperlinkButton { Content = "⧉ Copy table", FontSize = 12, Padding = new Thickness(2) };
                    btn.Click += (_, _) => copy(tsv);
                    stack.Children.Add(btn);
                }
                int cols = rows.Count == 0 ? 0 : rows.Max(r => r.Length);
                // Each width is the longest cell text in that column, counted in characters; short
                // rows count as 0 for their missing columns.
                var widths = Enumerable.Range(0, cols).Select(c => rows.Max(r => c < r.Length ? r[c].Length : 0)).ToArray();
                bool wide = widths.Sum() > 90;   // wide grids stretch with weighted columns; narrow ones hug their content
                var grid = new Grid { Background = CodeBg, Padding = new Thickness(6), ColumnSpacing = 14, RowSpacing = 4,
                    HorizontalAlignment = wide ? HorizontalAlignment.Stretch : HorizontalAlignment.Left };
                // Example: widths 40, 30 and 12 sum to 82, so every column is Auto. Widths 50, 30
                // and 12 sum to 92, so the first two get star weights 50 and 30, while the third
                // stays Auto because it is 18 or less.
                for (int c = 0; c < cols; c++)
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = wide && widths[c] > 18
                        ? new GridLength(widths[c], GridUnitType.Star) : GridLength.Auto });
                for (int r = 0; r < rows.Count; r++)
                {
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    for (int c = 0; c < rows[r].Length; c++)
                    {
                        var cell = InlineText(rows[r][c], ink, accent, 13);
                        if (r == 0) cell.FontWeight = FontWeights.SemiBold;
                        Grid.SetRow(cell, r); Grid.SetColumn(cell, c);
                        grid.Children.Add(cell);
                    }
                }
                stack.Children.Add(grid);
            }
            else if (t.StartsWith("#"))
            {
                // One or two leading # characters give size 18; deeper levels give 16.
                int n = t.TakeWhile(ch => ch == '#').Count();
                var h = InlineText(t.Substring(n).Trim(), ink, accent, n <= 2 ? 18 : 16);
                h.FontWeight = FontWeights.Bold;
                stack.Children.Add(h);
            }
            else
            {
                // Matches an optionally indented -, *, • or a number followed by . or ), then
                // whitespace and the item text; each indent character adds 6 pixels of left
                // margin.
                var m = Regex.Match(l, @"^(\s*)([-*•]|\d+[.)])\s+(.*)$");
                if (m.Success)
                {
                    // Numbered items keep their own marker, such as 3), and every other marker is
                    // shown as •.
                    var bullet = char.IsDigit(m.Groups[2].Value[0]) ? m.Groups[2].Value : "•";
                    var grid = new Grid { ColumnSpacing = 6, Margin = new Thickness(m.Groups[1].Value.Length * 6, 0, 0, 0) };
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    var b = InlineText(m.Groups[3].Value, ink, accent);
                    Grid.SetColumn(b, 1);
                    grid.Children.Add(new TextBlock { Text = bullet, Foreground = ink, FontSize = 15 });
                    grid.Children.Add(b);
                    stack.Children.Add(grid);
                }
                else if (t.Length > 0) stack.Children.Add(InlineText(l, ink, accent));
            }
        }
        return stack;
    }

    /// <summary>
    /// Walks the Tok matches in order. The text before each match becomes a plain run, then the
    /// match becomes a Consolas run, a Bold span or an accent Hyperlink, and the tail after the
    /// last match closes the paragraph. Example: "see `x` and **y**" gives "see ", x in Consolas, "
    /// and ", bold y and an empty tail.
    /// </summary>
    static RichTextBlock InlineText(string s, SolidColorBrush ink, SolidColorBrush accent, double size = 15)
    {
        var rb = new RichTextBlock { FontSize = size, Foreground = ink, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, LineHeight = size * 1.4 };
        var p = new Paragraph();
        int pos = 0;
        foreach (Match m in Tok.Matches(s))
        {
            p.Inlines.Add(new Run { Text = s[pos..m.Index] });
            if (m.Groups[1].Success) p.Inlines.Add(new Run { Text = m.Groups[1].Value, FontFamily = new MediaFontFamily("Consolas") });
            else if (m.Groups[2].Success)
            {
                var bold = new Bold();
                bold.Inlines.Add(new Run { Text = m.Groups[2].Value });
                p.Inlines.Add(bold);
            }
            else
            {
                var link = new Hyperlink { NavigateUri = new Uri(m.Groups[4].Value), Foreground = accent };
                link.Inlines.Add(new Run { Text = m.Groups[3].Value });
                p.Inlines.Add(link);
            }
            pos = m.Index + m.Length;
        }
        p.Inlines.Add(new Run { Text = s[pos..] });
        rb.Blocks.Add(p);
        return rb;
    }
}
