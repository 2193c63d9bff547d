/*
 * Provides pause controls, a list of apps whose window titles are withheld, deletion of recorded
 * data and a CSV export. Update shows the tracker's pause state on each call. Refresh rebuilds the
 * sorted app list that feeds both app pickers, along with the private-app rows. Settings edits go
 * through a load, edit and save step. Each delete asks for confirmation first, then runs inside
 * the tracker's Gate lock together with the tracker's Forget call and Kit.ForgetIcons.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Hourglass.Core;

namespace Hourglass.Ui;

/// <summary>Pausing, excluding apps from having their titles kept, and deleting data.</summary>
public sealed class PrivacyPage : PageBase
{
    public override string Title => "Privacy and data";

    private readonly TextBlock _pauseState;
    private readonly TextBlock _note;
    private readonly TextBlock _exportNote;
    private readonly CheckBox _browsing;
    private readonly StackPanel _excluded;
    private readonly Picker _appToExclude;
    private readonly Picker _appToDelete;
    private readonly TextBox _exe;
    private readonly TextBox _day;
    /// <summary>
    /// Sorted by Refresh, and index-parallel to the options of both app pickers, so a picker's
    /// Selected value indexes straight into it.
    /// </summary>
    private List<AppRow> _apps;

    public PrivacyPage()
    {
        // Small helper that builds a button and wires its Click event to the given action.
        static Button B(string text, Action click)
        {
            Button b = new() { Content = text };
            b.Click += (_, _) => click();
            return b;
        }

        _pauseState = Kit.T("", 13.5, bold: true);
        _note = Kit.T("", 12.5, Kit.Good, bold: false, wrap: true);
        _exportNote = Kit.T("", 12.5, Kit.Good, bold: false);
        _browsing = Kit.Check("Log private and incognito browser windows as \"Private\", with no title and no website");
        // The tick box saves as soon as it is clicked; there is no separate Save button.
        _browsing.Click += (_, _) => Change(s => s.ExcludePrivateBrowsing = _browsing.IsChecked == true);
        _excluded = new StackPanel();
        _appToExclude = new Picker(240);
        _appToDelete = new Picker(240);
        _exe = new TextBox { Width = 150, TextAlignment = TextAlignment.Left };
        _day = new TextBox { Width = 110 };
        _apps = [];

        // The pause buttons pass 15, 60 or 0 minutes to the tracker, with 0 on the button labelled
        // as lasting until resumed.
        Content = Kit.Stack(14,
            Kit.Titled("Pause tracking",
                Kit.Stack(12,
                    _pauseState,
                    Kit.Line_(10,
                        B("Pause 15 minutes", () => App.Tracker.Pause(15)),
                        B("Pause 60 minutes", () => App.Tracker.Pause(60)),
                        B("Pause until I resume", () => App.Tracker.Pause(0)),
                        B("Resume now", () => App.Tracker.Resume())),
                    Kit.T("Nothing at all is recorded while tracking is paused. The same choices are on the notification-area icon's menu.",
                        12, Kit.Faint, bold: false, wrap: true))),
            Kit.Titled("Private apps",
                Kit.Stack(10,
                    Kit.T("Window titles of these apps are never recorded. Their time still counts, under the app's name, with the title shown as \"Private\".",
                        12.5, Kit.Dim, bold: false, wrap: true),
                    _excluded,
                    Kit.Line_(8, "Add", _appToExclude, "or an executable name", _exe, B("Add", AddExcluded)),
                    _browsing,
                    Kit.T("Edge and Firefox mark a private window in its title. Chrome and other Chromium browsers do not, " +
                        "so for those Hourglass asks the window for its accessibility name, which says \"Incognito\". It never reads a page's content or address.",
                        12, Kit.Faint, bold: false, wrap: true))),
            Kit.Titled("Delete data",
                Kit.Stack(10,
                    Kit.Line_(8, "Everything recorded on", _day, "(year-month-day)", B("Delete that day", DeleteDay)),
                    Kit.Line_(8, "Everything recorded for", _appToDelete, B("Delete that app", DeleteApp)),
                    Kit.Line_(8, B("Delete everything", DeleteAll), Kit.T("All recorded activity. Settings, categories and limits stay.", 12.5, Kit.Dim)),
                    _note,
                    Kit.T("Deleting cannot be undone. Hourglass keeps no other copy and sends nothing anywhere: the history exists only in the data file on this PC.",
                        12, Kit.Faint, bold: false, wrap: true))),
            Kit.Titled("Export",
                Kit.Bar(Kit.T("Every session ever recorded, as a CSV file that opens in Excel.", 12.5, Kit.Dim),
                    B("Export everything to CSV", ExportAll), _exportNote)));
    }

    /// <summary>
    /// Loading and saving the whole settings object around the edit keeps every other field as it
    /// was stored.
    /// </summary>
    private static void Change(Action<Settings> edit)
    {
        Settings s = App.Data.LoadSettings();
        edit(s);
        App.Data.SaveSettings(s);
    }

    public override void Shown()
    {
        _note.Text = _exportNote.Text = "";
        // Fills in today's date in a format that DeleteDay accepts.
        _day.Text = DateTime.Now.ToString("yyyy-MM-dd");
        Refresh();
    }

    public override void Update(LiveData d)
    {
        // A PausedUntil of long.MaxValue is shown as an open-ended pause; any other value is shown
        // as a clock time.
        TrackerStatus status = d.Status;
        (_pauseState.Text, _pauseState.Foreground) =
            status.State == "paused"
                ? status.PausedUntil == long.MaxValue
                    ? ("Paused until you resume.", Kit.Watch)
                    : ($"Paused until {Fmt.Clock(status.PausedUntil)}.", Kit.Watch)
                : ("Tracking is on.", (Brush)Kit.Good);
        // Since _state starts as "", this refreshes on the first Update that reports a non-empty
        // state. It does not fire again while _state holds a non-empty value.
        if (status.State != _state && _state == "") { Refresh(); }
        _state = status.State;
    }

    private string _state = "";

    private void Refresh()
    {
        Settings s = App.Data.LoadSettings();
        _browsing.IsChecked = s.ExcludePrivateBrowsing;
        // Apps are sorted by name, ignoring case; this order fixes the indices used by both
        // pickers and by _apps.
        _apps = Catalog.Current(App.Data).Apps.Values.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Both pickers get the same "Name  (exe)" labels with no colour brush.
        var choices = _apps.Select(a => ($"{a.Name}  ({a.Exe})", (Brush?)null)).ToList();
        _appToExclude.SetOptions(choices);
        _appToDelete.SetOptions(choices);
        _excluded.Children.Clear();
        if (s.PrivateApps.Count == 0)
        {
            _excluded.Children.Add(Kit.T("No private apps yet.", 12.5, Kit.Faint));
        }
        foreach (string exe in s.PrivateApps)
        {
            // The display name comes from the first app whose exe matches, ignoring case. With no
            // match the bare exe name is shown.
            string name = _apps.FirstOrDefault(a => a.Exe.Equals(exe, StringComparison.OrdinalIgnoreCase))?.Name ?? exe;
            StackPanel line = Kit.Line_(12,
                Kit.T(name == exe ? exe : $"{name}  ({exe})", 13),
                Kit.Link("Remove", () => { Change(c => c.PrivateApps.Remove(exe)); Refresh(); }
                ));
            line.Margin = new Thickness(0, 2, 0, 2);
            _excluded.Children.Add(line);
        }
    }

    private void AddExcluded()
    {
        // Typed names are stored in lower case; a name taken from the picker is stored as the
        // catalog has it.
        string exe = _exe.Text.Trim().ToLowerInvariant();
        // Text in the box takes priority, and the picker is used only when the box is empty.
        if (exe == "" && _appToExclude.Selected >= 0) { exe = _apps[_appToExclude.Selected].Exe; }
        if (exe == "") { return; }
        // A name with no dot gets ".exe" added, so "notepad" becomes "notepad.exe", while any name
        // that already has a dot is kept as typed.
        if (!exe.EndsWith(".exe") && !exe.Contains('.')) { exe += ".exe"; }
        // The duplicate check ignores case, so "App.exe" is not added next to "app.exe".
        Change(c => { if (!c.PrivateApps.Contains(exe, StringComparer.OrdinalIgnoreCase)) { c.PrivateApps.Add(exe); } });
        _exe.Clear();
        Refresh();
    }

    /// <summary>
    /// Returns true only when the user presses OK in the warning box.
    /// </summary>
    private bool Confirm(string question) =>
        MessageBox.Show(Window.GetWindow(this)!, $"{question}\n\nThis cannot be undone.", "Hourglass",
            MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;

    private void Say(string text, bool problem = false)
    {
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Text = text;
    }

    /// <summary>Deletes under the tracker's lock, so it cannot happen while the tracker is mid-save.</summary>
    private static T Deleting<T>(Func<T> delete)
    {
        // The delete and both follow-up calls run while Gate is held, so nothing else that takes
        // Gate can run between them.
        lock (App.Tracker.Gate)
        {
            T result = delete();
            App.Tracker.Forget();
            Kit.ForgetIcons();
            return result;
        }
    }

    private void DeleteDay()
    {
        // Uses the invariant culture; single-digit and zero-padded months and days are both
        // accepted.
        if (!DateTime.TryParseExact(_day.Text.Trim(), "yyyy-M-d", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day))
        {
            Say($"\"{_day.Text}\" is not a date. Enter it as year-month-day, for example {DateTime.Now:yyyy-MM-dd}.", true);
            return;
        }
        if (!Confirm($"Delete everything recorded on {day:dddd d MMMM yyyy}?")) { return; }
        // The range runs from that day's midnight to the next day's midnight; the returned count
        // is the number of sessions reported deleted.
        long n = Deleting(() => App.Data.DeleteRange(Fmt.Ms(day), Fmt.Ms(day.AddDays(1))));
        // Zero gets its own message, and "session" is plural for every count other than 1.
        Say(n == 0 ? $"Nothing was recorded on {day:d MMM yyyy}." : $"Deleted {n:N0} session{(n is 1 ? "" : "s")} from {day:d MMM yyyy}.");
    }

    private void DeleteApp()
    {
        // Refresh sets _apps and this picker's options together, so a non-negative Selected value
        // is a valid index.
        if (_appToDelete.Selected < 0) { Say("Choose an app first.", true); return; }
        AppRow app = _apps[_appToDelete.Selected];
        if (!Confirm($"Delete everything ever recorded for {app.Name}, on every day?")) { return; }
        // The app is passed by both its Id and its exe name.
        long n = Deleting(() => App.Data.DeleteApp(app.Id, app.Exe));
        Say($"Deleted {app.Name} and its {n:N0} session{(n is 1 ? "" : "s")}.");
        // Rebuilds the pickers and the private list from the catalog after the deletion.
        Refresh();
    }

    private void DeleteAll()
    {
        if (!Confirm("Delete ALL recorded activity, for every app and every day?")) { return; }
        // The 0 is returned only so the lambda fits the Func<T> that Deleting expects.
        Deleting(() => { App.Data.DeleteAll(); return 0; });
        Say("All recorded activity has been deleted.");
        Refresh();
    }

    /// <summary>
    /// Passes the range 0 to long.MaxValue, so every session is written to the chosen file.
    /// </summary>
    private void ExportAll() =>
        Kit.RunExport(_exportNote, "hourglass-sessions", "sessions",
            file => Export.Sessions(App.Data, Catalog.Current(App.Data), 0, long.MaxValue, file));
}
