using System.Windows.Controls;
using Hourglass.Core;

namespace Hourglass.Ui;

public abstract class PageBase : UserControl
{
    public abstract string Title { get; }

    public virtual void Update(LiveData d) { }

    public virtual void Shown() { }

    // Runs work off the UI thread and applies the result if it is still the latest.
    int _loading;

    protected async void Load<T>(Func<T> work, Action<T> show)
    {
        // Each call takes a new ticket; a slower earlier call finishes with a stale ticket and its
        // result is dropped, so only the latest request is ever shown.
        int mine = ++_loading;
        try
        {
            // The continuation resumes on the UI thread, so show runs there and may touch
            // controls.
            T data = await Task.Run(work);
            if (mine == _loading) show(data);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed; the page keeps whatever it last showed.
            Log.Write($"{GetType().Name}: {ex}");
        }
    }
}

public sealed class LiveData
{
    public long Now;
    public long TodayMs;
    public TrackerStatus Status = TrackerStatus.None;
    public Settings Cfg = new();
}
