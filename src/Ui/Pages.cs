/*
 * Two pages built from the same parts. TodayPage shows a live status line plus today's totals,
 * rating split, timeline and top apps and sites. Its Update rewrites the status line on every call
 * and reloads the figures after 15 seconds or when the tracking state changes. ActivityPage ranks
 * apps and sites over a chosen period, reloads at most every 30 seconds through Update, and
 * exports sessions to CSV. Both compute inside Load's first function and apply the results in its
 * second. Clicking an app in either page opens AppPage.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Orientation = System.Windows.Controls.Orientation;
using Button = System.Windows.Controls.Button;
using RadioButton = System.Windows.Controls.RadioButton;
using StackPanel = System.Windows.Controls.StackPanel;
using Hourglass.Core;

namespace Hourglass.Ui;

/// <summary>The first screen: what is happening right now, and what the day looks like.</summary>
public sealed class TodayPage : PageBase
{
    public override string Title { get { return "Today"; } }

    readonly Stat _total = new("Screen time today", 30);
    readonly Stat _productive = new("Productive", 24);
    readonly Stat _distracting = new("Distracting", 24);
    readonly Stat _span = new("First and last activity", 24);
    readonly TextBlock _now = Kit.T("", 13, null, false, true);
    readonly Ellipse _nowDot = Kit.Dot(Kit.Grey, 9);
    readonly SplitBar _split = new();
    readonly Legend _splitLegend = new();
    readonly Legend _catLegend = new();
    readonly TimelineBar _timeline = new();
    readonly RankList _apps = new();
    readonly RankList _sites = new();
    /// <summary>
    /// Fmt.NowMs at the start of the last Reload, used to throttle reloads from Update.
    /// </summary>
    long _loadedAt;
    /// <summary>
    /// The state seen on the previous Update. A change in state forces a reload.
    /// </summary>
    string _state = "";

    public TodayPage()
    {
        // Clicking an app row passes its id to AppPage.Open, which navigates only once that page
        // exists.
        _apps.Clicked = u => AppPage.Open(u.AppId);

        var nowRow = new DockPanel();
        _nowDot.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(_nowDot, Dock.Left);
        nowRow.Children.Add(_nowDot);
        nowRow.Children.Add(_now);

        Content = Kit.Stack(14,
            Kit.Card(nowRow, 12),
            Kit.Row(14, new double[] { 1.3, 1, 1, 1.3 }, Kit.Card(_total, 16), Kit.Card(_productive, 16), Kit.Card(_distracting, 16), Kit.Card(_span, 16)),
            Kit.Titled("Productive, neutral and distracting", Kit.Stack(2, _split, _splitLegend)),
            Kit.Titled("Timeline of the day  ·  coloured by category; point at it to see what was open", Kit.Stack(0, _timeline, _catLegend)),
            Kit.Row(Kit.Titled("Top apps today", _apps), Kit.Titled("Top websites today", _sites)));
    }

    public override void Shown() { Reload(); }

    public override void Update(LiveData d)
    {
        var st = d.Status;
        var catalog = Catalog.Current(App.Data);
        (_nowDot.Fill, _now.Text) = st.State switch
        {
            "tracking" => ((Brush)Kit.Good, "In focus now: " + catalog.AppName(st.AppId) + (st.Title == "" ? "" : "  ·  " + st.Title) + "  ·  " + Fmt.Span(st.End - st.Start)),
            "idle" => (Kit.Grey, $"Idle: no keyboard or mouse input for {d.Cfg.IdleMinutes} minutes, so the clock has stopped. It restarts when you return."),
            "paused" => (Kit.Watch, st.PausedUntil == long.MaxValue ? "Tracking is paused until you resume it, from the notification-area icon or the Privacy page." : "Tracking is paused until " + Fmt.Clock(st.PausedUntil) + "."),
            "locked" => (Kit.Grey, "The PC is locked, so the clock has stopped."),
            "demo" => (Kit.Watch, "Made-up history for demonstration. Nothing is being tracked."),
            "nothing" => (Kit.Grey, "No window is in focus."),
            "unlicensed" => (Kit.Watch, "Tracking has stopped: this copy needs a licence."),
            "viewing" => (Kit.Grey, "Another copy of Hourglass is doing the tracking; this one only shows the history."),
            _ => (Kit.Grey, "Starting…"),
        };
        // Reloads every 15 seconds or on a state change, such as idle to tracking. _state is
        // updated only after the comparison.
        if (d.Now - _loadedAt >= 15000 || st.State != _state) Reload();
        _state = st.State;
    }

    void Reload()
    {
        // Stamped when the load starts, so the time spent loading counts toward the interval.
        _loadedAt = Fmt.NowMs;
        var live = App.Status;
        Load(() =>
        {
            var c = Catalog.Current(App.Data);
            return (c, Stats.Build(App.Data, c, Period.Of(0, 0), live), App.Data.LoadSettings());
        }, r =>
        {
            var (catalog, s, cfg) = r;
            string trend = RankList.TrendText(s.TotalMs, s.PrevTotalMs, "yesterday by this time");
            // The goal is kept in minutes and compared in milliseconds. A 120-minute goal is
            // 7,200,000 ms, and reaching it turns the figure to the watch colour.
            _total.Set(Fmt.Span(s.TotalMs), cfg.GoalOn ? $"{Fmt.Share(s.TotalMs, cfg.GoalMinutes * 60000.0)} of your {Fmt.Minutes(cfg.GoalMinutes)} goal  ·  {trend}" : trend, cfg.GoalOn && s.TotalMs >= cfg.GoalMinutes * 60000 ? Kit.Watch : null);
            // In this code, ByRating index 1 is productive and index 2 is distracting.
            _productive.Set(Fmt.Span(s.ByRating[1]), Fmt.Share(s.ByRating[1], s.TotalMs) + " of screen time", Kit.Good);
            _distracting.Set(Fmt.Span(s.ByRating[2]), Fmt.Share(s.ByRating[2], s.TotalMs) + " of screen time", s.ByRating[2] > 0 ? Kit.Bad : null);
            // A First of 0 means nothing recorded. Away time is the span minus screen time: for
            // example, 09:00 to 17:00 with 6 h on screen shows 2 h away.
            _span.Set(s.First == 0 ? "–" : Fmt.Clock(s.First) + " – " + Fmt.Clock(s.Last), s.First == 0 ? "nothing recorded yet today" : Fmt.Span(s.Last - s.First) + " from first to last, " + Fmt.Span(s.Last - s.First - s.TotalMs) + " of it away");
            _split.Set(Legend.Ratings(s.ByRating));
            _splitLegend.Set(Legend.Ratings(s.ByRating), s.TotalMs);
            _timeline.Set(s.Timeline, s.P.From, b => catalog.AppName(b.AppId) + (b.Site != null ? "  ·  " + b.Site : ""));
            _catLegend.Set(Legend.Categories(s.ByCat), s.TotalMs);
            _apps.Set(s.Apps, s.TotalMs, catalog, false, false, 7, "Nothing recorded yet today.");
            _sites.Set(s.Sites, s.TotalMs, catalog, true, false, 7, "No browser time yet today.");
        });
    }
}

/// <summary>Applications and websites over a period, with export.</summary>
public sealed class ActivityPage : PageBase
{
    public override string Title { get { return "Apps and websites"; } }

    readonly PeriodBar _period = new(0);
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Good, false, false);
    readonly TextBlock _summary = Kit.T("", 13, Kit.Dim, false, true);
    readonly RankList _apps = new();
    readonly RankList _sites = new();
    readonly StackPanel _body;
    long _loadedAt;

    public ActivityPage()
    {
        _apps.Clicked = u => AppPage.Open(u.AppId);

        var export = new Button { Content = "Export to CSV" };
        export.Click += (_, _) =>
        {
            // The period is read at click time, so the export covers whatever period is selected
            // then.
            var p = _period.Period;
            Kit.RunExport(_note, "hourglass-sessions", "sessions",
                file => Export.Sessions(App.Data, Catalog.Current(App.Data), p.From, p.To, file));
        };

        _period.Changed += Reload;
        _body = Kit.Stack(14, _summary,
            Kit.Titled("Top apps  ·  click one for its detail", _apps),
            Kit.Titled("Top websites  ·  from browser window titles", _sites));
        Content = Kit.Stack(14, Kit.Bar(_period, export, _note), _body);
        Licensing.Changed += Reload;
    }

    public override void Shown()
    {
        // Clears the result message left by a previous export.
        _note.Text = "";
        Reload();
    }

    public override void Update(LiveData d)
    {
        // Skips reloads that come within 30 seconds of the last one.
        if (d.Now - _loadedAt < 30000) return;
        Reload();
    }

    void Reload()
    {
        // The timestamp is set before the licence check, so an unlicensed page also waits 30
        // seconds between attempts. It returns without clearing what is shown.
        _loadedAt = Fmt.NowMs;
        var p = _period.Period;
        if (!Licensing.Full) return;
        var live = App.Status;
        Load(() =>
        {
            var c = Catalog.Current(App.Data);
            return (c, Stats.Build(App.Data, c, p, live));
        }, r =>
        {
            var (catalog, s) = r;
            // Reads, for example, "5 h on screen in 12 apps · …". The trend compares the total
            // with the same point in the previous period.
            _summary.Text = Fmt.Span(s.TotalMs) + " on screen in " + s.Apps.Count + " app" + (s.Apps.Count == 1 ? "" : "s") + "  ·  " + RankList.TrendText(s.TotalMs, s.PrevTotalMs, "the same point " + p.PreviousName) + ". The trend column compares each app with " + p.PreviousName + ".";
            _apps.Set(s.Apps, s.TotalMs, catalog, false, true, 30, "Nothing recorded in this period.");
            _sites.Set(s.Sites, s.TotalMs, catalog, true, true, 30, "No browser time in this period.");
        });
    }
}
