/*
 * Shows a dialog with an editable preview of one budget form block, filled from the shared form
 * data and from text overrides saved earlier. The constructor copies the block's overrides into a
 * working dictionary, sets theme brushes from Rhino's panel color, and builds the preview. If the
 * layout defines widgets it builds a widget grid; otherwise it builds fixed two-column sections.
 * Each input it creates is registered by key, so saving can validate the widget-backed ones and
 * then write all texts back as the block's overrides. Restoring defaults clears the working copy
 * and rebuilds; closing leaves the block untouched.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using static NorviLin.UI.Panels.ApuPanel;

namespace NorviLin.UI.Windows
{
    public partial class BudgetNFormPreviewWindow : Window
    {
        private readonly BudgetNBlockVm _block;
        private readonly CosteoBudgetFormData _form;
        /// <summary>
        /// Working copy of the block's overrides, with keys compared ignoring case. It is edited
        /// freely and only written back to the block on save.
        /// </summary>
        private readonly Dictionary<string, string> _workingOverrides;
        /// <summary>
        /// Maps an override key (widget mode) or a field key (legacy mode) to its TextBox. Every
        /// entry is written to the overrides on save.
        /// </summary>
        private readonly Dictionary<string, TextBox> _inputs = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only widget inputs get an entry here, so legacy inputs are saved without any validation.
        /// </summary>
        private readonly Dictionary<string, BudgetNFormWidgetState> _inputWidgets = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The overrides are copied before BuildPreview runs because both GetWidgetDocumentValue
        /// and Field read _workingOverrides to choose each input's starting text.
        /// </summary>
        internal BudgetNFormPreviewWindow(BudgetNBlockVm block, CosteoBudgetFormData form)
        {
            InitializeComponent();
            _block = block;
            _form = form;
            _workingOverrides = new Dictionary<string, string>(block.FormLayout.DocumentOverrides, StringComparer.OrdinalIgnoreCase);
            ApplyRhinoTheme();
            BuildPreview();
        }

        private void BuildPreview()
        {
            // BuildPreview also runs again after restoring defaults, so the old controls and input
            // registrations are dropped first. Without this, stale TextBoxes would still be saved.
            FormPreviewRoot.Children.Clear();
            _inputs.Clear();
            _inputWidgets.Clear();
            // Any widget at all switches the whole preview to widget mode, and none of the legacy
            // sections are shown.
            if (_block.FormLayout.Widgets.Count > 0)
            {
                BuildWidgetPreview();
                return;
            }

            // Legacy mode shows sections according to the block's flags. The texts section is
            // always added. Entries with an empty label are padding: they still take an index,
            // which fixes the row count, but they produce no input.
            if (_block.ShowCompanyInfo)
                AddLegacySection("Empresa y cotización", new[]
                {
                    Field("CompanyName", "Empresa", _form.CompanyName), Field("CompanyRut", "Rut empresa", _form.CompanyRut),
                    Field("CompanyAddress", "Dirección", _form.CompanyAddress), Field("CompanyContact", "Contacto", _form.CompanyContact),
                    Field("CompanyWebsite", "Web / correo", _form.CompanyWebsite), Field("QuoteTitle", "Título", _form.QuoteTitle),
                    Field("QuoteNumber", "N° cot.", _form.QuoteNumber), Field("EmissionDate", "Emisión", _form.EmissionDate)
                });
            if (_block.ShowCustomerInfo || _block.ShowExecutiveInfo)
                AddLegacySection("Cliente y ejecutivo", new[]
                {
                    Field("CustomerCompany", "Empresa cliente", _form.CustomerCompany), Field("ExecutiveName", "Ejecutivo", _form.ExecutiveName),
                    Field("CustomerRut", "Rut cliente", _form.CustomerRut), Field("ExecutiveEmail", "Email ejecutivo", _form.ExecutiveEmail),
                    Field("CustomerBusiness", "Giro", _form.CustomerBusiness), Field("ExecutivePhone", "Tel. ejecutivo", _form.ExecutivePhone),
                    Field("CustomerContact", "Solicitante", _form.CustomerContact), Field("CustomerAddress", "Dir. cliente", _form.CustomerAddress),
                    Field("CustomerEmail", "Email cliente", _form.CustomerEmail), Field("CustomerPhone", "Tel. cliente", _form.CustomerPhone)
                });
            // Six entries give ceil(6/2) = 3 rows; the padding entry at index 5 leaves the right
            // cell of row 2 empty.
            if (_block.ShowQuoteBox)
                AddLegacySection("Totales y condiciones", new[]
                {
                    Field("UfValueText", "Valor UF", _form.UfValueText), Field("SubtotalText", "Subtotal", _form.SubtotalText),
                    Field("IvaText", "IVA", _form.IvaText), Field("TotalText", "Total", _form.TotalText),
                    Field("ValidityText", "Vigencia", _form.ValidityText), Field("", "", "")
                });
            AddLegacySection("Textos del presupuesto", new[]
            {
                Field("DeliveriesText", "Entregas", _form.DeliveriesText), Field("AdditionalNotesText", "Observaciones", _form.AdditionalNotesText),
                Field("PaymentTermsText", "Forma de pago", _form.PaymentTermsText), Field("", "", "")
            });
        }

        private void BuildWidgetPreview()
        {
            var layout = _block.FormLayout;
            // The grid takes the layout padding as its margin. Font family, weight and style are
            // set as inherited text properties on the grid, so every TextBlock and TextBox inside
            // picks them up unless it sets its own.
            var formGrid = new Grid
            {
                Margin = new Thickness(layout.Padding)
            };
            if (!string.IsNullOrWhiteSpace(_block.Appearance.FontFamily))
                formGrid.SetValue(TextElement.FontFamilyProperty, new System.Windows.Media.FontFamily(_block.Appearance.FontFamily));
            formGrid.SetValue(TextElement.FontWeightProperty, _block.Appearance.Bold ? FontWeights.Bold : FontWeights.Normal);
            formGrid.SetValue(TextElement.FontStyleProperty, _block.Appearance.Italic ? FontStyles.Italic : FontStyles.Normal);
            // At least one row and one column always exist, and each row is at least 28 units
            // tall. For example, Rows = 0 with CellHeight = 20 gives one 28-unit row. Columns
            // share the width equally.
            for (var rowIndex = 0; rowIndex < Math.Max(1, layout.Rows); rowIndex++)
                formGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(Math.Max(28, layout.CellHeight)) });
            for (var columnIndex = 0; columnIndex < Math.Max(1, layout.Columns); columnIndex++)
                formGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            foreach (var widget in layout.Widgets)
            {
                FrameworkElement content;
                // Section widgets are only a gray title band. They create no input and are never
                // saved or validated.
                if (string.Equals(widget.Type, "Section", StringComparison.OrdinalIgnoreCase))
                {
                    content = new Border
                    {
                        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(238, 238, 238)),
                        Padding = new Thickness(7, 4, 7, 4),
                        Child = new TextBlock
                        {
                            Text = widget.Title,
                            Foreground = ParseBrush(_block.Appearance.TitleForeground, System.Windows.Media.Brushes.Black),
                            FontSize = Math.Max(6, _block.Appearance.TitleFontSize),
                            FontWeight = FontWeights.SemiBold
                        }
                    };
                }
                else
                {
                    // Without a Binding setting the widget has no global form value to fall back
                    // to.
                    var binding = widget.Settings.TryGetValue("Binding", out var bindingValue) ? bindingValue : string.Empty;
                    // A Label setting that is present but blank still wins here; the TextBlock
                    // below then falls back to the title.
                    var labelText = widget.Settings.TryGetValue("Label", out var label) ? label : widget.Title;
                    var value = GetWidgetDocumentValue(widget, binding);
                    // An input is multiline if the widget is RichText, if Multiline parses as
                    // true, or if the binding name ends in "Text" (case-sensitive). For example,
                    // "PaymentTermsText" is multiline and "ProjectName" is not.
                    var allowMultiline = string.Equals(widget.Type, "RichText", StringComparison.OrdinalIgnoreCase)
                        || ((widget.Settings.TryGetValue("Multiline", out var multilineText)
                            && bool.TryParse(multilineText, out var multiline))
                            && multiline)
                        || binding.EndsWith("Text", StringComparison.Ordinal);
                    // This is the same key GetWidgetDocumentValue uses to look up the override, so
                    // a saved text returns to the same widget.
                    var key = BudgetNFormBindingResolver.GetOverrideKey(widget);
                    // Inputs are editable by default. Only a value that parses as false makes one
                    // read-only; "no" or garbage leaves it editable.
                    var editable = !widget.Settings.TryGetValue("EditableInPreview", out var editableText)
                        || !bool.TryParse(editableText, out var editableValue)
                        || editableValue;
                    // Required, HideWhenEmpty and a non-bold label each need a setting that parses
                    // explicitly; a missing or unparsable setting falls back to the default.
                    var isRequired = widget.Settings.TryGetValue("Required", out var requiredText)
                        && bool.TryParse(requiredText, out var requiredValue)
                        && requiredValue;
                    // Negative values become 0. For a WPF TextBox, 0 means no length limit.
                    var maxLength = widget.Settings.TryGetValue("MaxLength", out var maxLengthText)
                        && int.TryParse(maxLengthText, out var maxLengthValue)
                        ? Math.Max(0, maxLengthValue) : 0;
                    // The size is parsed with invariant culture and clamped to 6..48, so "72"
                    // becomes 48. "10,5" does not parse under Float style, so it falls back to the
                    // block's font size, which is itself at least 6.
                    var fontSize = widget.Settings.TryGetValue("FontSize", out var fontSizeText)
                        && double.TryParse(fontSizeText, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var specificFontSize)
                        ? Math.Clamp(specificFontSize, 6, 48)
                        : Math.Max(6, _block.Appearance.FontSize);
                    // Color strings are only checked in ParseBrush. An invalid color becomes
                    // DimGray for the label and Black for the value.
                    var labelColor = widget.Settings.TryGetValue("LabelColor", out var labelColorText)
                        ? labelColorText : _block.Appearance.TitleForeground;
                    var valueColor = widget.Settings.TryGetValue("ValueColor", out var valueColorText)
                        ? valueColorText : _block.Appearance.Foreground;
                    var labelBold = !widget.Settings.TryGetValue("LabelBold", out var labelBoldText)
                        || !bool.TryParse(labelBoldText, out var labelBoldValue)
                        || labelBoldValue;
                    var hideWhenEmpty = widget.Settings.TryGetValue("HideWhenEmpty", out var hideText)
                        && bool.TryParse(hideText, out var hideValue)
                        && hideValue;
                    // Only read-only empty widgets are hidden; an editable one always stays so it
                    // can be filled in. A skipped widget places no border in the grid.
                    if (hideWhenEmpty && string.IsNullOrWhiteSpace(value) && !editable)
                        continue;
                    var input = new TextBox
                    {
                        Text = value,
                        MinHeight = allowMultiline ? 72 : 28,
                        AcceptsReturn = allowMultiline,
                        TextWrapping = allowMultiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                        Padding = new Thickness(6, 4, 6, 4),
                        Background = System.Windows.Media.Brushes.White,
                        Foreground = ParseBrush(valueColor, System.Windows.Media.Brushes.Black),
                        FontSize = fontSize,
                        BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(205, 205, 205)),
                        IsReadOnly = !editable,
                        MaxLength = maxLength
                    };
                    // Both children share the single cell, so the placeholder text sits on top of
                    // the TextBox.
                    var valueHost = new Grid();
                    valueHost.Children.Add(input);
                    if (widget.Settings.TryGetValue("Placeholder", out var placeholder)
                        && !string.IsNullOrWhiteSpace(placeholder))
                    {
                        var placeholderText = new TextBlock
                        {
                            Text = placeholder,
                            Margin = new Thickness(8, 5, 8, 4),
                            Foreground = System.Windows.Media.Brushes.DarkGray,
                            FontStyle = FontStyles.Italic,
                            IsHitTestVisible = false,
                            Visibility = string.IsNullOrEmpty(input.Text)
                                ? Visibility.Visible : Visibility.Hidden
                        };
                        // Hidden rather than Collapsed keeps the layout stable. IsHitTestVisible =
                        // false above lets clicks pass through to the TextBox.
                        input.TextChanged += (_, _) => placeholderText.Visibility =
                            string.IsNullOrEmpty(input.Text) ? Visibility.Visible : Visibility.Hidden;
                        valueHost.Children.Add(placeholderText);
                    }
                    // Read-only inputs are not registered, so their earlier override stays in the
                    // working copy and is saved back unchanged. If two widgets share a key, the
                    // later one replaces the earlier one.
                    if (editable)
                    {
                        _inputs[key] = input;
                        _inputWidgets[key] = widget;
                    }
                    content = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock
                            {
                                Text = (string.IsNullOrWhiteSpace(labelText) ? widget.Title : labelText) + (isRequired ? " *" : string.Empty),
                                Foreground = ParseBrush(labelColor, System.Windows.Media.Brushes.DimGray),
                                FontSize = fontSize,
                                FontWeight = labelBold ? FontWeights.SemiBold : FontWeights.Normal
                            },
                            valueHost
                        }
                    };
                }
                // Half the cell gap on every side adds up to one full gap between neighbouring
                // cells.
                var border = new Border
                {
                    Margin = new Thickness(layout.CellGap / 2),
                    Padding = new Thickness(5),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(205, 205, 205)),
                    BorderThickness = new Thickness(1),
                    Child = content
                };
                // Position is clamped into the grid. Spans are cut to the rows or columns left
                // after the widget's own position. For example, Rows = 4, Row = 3, RowSpan = 3
                // gives min(3, 1) = 1. A span never drops below 1.
                Grid.SetRow(border, Math.Clamp(widget.Row, 0, Math.Max(0, layout.Rows - 1)));
                Grid.SetColumn(border, Math.Clamp(widget.Column, 0, Math.Max(0, layout.Columns - 1)));
                Grid.SetRowSpan(border, Math.Max(1, Math.Min(widget.RowSpan, layout.Rows - widget.Row)));
                Grid.SetColumnSpan(border, Math.Max(1, Math.Min(widget.ColumnSpan, layout.Columns - widget.Column)));
                formGrid.Children.Add(border);
            }
            FormPreviewRoot.Children.Add(formGrid);
        }

        private string GetWidgetDocumentValue(BudgetNFormWidgetState widget, string binding)
        {
            // Order: 1) a saved override restores the previous document;
            // 2) a configured widget value is the starting working value;
            // 3) the bound global form value is the fallback.
            var key = BudgetNFormBindingResolver.GetOverrideKey(widget);
            // An empty saved override still counts, so a field the user cleared stays empty
            // instead of being refilled from settings or form data.
            if (_workingOverrides.TryGetValue(key, out var existingValue))
                return existingValue;
            if (widget.Settings.TryGetValue("Value", out var localValue)
                && !string.IsNullOrWhiteSpace(localValue))
                return localValue;
            return !string.IsNullOrWhiteSpace(binding)
                ? GetFormValue(binding, string.Empty) : string.Empty;
        }

        /// <summary>
        /// Names are matched exactly and case-sensitively. An unknown binding returns the caller's
        /// fallback, which is always empty here.
        /// </summary>
        private string GetFormValue(string binding, string fallback) => binding switch
        {
            "CompanyName" => _form.CompanyName,
            "CompanyRut" => _form.CompanyRut,
            "CompanyAddress" => _form.CompanyAddress,
            "CompanyContact" => _form.CompanyContact,
            "CompanyWebsite" => _form.CompanyWebsite,
            "QuoteTitle" => _form.QuoteTitle,
            "QuoteNumber" => _form.QuoteNumber,
            "EmissionDate" => _form.EmissionDate,
            "ProjectName" => _form.ProjectName,
            "ExecutiveName" => _form.ExecutiveName,
            "ExecutiveEmail" => _form.ExecutiveEmail,
            "ExecutivePhone" => _form.ExecutivePhone,
            "CustomerCompany" => _form.CustomerCompany,
            "CustomerRut" => _form.CustomerRut,
            "CustomerBusiness" => _form.CustomerBusiness,
            "CustomerContact" => _form.CustomerContact,
            "CustomerAddress" => _form.CustomerAddress,
            "CustomerEmail" => _form.CustomerEmail,
            "CustomerPhone" => _form.CustomerPhone,
            "UfValueText" => _form.UfValueText,
            "SubtotalText" => _form.SubtotalText,
            "IvaText" => _form.IvaText,
            "TotalText" => _form.TotalText,
            "ValidityText" => _form.ValidityText,
            "DeliveriesText" => _form.DeliveriesText,
            "AdditionalNotesText" => _form.AdditionalNotesText,
            "PaymentTermsText" => _form.PaymentTermsText,
            _ => fallback
        };

        /// <summary>
        /// The override wins in legacy mode too, looked up by the field key.
        /// </summary>
        private (string key, string label, string value) Field(string key, string label, string value)
        {
            return (key, label, _workingOverrides.TryGetValue(key, out var overrideValue) ? overrideValue : value);
        }

        /// <summary>
        /// Lays the fields out two per row, with a 12-unit spacer column between them. Fields fill
        /// left then right, row by row.
        /// </summary>
        private void AddLegacySection(string title, IReadOnlyList<(string key, string label, string value)> fields)
        {
            var border = new Border
            {
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(205, 205, 205)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 10)
            };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.Black
            });
            var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The row count is ceil(count / 2), at least 1. For example, 10 fields give 5 rows.
            for (var i = 0; i < Math.Max(1, (int)Math.Ceiling(fields.Count / 2d)); i++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            foreach (var field in fields)
            {
                // Padding entries are skipped here, so they get no input and no _inputs entry.
                if (string.IsNullOrWhiteSpace(field.label))
                    continue;
                var fieldPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
                fieldPanel.Children.Add(new TextBlock
                {
                    Text = field.label,
                    Foreground = System.Windows.Media.Brushes.DimGray,
                    FontSize = 11
                });
                // Keys ending in "Text" get a taller, wrapping input that accepts Enter.
                var input = new TextBox
                {
                    Text = field.value,
                    MinHeight = field.key.EndsWith("Text", StringComparison.Ordinal) ? 58 : 26,
                    AcceptsReturn = field.key.EndsWith("Text", StringComparison.Ordinal),
                    TextWrapping = field.key.EndsWith("Text", StringComparison.Ordinal)
                        ? TextWrapping.Wrap : TextWrapping.NoWrap,
                    Padding = new Thickness(6, 4, 6, 4),
                    Background = System.Windows.Media.Brushes.White,
                    Foreground = System.Windows.Media.Brushes.Black,
                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(205, 205, 205)),
                    BorderThickness = new Thickness(1)
                };
                // Legacy inputs are registered only by key, with no widget, so OnSaveDocumentClick
                // never validates them.
                _inputs[field.key] = input;
                fieldPanel.Children.Add(input);
                // The position is the index of the first equal tuple in a copy of the list. Even
                // indexes go to column 0 and odd ones to column 2 (column 1 is the spacer). For
                // example, index 3 lands in row 1, column 2.
                Grid.SetColumn(fieldPanel, Array.IndexOf(fields.ToArray(), field) % 2 == 0 ? 0 : 2);
                Grid.SetRow(fieldPanel, Array.IndexOf(fields.ToArray(), field) / 2);
                grid.Children.Add(fieldPanel);
            }
            panel.Children.Add(grid);
            border.Child = panel;
            FormPreviewRoot.Children.Add(border);
        }

        private void OnSaveDocumentClick(object sender, RoutedEventArgs e)
        {
            // Every widget input is validated before anything changes. The first failure, in
            // dictionary enumeration order, shows a warning, focuses and selects that input, and
            // returns with the window still open and nothing saved.
            foreach (var item in _inputs)
                if (_inputWidgets.TryGetValue(item.Key, out var widget))
                {
                    if (!ValidateWidgetValue(widget, item.Value.Text ?? string.Empty, out var message))
                    {
                        System.Windows.MessageBox.Show(
                            message,
                            "Revisar formulario",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        item.Value.Focus();
                        item.Value.SelectAll();
                        return;
                    }
                }
            // Every registered text, legacy or widget, is copied into the working overrides. Keys
            // with no input right now, such as those of read-only widgets, keep their working
            // value.
            foreach (var item in _inputs)
                _workingOverrides[item.Key] = item.Value.Text ?? string.Empty;
            // Clearing first makes the block's overrides an exact copy of the working set, so keys
            // dropped by restoring defaults disappear from the block as well.
            _block.FormLayout.DocumentOverrides.Clear();
            foreach (var item in _workingOverrides)
                _block.FormLayout.DocumentOverrides[item.Key] = item.Value;
            // The block's overrides were changed in place above; the true result tells the caller
            // that saving happened.
            DialogResult = true;
            Close();
        }

        private static bool ValidateWidgetValue(
            BudgetNFormWidgetState widget, string value, out string message)
        {
            // The label used in messages is the Label setting, trimmed and without trailing colons
            // ("Email:" becomes "Email"), otherwise the title, otherwise "Campo".
            var label = widget.Settings.TryGetValue("Label", out var text)
                && !string.IsNullOrWhiteSpace(text)
                ? text.Trim().TrimEnd(':')
                : string.IsNullOrWhiteSpace(widget.Title) ? "Campo" : widget.Title;
            // The required check runs first. An empty value that is not required always passes, so
            // none of the type checks run on it.
            if (widget.Settings.TryGetValue("Required", out var required)
                && bool.TryParse(required, out var isRequired)
                && isRequired && string.IsNullOrWhiteSpace(value))
            {
                message = $"'{label}' es obligatorio.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(value))
            {
                message = string.Empty;
                return true;
            }
            // A missing InputType counts as "Texto". It and any unknown type fall to the default
            // branch and always pass.
            var type = widget.Settings.TryGetValue("InputType", out var inputText)
                ? inputText : "Texto";
            // Trailing percent signs and every "$" and "UF" are removed before parsing. For
            // example, "$ 1500" becomes "1500". The parsed number is only checked and never kept.
            var numericValue = value.Trim().TrimEnd('%')
                .Replace("$", string.Empty)
                .Replace("UF", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Trim();
            var valid = type switch
            {
                "Email" => IsValidEmail(value),
                "Teléfono" => value.Count(char.IsDigit) >= 6,
                "Número" or "Moneda" or "Porcentaje" =>
                    double.TryParse(numericValue, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.CurrentCulture, out _)
                    || double.TryParse(numericValue, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out _),
                "Fecha" => DateTime.TryParse(
                    value, System.Globalization.CultureInfo.CurrentCulture,
                    System.Globalization.DateTimeStyles.None, out _),
                "URL" => Uri.TryCreate(value, UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps),
                _ => true
            };
            message = valid ? string.Empty
                : $"El valor de '{label}' no corresponde al tipo {type}.";
            return valid;
        }

        private static bool IsValidEmail(string value)
        {
            try
            {
                var parsed = new System.Net.Mail.MailAddress(value.Trim());
                return string.Equals(parsed.Address, value.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static System.Windows.Media.Brush ParseBrush(string value, System.Windows.Media.Brush fallback)
        {
            try
            {
                // ColorConverter accepts color names and hex strings such as "#FF0000". A blank or
                // unparsable value returns the fallback, and every call makes a new brush.
                return string.IsNullOrWhiteSpace(value)
                    ? fallback
                    : new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value));
            }
            catch
            {
                return fallback;
            }
        }

        private void OnRestoreDefaultsClick(object sender, RoutedEventArgs e)
        {
            // Only the working copy is cleared; the block keeps its overrides until save. The
            // rebuild then fills inputs from widget Value settings or form data. Saving afterwards
            // stores those default texts as the new overrides.
            _workingOverrides.Clear();
            BuildPreview();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            // Returns false without writing anything, so every edit made in the dialog is
            // discarded.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Usa la apariencia actual de Rhino solo como colores base.
        /// Las propiedades de la selección siguen ganando después.
        /// </summary>
        private void ApplyRhinoTheme()
        {
            var panelColor = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(
                Rhino.ApplicationSettings.PaintColor.PanelBackground);
            // GetBrightness returns HSL lightness from 0 to 1. For example, a panel of (40, 40,
            // 40) gives 40/255 ≈ 0.16 and counts as dark, so text uses (224, 224, 224). The panel
            // brush keeps Rhino's alpha, and the active button colors are the same in both themes.
            var isDark = panelColor.GetBrightness() < 0.5f;

            Resources["PanelBackgroundBrush"] = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(panelColor.A, panelColor.R, panelColor.G, panelColor.B));
            Resources["PanelForegroundBrush"] = new System.Windows.Media.SolidColorBrush(
                isDark
                    ? System.Windows.Media.Color.FromRgb(224, 224, 224)
                    : System.Windows.Media.Color.FromRgb(30, 30, 30));
            Resources["PanelMutedForegroundBrush"] = new System.Windows.Media.SolidColorBrush(
                isDark
                    ? System.Windows.Media.Color.FromRgb(170, 170, 170)
                    : System.Windows.Media.Color.FromRgb(100, 100, 100));
            Resources["ButtonBackgroundBrush"] = new System.Windows.Media.SolidColorBrush(
                isDark
                    ? System.Windows.Media.Color.FromRgb(58, 58, 58)
                    : System.Windows.Media.Color.FromRgb(238, 238, 238));
            Resources["ButtonForegroundBrush"] = new System.Windows.Media.SolidColorBrush(
                isDark
                    ? System.Windows.Media.Color.FromRgb(230, 230, 230)
                    : System.Windows.Media.Color.FromRgb(30, 30, 30));
            Resources["ButtonBorderBrush"] = new System.Windows.Media.SolidColorBrush(
                isDark
                    ? System.Windows.Media.Color.FromRgb(85, 85, 85)
                    : System.Windows.Media.Color.FromRgb(175, 175, 175));
            Resources["ButtonActiveBackgroundBrush"] = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0, 120, 215));
            Resources["ButtonActiveForegroundBrush"] = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Colors.White);
        }
    }
}
