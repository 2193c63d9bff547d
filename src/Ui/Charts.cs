using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Hourglass.Core;

namespace Hourglass.Ui;

/// <summary>
/// Base for the shapes the views draw their colour as: a band, a timeline, a week,
/// an hour-by-hour grid.
///
/// Each one keeps track of the cursor, so the charts that have something to say
/// about the spot under it can read it out in a tooltip.
/// </summary>
public abstract class Chart : FrameworkElement
{
    /// <summary>Plain type, no font file shipped. "Segoe UI Variable" only exists on
    /// Windows 11; on ten it silently falls back to something that renders.</summary>
    protected static readonly Typeface Face = new("Segoe UI");

    protected Point? Hover;

    protected Chart()
    {
        MouseMove += (_, e) => { Hover = e.GetPosition(this); InvalidateVisual(); };
        MouseLeave += (_, _) => { Hover = null; InvalidateVisual(); };
        // Every chart subscribes to a static event and never unsubscribes, so the event holds each
        // chart for as long as it lives.
        Kit.ThemeChanged += InvalidateVisual;
    }

    protected FormattedText Text(string s, double size, Brush brush, bool bold = false)
        => new(s, CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            bold ? new Typeface(Face.FontFamily, System.Windows.FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal) : Face,
            size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected void Tip(DrawingContext dc, Point at, params string[] lines)
    {
        // Empty lines are dropped before styling, so whichever line survives first is the bold
        // heading.
        var ls = lines.Where(l => l != "").Select((l, i) => Text(l, 12, i == 0 ? Kit.Fg : Kit.Dim, bold: i == 0)).ToList();
        if (ls.Count == 0) return;
        double w = ls.Max(t => t.Width) + 20, h = ls.Sum(t => t.Height) + 14;
        // The tooltip sits right of and above the cursor, pushed back inside the chart when it
        // would spill; Math.Max keeps the clamp range valid when the tip is wider than the chart.
        double x = Math.Clamp(at.X + 14, 0, Math.Max(0, ActualWidth - w));
        double y = Math.Clamp(at.Y - h - 8, 0, Math.Max(0, ActualHeight - h));
        dc.DrawRoundedRectangle(Kit.Panel2, new Pen(Kit.Line, 1), new Rect(x, y, w, h), 6, 6);
        double ty = y + 7;
        foreach (var t in ls) { dc.DrawText(t, new Point(x + 10, ty)); ty += t.Height; }
    }

    /// <summary>Claims the full box, so a click anywhere on a chart reads as a miss
    /// rather than falling through to the window and dragging it.</summary>
    protected void HitArea(DrawingContext dc)
        => dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
}

/// <summary>Width of something read as a share of the same something, in one band.
/// What changes between screens is what the width means: how the day was split, or
/// what each application in it cost.</summary>
public sealed class SplitBar : Chart
{
    private (string Label, long Value, Brush Brush)[] _parts = [];

    public SplitBar() => Height = 14;

    public void Set(params (string Label, long Value, Brush Brush)[] parts) { _parts = parts; InvalidateVisual(); }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight, total = _parts.Sum(p => p.Value);
        // Clipped to a pill shape so the end segments take the rounded corners.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h), h / 2, h / 2));
        dc.DrawRectangle(Kit.Panel2, null, new Rect(0, 0, w, h));
        double x = 0;
        if (total > 0)
            foreach (var (_, v, b) in _parts)
            {
                double pw = w * v / total;
                // Each part but a tiny one gives up a pixel as a gap; x still advances by the full
                // width so the parts add up to w.
                dc.DrawRectangle(b, null, new Rect(x, 0, Math.Max(0, pw - (pw > 3 ? 1 : 0)), h));
                x += pw;
            }
        dc.Pop();
    }
}

/// <summary>The day as a ribbon, one mark per block in its category's colour, with
/// the hours marked underneath. The tooltip names the block under the cursor.</summary>
public sealed class TimelineBar : Chart
{
    private long _from;
    private List<Block> _blocks = [];
    private Func<Block, string> _name = _ => "";

    public TimelineBar() => Height = 74;

