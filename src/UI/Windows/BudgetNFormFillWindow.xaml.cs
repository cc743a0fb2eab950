/*
 * Builds a modal form-filling dialog from the block's form layout: a grid is sized from the
 * layout's rows, columns and padding, and each widget is placed in a tinted, bordered cell.
 * Input-type widgets get prefilled text boxes, which are recorded in _inputs, and every other
 * widget gets read-only text. Apply copies each recorded box back into the layout's
 * DocumentOverrides and closes with a true result. Cancel closes with a false result and writes
 * nothing. Theme brushes are taken from Rhino's panel colours when the window is constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using static NorviLin.UI.Panels.ApuPanel;
using Rhino.ApplicationSettings;

namespace NorviLin.UI.Windows
{
    public partial class BudgetNFormFillWindow : Window
    {
        /// <summary>
        /// Block whose FormLayout is read to build the grid and written to by OnApplyClick.
        /// </summary>
        private readonly BudgetNBlockVm _block;
        /// <summary>
        /// Pairs each editable widget with its text box, in layout.Widgets order; BuildForm fills
        /// it and OnApplyClick reads it.
        /// </summary>
        private readonly List<(BudgetNFormWidgetState Widget, TextBox Input)> _inputs = new List<(BudgetNFormWidgetState Widget, TextBox Input)>();

        internal BudgetNFormFillWindow(BudgetNBlockVm block)
        {
            InitializeComponent();
            _block = block;
            ApplyRhinoTheme();
            BuildForm();
        }

        private void BuildForm()
        {
            BudgetNFormLayoutState layout = _block.FormLayout;
            // Clearing the grid and _inputs first lets BuildForm run again without stacking cells
            // or writing back stale boxes.
            FillFormGrid.RowDefinitions.Clear();
            FillFormGrid.ColumnDefinitions.Clear();
            FillFormGrid.Children.Clear();
            _inputs.Clear();

            // Every row gets the fixed CellHeight and every column a fixed 170 units, so cells are
            // not sized by their content.
            for (int row = 0; row < layout.Rows; row++)
                FillFormGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(layout.CellHeight) });
            for (int column = 0; column < layout.Columns; column++)
                FillFormGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            FillFormGrid.Margin = new Thickness(layout.Padding);

            foreach (BudgetNFormWidgetState widget in layout.Widgets)
            {
                Color color = GetColor(widget.Type);
                FrameworkElement content;
                if (IsInputWidget(widget.Type))
                {
                    TextBox input = new TextBox
                    {
                        Text = GetValue(widget),
                        Padding = new Thickness(5, 3, 5, 3),
                        Background = Brushes.White,
                        Foreground = Brushes.Black,
                        BorderBrush = new SolidColorBrush(color)
                    };
                    _inputs.Add((widget, input));

                    // A non-blank label is stacked above the box; otherwise the box fills the cell
                    // on its own.
                    string label = GetLabel(widget);
                    if (!string.IsNullOrWhiteSpace(label))
                    {
                        StackPanel stack = new StackPanel();
                        stack.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Foreground = Brushes.DimGray });
                        stack.Children.Add(input);
                        content = stack;
                    }
                    else
                    {
                        content = input;
                    }
                }
                else
                {
                    content = new TextBlock
                    {
                        Text = GetDisplayText(widget),
                        Foreground = Brushes.Black,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap
                    };
                }

                // The widget colour is reused at alpha 28 for a faint fill and alpha 210 for the
                // border. Half of CellGap on every side leaves a full gap between neighbouring
                // cells.
                Border cell = new Border
                {
                    Margin = new Thickness(layout.CellGap / 2),
                    Padding = new Thickness(7, 4, 7, 4),
                    Background = new SolidColorBrush(Color.FromArgb(28, color.R, color.G, color.B)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(210, color.R, color.G, color.B)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Child = content
                };
                // Clamps the position into the grid; for example, Row 5 with 3 rows gives row 2,
                // and a negative row gives 0.
                Grid.SetRow(cell, Math.Max(0, Math.Min(widget.Row, layout.Rows - 1)));
                Grid.SetColumn(cell, Math.Max(0, Math.Min(widget.Column, layout.Columns - 1)));
                // The span is capped at the rows left below widget.Row and is at least 1; for
                // example, 4 rows, Row 2 and RowSpan 5 give min(5, 2) = 2.
                Grid.SetRowSpan(cell, Math.Max(1, Math.Min(widget.RowSpan, layout.Rows - widget.Row)));
                Grid.SetColumnSpan(cell, Math.Max(1, Math.Min(widget.ColumnSpan, layout.Columns - widget.Column)));
                FillFormGrid.Children.Add(cell);
            }
        }

        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            // Overwrites any existing override under the resolver's key. A null text is stored as
            // empty, and if two widgets share a key the later one wins.
            foreach ((BudgetNFormWidgetState widget, TextBox input) in _inputs)
                _block.FormLayout.DocumentOverrides[BudgetNFormBindingResolver.GetOverrideKey(widget)] = input.Text ?? string.Empty;

            // WPF only accepts DialogResult on a window opened with ShowDialog, which then returns
            // this value to the caller.
            DialogResult = true;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // Leaves DocumentOverrides untouched, so any edits in the boxes are discarded.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Only these types become text boxes; Logo, Qr, Separator and any other type are shown as
        /// read-only text.
        /// </summary>
        private static bool IsInputWidget(string type)
        {
            switch (type)
            {
                case "Text":
                case "Date":
                case "Company":
                case "Project":
                case "Customer":
                case "Field":
                case "QuoteNumber":
                    return true;
                default:
                    return false;
            }
        }

        private static string GetLabel(BudgetNFormWidgetState widget)
        {
            // An explicit Label setting wins even when it is empty, which suppresses the default
            // caption for that type.
            if (widget.Settings.TryGetValue("Label", out string? label))
                return label ?? string.Empty;

            return widget.Type switch
            {
                "Company" => "Empresa:",
                "Customer" => "Cliente:",
                "Project" => "Proyecto:",
                "QuoteNumber" => "Nº cotización:",
                "Date" => "Fecha de emisión:",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Precedence is a stored document override, then the Value setting, then PreviewValue,
        /// then empty; a null found at any step also yields empty.
        /// </summary>
        private string GetValue(BudgetNFormWidgetState widget)
        {
            string key = BudgetNFormBindingResolver.GetOverrideKey(widget);
            if (_block.FormLayout.DocumentOverrides.TryGetValue(key, out string? overrideValue))
                return overrideValue ?? string.Empty;
            if (widget.Settings.TryGetValue("Value", out string? value))
                return value ?? string.Empty;
            if (widget.Settings.TryGetValue("PreviewValue", out string? previewValue))
                return previewValue ?? string.Empty;
            return string.Empty;
        }

        private static string GetDisplayText(BudgetNFormWidgetState widget)
        {
            // Types not listed fall back to the widget's Title.
            return widget.Type switch
            {
                "Logo" => "Logo de empresa",
                "QuoteNumber" => "Nº 2026-001",
                "Date" => "10-07-2026",
                "Qr" => "Código QR de seguimiento",
                "Separator" => "────────────────────────",
                _ => widget.Title
            };
        }

        private static Color GetColor(string type)
        {
            // Any type not listed, including Text and Field, gets the orange default.
            return type switch
            {
                "Logo" => Color.FromRgb(76, 141, 255),
                "QuoteNumber" => Color.FromRgb(227, 69, 69),
                "Date" => Color.FromRgb(227, 163, 59),
                "Company" => Color.FromRgb(46, 184, 114),
                "Customer" => Color.FromRgb(44, 156, 219),
                "Project" => Color.FromRgb(155, 107, 255),
                "Qr" => Color.FromRgb(216, 107, 155),
                _ => Color.FromRgb(255, 122, 48)
            };
        }

        private void ApplyRhinoTheme()
        {
            System.Drawing.Color background = AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);
            // A panel background with brightness below 0.5 counts as dark. Dark themes use fixed
            // light greys, and light themes use Rhino's enabled and disabled text colours.
            bool isDark = background.GetBrightness() < 0.5f;
            // The background keeps its own alpha, while the foregrounds go through ToOpaqueColor.
            Resources["PanelBackgroundBrush"] = new SolidColorBrush(Color.FromArgb(background.A, background.R, background.G, background.B));
            Resources["PanelForegroundBrush"] = new SolidColorBrush(isDark
                ? Color.FromArgb(255, 224, 224, 224)
                : ToOpaqueColor(AppearanceSettings.GetPaintColor(PaintColor.TextEnabled)));
            Resources["PanelMutedForegroundBrush"] = new SolidColorBrush(isDark
                ? Color.FromArgb(255, 170, 170, 170)
                : ToOpaqueColor(AppearanceSettings.GetPaintColor(PaintColor.TextDisabled)));
        }

        /// <summary>
        /// Copies RGB from a System.Drawing colour into a WPF colour at full alpha, so foreground
        /// text never inherits transparency.
        /// </summary>
        private static Color ToOpaqueColor(System.Drawing.Color color)
        {
            return Color.FromArgb(255, color.R, color.G, color.B);
        }
    }
}
