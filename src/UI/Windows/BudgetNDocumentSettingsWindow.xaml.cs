/*
 * A modal dialog for editing a BudgetNDocumentState, mostly the header logo, and it binds to
 * itself so the window's bindings reach EditedDocument. The logo can be picked as a local image
 * file or as an asset from the CalsavexCloud brand library, and each route overwrites both the
 * logo path and the asset id. Colours come from Rhino's appearance settings once, at construction.
 * The caller reads DialogResult to learn whether Apply or Cancel ended the dialog.
 */
using System.Windows;
using NorviLin.Core.Dto;
using NorviLin.Core.Services.Cloud;
using Rhino.ApplicationSettings;
using Microsoft.Win32;

namespace NorviLin.UI.Windows;

public partial class BudgetNDocumentSettingsWindow
{
    private readonly CalsavexCloudConfig? _cloudConfig;
    private readonly CalsavexCloudSession? _cloudSession;

    internal BudgetNDocumentSettingsWindow(BudgetNDocumentState document, CalsavexCloudConfig? cloudConfig = null, CalsavexCloudSession? cloudSession = null)
    {
        InitializeComponent();
        ApplyRhinoTheme();
        // A null document is replaced by a fresh default state, so the handlers never need to
        // check EditedDocument for null.
        EditedDocument = document ?? new BudgetNDocumentState();
        _cloudConfig = cloudConfig;
        _cloudSession = cloudSession;
        DataContext = this;
    }

    public BudgetNDocumentState EditedDocument { get; }

    private void OnBrowseHeaderLogoClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Seleccionar logo del Header",
            Filter = "Imágenes (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|Todos los archivos (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog() == true)
        {
            EditedDocument.Header.LogoPath = dialog.FileName;
            // Clears the cloud asset id so a locally chosen file does not stay linked to a
            // previously chosen cloud asset.
            EditedDocument.Header.LogoAssetId = string.Empty;
        }
    }

    private void OnChooseCloudLogoClick(object sender, RoutedEventArgs e)
    {
        // Both the config and the session are needed to open the library, so missing either one
        // only shows a notice.
        if (_cloudConfig is null || _cloudSession is null)
        {
            MessageBox.Show("Conecta CalsavexCloud para usar la biblioteca de recursos de marca.", "CalsavexCloud", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var window = new BrandAssetLibraryWindow(_cloudConfig, _cloudSession) { Owner = this };
        // Cancelling the library or closing it without a selection leaves the header unchanged.
        if (window.ShowDialog() != true || window.SelectedAsset is null)
        {
            return;
        }

        EditedDocument.Header.LogoAssetId = window.SelectedAsset.Id;
        EditedDocument.Header.LogoPath = window.SelectedAsset.PreviewPath;
    }

    private void OnHeaderMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState != System.Windows.Input.MouseButtonState.Pressed) return;
        // Presses that start on a button or inside one are ignored, so buttons placed in the
        // header keep their click behaviour instead of starting a drag.
        if (FindParent<System.Windows.Controls.Primitives.ButtonBase>(e.OriginalSource as DependencyObject) is not null) return;
        // DragMove throws if the left button is no longer down, and that exception is swallowed
        // here.
        try { DragMove(); } catch { }
    }

    private void OnApplyClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ApplyRhinoTheme()
    {
        var panelColor = AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);
        // A panel colour with brightness below 0.5 selects the fixed grey dark palette. For
        // example, RGB(30,30,30) has a brightness of about 0.12, so it counts as dark.
        var isDark = panelColor.GetBrightness() < 0.5f;

        SetBrushResource("PanelBackgroundBrush", panelColor);
        SetBrushResource("PanelForegroundBrush", isDark ? System.Drawing.Color.FromArgb(255, 224, 224, 224) : AppearanceSettings.GetPaintColor(PaintColor.TextEnabled));
        SetBrushResource("PanelMutedForegroundBrush", isDark ? System.Drawing.Color.FromArgb(255, 170, 170, 170) : AppearanceSettings.GetPaintColor(PaintColor.TextDisabled));
        SetBrushResource("InputBackgroundBrush", isDark ? System.Drawing.Color.FromArgb(255, 42, 42, 42) : panelColor);
        SetBrushResource("InputBorderBrush", isDark ? System.Drawing.Color.FromArgb(255, 78, 78, 78) : AppearanceSettings.GetPaintColor(PaintColor.NormalBorder));
        SetBrushResource("ButtonBackgroundBrush", isDark ? System.Drawing.Color.FromArgb(255, 58, 58, 58) : AppearanceSettings.GetPaintColor(PaintColor.NormalStart));
        SetBrushResource("ButtonForegroundBrush", isDark ? System.Drawing.Color.FromArgb(255, 224, 224, 224) : System.Drawing.Color.Black);
        SetBrushResource("ButtonBorderBrush", AppearanceSettings.GetPaintColor(PaintColor.NormalBorder));
        SetBrushResource("HeaderBackgroundBrush", isDark ? System.Drawing.Color.FromArgb(255, 40, 40, 40) : AppearanceSettings.GetPaintColor((PaintColor)23));
    }

    private void SetBrushResource(string key, System.Drawing.Color color)
    {
        // Converts the System.Drawing colour, channel by channel, into a WPF brush stored under
        // the key in the window's resources, replacing any earlier entry.
        Resources[key] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
    }

    /// <summary>
    /// Walks up the visual tree starting with source itself and returns the first element of type
    /// T. It returns null when no such element exists or when source is null.
    /// </summary>
    private static T? FindParent<T>(DependencyObject? source) where T : DependencyObject
    {
        while (source is not null)
        {
            if (source is T match) return match;
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }

        return null;
    }
}
