/*
 * Shows the detail for one application: a header with its icon, name, executable and path, two
 * pickers for its category and rating, then stat tiles, a bar chart and the window titles that
 * took the most time. The static instance lets Open set the app id and then navigate, so Open does
 * nothing until a page has been constructed. Reload updates the header straight away. When the
 * licence is full, it also runs Load: the first function gathers segments, stats and titles, and
 * the second writes them into the controls. Choosing a picker value saves a rule for the
 * executable, invalidates the catalog and reloads.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using StackPanel = System.Windows.Controls.StackPanel;
using Orientation = System.Windows.Controls.Orientation;
using Hourglass.Core;

namespace Hourglass.Ui;

/// <summary>The detail page for one application.</summary>
public sealed class AppPage : PageBase
{
    /// <summary>
    /// Set by the constructor, so it holds the most recently built page; it stays null until one
    /// exists.
    /// </summary>
    static AppPage? _instance;
    long _appId;
    readonly PeriodBar _period = new(1);
    readonly Border _iconHolder = new() { Width = 40, Height = 40, Margin = new Thickness(0, 0, 14, 0) };
    readonly TextBlock _name = Kit.T("", 20, null, true, false);
    readonly TextBlock _exe = Kit.T("", 12, Kit.Dim, false, false);
    readonly Picker _cat = new(160);
    readonly Picker _rating = new(140);
    readonly Stat _total = new("Time in this period", 24);
    readonly Stat _average = new("Average a day", 24);
    readonly Stat _share = new("Share of screen time", 24);
    readonly Stat _sessions = new("Times opened", 24);
    readonly StackedBars _bars = new() { Height = 200 };
    readonly TextBlock _barsTitle;
    readonly Table _titles = new(("Window title", 4.0, false), ("Time", 0.8, true), ("Share", 0.6, true));
    readonly StackPanel _body;

    public override string Title { get { return "App detail"; } }

    public static void Open(long appId)
    {
        if (_instance == null) return;
        // The id is stored before navigating so that the Reload triggered by Shown reads the new
        // app.
        _instance._appId = appId;
        Kit.Navigate?.Invoke("App");
    }

    public AppPage()
    {
        _instance = this;
        _cat.SetOptions(Enumerable.Range(0, 7).Select(c => (Cat.Names[c], (Brush)Kit.CatBrush[c])), -1);
        _rating.SetOptions(Enumerable.Range(0, 3).Select(r => (Rating.Names[r], Kit.RatingBrush(r))), -1);
        // Both pickers go through SaveRule, which saves only once each of them has a selection.
        _cat.Picked += _ => SaveRule();
        _rating.Picked += _ => SaveRule();
        _period.Changed += Reload;

        var head = new DockPanel();
        DockPanel.SetDock(_iconHolder, Dock.Left);
        head.Children.Add(_iconHolder);
        var pickers = Kit.Line_(10, _cat, _rating);
        pickers.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(pickers, Dock.Right);
        head.Children.Add(pickers);
        // Added after the two docked children so it fills the middle, because a DockPanel's last
        // child takes the leftover space by default.
        head.Children.Add(Kit.Stack(2, _name, _exe));

        var barsBox = Kit.Titled("Time per day", _bars);
        // This depends on the shape Kit.Titled builds: a container whose child is a StackPanel
        // with the heading first. Any other shape makes these casts throw.
        _barsTitle = (TextBlock)((StackPanel)barsBox.Child!).Children[0];
        _body = Kit.Stack(14, _period,
            Kit.Tiles(_total, _average, _share, _sessions),
            barsBox,
            Kit.Titled("Window titles that took the most time", _titles));

        Content = Kit.Stack(14, Kit.Link("‹  Back to apps and websites", () => Kit.Navigate?.Invoke("Activity")), Kit.Card(head, 16), _body);
        // Reloads when the licence state changes, so the stats appear or stop loading without
        // leaving the page.
        Licensing.Changed += Reload;
    }

    public override void Shown() { Reload(); }

    void SaveRule()
    {
        var a = Catalog.Current(App.Data).App(_appId);
        // A rule needs both a category and a rating. With an unknown app or an empty picker,
        // nothing is written.
        if (a == null || _cat.Selected < 0 || _rating.Selected < 0) return;
        App.Data.SetRule(new RuleRow("app", a.Exe, _cat.Selected, _rating.Selected));
        // Invalidated so that the Catalog.Current call in Reload rebuilds and shows the rule just
        // saved.
        Catalog.Invalidate();
        Reload();
    }

    void Reload()
    {
        var catalog = Catalog.Current(App.Data);
        var app = catalog.App(_appId);
        // An unknown id leaves whatever was shown before.
        if (app == null) return;

        (int cat, int rating) = catalog.ForApp(app.Exe);
        _iconHolder.Child = Kit.Icon(app, 40, Kit.CatBrush[cat]);
        _name.Text = app.Name;
        _exe.Text = app.Exe + (app.Path != "" ? "  ·  " + app.Path : "");
        _cat.Select(cat);
        _rating.Select(rating);

        // Without a full licence only the header is refreshed, and the stat controls keep their
        // old values.
        if (!Licensing.Full) return;
        var p = _period.Period;
        var live = App.Status;
        // Copied into locals so the background work uses the period, status and id as they were
        // when this call was made.
        long id = _appId;
        Load(() =>
        {
            // The current time is clamped into the period. For a period that is already over, it
            // becomes p.To.
            long now = Math.Min(Math.Max(Fmt.NowMs, p.From), p.To);
            var segs = Stats.Load(App.Data, p.From, p.To, live, id);
            var s = Stats.Build(App.Data, catalog, p, live);
            // Mode 0 gets 24 hourly buckets; every other mode gets one bucket per day.
            bool hours = p.Mode == 0;
            var series = new double[hours ? 24 : p.Days];
            foreach (var g in segs)
            {
                var d = Fmt.Local(g.Start);
                // Each segment's whole duration goes into the bucket of its local start time, even
                // when it crosses into the next bucket.
                int i = hours ? d.Hour : (d.Date - p.FromDate).Days;
                if (i >= 0 && i < series.Length) series[i] += g.Ms;
            }
            // Days elapsed, rounded up, with a minimum of 1. For example, 2.5 days into a week
            // gives 3, and exactly p.From gives 0, which becomes 1. This keeps the average below
            // from dividing by zero.
            int days = Math.Max(1, (int)Math.Ceiling((now - p.From) / 86400000.0));
            return (segs, s, series, days, App.Data.TopTitles(id, p.From, p.To, 15));
        }, r =>
        {
            long total = r.segs.Sum(g => g.Ms);
            _total.Set(Fmt.Span(total), p.Label.ToLowerInvariant());
            // Integer division of milliseconds. The hour mode shows no "over N days" note.
            _average.Set(Fmt.Span(total / r.days), p.Mode == 0 ? null : $"over {r.days} day{(r.days == 1 ? "" : "s")}");
            _share.Set(Fmt.Share(total, r.s.TotalMs), "of " + Fmt.Span(r.s.TotalMs) + " on screen");
            _sessions.Set(r.segs.Count.ToString("N0"), "stretches with this app in focus");

            bool hours = p.Mode == 0;
            _barsTitle.Text = hours ? "TIME PER HOUR" : "TIME PER DAY";
            // Short axis labels come first: "00" to "23" for hours, otherwise the weekday in mode
            // 1 and the day of the month in other modes ("%d" is how a single custom specifier is
            // written). Longer labels follow. The chart has one series, drawn in the app's
            // category colour.
            _bars.Set(
                hours ? Enumerable.Range(0, 24).Select(h => h.ToString("00")).ToArray()
                       : Enumerable.Range(0, p.Days).Select(i => { var d = p.FromDate.AddDays(i); return d.ToString(p.Mode == 1 ? "ddd" : "%d"); }).ToArray(),
                hours ? Enumerable.Range(0, 24).Select(h => $"{h:00}:00 – {(h + 1) % 24:00}:00").ToArray()
                       : Enumerable.Range(0, p.Days).Select(i => { var d = p.FromDate.AddDays(i); return d.ToString("ddd d MMM"); }).ToArray(),
                r.series.Select(v => new[] { v }).ToArray(),
                new Brush[] { Kit.CatBrush[cat] }, new[] { app.Name });

            // Item5 is the title list. Each title's share is measured against this app's total,
            // not against all screen time.
            _titles.SetRows(r.Item5.Select(t => new[] { t.Item1, Fmt.Span(t.Item2), Fmt.Share(t.Item2, total) }).ToList(), null, "Nothing recorded for this app in this period.");
        });
    }
}
