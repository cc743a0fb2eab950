/*
 * A small window that shows the piece name it was given, which may be null, in a text box. Its
 * preview button only shows a notice.
 */
#nullable enable
using System.Windows;

namespace NorviLin.UI.Windows;

public partial class Make2DPlusWindow : Window
{
    public Make2DPlusWindow(string? pieceName)
    {
        InitializeComponent();

        PieceNameTextBox.Text = pieceName;
    }

    private void OnPreviewClick(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("Preview en desarrollo.", "Make2D+", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
