/*
 * Adds drag-and-drop reordering to a ListBox by hooking its preview mouse and key events. Pressing
 * a row records its index and the pointer position. Moving past a small threshold starts a drag,
 * which captures the mouse and, through the adorner layer, shows a faded copy of the row and a
 * line at the drop slot. On release the slot becomes a single move(from, to) call, unless the drop
 * leaves the item where it was. Escape or lost capture ends the drag without moving anything.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace TrayBar;

/// <summary>
/// Sürükle-bırak sıralaması. Bırakınca tek bir move() çağrılır;
/// gerisini çağıran tarafın move'u halleder.
/// </summary>
public sealed class ListReorder
{
    /// <summary>
    /// The pointer must move at least this far on X or Y, in list coordinates, before a press turns
    /// into a drag.
    /// </summary>
    private const double DragThreshold = 5;   // tıklama ile sürüklemeyi ayırır

    private readonly ListBox _list;
    private readonly Func<bool> _canReorder;
    private readonly Action<int, int> _move;

    private Point _downPoint;
    /// <summary>
    /// -1 means no row is armed for dragging.
    /// </summary>
    private int _fromIndex = -1;
    private bool _dragging;
    private GhostAdorner? _ghost;
    private InsertionLineAdorner? _line;
    /// <summary>
    /// This is a slot between rows: 0 is above the first item and Items.Count is below the last
    /// one.
    /// </summary>
    private int _insertIndex = -1;

    public ListReorder(ListBox list, Func<bool> canReorder, Action<int, int> move)
    {
        _list = list;
        _canReorder = canReorder;
        _move = move;
        list.PreviewMouseLeftButtonDown += OnMouseDown;
        list.PreviewMouseMove += OnMouseMove;
        list.PreviewMouseLeftButtonUp += OnMouseUp;
        // Sürükleme sırasında yakalama kaybolursa yarım kalmayı toparla
        list.LostMouseCapture += (_, _) => Cancel();
        list.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && _dragging) { Cancel(); e.Handled = true; }
        };
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Reset first so that a press rejected by any check below never leaves an older index
        // armed.
        _fromIndex = -1;
        if (!_canReorder()) return;
        if (e.OriginalSource is not DependencyObject src) return;
        if (FindAncestor<ButtonBase>(src) != null
            || FindAncestor<TextBox>(src) != null
            || FindAncestor<ComboBox>(src) != null)
            return; // düğmeler ve etkileşimli denetimler sürüklemeyi başlatmaz
        var item = FindAncestor<ListBoxItem>(src);
        // The row must belong to this list and not to an ItemsControl nested inside one of its
        // rows.
        if (item == null || ItemsControl.ItemsControlFromItemContainer(item) != _list) return;
        _fromIndex = _list.ItemContainerGenerator.IndexFromContainer(item);
        _downPoint = e.GetPosition(_list);
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        // Moves are ignored when no row is armed or the button is no longer held.
        if (_fromIndex < 0 || e.LeftButton != MouseButtonState.Pressed) return;
        Point p = e.GetPosition(_list);
        if (!_dragging)
        {
            if (Math.Abs(p.X - _downPoint.X) < DragThreshold
                && Math.Abs(p.Y - _downPoint.Y) < DragThreshold) return;
            StartDrag();
        }
        if (_ghost != null) _ghost.Position = p;
        _insertIndex = ComputeInsertIndex(p.Y);
        if (_line != null) _line.Y = ComputeLineY(_insertIndex);
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) { _fromIndex = -1; return; }
        // Copy the values before Cleanup, because releasing capture there raises LostMouseCapture,
        // and its Cancel handler resets _fromIndex.
        int from = _fromIndex;
        int ins = _insertIndex;
        Cleanup();
        // No-op kontrolü — bırakılan yerin bir üstü/altı=aynı konum
        if (from >= 0 && ins >= 0 && ins != from && ins != from + 1)
        {
            // Removing the item shifts later indices down by one. From 1 to slot 4 (below item 3)
            // gives to = 3; from 3 to slot 1 gives to = 1.
            int to = (ins > from ? ins - 1 : ins); // ObservableCollection.Move semantiği
            _move(from, to);
        }
    }

    private void StartDrag()
    {
        // The container is null when the row is not realized, and then the press is dropped.
        var row = _list.ItemContainerGenerator.ContainerFromIndex(_fromIndex) as ListBoxItem;
        if (row == null) { _fromIndex = -1; return; }
        _dragging = true;
        // Without an adorner layer the drag still runs, but it shows no ghost or line.
        var layer = AdornerLayer.GetAdornerLayer(_list);
        if (layer != null)
        {
            _ghost = new GhostAdorner(_list, row) { Position = _downPoint };
            _line = new InsertionLineAdorner(_list);
            layer.Add(_ghost);
            layer.Add(_line);
        }
        // Capture keeps move and up events coming even when the pointer leaves the list.
        _list.CaptureMouse();
        Mouse.OverrideCursor = Cursors.Hand;
    }

    private void Cancel()
    {
        if (_dragging) Cleanup();
        _fromIndex = -1;
    }

    private void Cleanup()
    {
        _dragging = false;
        var layer = AdornerLayer.GetAdornerLayer(_list);
        if (layer != null)
        {
            if (_ghost != null) layer.Remove(_ghost);
            if (_line != null) layer.Remove(_line);
        }
        _ghost = null;
        _line = null;
        Mouse.OverrideCursor = null;
        if (_list.IsMouseCaptured) _list.ReleaseMouseCapture();
    }

    private int ComputeInsertIndex(double mouseY)
    {
        for (int i = 0; i < _list.Items.Count; i++)
        {
            if (_list.ItemContainerGenerator.ContainerFromIndex(i) is not ListBoxItem c) continue;
            Point top = c.TranslatePoint(new Point(0, 0), _list);
            // Returns the first row whose vertical midpoint lies below the pointer, and rows
            // without a container are skipped. With 30-high rows at tops 0 and 30, y = 40 passes
            // row 0 (midpoint 15) and stops at row 1 (midpoint 45), giving slot 1.
            if (mouseY < top.Y + c.ActualHeight / 2) return i;
        }
        return _list.Items.Count; // sona
    }

    private double ComputeLineY(int insertIndex)
    {
        // An empty list puts the line at the top.
        if (_list.Items.Count == 0) return 0;
        if (insertIndex < _list.Items.Count)
        {
            if (_list.ItemContainerGenerator.ContainerFromIndex(insertIndex) is ListBoxItem c)
                return c.TranslatePoint(new Point(0, 0), _list).Y; // satırın üst kenarı
        }
        // The end slot, or a slot whose row is not realized, falls back to the bottom edge of the
        // last row.
        if (_list.ItemContainerGenerator.ContainerFromIndex(_list.Items.Count - 1) is ListBoxItem last)
            return last.TranslatePoint(new Point(0, last.ActualHeight), _list).Y; // alt kenar
        return 0;
    }

    private static T? FindAncestor<T>(DependencyObject start) where T : DependencyObject
    {
        DependencyObject? d = start;
        while (d != null)
        {
            if (d is T hit) return hit;
            // Visual-tree parents are used for visuals, and logical parents for other elements
            // such as text content elements, which have no visual parent.
            d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        }
        return null;
    }

    /// <summary>Sürüklenen satırın şeffaf, imleci izleyen kopyası.</summary>
    private sealed class GhostAdorner : Adorner
    {
        private readonly VisualBrush _brush;
        private readonly Size _size;
        private Point _position;

        public GhostAdorner(UIElement adorned, ListBoxItem row) : base(adorned)
        {
            // The brush paints the live row at its own size, anchored to the left.
            _brush = new VisualBrush(row) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left };
            _size = new Size(row.ActualWidth, row.ActualHeight);
            IsHitTestVisible = false;
            Opacity = 0.7;
        }

        public Point Position
        {
            get => _position;
            set { _position = value; InvalidateVisual(); }
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The copy is drawn 4 from the left and centered vertically on the pointer; the X of
            // Position is not used.
            dc.DrawRectangle(_brush, null,
                new Rect(new Point(4, _position.Y - _size.Height / 2), _size));
        }
    }

    /// <summary>Bırakılınca gelecek konumu gösteren ince çizgi.</summary>
    private sealed class InsertionLineAdorner : Adorner
    {
        private double _y;

        public InsertionLineAdorner(UIElement adorned) : base(adorned)
        {
            IsHitTestVisible = false;
        }

        public double Y
        {
            get => _y;
            set { _y = value; InvalidateVisual(); }
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The line uses the application's AccentBrush resource when it exists, otherwise
            // DodgerBlue.
            var accent = Application.Current.TryFindResource("AccentBrush") as Brush
                         ?? Brushes.DodgerBlue;
            double width = ((FrameworkElement)AdornedElement).ActualWidth;
            // A 2-high bar centered on Y and inset 4 on each side; its width is clamped at 0 for
            // lists narrower than 8.
            dc.DrawRectangle(accent, null,
                new Rect(4, _y - 1, Math.Max(0, width - 8), 2));
        }
    }
}
