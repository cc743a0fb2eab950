/*
 * Builds the WPF visuals for the budget document editor canvas. One recursive builder turns each
 * block view-model into a Border styled from its appearance state. Leaf blocks get a preview
 * chosen by their kind, and container blocks place their visible children in a star-sized Grid.
 * Design mode changes how selection is highlighted, attaches drag-and-drop handlers and action
 * buttons, and wraps containers in a dashed outline shell. The shared `_canvasDesignMode` and
 * `_selected` fields are read while each element is built, so the built tree reflects them only as
 * they were at build time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using static NorviLin.UI.Panels.ApuPanel;

namespace NorviLin.UI.Windows;

public partial class BudgetNDocumentEditorWindow : Window
{
    /// <summary>
    /// Builds one block and, for containers, all its visible descendants. `depth` indents the left
    /// margin by 12 per level, but nested children are built with depth 0 because their grid cell
    /// margins position them instead. It returns the Border itself, or a Grid shell holding the
    /// Border for containers in design mode.
    /// </summary>
    private FrameworkElement BuildCanvasBlock(BudgetNBlockVm block, int depth)
    {
        // A missing appearance falls back to a default state. Every numeric appearance value is
        // clamped at 0 so a negative size never reaches a Thickness or CornerRadius. The bottom
        // margin always adds 9 of spacing between stacked blocks.
        var appearance = block.Appearance ?? new BudgetNModuleAppearanceState();
        var borderThickness = new Thickness(Math.Max(0, appearance.BorderWidth));
        // The border brush has three cases. Outside design mode it uses the appearance colour, or
        // transparent. In design mode the selected block gets the orange highlight at thickness 1.
        // An unselected block gets the appearance colour when its width is above 0, otherwise the
        // gray fallback, which draws nothing because the thickness is then 0.
        var border = new Border
        {
            Margin = new Thickness(depth * 12, Math.Max(0, appearance.MarginTop), 0, 9 + Math.Max(0, appearance.MarginBottom)),
            Padding = new Thickness(Math.Max(0, appearance.Padding)),
            CornerRadius = new CornerRadius(Math.Max(0, appearance.CornerRadius)),
            BorderThickness = _canvasDesignMode && ReferenceEquals(block, _selected) ? new Thickness(1) : borderThickness,
            BorderBrush = !_canvasDesignMode || ReferenceEquals(block, _selected)
                ? _canvasDesignMode ? new SolidColorBrush(Color.FromRgb(231, 123, 46)) : ParseCanvasBrush(appearance.BorderColor, Brushes.Transparent)
                : appearance.BorderWidth > 0 ? ParseCanvasBrush(appearance.BorderColor, new SolidColorBrush(Color.FromRgb(205, 212, 218))) : new SolidColorBrush(Color.FromRgb(205, 212, 218)),
            Background = ParseCanvasBrush(appearance.Background, block.IsContainer ? new SolidColorBrush(Color.FromRgb(248, 250, 251)) : Brushes.White),
            Cursor = Cursors.Hand,
            Tag = block,
            AllowDrop = true
        };
        // Font settings are set as inherited TextElement attached properties on the border. Every
        // TextBlock in the preview inherits them unless it sets its own value.
        if (!string.IsNullOrWhiteSpace(appearance.FontFamily))
        {
            TextElement.SetFontFamily(border, new FontFamily(appearance.FontFamily));
        }
        if (appearance.FontSize > 0)
        {
            TextElement.SetFontSize(border, appearance.FontSize);
        }
        TextElement.SetFontWeight(border, appearance.Bold ? FontWeights.Bold : FontWeights.Normal);
        TextElement.SetFontStyle(border, appearance.Italic ? FontStyles.Italic : FontStyles.Normal);
        TextElement.SetForeground(border, ParseCanvasBrush(appearance.Foreground, new SolidColorBrush(Color.FromRgb(55, 55, 55))));

        // Marking the event handled stops it bubbling to the enclosing container's border. A click
        // on a nested block therefore selects that block and not its section.
        border.MouseLeftButtonDown += (_, e) =>
        {
            SelectBlock(block);
            e.Handled = true;
        };

        // Drag handlers exist only in design mode. DragEnter and DragOver share one handler, so
        // entering a block already shows it as a drop target.
        if (_canvasDesignMode)
        {
            border.DragEnter += (_, e) => OnBlockDragOver(block, border, e);
            border.DragOver += (_, e) => OnBlockDragOver(block, border, e);
            border.DragLeave += (_, _) => ClearDropTarget();
            border.Drop += (_, e) => OnBlockDrop(block, e);
        }

        if (!block.IsContainer)
        {
            // Leaf blocks get at least 4 of padding when the appearance padding is zero or
            // negative.
            if (appearance.Padding <= 0)
            {
                border.Padding = new Thickness(4);
            }

            // A Grid lets the action bar sit in the same cell as the preview, overlaid at the top
            // right.
            var childLeaf = new Grid();
            childLeaf.Children.Add(BuildWidgetPreview(block));

            // The toolbar icons show whether the block is hidden or locked at build time. They
            // only change when the canvas is built again.
            if (_canvasDesignMode && ReferenceEquals(block, _selected))
            {
                var leafActions = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(3)
                };
                leafActions.Children.Add(CreateCanvasMoveHandle(block));
                leafActions.Children.Add(CreateCanvasAction("⊞", "Duplicar", (_, _) => DuplicateBlock(block)));
                leafActions.Children.Add(CreateCanvasAction(IsHidden(block) ? "◉" : "◌", "Ocultar / mostrar", (_, _) => ToggleVisibility(block)));
                leafActions.Children.Add(CreateCanvasAction(IsLocked(block) ? "🔒" : "🔓", "Bloquear / desbloquear", (_, _) => ToggleLock(block)));
                leafActions.Children.Add(CreateCanvasAction("×", "Eliminar", (_, _) => DeleteBlock(block)));
                childLeaf.Children.Add(leafActions);
            }
            border.Child = childLeaf;
            return border;
        }

        // Container path: a collapsed header followed by the section body grid.
        var content = new StackPanel();

        // The header has three columns: a 6-wide accent strip, the title, and an auto-sized column
        // shared by the drag hint and the add button.
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // En modo de diseño visual no mostramos metadatos técnicos ni la barra de
        // acciones permanente dentro de la pastilla.
        header.Children.Add(new Border
        {
            Visibility = Visibility.Collapsed,
            Background = block.DisplayAccentBrush,
            CornerRadius = new CornerRadius(2)
        });

        var titleText = new StackPanel
        {
            Margin = new Thickness(8, 0, 0, 0)
        };
        titleText.Visibility = Visibility.Collapsed;
        titleText.Children.Add(new TextBlock
        {
            Text = GetWidgetIcon(block.Kind) + "  " + block.DisplayTitle,
            Foreground = new SolidColorBrush(Color.FromRgb(38, 45, 52)),
            FontWeight = FontWeights.SemiBold
        });
        titleText.Children.Add(new TextBlock
        {
            Text = block.DisplayType,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 110, 120)),
            FontSize = 10,
            Margin = new Thickness(0, 2, 0, 0)
        });
        Grid.SetColumn(titleText, 1);
        header.Children.Add(titleText);

        var hint = new TextBlock
        {
            Text = "Arrastrar",
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(111, 124, 135)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(hint, 2);
        header.Children.Add(hint);
        // The hint is collapsed for the selected block because the "+ Widget" button takes column
        // 2 instead.
        hint.Visibility = ReferenceEquals(block, _selected) ? Visibility.Collapsed : Visibility.Visible;

        if (ReferenceEquals(block, _selected))
        {
            var addInside = CreateCanvasAction("+ Widget", "Añadir widget dentro de esta sección", (_, _) => OpenWidgetLibraryForSection(block));
            addInside.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(addInside, 2);
            header.Children.Add(addInside);
        }

        // La pastilla original de la sección queda oculta.
        header.Visibility = Visibility.Collapsed;

        content.Children.Add(header);

        if (block.IsContainer)
        {
            // Hidden children are filtered out before positioning. The index `i` used below
            // therefore counts only visible children.
            var layoutChildren = GetLayoutChildren(block)
                .Where(x => !IsHidden(x))
                .ToList();
            var sectionBody = new Grid
            {
                Margin = new Thickness(0, 9, 0, 0)
            };
            // A null LayoutMode is treated as "Grid". FlexColumn or Column forces a single column;
            // any other mode uses Columns, but never fewer than 1.
            var layoutMode = block.SectionLayout.LayoutMode ?? "Grid";
            var isFlexible = string.Equals(layoutMode, "FlexColumn", StringComparison.OrdinalIgnoreCase) || string.Equals(layoutMode, "Column", StringComparison.OrdinalIgnoreCase);
            var layoutColumns = isFlexible ? 1 : Math.Max(1, block.SectionLayout.Columns);
            for (var i = 0; i < layoutColumns; i++)
            {
                // Each ratio becomes a star width with a floor of 0.1, and missing entries default
                // to 1. For example, Columns 3 with ratios [2, 1] gives widths 2*, 1*, 1*.
                var ratio = block.SectionLayout.ColumnRatios?.Count > 0 && i < block.SectionLayout.ColumnRatios.Count
                    ? Math.Max(0.1, block.SectionLayout.ColumnRatios[i])
                    : 1;
                sectionBody.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ratio, GridUnitType.Star) });
            }

            if (layoutChildren.Count == 0)
            {
                sectionBody.Children.Add(new TextBlock
                {
                    Text = "Contenedor vacío · selecciónalo y añade widgets desde la biblioteca.",
                    FontSize = 10,
                    FontStyle = FontStyles.Italic,
                    Foreground = new SolidColorBrush(Color.FromRgb(111, 124, 135))
                });
            }
            else
            {
                // In flex-row mode this tracks the next free row for each column, so children that
                // share a column stack downward.
                var rowByColumn = new Dictionary<int, int>();
                for (var i = 0; i < layoutChildren.Count; i++)
                {
                    var isFlexRow = string.Equals(layoutMode, "FlexRow", StringComparison.OrdinalIgnoreCase) || string.Equals(layoutMode, "Row", StringComparison.OrdinalIgnoreCase);
                    // In flex-row mode, a child whose LayoutColumn is 0 and that is among the
                    // first `layoutColumns` children takes its index as column. Otherwise it uses
                    // its LayoutColumn, capped at the last column. In grid mode, a child after the
                    // first with LayoutOrder 0 flows automatically with column i % cols. For
                    // example, with 3 columns, i = 4 lands in column 1. Other children use
                    // LayoutColumn clamped into range.
                    var column = isFlexRow
                        ? Math.Min(layoutColumns - 1, layoutChildren[i].LayoutColumn == 0 && i < layoutColumns ? i : layoutChildren[i].LayoutColumn)
                        : (layoutChildren[i].LayoutOrder == 0 && i > 0 ? i % layoutColumns : Math.Max(0, Math.Min(layoutColumns - 1, layoutChildren[i].LayoutColumn)));
                    // In flex-row mode the row is the next free row of the chosen column; for
                    // example, two children in column 0 get rows 0 and 1. In grid mode,
                    // auto-flowed children use i / cols (i = 4 with 3 columns gives row 1), and
                    // the others use LayoutRow clamped at 0.
                    var row = isFlexRow
                        ? (rowByColumn.TryGetValue(column, out var nextRow) ? nextRow : 0)
                        : (layoutChildren[i].LayoutOrder == 0 && i > 0 ? i / layoutColumns : Math.Max(0, layoutChildren[i].LayoutRow));
                    if (isFlexRow)
                    {
                        rowByColumn[column] = row + 1;
                    }
                    // Auto-height rows are added until the computed row index exists, so any row
                    // value gets a definition.
                    while (sectionBody.RowDefinitions.Count <= row)
                    {
                        sectionBody.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    }
                    var child = BuildCanvasBlock(layoutChildren[i], 0);
                    // Half the gap goes on each side that faces another cell, and outer edges get
                    // 0. A middle column therefore gets gap/2 on both left and right. The bottom
                    // margin is always 0, so vertical spacing comes only from the top margin of
                    // rows after the first.
                    child.Margin = new Thickness(column == 0 ? 0 : block.SectionLayout.Gap / 2, row == 0 ? 0 : block.SectionLayout.Gap / 2, column == layoutColumns - 1 ? 0 : block.SectionLayout.Gap / 2, 0);
                    Grid.SetRow(child, row);
                    Grid.SetColumn(child, column);
                    // Spans are at least 1. The column span is clipped so it never runs past the
                    // last column; for example, 3 columns, column 2 and span 3 gives span 1.
                    Grid.SetRowSpan(child, Math.Max(1, layoutChildren[i].LayoutRowSpan));
                    Grid.SetColumnSpan(child, Math.Max(1, Math.Min(layoutColumns - column, layoutChildren[i].LayoutColumnSpan)));
                    sectionBody.Children.Add(child);
                }
            }
            content.Children.Add(sectionBody);
        }

        border.Child = content;
        // Outside design mode the document is drawn without the outline shell.
        if (!_canvasDesignMode)
        {
            return border;
        }

        // Borde de diseño fuera del contenido: un rectángulo de contorno que envuelve
        // la sección sin anticipar el primer elemento ni cambiar la posición de los
        // campos. Solo se usa en el modo interno de diseño; el documento se dibuja sin
        // este marco.
        var shell = new Grid { Margin = border.Margin };
        // The shell takes over the border's outer margin, which holds the indent and spacing. The
        // border is inset by 4 so the dashed rectangle around it does not touch its content. The
        // rectangle is added first, so it draws beneath the border in the same cell.
        border.Margin = new Thickness(4);
        // The thickness is recomputed here: 1 when selected, otherwise the clamped appearance
        // width.
        border.BorderThickness = ReferenceEquals(block, _selected) ? new Thickness(1) : new Thickness(Math.Max(0, appearance.BorderWidth));
        shell.Children.Add(new System.Windows.Shapes.Rectangle
        {
            Stroke = ReferenceEquals(block, _selected) ? new SolidColorBrush(Color.FromRgb(231, 123, 46)) : new SolidColorBrush(Color.FromRgb(177, 187, 196)),
            StrokeThickness = 1,
            StrokeDashArray = new System.Windows.Media.DoubleCollection(new[] { 3.0, 3.0 }),
            RadiusX = 4,
            RadiusY = 4
        });
        shell.Children.Add(border);
        return shell;
    }

    private FrameworkElement BuildWidgetPreview(BudgetNBlockVm block)
    {
        // Dispatches on the block kind. Deliveries and payment terms use nested fallbacks: the
        // entered text, then the default text, then a fixed placeholder. Any other kind shows its
        // upper-cased title and DisplayHint.
        return block.Kind switch
        {
            CosteoPdfSectionKind.Encabezado => BuildHeaderPreview(block),
            CosteoPdfSectionKind.Formulario => BuildFormPreview(block),
            CosteoPdfSectionKind.Tabla => BuildTablePreview(block),
            CosteoPdfSectionKind.Texto => BuildTextPreview(block),
            CosteoPdfSectionKind.Totales => BuildTotalsPreview(block),
            CosteoPdfSectionKind.Entregas => BuildLabeledPreview(block, block.DisplayTitle.ToUpperInvariant(), ReadPreviewValue(block, "DeliveriesText", ReadPreviewValue(block, "DefaultDeliveriesText", "Plazo y condiciones de entrega"))),
            CosteoPdfSectionKind.FormaPago => BuildLabeledPreview(block, block.DisplayTitle.ToUpperInvariant(), ReadPreviewValue(block, "PaymentTermsText", ReadPreviewValue(block, "DefaultPaymentTermsText", "Condiciones, vigencia y modalidad de pago"))),
            CosteoPdfSectionKind.DatosBancarios => BuildBankPreview(block),
            CosteoPdfSectionKind.Firma => BuildSignaturePreview(block),
            CosteoPdfSectionKind.PiePagina => BuildFooterPreview(block),
            _ => BuildLabeledPreview(block, block.DisplayTitle.ToUpperInvariant(), block.DisplayHint)
        };
    }

    /// <summary>
    /// The header preview uses two star columns in a 1 : 0.8 ratio, with company details on the
    /// left and the quote box on the right.
    /// </summary>
    private static FrameworkElement BuildHeaderPreview(BudgetNBlockVm block)
    {
        var grid = new Grid { Margin = new Thickness(4, 2, 4, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.8, GridUnitType.Star) });
        // The company name falls back from the entered value to the default value, and finally to
        // the sample name.
        var company = ReadPreviewValue(block, "CompanyName", ReadPreviewValue(block, "DefaultCompanyName", "EMPRESA DEMO"));
        var titleColor = ParseCanvasBrush(block.Appearance.TitleForeground, new SolidColorBrush(Color.FromRgb(54, 54, 54)));
        var bodyColor = ParseCanvasBrush(block.Appearance.Foreground, Brushes.DimGray);
        var accent = ParseCanvasBrush(block.Appearance.AccentColor, new SolidColorBrush(Color.FromRgb(218, 78, 70)));
        var left = new StackPanel
        {
            Margin = new Thickness(0, 0, 16, 0)
        };
        var logoPath = ReadPreviewValue(block, "LogoPath", string.Empty);
        // A logo that loads replaces the company name text. If the path is empty, missing or
        // unreadable, the name is shown instead at a title size of at least 12.
        var logo = TryCreateCanvasImage(logoPath, 58);
        if (logo is not null)
        {
            left.Children.Add(logo);
        }
        else
        {
            left.Children.Add(new TextBlock
            {
                Text = company,
                FontSize = Math.Max(GetTitleFontSize(block, 19), 12),
                FontWeight = FontWeights.Bold,
                Foreground = titleColor
            });
        }
        left.Children.Add(new TextBlock { Text = ReadPreviewValue(block, "CompanyAddress", ReadPreviewValue(block, "DefaultCompanyAddress", string.Empty)), FontSize = GetBodyFontSize(block, 8), Foreground = bodyColor, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) });
        left.Children.Add(new TextBlock { Text = ReadPreviewValue(block, "CompanyContact", ReadPreviewValue(block, "DefaultCompanyContact", string.Empty)), FontSize = GetBodyFontSize(block, 8), Foreground = bodyColor, TextWrapping = TextWrapping.Wrap });
        left.Children.Add(new TextBlock { Text = ReadPreviewValue(block, "CompanyWebsite", ReadPreviewValue(block, "DefaultCompanyWebsite", string.Empty)), FontSize = GetBodyFontSize(block, 8), Foreground = bodyColor, TextWrapping = TextWrapping.Wrap });
        // ShowCompanyInfo defaults to true. When it is off, the whole left column collapses, logo
        // included.
        left.Visibility = ReadPreviewFlag(block, "ShowCompanyInfo", true) ? Visibility.Visible : Visibility.Collapsed;
        grid.Children.Add(left);

        var right = new StackPanel();
        // The quote box border is at least 1 wide, so the accent outline shows even when the
        // appearance width is 0.
        var box = new Border
        {
            Background = Brushes.White,
            BorderBrush = accent,
            BorderThickness = new Thickness(Math.Max(1, block.Appearance.BorderWidth)),
            Padding = new Thickness(12, 8, 12, 8)
        };
        var boxStack = new StackPanel();
        boxStack.Children.Add(new TextBlock { Text = ReadPreviewValue(block, "CompanyRut", ReadPreviewValue(block, "DefaultCompanyRut", string.Empty)), Foreground = accent, FontSize = GetBodyFontSize(block, 8), TextAlignment = TextAlignment.Center });
        boxStack.Children.Add(new TextBlock { Text = ReadPreviewValue(block, "QuoteTitle", ReadPreviewValue(block, "DefaultQuoteTitle", "COTIZACIÓN")), Foreground = accent, FontSize = GetTitleFontSize(block, 10), FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center });
        boxStack.Children.Add(new TextBlock { Text = "Nº " + ReadPreviewValue(block, "QuoteNumber", ReadPreviewValue(block, "DefaultQuoteNumber", "2026-001")), Foreground = accent, FontWeight = FontWeights.Bold, FontSize = GetTitleFontSize(block, 10), TextAlignment = TextAlignment.Center });
        // The QR PNG bytes go through the byte overload. If the result is empty or cannot be
        // decoded, that overload returns null and the QR is simply left out.
        var qr = TryCreateCanvasImage(BudgetNQrCodeService.GeneratePng(ReadPreviewValue(block, "QrValue", string.Empty), 6), 44);
        if (qr is not null)
        {
            qr.HorizontalAlignment = HorizontalAlignment.Center;
            qr.Margin = new Thickness(0, 5, 0, 0);
            boxStack.Children.Add(qr);
        }
        box.Child = boxStack;
        right.Children.Add(box);
        if (ReadPreviewFlag(block, "ShowEmissionDate", true))
        {
            right.Children.Add(new TextBlock
            {
                Text = "Fecha de emisión: " + ReadPreviewValue(block, "EmissionDate", ReadPreviewValue(block, "DefaultEmissionDate", string.Empty)),
                Foreground = bodyColor,
                FontWeight = FontWeights.SemiBold,
                FontSize = GetBodyFontSize(block, 8),
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 7, 0, 0)
            });
        }
        // ShowQuoteBox defaults to true. When it is off, it collapses the box and the emission
        // date below it.
        right.Visibility = ReadPreviewFlag(block, "ShowQuoteBox", true) ? Visibility.Visible : Visibility.Collapsed;
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// A blank or missing path returns null. Any exception while reading the file also yields null,
    /// so the caller falls back to text instead of failing the canvas build.
    /// </summary>
    private static Image? TryCreateCanvasImage(string path, double height)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            return TryCreateCanvasImage(File.ReadAllBytes(path), height);
        }
        catch { return null; }
    }

    private static Image? TryCreateCanvasImage(byte[] bytes, double height)
    {
        // Null or empty input returns null before any decoding is attempted.
        if (bytes is null || bytes.Length == 0) return null;
        try
        {
            // Decodificar desde memoria, no con un bitmap vinculado al archivo. Así el
            // lienzo del editor no bloquea los logos de empresa/cliente cargados en las
            // apariencias de bloques, filas y faldón.
            using var stream = new MemoryStream(bytes, writable: false);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes all pixels during EndInit, so the stream can be disposed by the using
            // declaration once the method returns. Freeze makes the bitmap immutable, so it can be
            // shared across threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            // A fixed height with Uniform stretch keeps the aspect ratio; the width follows the
            // image proportions.
            return new Image { Source = bitmap, Height = height, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        }
        catch { return null; }
    }
}
