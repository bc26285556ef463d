using System.Windows;
using System.Windows.Controls;

namespace TrayBar;

/// <summary>
/// A uniform grid whose items may span several columns.
/// </summary>
/// <remarks>
/// Every cell has the same width, but an item whose span is greater than one is
/// as wide as that many cells. Items are laid out a row at a time: an item that
/// would not fit in the space left on a row starts a new row, leaving any
/// leftover columns empty. Rows are sized to their tallest item.
/// </remarks>
public sealed class SpanGridPanel : Panel
{
    public static readonly DependencyProperty ColumnsProperty =
        DependencyProperty.Register(nameof(Columns), typeof(int), typeof(SpanGridPanel),
            new FrameworkPropertyMetadata(defaultValue: 4, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public int Columns
    {
        get => (int)GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    private static int SpanOf(UIElement child, int columns)
    {
        // Only children whose DataContext is a FlyoutItemViewModel can span; every other child
        // takes one column.
        int span = child is FrameworkElement { DataContext: FlyoutItemViewModel vm } ? vm.Span : 1;
        // A span of 0 or less becomes 1, and a span wider than the grid becomes the full width, so
        // every item fits on some row.
        return Math.Clamp(span, 1, columns);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        int columns = Math.Max(1, Columns);
        // When the width is unbounded, each cell falls back to 100, so 4 columns report a width of
        // 400.
        double unit = double.IsInfinity(availableSize.Width)
            ? 100
            : availableSize.Width / columns;

        double totalHeight = 0;
        double rowHeight = 0;
        int used = 0;

        foreach (UIElement child in InternalChildren)
        {
            int span = SpanOf(child, columns);
            // The item does not fit in what is left of the row. With 4 columns, used 3 and span 2,
            // it starts a new row and leaves one column empty.
            if (used + span > columns)
            {
                totalHeight += rowHeight;
                rowHeight = 0;
                used = 0;
            }

            // Height is unbounded so the child reports its natural height, which sets the height
            // of the row.
            child.Measure(new Size(unit * span, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            used += span;
        }
        totalHeight += rowHeight;

        double width = double.IsInfinity(availableSize.Width) ? unit * columns : availableSize.Width;
        return new Size(width, totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        int columns = Math.Max(1, Columns);
        double unit = finalSize.Width / columns;

        double top = 0;
        double rowHeight = 0;
        int used = 0;

        // Children are laid out a row at a time: each child sits at the running
        // column offset it occupies, and the row is as tall as its tallest child.
        void ArrangeRow(int from, int to, double y, double height)
        {
            double x = 0;
            for (int i = from; i < to; i++)
            {
                UIElement child = InternalChildren[i];
                int span = SpanOf(child, columns);
                child.Arrange(new Rect(x, y, unit * span, height));
                x += unit * span;
            }
        }

        int rowStart = 0;
        // This must repeat the same row-breaking rule as MeasureOverride, or items would be
        // arranged in rows their measured heights were not computed for.
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            int span = SpanOf(InternalChildren[i], columns);
            if (used + span > columns)
            {
                ArrangeRow(rowStart, i, top, rowHeight);
                top += rowHeight;
                rowHeight = 0;
                used = 0;
                rowStart = i;
            }

            rowHeight = Math.Max(rowHeight, InternalChildren[i].DesiredSize.Height);
            used += span;
        }
        // Flushes the last row, which the loop never closes. With no children, the call arranges
        // nothing.
        ArrangeRow(rowStart, InternalChildren.Count, top, rowHeight);

        return finalSize;
    }
}
