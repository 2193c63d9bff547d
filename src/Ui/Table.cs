/*
 * Provides a grid of text cells with one column per tuple. Each Width is a star size, so the
 * widths are proportions, not pixels. SetRows clears and rebuilds every child each time. It puts
 * headers in row 0 when at least one header is non-empty, then data rows from row 1, or a single
 * placeholder line spanning all columns when there are no rows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Hourglass.Ui;

// Grid of text rows under optional column headers; each column is left- or right-aligned.
public sealed class Table : Grid
{
    readonly (string Header, double Width, bool Right)[] _cols;

    public Table(params (string Header, double Width, bool Right)[] cols)
    {
        _cols = cols;
        foreach (var c in cols) ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Width, GridUnitType.Star) });
        SetRows([], empty: "Nothing to show yet.");
    }

    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush?>? color = null,
        string empty = "Nothing to show yet.")
    {
        Children.Clear();
        RowDefinitions.Clear();
        // Row 0 is added even when all headers are blank, so data always starts at row 1.
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        if (_cols.Any(c => c.Header != ""))
        {
            for (int c = 0; c < _cols.Length; c++) Add(Kit.T(_cols[c].Header, 11.5, Kit.Dim, bold: true), 0, c, 0, 8);
            // The rule has no row set, so it sits in row 0, aligned to the bottom as an underline
            // beneath the headers.
            var rule = new Border { Height = 1, Background = (Brush)Kit.Line, VerticalAlignment = VerticalAlignment.Bottom };
            SetColumnSpan(rule, _cols.Length);
            Children.Add(rule);
        }
        if (rows.Count == 0)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var e = Kit.T(empty, 12.5, Kit.Faint);
            e.Margin = new Thickness(0, 10, 0, 4);
            SetRow(e, 1);
            SetColumnSpan(e, _cols.Length);
            Children.Add(e);
            return;
        }
        for (int r = 0; r < rows.Count; r++)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // A row with fewer cells than columns leaves the rest blank. Extra cells beyond the
            // column count are ignored.
            for (int c = 0; c < _cols.Length && c < rows[r].Length; c++)
            {
                // The color callback receives the zero-based data row and column. A null result
                // falls back to Fg for the first column and Dim for the others.
                Brush? b = color?.Invoke(r, c) ?? (c == 0 ? Kit.Fg : Kit.Dim);
                Add(Kit.T(rows[r][c], 12.5, b), r + 1, c, 7, 0);
            }
        }
    }

    void Add(TextBlock t, int row, int col, double top, double bottom)
    {
        // Every column except the first gets an 8-unit left gap to separate it from its neighbor.
        t.Margin = new Thickness(col == 0 ? 0 : 8, top, 0, bottom);
        t.HorizontalAlignment = _cols[col].Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        SetRow(t, row);
        SetColumn(t, col);
        Children.Add(t);
    }
}