    public void Set(List<Block> blocks, long dayStart, Func<Block, string> name)
    {
        _blocks = blocks; _from = dayStart; _name = name; InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        HitArea(dc);
        double w = ActualWidth;
        const double top = 4, h = 40;
        dc.DrawRoundedRectangle(Kit.Panel2, null, new Rect(0, top, w, h), 6, 6);
        dc.PushClip(new RectangleGeometry(new Rect(0, top, w, h), 6, 6));
        foreach (var b in _blocks)
        {
            // One day is 86,400,000 ms across the full width; a block starting six hours in sits
            // at a quarter of it. Blocks past the day are cut off by the clip.
            double x0 = (b.Start - _from) / 86_400_000.0 * w;
            double x1 = (b.End - _from) / 86_400_000.0 * w;
            // At least one pixel wide, so a block of a few seconds still shows.
            dc.DrawRectangle(Kit.CatBrush[b.Cat], null, new Rect(x0, top, Math.Max(1, x1 - x0), h));
        }
        dc.Pop();
        for (int hr = 0; hr <= 24; hr += 3)
        {
            double x = w * hr / 24.0;
            var lb = Text(hr.ToString("00") + ":00", 11, Kit.Faint);
            dc.DrawText(lb, new Point(Math.Clamp(x - lb.Width / 2, 0, w - lb.Width), top + h + 8));
            if (hr is > 0 and < 24) dc.DrawLine(new Pen(Kit.Line, 1), new Point(x, top + h), new Point(x, top + h + 5));
        }
        if (Hover is not { } p || p.Y < top || p.Y > top + h) return;
        // Inverse of the x mapping: at 800 px wide, x = 400 gives twelve hours after dayStart.
        long at = _from + (long)(p.X / w * 86_400_000.0);
        double reach = 4.0 / w * 86_400_000.0; // what four pixels are worth in milliseconds
        // Blocks within four pixels of the cursor count as hits so slivers drawn at the one-pixel
        // minimum can still be hovered. A block actually containing the cursor wins over a nearby
        // one, then the longest.
        var b0 = _blocks.Where(x => at >= x.Start - reach && at <= x.End + reach)
            .OrderByDescending(x => at >= x.Start && at <= x.End).ThenByDescending(x => x.End - x.Start).FirstOrDefault();
        // Block is a value type, so FirstOrDefault on no match gives a default with End zero; that
        // is the only case that skips the tooltip.
        if (b0.End == 0) return;
        Tip(dc, p, _name(b0), $"{Fmt.Clock(b0.Start)} – {Fmt.Clock(b0.End)}  ·  {Fmt.Span(b0.End - b0.Start)}", Cat.Names[b0.Cat]);
    }
}

/// <summary>One column per day, each one a stack of whatever fitted in it. <c>Ref</c>
/// is drawn across at its own height as a dashed line, and the scale always reaches
/// it. A day with nothing in it keeps its column and its date.</summary>
public sealed class StackedBars : Chart
{
    public double Ref;
    public Func<double, string> Format = v => Fmt.Span((long)v);
    public double Unit = 3_600_000;
    public string RefLabel = "";

    private string[] _labels = [], _tips = [], _names = [];
    private double[][] _values = [];
    private Brush[] _brushes = [];

    public StackedBars() => Height = 220;

    public void Set(string[] labels, string[] tips, double[][] values, Brush[] brushes, string[] names)
    {
        _labels = labels; _tips = tips; _values = values; _brushes = brushes; _names = names;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        HitArea(dc);
        double w = ActualWidth, h = ActualHeight, axis = 46, bottom = 22, top = 8;
        double plotW = w - axis, plotH = h - bottom - top;
        if (plotW <= 0 || plotH <= 0 || _values.Length == 0) return;

        double max = Math.Max(_values.Max(v => v.Sum()), Ref);
        double step = new[] { 0.25, .5, 1, 2, 3, 4, 6, 8, 12, 24, 50, 100, 250, 500, 1000 }
            .FirstOrDefault(s => s * Unit * 4 >= max, 2_000) * Unit;
        // With nothing recorded and no Ref the scale would otherwise be the smallest step; one
        // unit gives an empty chart a readable axis.
        if (max <= 0) step = Unit;
        // The top of the scale is a whole number of steps and never less than one, so the
        // divisions by cap below never divide by zero.
        double cap = Math.Max(step, Math.Ceiling(max / step) * step);
        var grid = new Pen(Kit.Line, 1);
        // The half added to cap keeps the last gridline despite rounding drift from adding
        // fractional steps.
        for (double v = 0; v <= cap + .5; v += step)
        {
            double y = top + plotH - v / cap * plotH;
            dc.DrawLine(grid, new Point(axis, y), new Point(w, y));
            // Whole hours read as "3h" only when the unit is an hour; anything else goes through
            // Format.
            var l = Text(v == 0 ? "0" : Unit == 3_600_000 && v % 3_600_000 == 0 ? $"{v / 3_600_000:0}h" : Format(v), 11, Kit.Faint);
            dc.DrawText(l, new Point(axis - l.Width - 8, y - l.Height / 2));
        }
        int n = _values.Length;
        double groupW = plotW / n, barW = Math.Min(46, Math.Max(2, groupW * .68));
        // Labels are spaced at least about thirty pixels apart: 60 days over 600 px labels every
        // third day.
        int step2 = (int)Math.Ceiling(n * 30.0 / plotW);
        // Under the cursor's column only, because that is the column the tooltip is
        // about. A whole-chart tint would put a block behind every label too.
        int hot = Hover is { } p0 && p0.X >= axis ? (int)((p0.X - axis) / groupW) : -1;
        for (int i = 0; i < n; i++)
        {
            double x = axis + groupW * i + (groupW - barW) / 2, y = top + plotH;
            if (i == hot) dc.DrawRectangle(Kit.Alpha(Kit.Dim, 28), null, new Rect(axis + groupW * i, top, groupW, plotH));
            for (int k = 0; k < _values[i].Length; k++)
            {
                double bh = _values[i][k] / cap * plotH;
                if (bh <= 0) continue;
                // Segments taller than three pixels lose a sliver so adjacent stack colours stay
                // apart, and none shrinks below half a pixel.
                dc.DrawRectangle(_brushes[k], null, new Rect(x, y - bh, barW, Math.Max(.5, bh - (bh > 3 ? .6 : 0))));
                y -= bh;
            }
            // Fewer labels than columns is allowed; the extra columns just go unlabelled.
            if (i % Math.Max(1, step2) == 0 && i < _labels.Length)
            {
                var l = Text(_labels[i], 11, Kit.Faint);
                dc.DrawText(l, new Point(axis + groupW * i + groupW / 2 - l.Width / 2, top + plotH + 5));
            }
        }
        if (Ref > 0)
        {
            double y = top + plotH - Ref / cap * plotH;
            dc.DrawLine(new Pen(Kit.Dim, 1) { DashStyle = new DashStyle([4, 4], 0) }, new Point(axis, y), new Point(w, y));
            var l = Text(RefLabel, 11, Kit.Dim);
            dc.DrawText(l, new Point(w - l.Width - 4, y - l.Height - 2));
        }
        // The cursor past the last column, or over the axis, gives no tooltip.
        if (hot < 0 || hot >= n || Hover is not { } h0) return;
        var lines = new List<string> { hot < _tips.Length ? _tips[hot] : "", "Total  " + Format(_values[hot].Sum()) };
        // With a single series the breakdown would only repeat the total.
        if (_names.Length > 1)
            for (int k = 0; k < _values[hot].Length; k++) if (_values[hot][k] > 0) lines.Add(_names[k] + "  " + Format(_values[hot][k]));
        Tip(dc, h0, [.. lines]);
    }
}

