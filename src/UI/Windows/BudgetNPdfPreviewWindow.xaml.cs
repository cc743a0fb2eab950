/*
 * Shows encoded page images one at a time, with previous and next buttons, a page counter and a
 * status line. RenderPage is the single path for both the first display and each button click. It
 * clamps the requested index, decodes that page into a frozen bitmap and updates the counter and
 * button states. Theme brushes are written into the window's resources before any page is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace NorviLin.UI.Windows;

public partial class BudgetNPdfPreviewWindow : Window
{
    private readonly IReadOnlyList<byte[]> _pages;
    /// <summary>
    /// Index of the page on screen; only RenderPage changes it, and only after clamping.
    /// </summary>
    private int _pageIndex;

    public BudgetNPdfPreviewWindow(IReadOnlyList<byte[]> pages)
    {
        InitializeComponent();
        ApplyRhinoTheme();
        _pages = pages ?? throw new ArgumentNullException(nameof(pages));
        RenderPage(0);
    }

    private void RenderPage(int index)
    {
        // With no pages, only the status text changes; the image, counter and buttons keep their
        // XAML state, and _pageIndex stays 0.
        if (_pages.Count == 0)
        {
            StatusTextBlock.Text = "No hay páginas para previsualizar.";
            return;
        }

        // With 3 pages, a request for -1 gives 0 and a request for 3 gives 2.
        _pageIndex = Math.Clamp(index, 0, _pages.Count - 1);
        using MemoryStream stream = new(_pages[_pageIndex], writable: false);
        BitmapImage image = new();
        image.BeginInit();
        // OnLoad decodes the whole image during EndInit, which lets the stream be disposed when
        // this method returns. Freeze makes the bitmap immutable.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        PageImage.Source = image;
        PageTextBlock.Text = $"Página {_pageIndex + 1} / {_pages.Count}";
        // Disabling the buttons at each end keeps clicks in range; the clamp covers any other
        // caller.
        PreviousButton.IsEnabled = _pageIndex > 0;
        NextButton.IsEnabled = _pageIndex < _pages.Count - 1;
        StatusTextBlock.Text = "Preview actualizado desde PresupuestoN.";
    }

    private void OnPreviousClick(object sender, RoutedEventArgs e)
        => RenderPage(_pageIndex - 1);

    private void OnNextClick(object sender, RoutedEventArgs e)
        => RenderPage(_pageIndex + 1);

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void ApplyRhinoTheme()
    {
        System.Drawing.Color bg = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(
            Rhino.ApplicationSettings.PaintColor.PanelBackground);
        // A brightness below 0.5 marks the panel as dark. In that case, text uses fixed grays (224
        // normal, 170 muted) instead of Rhino's text colors. Otherwise Rhino's colors are used,
        // made opaque by FromRgb.
        bool dark = bg.GetBrightness() < 0.5f;
        System.Drawing.Color fg = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(
            Rhino.ApplicationSettings.PaintColor.TextEnabled);
        System.Drawing.Color muted = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(
            Rhino.ApplicationSettings.PaintColor.TextDisabled);

        Resources["PanelBackgroundBrush"] = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(bg.A, bg.R, bg.G, bg.B));
        Resources["PanelForegroundBrush"] = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(
                dark ? (byte)224 : fg.R,
                dark ? (byte)224 : fg.G,
                dark ? (byte)224 : fg.B));
        Resources["PanelMutedForegroundBrush"] = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(
                dark ? (byte)170 : muted.R,
                dark ? (byte)170 : muted.G,
                dark ? (byte)170 : muted.B));
    }
}
