/*
 * Writes sessions in a time range to a CSV file, one row per stored session, streamed from
 * `Db.ReadSessions` and labelled with category and productivity from the catalog. A seeding
 * routine fills an empty database with 35 days of generated sessions in one transaction, using a
 * fixed random seed so every run produces the same pattern of history.
 */
using System.IO;
using System.Text;

namespace Hourglass.Core;

/// <summary>CSV export. The charts are a picture, this is the data behind them.</summary>
public static class Export
{
    /// <summary>
    /// Local wall-clock time, not UTC; the value is left unquoted because it contains no commas.
    /// </summary>
    private static string Time(long ms) => Fmt.Local(ms).ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Null and empty both give an empty field. Any other value is quoted and its quotes are
    /// doubled, so `say "hi"` becomes `"say ""hi"""`.
    /// </summary>
    private static string Text(string? s) => s == null || s == "" ? "" : "\"" + s.Replace("\"", "\"\"") + "\"";

    public static int Sessions(Db db, Catalog catalog, long from, long to, string file)
    {
        using var w = new StreamWriter(file, false, new UTF8Encoding(true));  // the BOM keeps Excel from reading UTF-8 as cp1252
        w.Write("Started,Ended,Seconds,App,Executable,Window title,Website,Category,Productivity\r\n");
        // Runs synchronously, so every row is written before the writer is disposed. The returned
        // count equals the number of data rows.
        return db.ReadSessions(from, to, (start, end, app, exe, title, site, priv) =>
        {
            // Only browser executables get a website column: "Private browsing" for private
            // sessions, otherwise the stored site. Other apps get null, which `Text` turns into an
            // empty field.
            var web = Browser.IsBrowser(exe) ? (priv ? "Private browsing" : site) : null;
            // Private and non-browser sessions are rated by app; everything else is rated by site.
            var (cat, rating) = web != null && !priv ? catalog.ForSite(web, exe) : catalog.ForApp(exe);
            w.Write(string.Join(",",
                Time(start), Time(end), ((end - start) / 1000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                Text(app), Text(exe), Text(priv ? "Private" : title), Text(web), Cat.Names[cat], Rating.Names[rating]) + "\r\n");
        });
    }
}

/// <summary>A month of fake history for screenshots and docs. Only runs on an empty database.</summary>
public static class DemoData
{
    public static void SeedIfEmpty(Db db)
    {
        if (db.SessionStats().Rows > 0) return;
        // A fixed seed makes the generated history the same on every run.
        var rnd = new Random(51);
        var apps = new (string Exe, string Name, string[] Titles, string[] Sites, int Weight, bool Leisure)[]
        {
            ("code.exe", "Visual Studio Code", new[] { "tracker.cs - hourglass", "stats.cs - hourglass", "README.md - hourglass" }, Array.Empty<string>(), 30, false),
            ("chrome.exe", "Google Chrome", new[] { "Pull requests", "Inbox", "Quarterly plan", "c# - span vs memory", "Results" },
                new[] { "GitHub", "Gmail", "Google Docs", "Stack Overflow", "Google Search" }, 22, false),
            ("excel.exe", "Microsoft Excel", new[] { "Budget 2026.xlsx", "Stock list.xlsx" }, Array.Empty<string>(), 10, false),
            ("ms-teams.exe", "Microsoft Teams", new[] { "Weekly sync", "Chat" }, Array.Empty<string>(), 8, false),
            ("outlook.exe", "Microsoft Outlook", new[] { "Inbox - Outlook" }, Array.Empty<string>(), 6, false),
            ("explorer.exe", "Windows Explorer", new[] { "Downloads", "Documents" }, Array.Empty<string>(), 4, false),
            ("windowsterminal.exe", "Windows Terminal", new[] { "PowerShell" }, Array.Empty<string>(), 5, false),
            ("chrome.exe", "Google Chrome", new[] { "Lo-fi mix", "Highlights", "Front page", "Home" }, new[] { "YouTube", "YouTube", "Reddit", "X" }, 9, true),
            ("spotify.exe", "Spotify", new[] { "Daily Mix 2" }, Array.Empty<string>(), 3, true),
            ("steam.exe", "Steam", new[] { "Library" }, Array.Empty<string>(), 3, true),
        };
        var ids = new Dictionary<string, long>();
        var today = Fmt.Today;
        db.Batch(() =>
        {
            foreach (var a in apps)
                if (!ids.ContainsKey(a.Exe)) ids[a.Exe] = db.EnsureApp(a.Exe, "", () => (a.Name, null));
            for (int d = 34; d >= 0; d--)
            {
                var day = today.AddDays(-d);
                bool we = day.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday;
                // Days start at 09:00 on weekdays and at 10:30 on weekends, plus 0 to 39 random
                // minutes.
                long t = Fmt.Ms(day.AddHours(we ? 10.5 : 9).AddMinutes(rnd.Next(0, 40)));
                // For today the day ends at the earlier of now and 22:00; if now is before the
                // start time, the loop below never runs.
                long end = d == 0 ? Math.Min(Fmt.NowMs, Fmt.Ms(day.AddHours(22))) : Fmt.Ms(day.AddHours(we ? 21 : 22.5).AddMinutes(-rnd.Next(0, 60)));
                while (t < end)
                {
                    bool evening = Fmt.Local(t).Hour >= 19 || we;
                    // Weekends and hours from 19:00 use leisure apps plus work apps with weight
                    // under 9; other times use work apps only.
                    var pool = apps.Where(p => evening ? p.Leisure || p.Weight < 9 : !p.Leisure).ToArray();
                    int pick = rnd.Next(pool.Sum(w => w.Weight));
                    // Weighted choice: `pick` counts down through the weights. With weights 30 and
                    // 22 and a pick of 35, the first leaves 5 and the second goes below zero, so
                    // it is chosen.
                    var app = pool.First(a => (pick -= a.Weight) < 0);
                    int ti = rnd.Next(app.Titles.Length);
                    // Raising a uniform value to the power 2.2 pushes most durations toward the
                    // 20-second floor. The maximum is 24 minutes plus 20 seconds by day, or 35
                    // minutes plus 20 seconds in the evening.
                    long dur = (long)(Math.Pow(rnd.NextDouble(), 2.2) * (evening ? 35 : 24) * 60000) + 20000;
                    long to = Math.Min(end, t + dur);
                    // Title and site share the index `ti`, so entries with sites need arrays of
                    // the same length as their titles.
                    db.InsertSession(t, to, ids[app.Exe], app.Titles[ti], app.Sites.Length > 0 ? app.Sites[ti] : null, false);
                    // About 12% of switches leave an idle gap of 4 to 24 minutes.
                    t = to + (rnd.Next(100) < 12 ? rnd.Next(4, 25) * 60000L : 0);
                    // Landing in the 13:00 hour adds a 40-minute lunch gap 30% of the time.
                    if (Fmt.Local(t).Hour == 13 && rnd.Next(100) < 30) t += 40 * 60000;
                }
            }
        });
    }
}
