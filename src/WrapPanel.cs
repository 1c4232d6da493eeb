/*
 * Lays out children left to right and starts a new row whenever the next child would pass the
 * available width, with Spacing between items and between rows. Measure and arrange apply the same
 * wrap rule to the children's desired sizes. Arrange also centres each row when the panel itself
 * is centre-aligned.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace GarleTec;

public sealed class WrapPanel : Panel
{
    public double Spacing { get; set; } = 6;

    protected override Size MeasureOverride(Size available)
    {
        double x = 0, y = 0, rowH = 0, widest = 0;
        foreach (UIElement c in Children)
        {
            c.Measure(new Size(available.Width, double.PositiveInfinity));
            var s = c.DesiredSize;
            // The x > 0 test keeps at least one child on every row, so a child wider than the
            // panel sits alone on its own row and overflows it.
            if (x > 0 && x + s.Width > available.Width) { y += rowH + Spacing; x = 0; rowH = 0; }
            x += s.Width + Spacing; rowH = System.Math.Max(rowH, s.Height);
            widest = System.Math.Max(widest, x - Spacing);
        }
        return new Size(double.IsInfinity(available.Width) ? widest : System.Math.Min(available.Width, widest), y + rowH);
    }

    protected override Size ArrangeOverride(Size final)
    {
        bool centre = HorizontalAlignment == HorizontalAlignment.Center;
        var rows = new System.Collections.Generic.List<(int from, int to, double width, double height)>();
        double x = 0, rowH = 0; int start = 0;
        for (int i = 0; i < Children.Count; i++)
        {
            var s = Children[i].DesiredSize;
            if (x > 0 && x + s.Width > final.Width)
            {
                rows.Add((start, i, x - Spacing, rowH)); start = i; x = 0; rowH = 0;
            }
            x += s.Width + Spacing; rowH = System.Math.Max(rowH, s.Height);
        }
        rows.Add((start, Children.Count, x - Spacing, rowH));
        double y = 0;
        foreach (var (from, to, width, height) in rows)
        {
            // Example: with a final width of 200, a row 120 wide starts at x = 40; a row wider
            // than the panel starts at 0.
            double rx = centre ? System.Math.Max(0, (final.Width - width) / 2) : 0;
            for (int i = from; i < to; i++)
            {
                var s = Children[i].DesiredSize;
                Children[i].Arrange(new Rect(rx, y, s.Width, s.Height));
                rx += s.Width + Spacing;
            }
            y += height + Spacing;
        }
        return final;
    }
}
