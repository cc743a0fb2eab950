using System;
using System.Windows;
using NorviLin.UI.Panels;

namespace NorviLin.UI.Windows;

// Texto de un bloque Texto de PresupuestoN para este proyecto: se guarda como ContentOverride del bloque,
// la primera fuente que lee el PDF (luego TextContent y el DefaultContent de la plantilla).
public partial class BudgetNTextPreviewWindow : Window
{
    private readonly ApuPanel.BudgetNBlockVm _block;

    public BudgetNTextPreviewWindow(ApuPanel.BudgetNBlockVm block)
    {
        _block = block ?? throw new ArgumentNullException(nameof(block));
        InitializeComponent();
        TitleTextBlock.Text = block.DisplayTitle;
        // Shows the first text the PDF would use, and falls back to empty.
        ContentTextBox.Text = Read("ContentOverride") ?? Read("TextContent") ?? Read("DefaultContent") ?? string.Empty;
    }

    private string? Read(string key) => _block.DocumentOverrides.TryGetValue(key, out var value) ? value : null;

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        var text = ContentTextBox.Text ?? string.Empty;
        // Text equal to the fallback is not stored as an override, so later changes to TextContent
        // or DefaultContent still show through.
        if (string.Equals(text, Read("TextContent") ?? Read("DefaultContent") ?? string.Empty, StringComparison.Ordinal))
            _block.DocumentOverrides.Remove("ContentOverride");
        else
            _block.DocumentOverrides["ContentOverride"] = text;
        // Setting DialogResult also closes the window opened with ShowDialog.
        DialogResult = true;
    }
}
