/*
 * Draws drag feedback over an element while a budget block is moved: a dotted placeholder
 * rectangle, a ghost card with the block title that follows the pointer, and a horizontal
 * insertion line. Callers push state through Update, UpdatePointer and SetPlaceholder. Each of
 * these stores fields and invalidates, so OnRender redraws everything from the latest values.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using NorviLin.UI.Panels;

namespace NorviLin.UI.Adorners;

internal sealed class BudgetNDragAdorner : Adorner
{
    private readonly string _title;
    private readonly bool _showGhost;
    private Point _pointer;
    private double _insertionY;
    private bool _showInsertion;
    /// <summary>
    /// Defaults to a zero-size rectangle, which the size check in OnRender treats as no
    /// placeholder.
    /// </summary>
    private Rect _placeholderRect;

    public BudgetNDragAdorner(UIElement adornedElement, ApuPanel.BudgetNBlockVm block, bool showGhost = true) : base(adornedElement)
    {
        _title = block.DisplayTitle;
        _showGhost = showGhost;
        // Not hit-testable, so mouse and drop events reach the element underneath instead of the
        // overlay.
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
    }

    public void Update(Point pointer, double insertionY, bool showInsertion)
    {
        _pointer = pointer;
        _insertionY = insertionY;
        _showInsertion = showInsertion;
        InvalidateVisual();
    }

    /// <summary>
    /// Moves only the ghost card; the insertion line keeps whatever Update last set.
    /// </summary>
    public void UpdatePointer(Point pointer)
    {
        _pointer = pointer;
        InvalidateVisual();
    }

    public void SetPlaceholder(Rect placeholderRect)
    {
        _placeholderRect = placeholderRect;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var accent = new SolidColorBrush(Color.FromArgb(235, 255, 122, 48));
        var darkFill = new SolidColorBrush(Color.FromArgb(220, 55, 55, 55));
        var borderPen = new Pen(accent, 1.5);

        // Placeholder: rectángulo discontinuo con fondo sutil.
        if (_placeholderRect.Width > 0 && _placeholderRect.Height > 0)
        {
            var placeholderPen = new Pen(new SolidColorBrush(Color.FromArgb(180, 255, 122, 48)), 1.5)
            {
                DashStyle = DashStyles.Dot
            };
            drawingContext.DrawRoundedRectangle(
                new SolidColorBrush(Color.FromArgb(28, 255, 122, 48)),
                placeholderPen,
                _placeholderRect,
                6,
                6);
        }

        // Card width is the element width minus 12, kept between 260 and 520. For example, an
        // element 400 wide gives a card 388 wide.
        var width = Math.Max(260, Math.Min(520, AdornedElement.RenderSize.Width - 12));
        var height = 52d;
        // The card sits 28 px left of and 18 px above the pointer, clamped to a 6 px margin (4 px
        // vertically). If the element is narrower than the card plus margins, left pins to 6 and
        // the card overflows to the right.
        var left = Math.Max(6, Math.Min(Math.Max(6, AdornedElement.RenderSize.Width - width - 6), _pointer.X - 28));
        var top = Math.Max(4, Math.Min(Math.Max(4, AdornedElement.RenderSize.Height - height - 4), _pointer.Y - 18));
        var ghostRect = new Rect(left, top, width, height);

        if (_showGhost)
        {
            drawingContext.DrawRoundedRectangle(darkFill, borderPen, ghostRect, 6, 6);
            // Accent stripe 5 px wide, inset 12 px from the card's top and bottom.
            drawingContext.DrawRoundedRectangle(accent, null, new Rect(left + 10, top + 12, 5, height - 24), 2, 2);

            var formatted = new FormattedText(
                _title,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI Semibold"),
                12,
                Brushes.White,
                1.0);
            drawingContext.DrawText(formatted, new Point(left + 28, top + 18));
        }

        if (_showInsertion)
        {
            var insertionPen = new Pen(accent, 3)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };

            var y = Math.Max(3, Math.Min(AdornedElement.RenderSize.Height - 3, _insertionY));
            drawingContext.DrawLine(insertionPen, new Point(8, y), new Point(Math.Max(8, AdornedElement.RenderSize.Width - 8), y));
            drawingContext.DrawEllipse(accent, null, new Point(8, y), 4, 4);
            drawingContext.DrawEllipse(accent, null, new Point(Math.Max(8, AdornedElement.RenderSize.Width - 8), y), 4, 4);
        }
    }
}
