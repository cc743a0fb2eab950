/*
 * A modal dialog that edits one layout widget in place. The constructor fills the two combo boxes
 * and then loads every field from the widget's string-keyed Settings, falling back to defaults
 * that depend on the widget type. Apply writes all fields back as strings, clamps the grid
 * position and span, and closes with DialogResult true. Cancel closes with false and writes
 * nothing back, because only Apply changes the widget.
 */
using NorviLin.Core.Dto;
using System;
using System.Linq;
using System.Windows;

namespace NorviLin.UI.Windows;

public partial class BudgetNFormWidgetEditorWindow
{
    public BudgetNFormWidgetEditorWindow(BudgetNFormWidgetState widget)
    {
        InitializeComponent();
        Widget = widget;
        ApplyRhinoTheme();

        WidgetBindingComboBox.ItemsSource = new[]
        {
            "", "CompanyName", "CompanyRut", "CompanyAddress", "CompanyContact", "CompanyWebsite",
            "QuoteTitle", "QuoteNumber", "EmissionDate", "ExecutiveName", "ExecutiveEmail", "ExecutivePhone",
            "CustomerCompany", "CustomerRut", "CustomerBusiness", "CustomerContact", "CustomerAddress", "CustomerEmail", "CustomerPhone",
            "UfValueText", "SubtotalText", "IvaText", "TotalText", "ValidityText",
            "BankCompany", "BankRut", "BankAccountType", "BankName", "BankAccountNumber", "SignatureName", "SignatureTitle", "SignatureCompany"
        };

        WidgetInputTypeComboBox.ItemsSource = new[] { "Texto", "Email", "Teléfono", "Número", "Moneda", "Porcentaje", "Fecha", "URL" };

        // The combo ItemsSource lists must be set before loading, so that setting SelectedItem can
        // match an existing item.
        LoadWidget();
    }

    public BudgetNFormWidgetState Widget { get; }

    private void LoadWidget()
    {
        WidgetTypeTextBox.Text = Widget.Type;
        WidgetTitleTextBox.Text = Widget.Title;
        WidgetLabelTextBox.Text = Get("Label", DefaultLabel(Widget.Type));
        WidgetBindingComboBox.Text = Get("Binding", DefaultBinding(Widget.Type));
        WidgetPreviewValueTextBox.Text = Get("PreviewValue", string.Empty);
        WidgetDefaultValueTextBox.Text = Get("Value", string.Empty);
        WidgetPlaceholderTextBox.Text = Get("Placeholder", string.Empty);
        // SelectedItem only selects a value that is in the list. A stored value outside the list
        // leaves nothing selected, and Apply then stores "Texto".
        WidgetInputTypeComboBox.SelectedItem = Get("InputType", "Texto");
        WidgetMaxLengthTextBox.Text = Get("MaxLength", string.Empty);
        WidgetRequiredCheckBox.IsChecked = GetBool("Required");
        // Multiline defaults to on only for the RichText type, matched in any case, so "richtext"
        // also qualifies.
        WidgetMultilineCheckBox.IsChecked = GetBool("Multiline", string.Equals(Widget.Type, "RichText", StringComparison.OrdinalIgnoreCase));
        WidgetEditableInPreviewCheckBox.IsChecked = GetBool("EditableInPreview", true);
        WidgetHideWhenEmptyCheckBox.IsChecked = GetBool("HideWhenEmpty");

        WidgetRowTextBox.Text = Widget.Row.ToString();
        WidgetColumnTextBox.Text = Widget.Column.ToString();
        WidgetRowSpanTextBox.Text = Widget.RowSpan.ToString();
        WidgetColumnSpanTextBox.Text = Widget.ColumnSpan.ToString();
        WidgetFontSizeTextBox.Text = Get("FontSize", "11");
        WidgetLabelColorTextBox.Text = Get("LabelColor", "#666666");
        WidgetValueColorTextBox.Text = Get("ValueColor", "#333333");
        WidgetLabelBoldCheckBox.IsChecked = GetBool("LabelBold", true);
    }

