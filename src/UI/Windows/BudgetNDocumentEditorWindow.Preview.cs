/*
 * Builds the read-only WPF preview shown for each kind of budget document block: a form laid out
 * on a grid, an item table with an optional summary, free text, a totals box, a headed text
 * section and bank details. Each builder reads the block's layout state, appearance and per-widget
 * or per-block settings. Missing, blank or unparsable settings fall back to fixed defaults, so a
 * partly configured block still renders. BuildTablePreview is the only instance method because it
 * pulls rows through the _tableRowsProvider delegate. BuildBankPreview formats its lines and hands
 * them to BuildLabeledPreview.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using static NorviLin.UI.Panels.ApuPanel;

namespace NorviLin.UI.Windows;

public partial class BudgetNDocumentEditorWindow
{
    /// <summary>
    /// Places the form's text widgets on a grid at their stored row and column. Logo, Qr and
    /// Separator widgets are dropped by an exact, case-sensitive type match, while Section is
    /// matched ignoring case. Fields are sorted by row and then column, so later widgets in the
    /// same cell are added after earlier ones.
    /// </summary>
    private static FrameworkElement BuildFormPreview(BudgetNBlockVm block)
    {
        BudgetNFormLayoutState layout = block.FormLayout;
        // The column count is kept between 1 and 12, so a stored 0 gives one column and 20 gives
        // twelve.
        int columns = Math.Clamp(layout.Columns, 1, 12);
        var fields = layout.Widgets
            .Where(static field => field.Type is not ("Logo" or "Qr" or "Separator"))
            .OrderBy(static field => field.Row)
            .ThenBy(static field => field.Column)
            .ToList();
        // The grid needs at least enough rows for the lowest widget's bottom edge, with spans
        // under 1 counted as 1. For example, Rows 3 and a widget at Row 4 with RowSpan 2 give 6
        // rows. This uses every non-image widget, including ones later skipped by HideWhenEmpty.
        int maxRows = Math.Max(
            1,
            Math.Max(layout.Rows, fields.Select(static field => field.Row + Math.Max(1, field.RowSpan)).DefaultIfEmpty(1).Max()));

        var grid = new Grid { Margin = new Thickness(Math.Max(0, layout.Padding)) };
        for (int i = 0; i < columns; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
        }

        for (int i = 0; i < maxRows; i++)
        {
            // Every row gets a fixed height of at least 22, however small CellHeight is.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(Math.Max(22, layout.CellHeight)) });
        }

        foreach (BudgetNFormWidgetState field in fields)
        {
            string key = BudgetNFormBindingResolver.GetOverrideKey(field);
            // The value comes from a document override first, looked up by the resolver's key and
            // used even when blank. Next comes a non-blank "Value" setting, then "PreviewValue"
            // even if blank, and otherwise an empty string.
            string value = layout.DocumentOverrides.TryGetValue(key, out string? overrideValue)
                ? overrideValue
                : field.Settings.TryGetValue("Value", out string? configuredValue) && !string.IsNullOrWhiteSpace(configuredValue)
                    ? configuredValue
                    : field.Settings.TryGetValue("PreviewValue", out string? widgetPreview) ? widgetPreview : string.Empty;

            bool isSection = string.Equals(field.Type, "Section", StringComparison.OrdinalIgnoreCase);
            if (isSection)
            {
                // A section shows its title as its content and gets no label above it.
                value = field.Title;
            }

            // A non-section widget with HideWhenEmpty set to true and no visible value is skipped.
            // Its grid row still exists, so the space stays empty.
            if (!isSection && ReadFormWidgetFlag(field, "HideWhenEmpty", false) && string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // A "FontSize" setting is clamped to 5–72 by ReadFormWidgetDouble. Without one, the
            // block's body size is used with 10 as its fallback.
            double fieldFontSize = ReadFormWidgetDouble(field, "FontSize", GetBodyFontSize(block, 10));
            // A non-blank LabelColor on the widget wins over the block's title colour. The second
            // ParseCanvasBrush call supplies the fallback brush, built from the block's title
            // colour or DimGray.
            Brush labelBrush = ParseCanvasBrush(ReadFormWidgetSetting(field, "LabelColor", block.Appearance.TitleForeground), ParseCanvasBrush(block.Appearance.TitleForeground, Brushes.DimGray));
            Brush valueBrush = ParseCanvasBrush(ReadFormWidgetSetting(field, "ValueColor", block.Appearance.Foreground), ParseCanvasBrush(block.Appearance.Foreground, new SolidColorBrush(Color.FromRgb(45, 45, 45))));
            var panel = new StackPanel { Margin = new Thickness(5, 3, 5, 6) };
            if (!isSection)
            {
                // A blank or missing "Label" setting falls back to the widget title. The label is
                // semi-bold unless LabelBold parses as false.
                string label = field.Settings.TryGetValue("Label", out string? configuredLabel) && !string.IsNullOrWhiteSpace(configuredLabel)
                    ? configuredLabel
                    : field.Title;
                panel.Children.Add(
                    new TextBlock
                    {
                        Text = label,
                        FontSize = fieldFontSize,
                        FontWeight = ReadFormWidgetFlag(field, "LabelBold", true) ? FontWeights.SemiBold : FontWeights.Normal,
                        Foreground = labelBrush
                    });
            }

            // The value sits above a bottom rule at least 1 unit thick. Sections get no rule and
            // use the title font size and label colour instead of the value style.
            panel.Children.Add(
                new Border
                {
                    BorderBrush = ParseCanvasBrush(block.Appearance.BorderColor, new SolidColorBrush(Color.FromRgb(210, 214, 218))),
                    BorderThickness = isSection
                        ? new Thickness(0)
                        : new Thickness(0, 0, 0, Math.Max(1, block.Appearance.BorderWidth)),
                    Padding = new Thickness(0, 2, 0, 2),
                    Child = new TextBlock
                    {
                        Text = value,
                        FontSize = isSection ? GetTitleFontSize(block, 9) : fieldFontSize,
                        FontWeight = isSection || block.Appearance.Bold
                            ? FontWeights.SemiBold
                            : FontWeights.Normal,
                        FontStyle = block.Appearance.Italic
                            ? FontStyles.Italic
                            : FontStyles.Normal,
                        Foreground = isSection ? labelBrush : valueBrush,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = GetCanvasTextAlignment(block.Appearance.Alignment)
                    }
                });
            // Row and column are clamped into the grid, so a widget beyond the last column lands
            // in the last column instead of being lost. Spans are then cut to what remains. For
            // example, with 4 columns, Column 3 and ColumnSpan 3 end up with span 1.
            int row = Math.Clamp(field.Row, 0, maxRows - 1);
            int column = Math.Clamp(field.Column, 0, columns - 1);
            Grid.SetRow(panel, row);
            Grid.SetColumn(panel, column);
            Grid.SetRowSpan(panel, Math.Clamp(field.RowSpan, 1, maxRows - row));
            Grid.SetColumnSpan(panel, Math.Clamp(field.ColumnSpan, 1, columns - column));
            grid.Children.Add(panel);
        }

        // The placeholder appears only when no eligible widget exists. If every widget was skipped
        // by HideWhenEmpty, the grid is simply blank.
        if (fields.Count == 0)
        {
            grid.Children.Add(new TextBlock { Text = "Formulario vacío", FontStyle = FontStyles.Italic, Foreground = Brushes.Gray });
        }

        return grid;
    }

    /// <summary>
    /// A blank setting counts as missing, so an empty colour string falls back just like an absent
    /// key.
    /// </summary>
    private static string ReadFormWidgetSetting(BudgetNFormWidgetState widget, string key, string fallback)
    {
        return widget.Settings.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : fallback;
    }

    /// <summary>
    /// Only text that bool.TryParse accepts, such as "true" or "False", changes the result.
    /// Anything else returns the fallback.
    /// </summary>
    private static bool ReadFormWidgetFlag(BudgetNFormWidgetState widget, string key, bool fallback)
    {
        return widget.Settings.TryGetValue(key, out string? value) && bool.TryParse(value, out bool parsed)
            ? parsed
            : fallback;
    }

    /// <summary>
    /// Parsing uses the invariant culture, so "10.5" is read the same under any UI culture. Every
    /// parsed value is clamped to 5–72, whichever key is read, while the fallback is returned
    /// unclamped.
    /// </summary>
    private static double ReadFormWidgetDouble(BudgetNFormWidgetState widget, string key, double fallback)
    {
        return widget.Settings.TryGetValue(key, out string? value)
               && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
            ? Math.Clamp(parsed, 5, 72)
            : fallback;
    }

    /// <summary>
    /// Renders up to eight sample rows under headers chosen by the layout's Show flags, and
    /// optionally adds a Neto/IVA/Total summary. When the provider delegate is null, or returns
    /// null, the table shows placeholder rows only.
    /// </summary>
    private FrameworkElement BuildTablePreview(BudgetNBlockVm block)
    {
        BudgetNTableLayoutState layout = block.TableLayout;
        var allRows = _tableRowsProvider?.Invoke(block) ?? Array.Empty<CosteoNarrationRow>();
        // Only the first eight rows are previewed, whatever the provider returns.
        List<CosteoNarrationRow> rows = allRows.Take(8).ToList();
        // Column order is fixed by the sequence of checks below. The header text is also what
        // FormatTablePreviewCell matches on, so the first matching switch arm decides what a
        // column shows.
        var columns = new List<string>();
        if (layout.ShowItem)
        {
            columns.Add("ÍTEM");
        }

        if (layout.ShowOrigin)
        {
            columns.Add("Origen");
        }

        if (layout.ShowPiece)
        {
            columns.Add(layout.DescriptionHeader);
        }

        if (layout.ShowUnitWeight)
        {
            columns.Add(layout.UnitWeightHeader);
        }

        if (layout.ShowWeight)
        {
            columns.Add(layout.WeightHeader);
        }

        if (layout.ShowQuantity)
        {
            columns.Add(layout.QuantityHeader);
        }

        if (layout.ShowUnitPrice)
        {
            columns.Add(layout.UnitPriceHeader);
        }

        if (layout.ShowDiscount)
        {
            columns.Add(layout.DiscountHeader);
        }

        if (layout.ShowVolume)
        {
            columns.Add("Vol. m³");
        }

        if (layout.ShowTotal)
        {
            columns.Add(layout.TotalHeader);
        }

        // With no visible columns, one placeholder header keeps the grid from having zero columns.
        // Its cells fall through to "—".
        if (columns.Count == 0)
        {
            columns.Add("Sin columnas visibles");
        }

        var grid = new Grid { Margin = new Thickness(3, 5, 3, 6) };
        foreach (string _ in columns)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        // At least three body rows are drawn. Grid row 0 holds the headers, so the loop runs to
        // previewRowCount inclusive. With no data, that gives 4 grid rows: the header plus 3
        // samples.
        int previewRowCount = Math.Max(3, rows.Count);
        for (int i = 0; i <= previewRowCount; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        for (int c = 0; c < columns.Count; c++)
        {
            var header = new Border
            {
                Background = ParseCanvasBrush(layout.HeaderBackground, new SolidColorBrush(Color.FromRgb(61, 65, 70))),
                Padding = new Thickness(4),
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(0, 0, 1, 0),
                Child = new TextBlock
                {
                    Text = columns[c],
                    FontSize = GetTitleFontSize(block, 7),
                    FontWeight = FontWeights.Bold,
                    Foreground = ParseCanvasBrush(layout.HeaderForeground, Brushes.White),
                    TextAlignment = TextAlignment.Center
                }
            };
            Grid.SetColumn(header, c);
            grid.Children.Add(header);
        }

        for (int rowIndex = 1; rowIndex <= previewRowCount; rowIndex++)
        {
            for (int col = 0; col < columns.Count; col++)
            {
                // Positions past the real data get a null row, which makes FormatTablePreviewCell
                // produce sample text.
                CosteoNarrationRow? item = rowIndex <= rows.Count ? rows[rowIndex - 1] : null;
                string text = FormatTablePreviewCell(columns[col], layout, item, rowIndex);
                // Only the second column is left-aligned, whichever header it holds. All other
                // cells are centred.
                var cell = new Border
                {
                    BorderBrush = ParseCanvasBrush(block.Appearance.BorderColor, new SolidColorBrush(Color.FromRgb(224, 227, 230))),
                    BorderThickness = new Thickness(0, 0, 1, 1),
                    Padding = new Thickness(4),
                    Child = new TextBlock
                    {
                        Text = text,
                        FontSize = GetBodyFontSize(block, 8),
                        Foreground = ParseCanvasBrush(block.Appearance.Foreground, Brushes.DimGray),
                        TextAlignment = col == 1 ? TextAlignment.Left : TextAlignment.Center
                    }
                };
                Grid.SetRow(cell, rowIndex);
                Grid.SetColumn(cell, col);
                grid.Children.Add(cell);
            }
        }

        // Without a summary the grid is returned directly. Otherwise it is wrapped in a stack with
        // the summary box under it.
        if (!layout.ShowSummary)
        {
            return grid;
        }

        var stack = new StackPanel();
        stack.Children.Add(grid);
        var summary = new Grid
        {
            Width = 210,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(4, 3, 4, 2)
        };
        summary.ColumnDefinitions.Add(new ColumnDefinition());
        summary.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Summary amounts come from the block's preview values, each defaulting to "$ 0".
        var summaryRows = new[]
        {
            ("Neto", ReadPreviewValue(block, "SubtotalText", "$ 0")),
            ("IVA", ReadPreviewValue(block, "IvaText", "$ 0")),
            ("Total", ReadPreviewValue(block, "TotalText", "$ 0"))
        };
        for (int index = 0; index < summaryRows.Length; index++)
        {
            summary.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The last summary row, Total, is drawn bold.
            FontWeight weight = index == summaryRows.Length - 1 ? FontWeights.Bold : FontWeights.Normal;
            var label = new TextBlock
            {
                Text = summaryRows[index].Item1,
                FontSize = GetBodyFontSize(block, 8),
                FontWeight = weight,
                Foreground = ParseCanvasBrush(block.Appearance.Foreground, Brushes.DimGray),
                Margin = new Thickness(2)
            };
            var value = new TextBlock
            {
                Text = summaryRows[index].Item2,
                FontSize = GetBodyFontSize(block, 8),
                FontWeight = weight,
                Foreground = ParseCanvasBrush(block.Appearance.Foreground, Brushes.DimGray),
                Margin = new Thickness(8, 2, 2, 2),
                TextAlignment = TextAlignment.Right
            };
            Grid.SetRow(label, index);
            Grid.SetRow(value, index);
            Grid.SetColumn(value, 1);
            summary.Children.Add(label);
            summary.Children.Add(value);
        }

        stack.Children.Add(summary);
        return stack;
    }

    /// <summary>
    /// Produces one table cell's text by matching the column header. Placeholder-text headers fall
    /// to the last arm and give "—".
    /// </summary>
    private static string FormatTablePreviewCell(string header, BudgetNTableLayoutState layout, CosteoNarrationRow? row, int sampleIndex)
    {
        // With no real row, sample text is shown instead. ÍTEM shows the 1-based sample index,
        // Origen shows the layout's data source, and the description and total columns show stock
        // text.
        if (row is null)
        {
            return header switch
            {
                "ÍTEM" => sampleIndex.ToString(CultureInfo.CurrentCulture),
                "Origen" => layout.DataSource,
                _ when header == layout.DescriptionHeader => "Descripción del ítem",
                _ when header == layout.TotalHeader => "$ 0",
                _ => "—"
            };
        }

        // Unit weight is total weight divided by quantity. For example, 120 kg over 4 units gives
        // 30.00 in the current culture. A missing weight or a quantity of 0 or less gives "—". A
        // missing unit price or total shows as 0 in currency format with no decimals. Volume falls
        // back to VolumenM3 when no budget volume is set.
        return header switch
        {
            "ÍTEM" => row.Item.ToString(CultureInfo.CurrentCulture),
            "Origen" => row.BudgetSource ?? layout.DataSource,
            _ when header == layout.DescriptionHeader => row.BudgetPiece ?? row.Elemento,
            _ when header == layout.UnitWeightHeader => row.BudgetWeightKg.HasValue && row.Cantidad > 0 ? (row.BudgetWeightKg.Value / row.Cantidad).ToString("N2", CultureInfo.CurrentCulture) : "—",
            _ when header == layout.WeightHeader => row.BudgetWeightKg?.ToString("N2", CultureInfo.CurrentCulture) ?? "—",
            _ when header == layout.QuantityHeader => row.Cantidad.ToString("N0", CultureInfo.CurrentCulture),
            _ when header == layout.UnitPriceHeader => row.BudgetUnitPriceAsDash ? "—" : row.BudgetUnitPrice.GetValueOrDefault().ToString("C0", CultureInfo.CurrentCulture),
            _ when header == layout.DiscountHeader => row.BudgetDiscount?.ToString("N1", CultureInfo.CurrentCulture) ?? "—",
            "Vol. m³" => (row.BudgetVolumeM3 ?? row.VolumenM3).ToString("N2", CultureInfo.CurrentCulture),
            _ when header == layout.TotalHeader => row.BudgetTotal.GetValueOrDefault().ToString("C0", CultureInfo.CurrentCulture),
            _ => "—"
        };
    }

    private static FrameworkElement BuildTextPreview(BudgetNBlockVm block)
    {
        // A non-blank ContentOverride in the block's document overrides wins. Otherwise the
        // preview value "DefaultContent" is used, with a built-in sentence as the last fallback.
        string text = block.DocumentOverrides.TryGetValue("ContentOverride", out string? content) && !string.IsNullOrWhiteSpace(content)
            ? content
            : ReadPreviewValue(block, "DefaultContent", "Condiciones generales, alcance de la propuesta y observaciones del proyecto.");
        return new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = GetBodyFontSize(block, 10),
            FontWeight = block.Appearance.Bold ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = block.Appearance.Italic ? FontStyles.Italic : FontStyles.Normal,
            TextAlignment = GetCanvasTextAlignment(block.Appearance.Alignment),
            Foreground = ParseCanvasBrush(block.Appearance.Foreground, new SolidColorBrush(Color.FromRgb(55, 55, 55))),
            Margin = new Thickness(7, 5, 7, 5)
        };
    }

    /// <summary>
    /// Draws a right-aligned label/value box for UF value, net, IVA and total. Each row appears
    /// unless its Show flag parses as false. The title is shown only when ShowTitle is true.
    /// </summary>
    private static FrameworkElement BuildTotalsPreview(BudgetNBlockVm block)
    {
        // CompactSpacing shrinks both the outer margin and each row's padding from 4 and 3 down to
        // 1.
        bool compact = ReadPreviewFlag(block, "CompactSpacing", false);
        var stack = new StackPanel();
        if (ReadPreviewFlag(block, "ShowTitle", false))
        {
            stack.Children.Add(new TextBlock
            {
                Text = block.DisplayTitle,
                FontSize = GetTitleFontSize(block, 9),
                FontWeight = FontWeights.SemiBold,
                Foreground = ParseCanvasBrush(block.Appearance.TitleForeground, Brushes.DimGray),
                Margin = new Thickness(5, 2, 5, 3)
            });
        }

        var grid = new Grid
        {
            Width = 190,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(5, compact ? 1 : 4, 5, compact ? 1 : 4)
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var rows = new List<(string Label, string Value)>();
        if (ReadPreviewFlag(block, "ShowUf", true))
        {
            rows.Add(("Valor UF", ReadPreviewValue(block, "UfValueText", "$ 0")));
        }

        if (ReadPreviewFlag(block, "ShowSubtotal", true))
        {
            rows.Add(("Neto", ReadPreviewValue(block, "SubtotalText", "$ 0")));
        }

        if (ReadPreviewFlag(block, "ShowIva", true))
        {
            rows.Add(("IVA", ReadPreviewValue(block, "IvaText", "$ 0")));
        }

        if (ReadPreviewFlag(block, "ShowTotal", true))
        {
            rows.Add(("TOTAL", ReadPreviewValue(block, "TotalText", "$ 0")));
        }

        for (int index = 0; index < rows.Count; index++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Bold goes to whichever row is added last. If TOTAL is hidden, the IVA row becomes
            // the bold one.
            FontWeight weight = index == rows.Count - 1 ? FontWeights.Bold : FontWeights.Normal;
            int rowPadding = compact ? 1 : 3;
            var label = new TextBlock
            {
                Text = rows[index].Label,
                FontSize = GetBodyFontSize(block, 9),
                FontWeight = weight,
                Foreground = ParseCanvasBrush(block.Appearance.Foreground, Brushes.DimGray),
                Margin = new Thickness(4, rowPadding, 14, rowPadding)
            };
            var value = new TextBlock
            {
                Text = rows[index].Value,
                FontSize = GetBodyFontSize(block, 9),
                FontWeight = weight,
                Foreground = ParseCanvasBrush(block.Appearance.Foreground, Brushes.DimGray),
                Margin = new Thickness(4, rowPadding, 4, rowPadding),
                TextAlignment = TextAlignment.Right
            };
            Grid.SetRow(label, index);
            Grid.SetRow(value, index);
            Grid.SetColumn(value, 1);
            grid.Children.Add(label);
            grid.Children.Add(value);
        }

        stack.Children.Add(grid);
        return stack;
    }

    /// <summary>
    /// Stacks an optional bold heading over wrapped body text. Unlike the totals box, the heading
    /// is shown unless ShowTitle parses as false.
    /// </summary>
    private static FrameworkElement BuildLabeledPreview(BudgetNBlockVm block, string heading, string body)
    {
        bool compact = ReadPreviewFlag(block, "CompactSpacing", false);
        var stack = new StackPanel
        {
            Margin = new Thickness(7, compact ? 2 : 5, 7, compact ? 2 : 5)
        };

        if (ReadPreviewFlag(block, "ShowTitle", true))
        {
            stack.Children.Add(new TextBlock
            {
                Text = heading,
                FontSize = GetTitleFontSize(block, 9),
                FontWeight = FontWeights.Bold,
                Foreground = ParseCanvasBrush(block.Appearance.TitleForeground, new SolidColorBrush(Color.FromRgb(78, 78, 78)))
            });
        }

        // Line height is the body font size times a factor. Compact mode fixes the factor at 1.05.
        // Otherwise the appearance's LineHeight is used, never below 0.8, so size 9 with
        // LineHeight 1.2 gives 10.8.
        stack.Children.Add(new TextBlock
        {
            Text = body,
            FontSize = GetBodyFontSize(block, 9),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = GetCanvasTextAlignment(block.Appearance.Alignment),
            Foreground = ParseCanvasBrush(block.Appearance.Foreground, Brushes.DimGray),
            Margin = new Thickness(0, compact ? 1 : 3, 0, 0),
            LineHeight = GetBodyFontSize(block, 9) * (compact ? 1.05 : Math.Max(0.8, block.Appearance.LineHeight))
        });
        return stack;
    }

    /// <summary>
    /// Each bank line tries the block's own value, then its Default* counterpart, then literal
    /// text. The four lines are joined with newlines under the block title in upper case.
    /// </summary>
    private static FrameworkElement BuildBankPreview(BudgetNBlockVm block)
    {
        var lines = new[]
        {
            ReadPreviewValue(block, "BankCompany", ReadPreviewValue(block, "DefaultBankCompany", "Titular de la cuenta")),
            "Rut: " + ReadPreviewValue(block, "BankRut", ReadPreviewValue(block, "DefaultBankRut", "—")),
            ReadPreviewValue(block, "BankAccountType", ReadPreviewValue(block, "DefaultBankAccountType", "Cuenta corriente")) + " · " + ReadPreviewValue(block, "BankName", ReadPreviewValue(block, "DefaultBankName", "Banco")),
            ReadPreviewValue(block, "BankAccountNumber", ReadPreviewValue(block, "DefaultBankAccountNumber", "Número de cuenta"))
        };
        return BuildLabeledPreview(block, block.DisplayTitle.ToUpperInvariant(), string.Join(Environment.NewLine, lines));
    }
}
