/*
 * Shows the licence status and runs the licence and update actions through the shared Licensing
 * object. The constructor builds the layout once and wires each button to a handler. It subscribes
 * Render to Licensing.Changed, so the texts and the visible panel follow status changes. Activate,
 * Check, Deactivate, CheckUpdate and Install all run inside Busy, which lets only one run at a
 * time and turns an uncaught exception into a log entry and a red note. An update found by
 * CheckUpdate is kept in Licensing.PendingUpdate, which Install reads and ShowPendingUpdate puts
 * back on screen each time Shown runs.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Hourglass.Core;

using Mint.Client;

namespace Hourglass.Ui;

/// <summary>
/// Activation, updates, and the link to the licence website.
/// </summary>
public sealed class LicencePage : PageBase
{
    public override string Title => "Licence";

    /// <summary>
    /// The right margin of 10 spaces out buttons that Line places side by side.
    /// </summary>
    private static Button Btn(string text) => new Button { Content = text, Margin = new System.Windows.Thickness(0, 0, 10, 0) };

    /// <summary>A horizontal row of buttons.</summary>
    private static StackPanel Line(params UIElement[] kids)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var k in kids)
        {
            // Centring each child vertically puts the text box and buttons of one row on a common
            // centre line even when their heights differ.
            if (k is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center;
            p.Children.Add(k);
        }
        return p;
    }

    // Licence
    private readonly TextBlock _state = Kit.T("", 24, null, true);
    private readonly TextBlock _message = Kit.T("", 13.5, wrap: true);
    private readonly TextBlock _detail = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, wrap: true);
    /// <summary>
    /// Upper casing applies to typed letters; Activate only trims the text, so the key is sent in
    /// whatever form the box holds.
    /// </summary>
    private readonly TextBox _key = new TextBox { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
    private readonly Button _activate = Btn("Activate");
    private readonly Button _buy = Btn("Buy a licence");
    private readonly Button _check = Btn("Check licence now");
    private readonly Button _deactivate = Btn("Deactivate this PC");
    private readonly Button _manage = Btn("Manage licence online");
    /// <summary>
    /// Render shows exactly one of these two: _keyPanel when the status has no licence, _ownerPanel
    /// when it has one.
    /// </summary>
    private readonly StackPanel _keyPanel;
    private readonly StackPanel _ownerPanel;

    // Updates
    private readonly TextBlock _updateText = Kit.T("", 13, wrap: true);
    private readonly Button _updateCheck = Btn("Check for updates");
    private readonly Button _install = Btn("Download and install");

    /// <summary>
    /// Set and cleared only by Busy, before its first await, so a second click during a running
    /// action sees true and is dropped.
    /// </summary>
    private bool _busy;

    public LicencePage()
    {
        // Matches the right margin Btn gives buttons, so the key box is spaced like them in its
        // row.
        _key.Margin = new System.Windows.Thickness(0, 0, 10, 0);
        _keyPanel = Kit.Stack(12, Kit.T("Enter the licence key from your purchase email to use Hourglass on this PC.", 13, Kit.Dim, wrap: true), Line(_key, _activate, _buy));
        _ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

        _activate.Click += async (_, _) => await Activate();
        // Pressing Enter in the key box does the same as the Activate button; the Busy guard drops
        // repeats while a request is running.
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail)),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note)),
            Kit.Titled("How the licence works", Kit.Stack(10,
                Kit.T("Hourglass needs a licence. The 14-day trial has everything; when it ends without a licence, tracking stops and only this page opens. Nothing is deleted: what was recorded stays on this PC and is shown again as soon as a licence is active.", 12.5, Kit.Dim, wrap: true),
                Kit.T("A licence is a one-time purchase for one PC and covers every version released in the following 12 months. The version you have keeps working after that.", 12.5, Kit.Dim, wrap: true))),
            Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

        // The starting text, which ShowPendingUpdate replaces when an update is already pending.
        _updateText.Text = "You have version " + Licensing.Version + ".";
        _install.Visibility = Visibility.Collapsed;

        // Render runs on each Licensing.Changed and once here, so the page is filled before it is
        // first shown.
        Licensing.Changed += Render;
        Render();
    }

    /// <summary>
    /// Clearing the note first stops a message from an earlier visit from lingering; Render then
    /// collapses the empty note.
    /// </summary>
    public override void Shown() { _note.Text = ""; Render(); ShowPendingUpdate(); }

    private void Render()
    {
        var s = Licensing.Status;
        _state.Text = Licensing.ShortLabel(s);
        // Licensed is shown in Good, any other state that can still run (such as the trial) in
        // Accent, and a state that cannot run in Watch.
        _state.Foreground = s.State == LicenceState.Licensed ? Kit.Good : s.CanRun ? Kit.Accent : Kit.Watch;

        // Trial and Expired use fixed texts, Licensed shows the status's own message, and every
        // other state adds a sentence saying tracking has stopped.
        _message.Text = s.State switch
        {
            LicenceState.Trial => "Everything is unlocked during the trial. When it ends, Hourglass stops tracking and opens only this page until a licence key is entered.",
            LicenceState.Expired => "The trial has ended, so Hourglass has stopped tracking. Enter a licence key to start it again. Everything recorded so far is still on this PC.",
            LicenceState.Licensed => s.Message,
            _ => s.Message + " Hourglass has stopped tracking until this is put right.",
        };

        var detail = new System.Collections.Generic.List<string>();
        var lic = s.Licence;
        if (lic is not null)
        {
            detail.Add($"Covers versions released until {lic.UpdatesUntil:d MMM yyyy}.");
            // A null OfflineUntil means no offline deadline; otherwise the deadline is shown as a
            // local date.
            detail.Add(lic.OfflineUntil is { } until
                ? $"Works without reaching the licence server until {until.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        if (s.LicenceFileRejected) detail.Add("A licence file on this PC was not genuine and was ignored.");
        // The sentences become one paragraph; with none, the block is collapsed so it leaves no
        // gap.
        _detail.Text = string.Join(" ", detail);
        _detail.Visibility = detail.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // The choice rests only on whether a licence object exists, not on State.
        var key = s.Licence is null;
        _keyPanel.Visibility = key ? Visibility.Visible : Visibility.Collapsed;
        _ownerPanel.Visibility = key ? Visibility.Collapsed : Visibility.Visible;
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Empty text hides the note; problem selects Bad instead of Good as its colour.
    /// </summary>
    private void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void Open(string url)
    {
        // UseShellExecute lets the shell open the URL with its default handler; the returned
        // Process, which can be null, is disposed at once, and failures are only logged.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (System.Exception ex) { Log.Write("Open link: " + ex.Message); }
    }

    private async System.Threading.Tasks.Task Busy(System.Func<System.Threading.Tasks.Task> action)
    {
        // A call made while another action runs returns at once, so the click is dropped rather
        // than queued.
        if (_busy) return;
        _busy = true;
        // The finally block clears the flag after a failure too, so later actions are not blocked.
        try { await action(); }
        catch (System.Exception ex) { Log.Write("Licence action: " + ex); Say("Something went wrong: " + ex.Message, problem: true); }
        finally { _busy = false; }
    }

    private System.Threading.Tasks.Task Activate() => Busy(async () =>
    {
        // Trimming removes spaces around a pasted key; an empty key stops here before any server
        // call.
        var key = _key.Text.Trim();
        if (key == "") { Say("Enter your licence key first.", problem: true); return; }
        // Clears the previous note so it is not shown while the request runs.
        Say("");
        var result = await Licensing.Client.ActivateAsync(key);
        // The box is cleared only on success, so a rejected key stays in place to be corrected.
        if (result.Success) _key.Clear();
        // The returned status is stored whether activation worked or not.
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, problem: !result.Success);
    });

    private System.Threading.Tasks.Task Check() => Busy(async () =>
    {
        var result = await Licensing.Client.RefreshAsync(force: true);
        Licensing.Set(result.Status);
        // Only these three outcomes write a note; any other outcome leaves the note as it was.
        switch (result.Outcome)
        {
            case CheckOutcome.Confirmed: Say("Confirmed with the licence server just now."); break;
            case CheckOutcome.Unreachable: Say("The licence server could not be reached, so nothing changed.", problem: true); break;
            case CheckOutcome.Revoked: Say(result.Status.Message, problem: true); break;
        }
    });

    private System.Threading.Tasks.Task Deactivate() => Busy(async () =>
    {
        // Confirmation comes before any server call; anything but OK returns with nothing changed.
        var answer = MessageBox.Show(Window.GetWindow(this), "Deactivate this PC so the licence can be used on another one?", "Hourglass", MessageBoxButton.OKCancel);
        if (answer != MessageBoxResult.OK) return;
        var done = await Licensing.Client.DeactivateAsync();
        // Licensing.Status is read after Reload, so Set receives the reloaded status whether or
        // not the server was reached.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(done ? "This PC is deactivated. The licence can now be used on another PC." : "The licence server could not be reached, so this PC is still activated.",
            problem: !done);
    });

    private void ShowPendingUpdate()
    {
        var info = Licensing.PendingUpdate;
        if (info is null) return;
        // Size is divided by 1048576 to give megabytes to one decimal, e.g. 15728640 gives 15.0
        // MB; TrimEnd drops the trailing line break when Notes is empty.
        _updateText.Text = $"Version {info.Version} is available ({info.Size / 1048576.0:0.0} MB). You have {Licensing.Version}.\n{info.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    private System.Threading.Tasks.Task CheckUpdate() => Busy(async () =>
    {
        // Hides Install and clears the pending update before asking, so a failed check leaves
        // nothing to install.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try
        {
            var result = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = result.Update;
            if (result.Update is not null) { ShowPendingUpdate(); return; }
            // With no update offered, a missing entitlement means a newer version exists but falls
            // outside the update period.
            if (!result.Entitled)
                _updateText.Text = $"Version {result.LatestVersion} is out, but your licence's update period has ended. Renew at {result.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
            else
                _updateText.Text = "You have the latest version (" + Licensing.Version + ").";
        }
        catch (UpdateVerificationException ex) { _updateText.Text = ex.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
    });

    private System.Threading.Tasks.Task Install() => Busy(async () =>
    {
        var update = Licensing.PendingUpdate;
        if (update is null) return;
        try
        {
            // The Progress is created on the UI thread, so its callbacks can set the text; p is a
            // fraction, e.g. 0.42 shows 42%.
            var progress = new System.Progress<double>(p => _updateText.Text = $"Downloading version {update.Version}… {p * 100.0:0}%");
            var file = await Licensing.Client.DownloadUpdateAsync(update, progress);
            _updateText.Text = "Verified. Installing…";
            // App.QuitForUpdate runs only after the installer has started; if starting it throws
            // Win32Exception, the catch below reports it and the app keeps running.
            Licensing.Client.LaunchInstaller(file, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART", false);
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException ex) { _updateText.Text = ex.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
        catch (System.ComponentModel.Win32Exception) { _updateText.Text = "The installer could not be started. Nothing was installed."; }
    });
}