    private void OnApplyClick(object sender, RoutedEventArgs e)
    {
        // Only the title is trimmed. Other text goes through Set, which stores it as entered and
        // turns null into an empty string.
        Widget.Title = (WidgetTitleTextBox.Text ?? string.Empty).Trim();
        Set("Label", WidgetLabelTextBox.Text);
        Set("Binding", WidgetBindingComboBox.Text);
        Set("PreviewValue", WidgetPreviewValueTextBox.Text);
        Set("Value", WidgetDefaultValueTextBox.Text);
        Set("Placeholder", WidgetPlaceholderTextBox.Text);
        Set("InputType", WidgetInputTypeComboBox.SelectedItem as string ?? "Texto");
        Set("MaxLength", WidgetMaxLengthTextBox.Text);
        // Booleans are stored as "True" or "False" by bool.ToString, which GetBool reads back with
        // bool.TryParse.
        Set("Required", (WidgetRequiredCheckBox.IsChecked ?? false).ToString());
        Set("Multiline", (WidgetMultilineCheckBox.IsChecked ?? false).ToString());
        Set("EditableInPreview", (WidgetEditableInPreviewCheckBox.IsChecked ?? false).ToString());
        Set("HideWhenEmpty", (WidgetHideWhenEmptyCheckBox.IsChecked ?? false).ToString());
        Set("FontSize", WidgetFontSizeTextBox.Text);
        Set("LabelColor", WidgetLabelColorTextBox.Text);
        Set("ValueColor", WidgetValueColorTextBox.Text);
        Set("LabelBold", (WidgetLabelBoldCheckBox.IsChecked ?? false).ToString());

        // Text that does not parse keeps the current value. Positions clamp at 0 and spans at 1.
        // For example, a row of "-3" becomes 0, a span of "0" becomes 1, and "abc" keeps the old
        // number.
        Widget.Row = Math.Max(0, ParseInt(WidgetRowTextBox.Text, Widget.Row));
        Widget.Column = Math.Max(0, ParseInt(WidgetColumnTextBox.Text, Widget.Column));
        Widget.RowSpan = Math.Max(1, ParseInt(WidgetRowSpanTextBox.Text, Widget.RowSpan));
        Widget.ColumnSpan = Math.Max(1, ParseInt(WidgetColumnSpanTextBox.Text, Widget.ColumnSpan));

        // DialogResult true is how the ShowDialog caller learns that the widget was changed.
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Only a missing key yields the fallback. A key stored with an empty string returns that empty
    /// string.
    /// </summary>
    private string Get(string key, string fallback) => Widget.Settings.TryGetValue(key, out var value) ? value : fallback;
    /// <summary>
    /// The fallback applies when the key is missing or its value is not a boolean, such as "yes".
    /// </summary>
    private bool GetBool(string key, bool fallback = false) => Widget.Settings.TryGetValue(key, out var value) && bool.TryParse(value, out var result) ? result : fallback;
    private void Set(string key, string? value) => Widget.Settings[key] = value ?? string.Empty;
    private static int ParseInt(string? value, int fallback) => int.TryParse(value, out var result) ? result : fallback;

    /// <summary>
    /// Matching is exact and case-sensitive. Any other type gets no default label or binding.
    /// </summary>
    private static string DefaultLabel(string type) => type switch
    {
        "Company" => "Empresa:",
        "Customer" => "Cliente:",
        "Project" => "Proyecto:",
        "QuoteNumber" => "Nº cotización:",
        "Date" => "Fecha de emisión:",
        _ => string.Empty
    };

    private static string DefaultBinding(string type) => type switch
    {
        "Company" => "CompanyName",
        "Customer" => "CustomerCompany",
        "Project" => "ProjectName",
        "QuoteNumber" => "QuoteNumber",
        "Date" => "EmissionDate",
        _ => string.Empty
    };

    /// <summary>
    /// Reads Rhino's panel background and text colors into the window resources used by the XAML. A
    /// background whose System.Drawing brightness is below 0.5 counts as dark. In that case the
    /// text brushes use fixed grays, 224 for normal and 170 for muted, instead of Rhino's text
    /// colors. For example, a background of RGB 40,40,40 has a brightness of about 0.16, which
    /// counts as dark.
    /// </summary>
    private void ApplyRhinoTheme()
    {
        var bg = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.PanelBackground);
        var fg = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextEnabled);
        var muted = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextDisabled);
        bool isDark = bg.GetBrightness() < 0.5f;
        Resources["PanelBackgroundBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(bg.A, bg.R, bg.G, bg.B));
        Resources["PanelForegroundBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, isDark ? (byte)224 : fg.R, isDark ? (byte)224 : fg.G, isDark ? (byte)224 : fg.B));
        Resources["PanelMutedForegroundBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, isDark ? (byte)170 : muted.R, isDark ? (byte)170 : muted.G, isDark ? (byte)170 : muted.B));
    }
}
