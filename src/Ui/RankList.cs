/*
 * Fills this panel with ranked rows for apps or sites. Each row has an icon, the name, a category
 * and rating line, a bar scaled against the first item, the duration, the share of the total and,
 * optionally, a trend against the previous period. Set rebuilds all rows on each call, and rows
 * react to clicks only when Clicked is set and the list holds apps. Legend turns name, duration
 * and brush tuples into swatch entries, and its Categories and Ratings build those tuples from
 * per-category and per-rating totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Hourglass.Core;

namespace Hourglass.Ui;

/// <summary>
/// A ranked list: one row per app or site.
/// </summary>
public sealed class RankList : StackPanel
{
    /// <summary>
    /// Read while Set builds rows, so assigning it after Set has no effect until the next Set.
    /// </summary>
    public Action<Usage>? Clicked;

    public void Set(IReadOnlyList<Usage> items, long totalMs, Catalog catalog, bool sites, bool trend, int max, string empty)
    {
        Children.Clear();
        if (items.Count == 0) { Children.Add(Kit.T(empty, 12.5, Kit.Faint)); return; }
        // Bars are scaled against items[0], so the list is expected largest first; Math.Max keeps
        // the divisor at least 1 when the top value is 0. E.g. top 3,600,000 ms and a row of
        // 900,000 ms give a bar at 25.
        long top = Math.Max(1, items[0].Ms);
        foreach (var u in items.Take(max))
        {
            var grid = new Grid();
            // Columns are icon, name, bar, duration and share; a width of 0 marks the star column,
            // which gives the name all leftover space.
            foreach (double w in new[] { 30d, 0d, 110d, 72d, 46d }) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = w == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w) });
            // The trend column is added only when asked for, matching the column 5 cell placed
            // below.
            if (trend) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });

            // Sites get a badge with an initial, apps the icon looked up in the catalog; both take
            // their category's brush.
            var icon = sites ? Kit.Initial(u.Name, 20, Kit.CatBrush[u.Cat]) : Kit.Icon(catalog.App(u.AppId), 20, Kit.CatBrush[u.Cat]);
            icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            icon.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            grid.Children.Add(icon);

            var text = Kit.Stack(1,
                Kit.T(u.Name, 13, wrap: false),
                Kit.T(Cat.Names[u.Cat] + "  ·  " + Rating.Names[u.Rating], 11, Kit.Faint, wrap: false));
            text.VerticalAlignment = VerticalAlignment.Center;
            Put(grid, text, 1);

            var bar = new Meter(6) { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
            bar.Set(100.0 * u.Ms / top, Kit.CatBrush[u.Cat]);
            Put(grid, bar, 2);

            Put(grid, Right(Kit.T(Fmt.Span(u.Ms), 13, null, true)), 3);
            Put(grid, Right(Kit.T(Fmt.Share(u.Ms, totalMs), 12.5, Kit.Dim)), 4);
            if (trend) Put(grid, Right(Trend(u.Ms, u.PrevMs)), 5);

            var row = new Border
            {
                Child = grid,
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(-8, 0, -8, 0),
                CornerRadius = new CornerRadius(6),
                Background = Brushes.Transparent,
            };
            // Only app rows can be clicked; sites have no page of their own.
            if (Clicked is not null && !sites)
            {
                row.Cursor = Cursors.Hand;
                row.MouseEnter += (_, _) => row.Background = Kit.Panel2;
                row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
                // The lambda captures this row's own Usage, so each row reports its own item.
                row.MouseLeftButtonUp += (_, _) => Clicked(u);
            }
            Children.Add(row);
        }
        // E.g. 12 items with max 10 add the line "and 2 more".
        if (items.Count > max) Children.Add(Kit.T($"and {items.Count - max} more", 12, Kit.Faint));
    }

    private static void Put(Grid g, UIElement e, int col) { Grid.SetColumn(e, col); g.Children.Add(e); }
    private static TextBlock Right(TextBlock t) { t.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; t.VerticalAlignment = VerticalAlignment.Center; return t; }

    /// <summary>“▲ 30%” compared with the day before, "new" when there was none, or a dash.</summary>
    public static TextBlock Trend(long ms, long prev)
    {
        // A previous value under 60,000 ms (one minute) counts as nothing: the result is "new" if
        // the current value reaches a minute, else a dash.
        if (prev < 60_000) return Kit.T(ms >= 60_000 ? "new" : "–", 12, Kit.Faint);
        // E.g. prev 600,000 and ms 780,000 give +30, shown as "▲ 30%"; under 1% either way shows
        // "same", and the figure is capped at 999.
        double delta = (ms - prev) * 100.0 / prev;
        string text = Math.Abs(delta) < 1 ? "same" : $"{(delta > 0 ? "▲" : "▼")} {Math.Min(999, Math.Abs(delta)):0}%";
        return Kit.T(text, 12, Kit.Dim);
    }

    /// <summary>The comparison as one sentence, for the tooltip: "▲ 30% against 1 Oct".</summary>
    public static string TrendText(long ms, long prev, string against)
    {
        // Uses the same one-minute threshold as Trend, so the sentence says nothing was recorded
        // exactly when Trend shows "new" or a dash.
        return prev >= 60_000 ? Trend(ms, prev).Text + " against " + against : "nothing recorded " + against;
    }
}

/// <summary>A swatch and a name, for the legends under the charts.</summary>
public sealed class Legend : WrapPanel
{
    public void Set(IEnumerable<(string name, long ms, Brush brush)> parts, long totalMs)
    {
        Children.Clear();
        foreach (var (name, ms, brush) in parts)
        {
            // Entries under one second are skipped, so categories with nothing recorded get no
            // swatch.
            if (ms < 1_000) continue;
            var p = Kit.Line_(6, Kit.Dot(brush, 9), Kit.T(name, 12.5, wrap: false),
                Kit.T(Fmt.Span(ms) + "  ·  " + Fmt.Share(ms, totalMs), 12.5, Kit.Dim, wrap: false));
            p.Margin = new Thickness(0, 8, 18, 0);
            Children.Add(p);
        }
    }

    /// <summary>
    /// Expects byCat, Cat.Names and Kit.CatBrush to cover categories 0 to 6.
    /// </summary>
    public static IEnumerable<(string, long, Brush)> Categories(long[] byCat) =>
        Enumerable.Range(0, 7).Select(c => (Cat.Names[c], byCat[c], (Brush)Kit.CatBrush[c]));

    /// <summary>
    /// Listed productive, neutral, distracting, while the array indexes are 1, 0 and 2.
    /// </summary>
    public static (string, long, Brush)[] Ratings(long[] byRating) =>
    [
        ("Productive", byRating[1], Kit.Good),
        ("Neutral", byRating[0], Kit.Grey),
        ("Distracting", byRating[2], Kit.Bad),
    ];
}
