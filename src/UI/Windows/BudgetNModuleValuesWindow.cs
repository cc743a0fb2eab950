/*
 * Builds a modal dialog for editing one budget block's per-document text values, such as header,
 * delivery, payment, bank, signature or footer text. The constructor picks a fixed field list from
 * the block's Kind, and BuildContent creates one labelled TextBox per field, registered in _inputs
 * under the field's Key. Each field's current value and its default both come from the block's
 * DocumentOverrides dictionary. The field's own Key holds the override, and its DefaultKey entry,
 * when present and non-blank, supplies the default; otherwise the hard-coded Fallback is used.
 * Saving writes back into that same dictionary and drops any entry that matches its default.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorviLin.Core.Services;
using NorviLin.UI.Panels;

namespace NorviLin.UI.Windows;

internal sealed class BudgetNModuleValuesWindow : Window
{
    /// <summary>
    /// Key names the DocumentOverrides entry this dialog edits, and DefaultKey names the entry read
    /// for the default. Label is shown above the box, and Fallback applies when DefaultKey has no
    /// non-blank value. Multiline switches the input to a taller box that wraps and accepts Enter.
    /// </summary>
    private sealed record FieldDefinition(
        string Key,
        string DefaultKey,
        string Label,
        string Fallback,
        bool Multiline = false);

    private readonly ApuPanel.BudgetNBlockVm _block;
    /// <summary>
    /// Fixed at construction from block.Kind. A kind not listed in GetDefinitions gives an empty
    /// list, so the dialog shows only the header and buttons, and saving changes nothing.
    /// </summary>
    private readonly IReadOnlyList<FieldDefinition> _definitions;
    /// <summary>
    /// Filled by BuildContent and indexed directly by RestoreDefaults and SaveAndClose, so every
    /// definition must already have its box before either of them runs. Lookups ignore case.
    /// </summary>
    private readonly Dictionary<string, TextBox> _inputs = new(StringComparer.OrdinalIgnoreCase);

    public BudgetNModuleValuesWindow(ApuPanel.BudgetNBlockVm block)
    {
        _block = block ?? throw new ArgumentNullException(nameof(block));
        // Must be assigned before BuildContent runs below, because content creation iterates these
        // definitions.
        _definitions = GetDefinitions(block.Kind);
        Title = block.DisplayTitle + " · valores del proyecto";
        Width = 620;
        Height = 610;
        MinWidth = 520;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        ShowInTaskbar = false;
        Content = BuildContent();
        // Sets only the window's own Background and Foreground from Rhino's panel colors; the
        // explanatory note keeps its explicit gray.
        ApplyRhinoTheme();
    }

    private UIElement BuildContent()
    {
        // Three rows: an auto-sized header, a middle row that takes the remaining height and
        // scrolls the fields, and auto-sized buttons at the bottom.
        Grid root = new() { Margin = new Thickness(16) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        StackPanel header = new() { Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(new TextBlock
        {
            Text = _block.DisplayTitle,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold
        });
        header.Children.Add(new TextBlock
        {
            Text = "Estos valores sólo se guardan en este presupuesto. Si un campo queda igual al valor predeterminado, se elimina su override.",
            Margin = new Thickness(0, 5, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray
        });
        root.Children.Add(header);

        StackPanel fields = new();
        foreach (FieldDefinition definition in _definitions)
        {
            fields.Children.Add(new TextBlock
            {
                Text = definition.Label,
                Margin = new Thickness(0, 8, 0, 3),
                FontWeight = FontWeights.SemiBold
            });
            // Starts from the stored override or else the default. Multiline fields get a minimum
            // height of 76, wrapping and a scrollbar when needed; single-line fields get 28 and no
            // wrapping.
            TextBox input = new()
            {
                Text = CurrentValue(definition),
                AcceptsReturn = definition.Multiline,
                TextWrapping = definition.Multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                MinHeight = definition.Multiline ? 76 : 28,
                VerticalScrollBarVisibility = definition.Multiline
                    ? ScrollBarVisibility.Auto
                    : ScrollBarVisibility.Hidden
            };
            _inputs[definition.Key] = input;
            fields.Children.Add(input);
        }

        ScrollViewer scroll = new()
        {
            Content = fields,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        // LastChildFill is false so the last button added, Save, keeps its size instead of
        // stretching. Reset docks left, and the two right-docked buttons stack from the right edge
        // in the order they are added, so Cancel is rightmost with Save to its left.
        DockPanel actions = new() { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
        Button reset = new()
        {
            Content = "Restaurar predeterminados",
            MinWidth = 168,
            Padding = new Thickness(10, 6, 10, 6)
        };
        reset.Click += (_, _) => RestoreDefaults();
        DockPanel.SetDock(reset, Dock.Left);
        actions.Children.Add(reset);

        Button cancel = new()
        {
            Content = "Cancelar",
            MinWidth = 88,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(10, 6, 10, 6)
        };
        cancel.Click += (_, _) =>
        {
            // False tells the caller the edit was abandoned; DocumentOverrides is not touched on
            // this path.
            DialogResult = false;
            Close();
        };
        DockPanel.SetDock(cancel, Dock.Right);
        actions.Children.Add(cancel);

        Button save = new()
        {
            Content = "Guardar en documento",
            MinWidth = 150,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(10, 6, 10, 6)
        };
        save.Click += (_, _) => SaveAndClose();
        DockPanel.SetDock(save, Dock.Right);
        actions.Children.Add(save);

        Grid.SetRow(actions, 2);
        root.Children.Add(actions);
        return root;
    }

    /// <summary>
    /// Only refills the boxes and leaves DocumentOverrides unchanged, so cancelling afterwards
    /// discards the reset. Saving after a reset removes every field's override, because each box
    /// then equals its default.
    /// </summary>
    private void RestoreDefaults()
    {
        foreach (FieldDefinition definition in _definitions)
            _inputs[definition.Key].Text = DefaultValue(definition);
    }

    private void SaveAndClose()
    {
        foreach (FieldDefinition definition in _definitions)
        {
            string current = _inputs[definition.Key].Text ?? string.Empty;
            string defaultText = DefaultValue(definition);
            // Both sides are trimmed and compared case-sensitively. For example, "COTIZACIÓN "
            // against the fallback "COTIZACIÓN" counts as the default and removes the override,
            // while "cotización" is stored. A stored value keeps its untrimmed text.
            if (string.Equals(current.Trim(), defaultText.Trim(), StringComparison.Ordinal))
                _block.DocumentOverrides.Remove(definition.Key);
            else
                _block.DocumentOverrides[definition.Key] = current;
        }

        DialogResult = true;
        Close();
    }

    /// <summary>
    /// A present override is used even when it is empty or blank; only a missing key falls back to
    /// the default.
    /// </summary>
    private string CurrentValue(FieldDefinition definition)
        => _block.DocumentOverrides.TryGetValue(definition.Key, out string? value)
            ? value
            : DefaultValue(definition);

    /// <summary>
    /// The DefaultKey entry counts only if it is not whitespace. For example, QuoteTitle with
    /// DefaultQuoteTitle missing or set to "  " yields "COTIZACIÓN"; most fallbacks are empty
    /// strings.
    /// </summary>
    private string DefaultValue(FieldDefinition definition)
        => _block.DocumentOverrides.TryGetValue(definition.DefaultKey, out string? value) &&
            !string.IsNullOrWhiteSpace(value)
                ? value
                : definition.Fallback;

    /// <summary>
    /// Each section maps to its own field list, and every DefaultKey is "Default" followed by the
    /// Key. Any other kind gets an empty array.
    /// </summary>
    private static IReadOnlyList<FieldDefinition> GetDefinitions(CosteoPdfSectionKind kind)
        => kind switch
        {
            CosteoPdfSectionKind.Encabezado => new[]
            {
                new FieldDefinition("CompanyName", "DefaultCompanyName", "Empresa", ""),
                new FieldDefinition("CompanyRut", "DefaultCompanyRut", "Rut", ""),
                new FieldDefinition("CompanyAddress", "DefaultCompanyAddress", "Dirección", "", Multiline: true),
                new FieldDefinition("CompanyContact", "DefaultCompanyContact", "Teléfono / contacto", ""),
                new FieldDefinition("CompanyWebsite", "DefaultCompanyWebsite", "Web / correo", ""),
                new FieldDefinition("QuoteTitle", "DefaultQuoteTitle", "Título", "COTIZACIÓN"),
                new FieldDefinition("QuoteNumber", "DefaultQuoteNumber", "Correlativo", ""),
                new FieldDefinition("EmissionDate", "DefaultEmissionDate", "Fecha de emisión", "")
            },
            CosteoPdfSectionKind.Entregas => new[]
            {
                new FieldDefinition("DeliveriesText", "DefaultDeliveriesText", "Condiciones de entrega", "", Multiline: true)
            },
            CosteoPdfSectionKind.FormaPago => new[]
            {
                new FieldDefinition("PaymentTermsText", "DefaultPaymentTermsText", "Forma de pago", "", Multiline: true),
                new FieldDefinition("ValidityText", "DefaultValidityText", "Vigencia", "", Multiline: true)
            },
            CosteoPdfSectionKind.DatosBancarios => new[]
            {
                new FieldDefinition("BankCompany", "DefaultBankCompany", "Titular / empresa", ""),
                new FieldDefinition("BankRut", "DefaultBankRut", "Rut", ""),
                new FieldDefinition("BankAccountType", "DefaultBankAccountType", "Tipo de cuenta", ""),
                new FieldDefinition("BankName", "DefaultBankName", "Banco", ""),
                new FieldDefinition("BankAccountNumber", "DefaultBankAccountNumber", "Número de cuenta", "")
            },
            CosteoPdfSectionKind.Firma => new[]
            {
                new FieldDefinition("SignatureName", "DefaultSignatureName", "Nombre", ""),
                new FieldDefinition("SignatureTitle", "DefaultSignatureTitle", "Cargo", ""),
                new FieldDefinition("SignatureCompany", "DefaultSignatureCompany", "Empresa", "")
            },
            CosteoPdfSectionKind.PiePagina => new[]
            {
                new FieldDefinition("FooterText", "DefaultFooterText", "Texto del pie de página", "", Multiline: true)
            },
            _ => Array.Empty<FieldDefinition>()
        };

    private void ApplyRhinoTheme()
    {
        // Rhino's System.Drawing colors are copied channel by channel, alpha included, into WPF
        // brushes.
        System.Drawing.Color bg = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(
            Rhino.ApplicationSettings.PaintColor.PanelBackground);
        System.Drawing.Color fg = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(
            Rhino.ApplicationSettings.PaintColor.TextEnabled);
        Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(bg.A, bg.R, bg.G, bg.B));
        Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(fg.A, fg.R, fg.G, fg.B));
    }
}
