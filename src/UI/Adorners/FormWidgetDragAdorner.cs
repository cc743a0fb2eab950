/*
 * Draws a fixed 120×32 orange label with a widget title near the pointer during a drag; Update
 * stores the point and triggers a redraw.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace NorviLin.UI.Adorners;

internal sealed class FormWidgetDragAdorner : Adorner
{
    private readonly string _title;
    private Point _point;

    public FormWidgetDragAdorner(UIElement adornedElement, string title)
        : base(adornedElement)
    {
        _title = title;
        // Not hit-testable, so drag and drop events pass through to the element below.
        IsHitTestVisible = false;
    }

    public void Update(Point point)
    {
        _point = point;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var fill = new SolidColorBrush(Color.FromArgb(210, 255, 122, 48));
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(245, 255, 160, 90)), 1.5);
        // The box starts 42 px left of and 16 px above the pointer, clamped only at the left and
        // top edges. For example, a pointer at (20,10) gives a box at (4,4), while the right and
        // bottom edges are not limited.
        var rect = new Rect(Math.Max(4, _point.X - 42), Math.Max(4, _point.Y - 16), 120, 32);
        drawingContext.DrawRoundedRectangle(fill, pen, rect, 5, 5);
        var text = new FormattedText(
            _title,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI Semibold"),
            11,
            Brushes.White,
            1.0);
        drawingContext.DrawText(text, new Point(rect.X + 10, rect.Y + 8));
    }
}
