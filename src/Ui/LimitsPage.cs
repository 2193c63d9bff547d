/*
 * Shows and edits a daily screen-time goal, an evening summary time and a list of per-target daily
 * limits. Shown copies stored settings into the form and calls Reload. Update calls Reload again
 * once 30 seconds have passed since the last one. Save and Add check their input, write through
 * App.Data and then Reload. Reload builds today's and a 30-day usage summary, rebuilds the target
 * picker while keeping its selection, and redraws one row per limit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Hourglass.Core;

namespace Hourglass.Ui;

/// <summary>Sets a daily screen-time goal, an evening summary, and daily limits.</summary>
public sealed class LimitsPage : PageBase
{
    public override string Title => "Limits and alerts";

    /// <summary>
    /// Set from Fmt.NowMs each time Reload starts; Update compares the live clock against it to
    /// decide when the next refresh is due.
    /// </summary>
    private long _loadedAt;

    private readonly CheckBox _goalOn = Kit.Check("Daily screen time goal: warn me at 80% and when I reach");
    private readonly TextBox _goal = new() { Width = 64 };
    private readonly CheckBox _summaryOn = Kit.Check("Show a summary of the day at");
    private readonly TextBox _summaryAt = new() { Width = 64 };
    private readonly TextBlock _saved = Kit.T("", 12.5, Kit.Good, bold: false, wrap: true);

    private readonly TextBox _minutes = new() { Width = 64, Text = "60" };
    private readonly StackPanel _list = new();
    private readonly TextBlock _added = Kit.T("", 12.5, Kit.Bad, bold: false, wrap: true);
    private readonly Picker _target = new(260);
    private readonly TextBlock _goalUse = Kit.T("", 12.5, Kit.Dim, bold: false);
    /// <summary>
    /// Index-parallel to the picker's options: Add reads _targets[_target.Selected], so the order
    /// given to SetOptions must match this list.
    /// </summary>
    private List<(string Type, string Value, string Label)> _targets = [];

    public LimitsPage()
    {
        Button save = new() { Content = "Save", HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 96 };
        save.Click += (_, _) => Save();
        Button add = new() { Content = "Add limit" };
        add.Click += (_, _) => Add();
        _saved.VerticalAlignment = VerticalAlignment.Center;

        Content = Kit.Stack(14,
            Kit.Titled("Daily goal and summary",
                Kit.Stack(10,
                    Kit.Line_(8, _goalOn, _goal, "hours", _goalUse),
                    Kit.Line_(8, _summaryOn, _summaryAt, "(24-hour time, for example 21:00)"),
                    Kit.Row(14, [0.3, 2], save, _saved))),
            Kit.Titled("Daily limits",
                Kit.Stack(12,
                    _list,
                    Kit.Line_(8, "Limit", _target, "to", _minutes, "minutes a day", add),
                    _added,
                    Kit.T("Each limit sends a Windows notification at 80% and again when it is reached, once a day, and can be switched off with its tick box. Hourglass only tells you: it never blocks or closes anything.",
                        12, Kit.Faint, bold: false, wrap: true))));
    }

    public override void Shown()
    {
        Settings s = App.Data.LoadSettings();
        _goalOn.IsChecked = s.GoalOn;
        // Stored minutes are shown as hours with at most two decimals, for example 90 gives "1.5"
        // and 120 gives "2".
        _goal.Text = (s.GoalMinutes / 60.0).ToString("0.##");
        _summaryOn.IsChecked = s.SummaryOn;
        _summaryAt.Text = s.SummaryTime;
        // Clears messages left over from an earlier visit to the page.
        _saved.Text = _added.Text = "";
        Reload();
    }

    public override void Update(LiveData d)
    {
        // Refreshes the usage rows only when Update runs at least 30,000 ms after the last Reload,
        // not on every call.
        if (d.Now - _loadedAt >= 30_000) { Reload(); }
    }

    private void Save()
    {
        // Shows the message in the warning brush and puts focus on the box that failed, so the
        // user can correct it.
        void Fail(string message, TextBox box)
        {
            _saved.Foreground = Kit.Bad;
            _saved.Text = message;
            box.Focus();
        }

        // The goal must parse with the current culture's number format and lie between 0.25 and 24
        // hours.
        if (!double.TryParse(_goal.Text.Trim(), out double hours) || hours < 0.25 || hours > 24)
        {
            Fail($"\"{_goal.Text}\" is not valid. Enter the goal in hours, from 0.25 to 24.", _goal);
            return;
        }
        // Accepts one- or two-digit hours with two-digit minutes, such as "9:30" or "09:30".
        if (!TimeSpan.TryParseExact(_summaryAt.Text.Trim(), ["h\\:mm", "hh\\:mm"], null, out TimeSpan at))
        {
            Fail($"\"{_summaryAt.Text}\" is not a time. Enter it like 21:00.", _summaryAt);
            return;
        }
        // Settings are loaded fresh so that fields this page does not edit keep their stored
        // values.
        Settings s = App.Data.LoadSettings();
        s.GoalOn = _goalOn.IsChecked == true;
        // Hours become whole minutes, rounded, for example 1.26 hours gives 75.6 and is stored as
        // 76.
        s.GoalMinutes = (int)Math.Round(hours * 60);
        s.SummaryOn = _summaryOn.IsChecked == true;
        // Normalises to a two-digit hour, so "9:05" is saved as "09:05".
        s.SummaryTime = at.ToString("hh\\:mm");
        App.Data.SaveSettings(s);
        _saved.Foreground = Kit.Good;
        _saved.Text = "Saved.";
        Reload();
    }

    private void Add()
    {
        _added.Text = "";
        // A negative index means nothing is chosen, and an index past _targets would not match any
        // entry.
        if (_target.Selected is < 0 || _target.Selected >= _targets.Count)
        {
            _added.Text = "Choose what to limit first.";
            return;
        }
        // The allowed range runs from one minute to 1440, a full day.
        if (!int.TryParse(_minutes.Text.Trim(), out int minutes) || minutes is < 1 or > 1440)
        {
            _added.Text = $"\"{_minutes.Text}\" is not valid. Enter whole minutes, from 1 to 1440.";
            _minutes.Focus();
            return;
        }
        // Only type and value identify the limit; the display label is not stored.
        var (type, value, _) = _targets[_target.Selected];
        App.Data.AddLimit(type, value, minutes);
        Reload();
    }

    private void Reload()
    {
        // The stamp is reset before loading begins, so Update does not start another reload while
        // this one runs.
        _loadedAt = Fmt.NowMs;
        // The status is read once here and the same snapshot goes into both summaries.
        TrackerStatus live = App.Status;
        Load(() =>
        {
            Catalog catalog = Catalog.Current(App.Data);
            Summary today = Stats.Build(App.Data, catalog, Period.Of(0), live);
            Summary month = Stats.Build(App.Data, catalog, Period.Last(30), live);
            return (catalog, today, month, App.Data.Limits(), App.Data.LoadSettings());
        }, r =>
        {
            var (catalog, today, month, limits, _) = r;
            _goalUse.Text = $"·  {Fmt.Span(today.TotalMs)} so far today";

            // The current choice is remembered as Type + Value rather than as an index, because
            // positions can shift when the list is rebuilt.
            string? kept = _target.Selected is var k && k >= 0 && k < _targets.Count ? _targets[k].Type + _targets[k].Value : null;
            // Order is the 7 categories, then up to 25 apps from the 30-day summary, then up to 25
            // sites other than the two catch-all buckets, for at most 57 entries.
            _targets =
            [
                .. Enumerable.Range(0, 7).Select(c => ("category", c.ToString(), $"Category: {Cat.Names[c]}")),
                .. month.Apps.Take(25).Select(a => ("app", a.Key, a.Name)),
                .. month.Sites.Where(s => s.Key is not "Private browsing" and not "Other pages").Take(25).Select(s => ("site", s.Key, $"Website: {s.Name}")),
            ];
            // Category entries get the brush for the category number parsed back from Value.
            // FindIndex gives -1 when the kept key is null or gone, which leaves nothing selected.
            _target.SetOptions(
                _targets.Select(t => (t.Label, (Brush?)(t.Type == "category" ? Kit.CatBrush[int.Parse(t.Value)] : null))),
                        _targets.FindIndex(t => t.Type + t.Value == kept));
            // Rows are rebuilt from scratch on every reload, so they show current usage.
            _list.Children.Clear();
            if (limits.Count == 0)
            {
                _list.Children.Add(Kit.T("No limits yet. Add one below.", 12.5, Kit.Faint));
            }
            foreach (LimitRow l in limits)
            {
                _list.Children.Add(LimitLine(l, today, catalog));
            }
        });
    }

    private StackPanel LimitLine(LimitRow l, Summary today, Catalog catalog)
    {
        // Both values are in milliseconds, for example a 45-minute limit gives a cap of 2,700,000.
        long used = today.UsedBy(l);
        long cap = l.Minutes * 60_000L;
        CheckBox on = Kit.Check("");
        on.IsChecked = l.On;
        // The tick box writes straight to storage without a reload.
        on.Click += (_, _) => App.Data.SetLimitOn(l.Id, on.IsChecked == true);
        Meter bar = new(6) { Width = 150, VerticalAlignment = VerticalAlignment.Center };
        // With a 60-minute cap and 50 minutes used the bar shows 83.3% in the watch brush; at or
        // over the cap it turns to the warning brush, and the percentage can go past 100.
        bar.Set(100.0 * used / cap, used >= cap ? Kit.Bad : used >= cap * 0.8 ? Kit.Watch : Kit.Good);
        string prefix = l.Kind == "category" ? "Category: " : l.Kind == "site" ? "Website: " : "";
        TextBlock name = Kit.T(prefix + Stats.LimitName(l, catalog), 13);
        name.Width = 230;
        TextBlock spent = Kit.T($"{Fmt.Span(used)} of {Fmt.Minutes(l.Minutes)} today", 12.5,
            used >= cap ? Kit.Bad : Kit.Dim);
        spent.Width = 150;
        // Remove deletes the limit by Id and then reloads, which redraws the list without it.
        StackPanel line = Kit.Line_(10, on, name, bar, spent, Kit.Link("Remove", () => { App.Data.DeleteLimit(l.Id); Reload(); }));
        line.Margin = new Thickness(0, 3, 0, 3);
        return line;
    }
}
