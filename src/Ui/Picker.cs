/*
 * Provides a dropdown made of a bordered button that shows the chosen label, with an optional
 * colored dot and a chevron. SetOptions stores the list and selects an index. Clicking the button
 * builds a fresh popup list from the current options. Clicking a row closes the popup, selects
 * that row and raises Picked. Select on its own never raises Picked, so a selection made in code
 * is silent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Hourglass.Ui;

// A styled dropdown: button + themed popup list.
public sealed class Picker : Border
{
    public event Action<int>? Picked;

    readonly TextBlock _text = Kit.T("", 12.5);
    readonly Ellipse _dot = Kit.Dot(Brushes.Transparent, 8);
    readonly Popup _popup = new() { StaysOpen = false, AllowsTransparency = true, Placement = PlacementMode.Bottom, VerticalOffset = 4 };
    (string Label, Brush? Dot)[] _options = [];

    /// <summary>
    /// A value of -1 means nothing is selected, and the button then reads "Choose…".
    /// </summary>
    public int Selected { get; private set; } = -1;

    public Picker(double width = 150)
    {
        Width = width;
        Background = Kit.Panel2;
        CornerRadius = new CornerRadius(6);
        Padding = new Thickness(10, 5, 8, 5);
        Cursor = Cursors.Hand;

        var chev = new TextBlock { Text = "\uE70D", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), FontSize = 9, Foreground = Kit.Dim, VerticalAlignment = VerticalAlignment.Center };
        var body = new DockPanel();
        DockPanel.SetDock(chev, Dock.Right);
        body.Children.Add(chev);
        _dot.Margin = new Thickness(0, 0, 7, 0);
        DockPanel.SetDock(_dot, Dock.Left);
        body.Children.Add(_dot);
        body.Children.Add(_text);
        Child = body;

        _popup.PlacementTarget = this;
        // Marking the click handled stops it from bubbling to parent elements that may also react
        // to clicks.
        MouseLeftButtonUp += (_, e) => { e.Handled = true; Open(); };
    }

    public void SetOptions(IEnumerable<(string Label, Brush? Dot)> options, int selected = -1)
    {
        _options = options.ToArray();
        Select(selected);
    }

    public void Select(int index)
    {
        // Out-of-range indexes become -1. For example, with 3 options, Select(5) or Select(-2)
        // both clear the selection.
        Selected = index >= 0 && index < _options.Length ? index : -1;
        _text.Text = Selected < 0 ? "Choose…" : _options[Selected].Label;
        _dot.Fill = Selected < 0 ? null : _options[Selected].Dot;
        // The dot is collapsed when nothing is selected or when the chosen option has no brush, so
        // the label moves left into its space.
        _dot.Visibility = Selected < 0 || _options[Selected].Dot == null ? Visibility.Collapsed : Visibility.Visible;
    }

    void Open()
    {
        // The rows are rebuilt and replace the old popup child on every open, so options changed
        // by SetOptions appear the next time it opens.
        var rows = new StackPanel();
        for (int i = 0; i < _options.Length; i++)
        {
            // The index is copied on each pass because the for-loop variable is shared. Lambdas
            // that captured i would all see _options.Length after the loop.
            int index = i;
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            if (_options[i].Dot is Brush b)
            {
                var dot = Kit.Dot(b, 8);
                dot.Margin = new Thickness(0, 0, 7, 0);
                row.Children.Add(dot);
            }
            row.Children.Add(Kit.T(_options[i].Label, 12.5));
            var item = new Border { Padding = new Thickness(10, 6, 14, 6), CornerRadius = new CornerRadius(5), Background = Brushes.Transparent, Child = row, Cursor = Cursors.Hand };
            item.MouseEnter += (_, _) => item.Background = Kit.Panel2;
            item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
            item.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                _popup.IsOpen = false;
                // Select runs before Picked, so handlers that read Selected already see the new
                // index.
                Select(index);
                Picked?.Invoke(index);
            };
            rows.Children.Add(item);
        }
        _popup.Child = new Border
        {
            Background = Kit.Panel,
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(4),
            MinWidth = ActualWidth,
            MaxHeight = 320,
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = rows },
        };
        _popup.IsOpen = true;
    }
}
