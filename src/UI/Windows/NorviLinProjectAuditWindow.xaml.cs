/*
 * Shows the revision history of one cloud project by project UID, loading it when the window opens
 * and again on Refresh. Rows are rebuilt from the service result, newest revision first. Each
 * row's Restore button carries its revision number in Tag; restoring calls the service and then
 * reloads the list. Service errors are shown as text in the status line instead of being thrown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using NorviLin.Core.Services.Cloud;

namespace NorviLin.UI.Windows;

public partial class NorviLinProjectAuditWindow : Window
{
    private readonly string _projectUid;
    /// <summary>
    /// The grid is bound to this single collection once, so reloads clear and refill it instead of
    /// replacing it.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<ProjectAuditRowVm> _items = new();

    public NorviLinProjectAuditWindow(string projectUid)
    {
        InitializeComponent();
        _projectUid = projectUid;
        AuditGrid.ItemsSource = _items;
    }

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        try
        {
            var service = new CalsavexCloudLicenseService("norvilin");
            // If this call fails, Clear has not run yet and the previous rows stay visible.
            var items = await service.GetProjectAuditAsync(_projectUid, CancellationToken.None);
            _items.Clear();
            // Sorting newest first makes the first row the latest revision, which the title below
            // relies on.
            foreach (var item in items.OrderByDescending(x => x.Revision))
            {
                _items.Add(new ProjectAuditRowVm(
                    item.ProjectUid,
                    item.Revision,
                    item.ChangedAtUtc.ToString("dd-MM-yyyy HH:mm"),
                    item.ChangedBy,
                    item.Source,
                    item.ChangeType,
                    item.Summary));
            }

            var first = _items.FirstOrDefault();
            // If the latest summary is "Planta" at revision 7, the title reads "Planta · Rev. 7";
            // with no rows it falls back to the project UID.
            ProjectTitleTextBlock.Text = first is null ? _projectUid : $"{first.Summary} · Rev. {first.Revision}";
            StatusTextBlock.Text = $"{_items.Count} versión(es)";
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = ex.Message;
        }
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        await ReloadAsync();
    }

    private async void OnRestoreClick(object sender, RoutedEventArgs e)
    {
        // Tag must hold a boxed int revision; any other sender or Tag value is ignored silently.
        if (sender is not System.Windows.Controls.Button button || button.Tag is not int revision)
        {
            return;
        }

        try
        {
            var service = new CalsavexCloudLicenseService("norvilin");
            await service.RestoreProjectAsync(_projectUid, revision, CancellationToken.None);
            StatusTextBlock.Text = $"Restaurado a revisión {revision}.";
            // Reload runs only after a successful restore, so the grid shows the restored state,
            // and its own status text then replaces this message.
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = ex.Message;
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown tunnels from the window down, so Escape closes the window even when a
        // child control has focus.
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    private void OnWindowHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// The date is kept as a preformatted string, so the grid shows it as text.
    /// </summary>
    private sealed record ProjectAuditRowVm(
        string ProjectUid,
        int Revision,
        string ChangedAtUtc,
        string ChangedBy,
        string Source,
        string ChangeType,
        string Summary);
}
