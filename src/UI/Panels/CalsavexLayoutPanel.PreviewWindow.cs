using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Rhino.Geometry;
using Point = System.Windows.Point;

namespace NorviLin.UI.Panels
{
  public partial class CalsavexLayoutPanel : UserControl
  {
    /// <summary>
    /// Unknown names, including "white", give the near-white default.
    /// </summary>
    private static Brush BrushFromName(string name)
    {
      switch ((name ?? string.Empty).Trim().ToLowerInvariant())
      {
        case "cyan": return new SolidColorBrush(Color.FromRgb(80, 220, 255));
        case "yellow": return new SolidColorBrush(Color.FromRgb(255, 220, 70));
        case "magenta": return new SolidColorBrush(Color.FromRgb(220, 110, 255));
        case "lime": return new SolidColorBrush(Color.FromRgb(120, 255, 120));
        case "orange": return new SolidColorBrush(Color.FromRgb(255, 170, 80));
        case "lightgray": return new SolidColorBrush(Color.FromRgb(205, 205, 205));
        case "red": return new SolidColorBrush(Color.FromRgb(255, 90, 90));
        default: return new SolidColorBrush(Color.FromRgb(240, 240, 240));
      }
    }

    /// <summary>
    /// Redraws the whole canvas from scratch. Hover changes call this too.
    /// </summary>
    private void RenderLayoutPreviewCanvas(Canvas canvas, TemplateLayoutInfo template, List<(Curve curve, string styleKey)> placedCurves)
    {
      canvas.Children.Clear();
      var bounds = new List<BoundingBox>();
      foreach (var curve in template.NamedDestinationCurves.Values)
      {
        if (curve != null && curve.IsValid && curve.IsClosed)
        {
          var bb = curve.GetBoundingBox(true);
          if (bb.IsValid)
            bounds.Add(bb);
        }
      }
      foreach (var placed in placedCurves)
      {
        var c = placed.curve;
        if (c != null && c.IsValid)
        {
          var bb = c.GetBoundingBox(true);
          if (bb.IsValid)
            bounds.Add(bb);
        }
      }
      if (bounds.Count == 0)
        return;

      // The fit covers both the destinations and the placed curves, so neither is cut off at the
      // canvas edge.
      var bbox = BoundingBox.Empty;
      foreach (var b in bounds)
        bbox.Union(b);

      double cw = Math.Max(1.0, canvas.ActualWidth);
      double ch = Math.Max(1.0, canvas.ActualHeight);
      double pad = 12.0;
      double usableW = Math.Max(1.0, cw - pad * 2.0);
      double usableH = Math.Max(1.0, ch - pad * 2.0);
      double width = Math.Max(1e-6, bbox.Max.X - bbox.Min.X);
      double height = Math.Max(1e-6, bbox.Max.Y - bbox.Min.Y);
      double scale = Math.Min(usableW / width, usableH / height);
      // Centres the drawing. With a 400-wide canvas and a 300-wide drawing, offX is 50.
      double offX = (cw - width * scale) * 0.5;
      double offY = (ch - height * scale) * 0.5;

      // Screen Y grows downward, so model Y is flipped. The top of the box maps to offY.
      Point ToScreen(Point3d p)
        => new Point(offX + (p.X - bbox.Min.X) * scale, offY + (height - (p.Y - bbox.Min.Y)) * scale);

      var zoneShapes = new List<System.Windows.Shapes.Rectangle>();
      foreach (var kv in template.NamedDestinationCurves.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
      {
        var c = kv.Value;
        if (c == null || !c.IsClosed || !c.IsValid)
          continue;

        string destinationName = kv.Key;
        // The overall paper frame is drawn, but it gets no label and can't be edited.
        bool isGlobalPaper = string.Equals(destinationName, "MARCO", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(destinationName, "PAPER", StringComparison.OrdinalIgnoreCase);

        var polyPts = SampleCurvePoints(c);
        if (polyPts.Count < 2)
          continue;

        var mapped = _m2dViewMapRows
          .Where(r => string.Equals(r.DestinationName, destinationName, StringComparison.OrdinalIgnoreCase))
          .Select(r => r.ViewKey)
          .Distinct(StringComparer.OrdinalIgnoreCase)
          .ToList();
        bool isEditableZone = !isGlobalPaper && mapped.Count > 0;

        var bb = c.GetBoundingBox(true);
        if (bb.IsValid)
        {
          var minPt = ToScreen(new Point3d(bb.Min.X, bb.Min.Y, 0.0));
          var maxPt = ToScreen(new Point3d(bb.Max.X, bb.Max.Y, 0.0));
          double x0 = Math.Min(minPt.X, maxPt.X);
          double y0 = Math.Min(minPt.Y, maxPt.Y);
          double w = Math.Abs(maxPt.X - minPt.X);
          double h = Math.Abs(maxPt.Y - minPt.Y);
          bool hover = string.Equals(_layoutPreviewHoverDestination, destinationName, StringComparison.OrdinalIgnoreCase);

          var zone = new System.Windows.Shapes.Rectangle
          {
            Width = w,
            Height = h
          };
          zone.Stroke = Brushes.Transparent;
          zone.StrokeThickness = 0.0;
          // The alpha-1 fill is almost invisible but non-null, so the rectangle still receives
          // mouse events.
          zone.Fill = hover
            ? new SolidColorBrush(Color.FromArgb(70, 255, 214, 10))
            : new SolidColorBrush(Color.FromArgb(1, 255, 255, 255));
          zone.Cursor = isEditableZone ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
          zone.ToolTip = isEditableZone
            ? $"Zona: {destinationName}\nVista(s): {string.Join(", ", mapped)}\nClick derecho para editar."
            : $"Zona: {destinationName}";
          // The re-render places a fresh rectangle under the cursor. The early return stops that
          // rectangle from starting another render.
          zone.MouseEnter += (_, _) =>
          {
            if (string.Equals(_layoutPreviewHoverDestination, destinationName, StringComparison.OrdinalIgnoreCase))
              return;
            _layoutPreviewHoverDestination = destinationName;
            RenderLayoutPreviewCanvas(_m2dLayoutPreviewWindowCanvas, _layoutPreviewTemplate, _layoutPreviewPlacedCurves);
          };
          zone.MouseLeave += (_, _) =>
          {
            // The re-render removes this rectangle from the canvas. A leave event from a detached
            // rectangle must not clear the hover that its replacement just set.
            if (zone.Parent == null ||
                !string.Equals(_layoutPreviewHoverDestination, destinationName, StringComparison.OrdinalIgnoreCase))
              return;
            _layoutPreviewHoverDestination = null;
            RenderLayoutPreviewCanvas(_m2dLayoutPreviewWindowCanvas, _layoutPreviewTemplate, _layoutPreviewPlacedCurves);
          };
          zone.PreviewMouseRightButtonDown += (_, e) =>
          {
            if (!isEditableZone)
              return;
            e.Handled = true;
            OpenDestinationContextMenu(destinationName);
          };

          Canvas.SetLeft(zone, x0);
          Canvas.SetTop(zone, y0);
          // Only editable zones are kept, and they are added last so they sit above the outlines
          // and curves. Those outlines and curves ignore hit testing.
          if (isEditableZone)
            zoneShapes.Add(zone);
        }

        var poly = new System.Windows.Shapes.Polyline
        {
          Stroke = new SolidColorBrush(Color.FromRgb(120, 220, 255)),
          StrokeThickness = 1.0,
          Opacity = 0.8,
          IsHitTestVisible = false
        };
        foreach (var p in polyPts)
          poly.Points.Add(ToScreen(p));
        canvas.Children.Add(poly);

        if (bb.IsValid)
        {
          var center = ToScreen(bb.Center);
          if (!isGlobalPaper)
          {
            var label = new TextBlock
            {
              Text = kv.Key,
              Foreground = new SolidColorBrush(Color.FromRgb(230, 230, 230)),
              FontSize = 10.0,
              FontWeight = FontWeights.SemiBold,
              IsHitTestVisible = false
            };
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, center.X - label.DesiredSize.Width * 0.5);
            Canvas.SetTop(label, center.Y - label.DesiredSize.Height * 0.5);
            canvas.Children.Add(label);
          }
        }
      }

      foreach (var placed in placedCurves)
      {
        var c = placed.curve;
        var styleKey = placed.styleKey;
        var pts = SampleCurvePoints(c);
        if (pts.Count < 2)
          continue;
        // A style key with no row draws near-white at 1.5. Thickness is never below 1.
        var row = _m2dCurveRows.FirstOrDefault(r => string.Equals(r.Key, styleKey, StringComparison.OrdinalIgnoreCase));
        var stroke = BrushFromName(row?.Color ?? "White");
        double thickness = Math.Max(1.0, row?.Thickness ?? 1.5);
        var polyline = new System.Windows.Shapes.Polyline
        {
          Stroke = stroke,
          StrokeThickness = thickness,
          IsHitTestVisible = false
        };
        if (string.Equals(row?.Pattern, "Dashed", StringComparison.OrdinalIgnoreCase))
          polyline.StrokeDashArray = new DoubleCollection(new[] { 6.0, 4.0 });
        else if (string.Equals(row?.Pattern, "Dotted", StringComparison.OrdinalIgnoreCase))
          polyline.StrokeDashArray = new DoubleCollection(new[] { 1.0, 3.0 });

        foreach (var p in pts)
          polyline.Points.Add(ToScreen(p));
        canvas.Children.Add(polyline);
      }

      foreach (var z in zoneShapes)
        canvas.Children.Add(z);
    }

    /// <summary>
    /// One assigned view puts its actions straight into the menu. Several views get one submenu
    /// each.
    /// </summary>
    private void OpenDestinationContextMenu(string destinationName)
    {
      var assignedViews = _m2dViewMapRows
        .Where(r => string.Equals(r.DestinationName, destinationName, StringComparison.OrdinalIgnoreCase))
        .Select(r => r.ViewKey)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();
      if (assignedViews.Count == 0)
        return;

      var menu = new ContextMenu();
      foreach (var view in assignedViews)
      {
        MenuItem root = assignedViews.Count == 1 ? null : new MenuItem { Header = "Vista " + view };
        void AddAction(string header, Action action)
        {
          var item = new MenuItem { Header = header };
          item.Click += (_, _) =>
          {
            action();
            RenderLayoutPreviewCanvas(_m2dLayoutPreviewWindowCanvas, _layoutPreviewTemplate, _layoutPreviewPlacedCurves);
            RefreshLayoutPreviewWindowData();
          };
          if (root != null)
            root.Items.Add(item);
          else
            menu.Items.Add(item);
        }

        AddAction("Rotar +90", () => AdjustView(view, a => a.RotationDeg = (a.RotationDeg + 90.0) % 360.0));
        // Adding 360 keeps the result non-negative, so 0 becomes 270.
        AddAction("Rotar -90", () => AdjustView(view, a => a.RotationDeg = (a.RotationDeg - 90.0 + 360.0) % 360.0));
        AddAction("Flip horizontal", () => AdjustView(view, a => a.FlipX = !a.FlipX));
        AddAction("Flip vertical", () => AdjustView(view, a => a.FlipY = !a.FlipY));
        AddAction("Vista Default", () => AdjustView(view, a => a.Reset()));
        if (root != null)
          menu.Items.Add(root);
      }
      menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
      menu.IsOpen = true;
    }

    /// <summary>
    /// Creates an entry on demand and removes it once it is back to default. The map therefore
    /// holds only non-default adjustments, and a missing key means no change.
    /// </summary>
    private void AdjustView(string viewKey, Action<ViewLayoutAdjustment> apply)
    {
      if (!_m2dViewLayoutAdjustments.TryGetValue(viewKey, out var adj))
      {
        adj = new ViewLayoutAdjustment();
        _m2dViewLayoutAdjustments[viewKey] = adj;
      }
      apply(adj);
      if (adj.IsDefault)
        _m2dViewLayoutAdjustments.Remove(viewKey);
    }

    private void ResetAllViewAdjustments()
    {
      _m2dViewLayoutAdjustments.Clear();
      RefreshLayoutPreviewWindowData();
    }

    private void ApplyLayoutPaddingFromUi()
    {
      if (_m2dLayoutPreviewPaddingTextBox == null)
        return;
      string raw = (_m2dLayoutPreviewPaddingTextBox.Text ?? string.Empty).Trim();
      // Tries invariant culture first, then the current one. "2,5" fails invariant parsing,
      // because Float does not allow group separators, so it becomes 2.5 under a comma culture.
      // Unparsable text leaves the padding and the box unchanged.
      if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double pad) &&
          !double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out pad))
      {
        return;
      }
      pad = Math.Max(0.0, pad);
      _m2dLayoutViewPadding = pad;
      // Writes the clamped value back in invariant form, so "-3" shows as "0".
      _m2dLayoutPreviewPaddingTextBox.Text = pad.ToString("0.###", CultureInfo.InvariantCulture);
      SaveM2DUserSettings();
      RefreshLayoutPreviewWindowData();
    }

    private void RefreshLayoutPreviewWindowData()
    {
      if (_layoutPreviewTemplate == null || _m2dLayoutPreviewWindowCanvas == null)
        return;

      if (!TryComputePlacedLayoutCurves(out var placedCurves, out double scale, out string status))
      {
        // On failure the cached curves and the canvas are both cleared, so hover re-renders don't
        // bring back the stale layout.
        _layoutPreviewPlacedCurves.Clear();
        _m2dLayoutPreviewWindowStatus?.SetCurrentValue(TextBlock.TextProperty, status);
        _m2dLayoutPreviewWindowCanvas.Children.Clear();
        return;
      }

      // The cache holds its own copies, separate from the list it was computed from.
      _layoutPreviewPlacedCurves = placedCurves
        .Select(x => (x.Curve.DuplicateCurve(), x.StyleKey))
        .ToList();
      RenderLayoutPreviewCanvas(_m2dLayoutPreviewWindowCanvas, _layoutPreviewTemplate, _layoutPreviewPlacedCurves);
      _m2dLayoutPreviewWindowStatus?.SetCurrentValue(TextBlock.TextProperty, $"Scale global: {scale:0.######} | {status}");
    }

    private void ShowLayoutPreviewWindow(
      TemplateLayoutInfo template,
      List<(Curve curve, string styleKey)> placedCurves,
      string status)
    {
      // The window is built once and reused. Closing it nulls these fields, so the next call
      // builds a new one.
      if (_m2dLayoutPreviewWindow == null)
      {
        var rootGrid = new Grid
        {
          Background = new SolidColorBrush(Color.FromRgb(33, 33, 33))
        };
        rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) });
        rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var title = new TextBlock
        {
          Text = "Preview Layout (M2D)",
          Foreground = new SolidColorBrush(Color.FromRgb(235, 235, 235)),
          FontWeight = FontWeights.SemiBold,
          Margin = new Thickness(10, 8, 10, 6)
        };
        Grid.SetRow(title, 0);
        rootGrid.Children.Add(title);

        _m2dLayoutPreviewWindowCanvas = new Canvas
        {
          Background = new SolidColorBrush(Color.FromRgb(48, 48, 48)),
          Margin = new Thickness(10, 0, 10, 0)
        };
        Grid.SetRow(_m2dLayoutPreviewWindowCanvas, 1);
        rootGrid.Children.Add(_m2dLayoutPreviewWindowCanvas);

        var footer = new Grid
        {
          Margin = new Thickness(10, 6, 10, 8)
        };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70.0) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });

        _m2dLayoutPreviewResetButton = new Button
        {
          Content = "Volver a valores por defecto",
          Height = 24,
          Padding = new Thickness(10, 2, 10, 2),
          Margin = new Thickness(0, 0, 10, 0)
        };
        _m2dLayoutPreviewResetButton.Click += (_, _) =>
        {
          ResetAllViewAdjustments();
        };
        Grid.SetColumn(_m2dLayoutPreviewResetButton, 0);
        footer.Children.Add(_m2dLayoutPreviewResetButton);

        var paddingLabel = new TextBlock
        {
          Text = "Padding:",
          VerticalAlignment = VerticalAlignment.Center,
          Foreground = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
          Margin = new Thickness(10, 0, 6, 0)
        };
        Grid.SetColumn(paddingLabel, 1);
        footer.Children.Add(paddingLabel);

        _m2dLayoutPreviewPaddingTextBox = new TextBox
        {
          Height = 24,
          VerticalContentAlignment = VerticalAlignment.Center
        };
        _m2dLayoutPreviewPaddingTextBox.Text = _m2dLayoutViewPadding.ToString("0.###", CultureInfo.InvariantCulture);
        _m2dLayoutPreviewPaddingTextBox.LostFocus += (_, _) => ApplyLayoutPaddingFromUi();
        _m2dLayoutPreviewPaddingTextBox.KeyDown += (_, e) =>
        {
          if (e.Key == System.Windows.Input.Key.Enter)
          {
            ApplyLayoutPaddingFromUi();
            e.Handled = true;
          }
        };
        Grid.SetColumn(_m2dLayoutPreviewPaddingTextBox, 2);
        footer.Children.Add(_m2dLayoutPreviewPaddingTextBox);

        _m2dLayoutPreviewWindowStatus = new TextBlock
        {
          Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
          VerticalAlignment = VerticalAlignment.Center,
          Margin = new Thickness(10, 0, 0, 0)
        };
        Grid.SetColumn(_m2dLayoutPreviewWindowStatus, 3);
        footer.Children.Add(_m2dLayoutPreviewWindowStatus);

        Grid.SetRow(footer, 2);
        rootGrid.Children.Add(footer);

        _m2dLayoutPreviewWindow = new Window
        {
          Title = "Preview layout",
          Width = 920,
          Height = 560,
          MinWidth = 700,
          MinHeight = 420,
          Owner = Window.GetWindow(this),
          Content = rootGrid,
          Background = new SolidColorBrush(Color.FromRgb(33, 33, 33))
        };
        _m2dLayoutPreviewWindow.Closed += (_, _) =>
        {
          _m2dLayoutPreviewWindow = null;
          _m2dLayoutPreviewWindowCanvas = null;
          _m2dLayoutPreviewWindowStatus = null;
          _m2dLayoutPreviewResetButton = null;
          _m2dLayoutPreviewPaddingTextBox = null;
          _layoutPreviewHoverDestination = null;
        };
      }

      if (_m2dLayoutPreviewWindowCanvas != null)
      {
        // Unsubscribing first keeps repeated calls from stacking SizeChanged handlers on a reused
        // canvas.
        _m2dLayoutPreviewWindowCanvas.SizeChanged -= OnLayoutPreviewWindowCanvasSizeChanged;
        _layoutPreviewTemplate = template;
        _layoutPreviewPlacedCurves = placedCurves
          .Select(x => (x.curve.DuplicateCurve(), x.styleKey))
          .ToList();
        RenderLayoutPreviewCanvas(_m2dLayoutPreviewWindowCanvas, _layoutPreviewTemplate, _layoutPreviewPlacedCurves);
        _m2dLayoutPreviewWindowCanvas.SizeChanged += OnLayoutPreviewWindowCanvasSizeChanged;
      }
      if (_m2dLayoutPreviewWindowStatus != null)
        _m2dLayoutPreviewWindowStatus.Text = status;

      _m2dLayoutPreviewWindow.Show();
      _m2dLayoutPreviewWindow.Activate();
    }
  }
}
