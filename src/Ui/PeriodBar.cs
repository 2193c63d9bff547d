/*
 * Provides a horizontal bar with three mode pills, a back arrow, a centered label and a forward
 * arrow. It keeps two numbers, a mode and an offset, and Period.Of turns them into the period
 * being shown. Picking a pill resets the offset to 0, and the arrows move it by one step. Both
 * paths end in Refresh, which relabels the bar and raises Changed.
 */
using System.Windows;
using System.Windows.Controls;
using Hourglass.Core;

namespace Hourglass.Ui;

// Day / Week / Month switch with arrows. The offset never goes past the current period.
public sealed class PeriodBar : StackPanel
{
    public event Action? Changed;

    readonly StackPanel _pills;
    readonly TextBlock _label = Kit.T("", 13.5, bold: true);
    int _mode;
    int _offset;

    public PeriodBar(int mode = 0)
    {
        Orientation = Orientation.Horizontal;
        _mode = mode;
        _pills = Kit.Pills([("Day", 0), ("Week", 1), ("Month", 2)], mode, m =>
        {
            _mode = m;
            _offset = 0;
            Refresh();
        });
        Children.Add(_pills);
        Children.Add(Arrow("\uE76B", -1));
        _label.VerticalAlignment = VerticalAlignment.Center;
        _label.MinWidth = 120;
        _label.TextAlignment = TextAlignment.Center;
        Children.Add(_label);
        Children.Add(Arrow("\uE76C", 1));
        _label.Text = Period.Label;
    }

    /// <summary>
    /// Computed on every read from the current mode and offset, so it never goes stale after a
    /// change.
    /// </summary>
    public Period Period => Hourglass.Core.Period.Of(_mode, _offset);

    public void Reset()
    {
        _offset = 0;
        // When the mode is not 0, the mode change is left to the first pill's check handler. The
        // else branch only relabels the bar and does not raise Changed.
        if (_mode != 0) ((RadioButton)_pills.Children[0]).IsChecked = true;
        else _label.Text = Period.Label;
    }

    UIElement Arrow(string glyph, int step)
    {
        var b = new TextBlock
        {
            Text = glyph,
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 12,
            Foreground = Kit.Dim,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(10, 8, 10, 8),
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = System.Windows.Media.Brushes.Transparent,
        };
        b.MouseLeftButtonUp += (_, _) =>
        {
            // At offset 0, a forward step would give 1, which is greater than 0, so it is ignored.
            // At -3 it gives -2, which is allowed. Backward steps have no limit.
            if (_offset + step > 0) return;
            _offset += step;
            Refresh();
        };
        return b;
    }

    /// <summary>
    /// This is the single place where the label is refreshed and listeners are told, so every state
    /// change should go through it.
    /// </summary>
    void Refresh()
    {
        _label.Text = Period.Label;
        Changed?.Invoke();
    }
}