/// <summary>Hour by hour, one row per label, each cell shaded by how much of that
/// hour was on screen.</summary>
public sealed class Heatmap : Chart
{
    private string[] _rows = [];
    private long[][] _cells = [];
    private const double Label = 74, Axis = 20;

    public void Set(string[] rows, long[][] cells)
    {
        _rows = rows; _cells = cells;
        // Height follows the row count: up to seven rows at 26 px, more at 15. With no rows one
        // row of space is kept.
        Height = Axis + Math.Max(1, rows.Length) * RowHeight(rows.Length) + 2;
        InvalidateVisual();
    }

    private static double RowHeight(int rows) => rows <= 7 ? 26 : 15;

    protected override void OnRender(DrawingContext dc)
    {
        HitArea(dc);
        double w = ActualWidth - Label, rh = RowHeight(_rows.Length), cw = w / 24;
        if (w <= 0) return;
        for (int h = 0; h < 24; h += 3)
            dc.DrawText(Text(h.ToString("00"), 11, Kit.Faint), new Point(Label + cw * h + 2, 0));
        for (int r = 0; r < _rows.Length; r++)
        {
            double y = Axis + r * rh;
            var lb = Text(_rows[r], 11, Kit.Dim);
            dc.DrawText(lb, new Point(0, y + (rh - 2 - lb.Height) / 2));
            for (int h = 0; h < 24; h++)
            {
                var cell = new Rect(Label + cw * h, y, Math.Max(1, cw - 2), rh - 2);
                // A cell is full at one hour; more than an hour is clamped rather than overflowing
                // the shading.
                double f = Math.Clamp(_cells[r][h] / 3_600_000.0, 0, 1);
                dc.DrawRoundedRectangle(Kit.Panel2, null, cell, 3, 3);
                // Alpha runs from 40 to 255 so any recorded time is visibly above the empty cell;
                // below about fifteen seconds in the hour nothing is drawn.
                if (f > .004) dc.DrawRoundedRectangle(Kit.Alpha(Kit.Accent, (byte)(40 + 215 * f)), null, cell, 3, 3);
            }
        }
        if (Hover is not { } p || p.X < Label || p.Y < Axis) return;
        int r2 = (int)((p.Y - Axis) / rh), h2 = (int)((p.X - Label) / cw);
        if (r2 < 0 || r2 >= _rows.Length || h2 < 0 || h2 > 23) return;
        // The hour after 23 wraps to 00.
        Tip(dc, p, $"{_rows[r2]}, {h2:00}:00 – {(h2 + 1) % 24:00}:00",
            _cells[r2][h2] > 0 ? Fmt.Span(_cells[r2][h2]) + " on screen" : "Nothing recorded");
    }

}
