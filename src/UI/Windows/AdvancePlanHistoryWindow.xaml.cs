/*
 * Shows and edits the PDF plan links of one item in a dialog, and returns the edited list together
 * with a log of open and print actions. The constructor cleans the incoming links, collapses them
 * to one row per file name and binds the rows to the grid. The add, remove, open and print
 * handlers work on that shared collection, and after each change UpdateStatus recounts the rows
 * and refreshes the grid. The caller reads PlanLinks and UsageEvents once the dialog closes with a
 * result. The backup and tracking controls write their settings to the services as soon as they
 * change, whichever way the dialog is closed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using NorviLin.Core.Services;
using PdfiumViewer;
using Rhino;
using WinMedia = System.Windows.Media;
using WinMediaColor = System.Windows.Media.Color;

namespace NorviLin.UI.Windows;

public sealed partial class AdvancePlanHistoryWindow : Window
{
    /// <summary>
    /// Rows bound to the grid. The constructor leaves one row per file name, compared without case,
    /// and the add handler keeps this by updating a matching row instead of adding another.
    /// </summary>
    private readonly ObservableCollection<PlanLinkItem> _items;
    private readonly RhinoDoc? _document;
    private readonly string _itemName;
    /// <summary>
    /// Holds only the actions recorded while this window is open; nothing is loaded into it from
    /// the caller.
    /// </summary>
    private readonly List<PlanUsageEvent> _usageEvents = new();
    /// <summary>
    /// Stays false until the constructor finishes, so the tracking checkbox handler skips its
    /// status message if it runs while the initial values are assigned.
    /// </summary>
    private bool _uiReady;

    /// <summary>
    /// Rebuilt from the rows on every read. Rows with a blank path are dropped and rows that share
    /// a file name are merged again, keeping the highest version and then the latest AddedOn, with
    /// a missing date counting as the earliest. Version is raised to at least 1. For example, rows
    /// plan.pdf v2 and PLAN.PDF v3 yield only the v3 entry.
    /// </summary>
    public IReadOnlyList<PlanLinkData> PlanLinks =>
        _items
            .Where(item => !string.IsNullOrWhiteSpace(item.FilePath))
            .GroupBy(item => item.FileName, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
                group
                    .OrderBy(item => item.Version)
                    .ThenBy(item => item.AddedOn ?? DateTime.MinValue)
                    .Last())
            .Select(item => new PlanLinkData
            {
                FilePath = item.FilePath,
                Version = Math.Max(1, item.Version),
                AddedOn = item.AddedOn,
                Comments = item.Comments ?? string.Empty
            })
            .ToList();

    /// <summary>
    /// Returns a copy, so the caller cannot change the internal log through it.
    /// </summary>
    public IReadOnlyList<PlanUsageEvent> UsageEvents => _usageEvents.ToList();

    public AdvancePlanHistoryWindow(
        IEnumerable<PlanLinkData> planLinks,
        string itemName,
        RhinoDoc? document = null)
    {
        // Creates the grid, checkboxes and text blocks that the rest of the constructor uses.
        InitializeComponent();
        ApplyRhinoTheme();

        _document = document;
        // A blank name falls back to "Pieza". The result is used in the title and passed to every
        // backup-service call as the item name.
        _itemName = string.IsNullOrWhiteSpace(itemName) ? "Pieza" : itemName.Trim();
        Title = $"Historial Planos - {_itemName}";

        // Trims each path, raises versions below 1 to 1 and replaces null comments with empty
        // text. Rows are then grouped by file name alone, ignoring the folder, and each group
        // keeps its highest version, with the latest AddedOn breaking ties. The survivors are
        // sorted by file name. For example, C:\A\plan.pdf v1 and D:\B\PLAN.pdf v2 become the
        // single row D:\B\PLAN.pdf v2.
        _items = new ObservableCollection<PlanLinkItem>(
            (planLinks ?? Array.Empty<PlanLinkData>())
            .Where(link => !string.IsNullOrWhiteSpace(link.FilePath))
            .Select(link => new PlanLinkData
            {
                FilePath = link.FilePath.Trim(),
                Version = Math.Max(1, link.Version),
                AddedOn = link.AddedOn,
                Comments = link.Comments ?? string.Empty
            })
            .GroupBy(link => Path.GetFileName(link.FilePath), StringComparer.OrdinalIgnoreCase)
            .Select(group =>
                group
                    .OrderBy(link => link.Version)
                    .ThenBy(link => link.AddedOn ?? DateTime.MinValue)
                    .Last())
            .OrderBy(link => Path.GetFileName(link.FilePath), StringComparer.OrdinalIgnoreCase)
            .Select(link => new PlanLinkItem(link.FilePath, link.Version, link.AddedOn, link.Comments)));
        PlansGrid.ItemsSource = _items;

        // Loads the stored settings into the controls, so the checkboxes and the path box show the
        // current values when the window opens.
        SavePlanBackupsCheckBox.IsChecked = AdvancePlanBackupService.GetSaveBackupsEnabled();
        TrackingExportCheckBox.IsChecked = TrackingSyncExportService.GetTrackingExportEnabled();
        TrackingFolderPathTextBox.Text = TrackingSyncExportService.GetTrackingFolderPath();
        UpdateStatus();
        _uiReady = true;
    }

    /// <summary>
    /// Merges the PDFs the user picks into the rows: a file name that is already present updates
    /// the existing row, and any other name adds a new row at version 1. A backup is requested for
    /// each file that is accepted.
    /// </summary>
    private void OnAddPlanClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Anadir plano",
            Filter = "Archivos PDF (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            Multiselect = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var added = 0;
        var updated = 0;
        var lastBackupMessage = string.Empty;
        foreach (var selectedPath in dialog.FileNames)
        {
            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                continue;
            }

            var filePath = selectedPath.Trim();
            // The dialog filter can be changed by typing a pattern, so the extension is checked
            // again and non-PDF files are skipped.
            if (!string.Equals(Path.GetExtension(filePath), ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var newFileName = Path.GetFileName(filePath);
            if (string.IsNullOrWhiteSpace(newFileName))
            {
                continue;
            }

            // The match is on file name only, so a file with the same name from another folder
            // replaces the stored path.
            var existing = _items.FirstOrDefault(item =>
                string.Equals(item.FileName, newFileName, StringComparison.OrdinalIgnoreCase));

            if (existing is not null)
            {
                var result = MessageBox.Show(
                    "El archivo ya existe en el historial de planos, ¿deseas incrementar valor de versionado?",
                    "Historial Planos",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Only a Yes answer raises the version, for example from 3 to 4. With No, the
                    // path and date are still replaced and the version stays as it was.
                    existing.Version = Math.Max(1, existing.Version) + 1;
                }

                existing.FilePath = filePath;
                existing.AddedOn = DateTime.Now;
                // The backup is tagged with the version the row holds after the question, so the
                // number only changes when the user answered Yes.
                if (AdvancePlanBackupService.TryCreateBackupIfEnabled(_document, _itemName, filePath, existing.Version, out var message) &&
                    !string.IsNullOrWhiteSpace(message))
                {
                    lastBackupMessage = message;
                }
                updated++;
                continue;
            }

            // A new row starts at version 1 and is dated now.
            _items.Add(new PlanLinkItem(filePath, 1, DateTime.Now, string.Empty));
            if (AdvancePlanBackupService.TryCreateBackupIfEnabled(_document, _itemName, filePath, 1, out var initialMessage) &&
                !string.IsNullOrWhiteSpace(initialMessage))
            {
                lastBackupMessage = initialMessage;
            }
            added++;
        }

        if (added == 0 && updated == 0 && dialog.FileNames.Length > 0)
        {
            PlansStatusTextBlock.Text = "No se anadieron nuevos planos.";
        }
        else if (added > 0 || updated > 0)
        {
            PlansStatusTextBlock.Text = $"Planos anadidos:{added} | Actualizados:{updated}";
        }
        // Rows are plain objects with no change notifications, so UpdateStatus has to refresh the
        // grid before the edited versions and paths appear.
        UpdateStatus();
        // When several backups are made, only the message from the last one is shown.
        if (!string.IsNullOrWhiteSpace(lastBackupMessage))
        {
            PlansStatusTextBlock.Text = $"Backup creado: {lastBackupMessage}";
        }
    }

    /// <summary>
    /// Gathers the rows to delete from the selected rows and from the rows of the selected cells,
    /// so it works with either selection style. The set ensures that a row listed in both places is
    /// removed once.
    /// </summary>
    private void OnRemovePlanClick(object sender, RoutedEventArgs e)
    {
        var selectedItems = new HashSet<PlanLinkItem>();

        foreach (var item in PlansGrid.SelectedItems.Cast<PlanLinkItem>())
        {
            selectedItems.Add(item);
        }

        foreach (var cell in PlansGrid.SelectedCells)
        {
            if (cell.Item is PlanLinkItem item)
            {
                selectedItems.Add(item);
            }
        }

        // Falls back to the current row when nothing is selected through rows or cells.
        if (selectedItems.Count == 0 &&
            PlansGrid.SelectedItem is PlanLinkItem currentItem)
        {
            selectedItems.Add(currentItem);
        }

        if (selectedItems.Count == 0)
        {
            PlansStatusTextBlock.Text = "Selecciona una fila para quitar.";
            return;
        }

        // Rows are removed only after all of them are gathered, because removing them while
        // iterating the grid's selection would change that selection during the loop.
        foreach (var selected in selectedItems)
        {
            _items.Remove(selected);
        }

        UpdateStatus();
    }

    /// <summary>
    /// Finds the row through the DataContext of the clicked element, which is set when the button
    /// sits inside a grid row. The file is opened with the program the shell has registered for it.
    /// </summary>
    private void OnOpenPlanClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.DataContext is not PlanLinkItem item)
        {
            return;
        }

        if (!File.Exists(item.FilePath))
        {
            PlansStatusTextBlock.Text = $"Enlace roto: {item.FileName}.";
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(item.FilePath)
            {
                UseShellExecute = true
            });
            PlansStatusTextBlock.Text = $"Abierto: {item.FileName}.";
            // An event is recorded only after the process starts; a broken link or a failed launch
            // leaves the log unchanged.
            RecordUsageEvent(item, "Abrir plano", "Apertura desde historial de planos.");
        }
        catch
        {
            PlansStatusTextBlock.Text = $"No se pudo abrir: {item.FileName}.";
        }
    }

    /// <summary>
    /// Loads the PDF with PdfiumViewer, scales each page to fit inside the margins and lets the
    /// user choose a printer. Page ranges and printing a selection are turned off, so the whole
    /// document is always printed.
    /// </summary>
    private void OnPrintPlanClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.DataContext is not PlanLinkItem item)
        {
            return;
        }

        if (!File.Exists(item.FilePath))
        {
            PlansStatusTextBlock.Text = $"Enlace roto: {item.FileName}.";
            return;
        }

        try
        {
            // The using declarations dispose the dialog, the print document and the PDF, in that
            // order, when the try block ends, including on the cancel return.
            using var pdf = PdfDocument.Load(item.FilePath);
            using var printDocument = pdf.CreatePrintDocument(PdfPrintMode.ShrinkToMargin);
            using var dialog = new System.Windows.Forms.PrintDialog
            {
                Document = printDocument,
                AllowSomePages = false,
                AllowSelection = false,
                UseEXDialog = true
            };

            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                PlansStatusTextBlock.Text = "Impresion cancelada por usuario.";
                return;
            }

            // StandardPrintController prints without the progress window that the default
            // controller shows.
            printDocument.PrintController = new System.Drawing.Printing.StandardPrintController();
            printDocument.Print();
            PlansStatusTextBlock.Text = $"Enviado a imprimir: {item.FileName}.";
            RecordUsageEvent(item, "Imprimir plano", "Impresion desde historial de planos.");
        }
        catch
        {
            PlansStatusTextBlock.Text = $"No se pudo imprimir: {item.FileName}.";
        }
    }

    /// <summary>
    /// Open and print do not change the version, so the version before and after are the same
    /// value. Timestamps are in UTC.
    /// </summary>
    private void RecordUsageEvent(PlanLinkItem item, string action, string details)
    {
        if (item is null)
        {
            return;
        }

        _usageEvents.Add(new PlanUsageEvent
        {
            TimestampUtc = DateTime.UtcNow,
            Action = action ?? string.Empty,
            FilePath = item.FilePath ?? string.Empty,
            VersionBefore = item.Version,
            VersionAfter = item.Version,
            Details = details ?? string.Empty
        });
    }

    /// <summary>
    /// Only the result is set here. The caller decides whether to read PlanLinks and UsageEvents,
    /// since neither is saved anywhere by this window.
    /// </summary>
    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnWindowHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be down, so the call is made only while it is
        // pressed.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void OnSavePlanBackupsCheckChanged(object sender, RoutedEventArgs e)
    {
        // Checked and unchecked both land here. Only an explicit false disables backups, and an
        // indeterminate state counts as enabled.
        AdvancePlanBackupService.SetSaveBackupsEnabled(SavePlanBackupsCheckBox.IsChecked != false);
    }

    private void OnOpenBackupFolderClick(object sender, RoutedEventArgs e)
    {
        // The first non-blank path in the current row order is passed to help locate the folder.
        // It is null when there are no rows.
        var linkPath = _items.Select(item => item.FilePath).FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));
        if (!AdvancePlanBackupService.TryGetBackupPieceFolder(_document, _itemName, linkPath, true, out var folderPath) ||
            string.IsNullOrWhiteSpace(folderPath))
        {
            PlansStatusTextBlock.Text = "No se pudo resolver la carpeta de backups.";
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{folderPath}\"",
                UseShellExecute = true
            });
            PlansStatusTextBlock.Text = $"Carpeta abierta: {folderPath}";
        }
        catch
        {
            PlansStatusTextBlock.Text = "No se pudo abrir la carpeta de backups.";
        }
    }

    private void OnTrackingExportCheckChanged(object sender, RoutedEventArgs e)
    {
        // The setting is saved on every change, even before _uiReady is set. Only the status
        // message waits for the window to be ready.
        var enabled = TrackingExportCheckBox.IsChecked != false;
        TrackingSyncExportService.SetTrackingExportEnabled(enabled);
        if (!_uiReady || PlansStatusTextBlock is null)
        {
            return;
        }

        PlansStatusTextBlock.Text = enabled
            ? "Sincronizacion Calsavex_Tracking habilitada."
            : "Sincronizacion Calsavex_Tracking deshabilitada.";
    }

    private void OnSaveTrackingFolderPathClick(object sender, RoutedEventArgs e)
    {
        // Saves the typed folder after making it an absolute path and creating it if needed.
        // Invalid characters or missing access land in the catch, and nothing is saved.
        var rawPath = TrackingFolderPathTextBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            PlansStatusTextBlock.Text = "Ingresa una ruta valida para sincronizacion.";
            return;
        }

        try
        {
            var normalizedPath = Path.GetFullPath(rawPath);
            Directory.CreateDirectory(normalizedPath);
            TrackingSyncExportService.SetTrackingFolderPath(normalizedPath);
            // Reads the value back from the service, so the box shows what was actually stored.
            TrackingFolderPathTextBox.Text = TrackingSyncExportService.GetTrackingFolderPath();
            PlansStatusTextBlock.Text = "Ruta Calsavex_Tracking guardada: " + TrackingFolderPathTextBox.Text;
        }
        catch
        {
            PlansStatusTextBlock.Text = "No se pudo guardar la ruta de sincronizacion.";
        }
    }

    private void OnOpenTrackingFolderClick(object sender, RoutedEventArgs e)
    {
        // Uses the text in the box even if it was never saved, and falls back to the stored path
        // when the box is empty. The folder is created before explorer opens it.
        var path = TrackingFolderPathTextBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            path = TrackingSyncExportService.GetTrackingFolderPath();
        }

        try
        {
            var normalizedPath = Path.GetFullPath(path);
            Directory.CreateDirectory(normalizedPath);
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{normalizedPath}\"",
                UseShellExecute = true
            });
            PlansStatusTextBlock.Text = $"Carpeta Calsavex_Tracking abierta: {normalizedPath}";
        }
        catch
        {
            PlansStatusTextBlock.Text = "No se pudo abrir la carpeta de sincronizacion.";
        }
    }

    /// <summary>
    /// Counts every row whose file is missing as broken. IsLinkActive checks the disk on each read,
    /// so the count reflects the current state of the files. Every handler that changes rows calls
    /// this, and the text it writes replaces any message set before the call.
    /// </summary>
    private void UpdateStatus()
    {
        var activeCount = _items.Count(item => item.IsLinkActive);
        var brokenCount = _items.Count - activeCount;
        PlansStatusTextBlock.Text = $"Planos:{_items.Count} | Activos:{activeCount} | Rotos:{brokenCount}";
        PlansGrid.Items.Refresh();
    }

    /// <summary>
    /// Reads Rhino's panel background. When it is dark, fixed grays are used. Otherwise each brush
    /// takes a matching Rhino paint color. Both branches use the same blue and white for active
    /// buttons.
    /// </summary>
    private void ApplyRhinoTheme()
    {
        var panelBackground = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(
            Rhino.ApplicationSettings.PaintColor.PanelBackground);

        if (IsDarkColor(panelBackground))
        {
            var foreground = System.Drawing.Color.FromArgb(255, 224, 224, 224);
            var controlBackground = System.Drawing.Color.FromArgb(255, 58, 58, 58);
            var controlForeground = System.Drawing.Color.FromArgb(255, 232, 232, 232);
            var border = System.Drawing.Color.FromArgb(255, 58, 58, 58);
            var gridLine = System.Drawing.Color.FromArgb(255, 43, 43, 43);
            var headerBackground = System.Drawing.Color.FromArgb(255, 51, 51, 51);
            var headerForeground = System.Drawing.Color.FromArgb(255, 224, 224, 224);
            var selection = System.Drawing.Color.FromArgb(255, 74, 106, 138);
            var selectionText = System.Drawing.Color.FromArgb(255, 255, 255, 255);
            var buttonBg = System.Drawing.Color.FromArgb(255, 58, 58, 58);
            var buttonFg = System.Drawing.Color.FromArgb(255, 224, 224, 224);
            var buttonBorder = System.Drawing.Color.FromArgb(255, 58, 58, 58);

            SetBrushResource("PanelBackgroundBrush", panelBackground);
            SetBrushResource("PanelForegroundBrush", foreground);
            SetBrushResource("ControlBackgroundBrush", controlBackground);
            SetBrushResource("ControlForegroundBrush", controlForeground);
            SetBrushResource("ControlBorderBrush", border);
            SetBrushResource("GridLineBrush", gridLine);
            SetBrushResource("HeaderBackgroundBrush", headerBackground);
            SetBrushResource("HeaderForegroundBrush", headerForeground);
            SetBrushResource("SelectionBrush", selection);
            SetBrushResource("SelectionTextBrush", selectionText);
            SetBrushResource("ButtonBackgroundBrush", buttonBg);
            SetBrushResource("ButtonForegroundBrush", buttonFg);
            SetBrushResource("ButtonBorderBrush", buttonBorder);
            SetBrushResource("ButtonActiveBackgroundBrush", System.Drawing.Color.FromArgb(255, 0, 120, 215));
            SetBrushResource("ButtonActiveForegroundBrush", System.Drawing.Color.FromArgb(255, 255, 255, 255));
        }
        else
        {
            var foreground = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(
                Rhino.ApplicationSettings.PaintColor.TextEnabled);
            var controlBackground = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(
                Rhino.ApplicationSettings.PaintColor.WindowBackground);

            SetBrushResource("PanelBackgroundBrush", panelBackground);
            SetBrushResource("PanelForegroundBrush", foreground);
            SetBrushResource("ControlBackgroundBrush", controlBackground);
            SetBrushResource("ControlForegroundBrush", foreground);
            SetBrushResource("ControlBorderBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(
                Rhino.ApplicationSettings.PaintColor.NormalBorder));
            SetBrushResource("GridLineBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(
                Rhino.ApplicationSettings.PaintColor.WireframeColor));
            SetBrushResource("HeaderBackgroundBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(
                Rhino.ApplicationSettings.PaintColor.CommandPromptBackground));
            SetBrushResource("HeaderForegroundBrush", foreground);

            var selection = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(
                Rhino.ApplicationSettings.PaintColor.ActiveViewportTitle);
            SetBrushResource("SelectionBrush", selection);
            // The selection text is black or white, whichever contrasts with the selection color
            // Rhino supplies.
            SetBrushResource("SelectionTextBrush", GetContrastingColor(selection));

            var buttonBg = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(
                Rhino.ApplicationSettings.PaintColor.NormalStart);
            SetBrushResource("ButtonBackgroundBrush", buttonBg);
            SetBrushResource("ButtonForegroundBrush", System.Drawing.Color.Black);
            SetBrushResource("ButtonBorderBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(
                Rhino.ApplicationSettings.PaintColor.NormalBorder));
            SetBrushResource("ButtonActiveBackgroundBrush", System.Drawing.Color.FromArgb(255, 0, 120, 215));
            SetBrushResource("ButtonActiveForegroundBrush", System.Drawing.Color.FromArgb(255, 255, 255, 255));
        }
    }

    /// <summary>
    /// Weights the channels by how bright they look, giving a value from 0 to 1. Above 0.6 it
    /// returns black, otherwise white. White (255,255,255) gives 1.0 and so black; pure blue
    /// (0,0,255) gives about 0.07 and so white.
    /// </summary>
    private static System.Drawing.Color GetContrastingColor(System.Drawing.Color background)
    {
        var luma = (0.2126 * background.R + 0.7152 * background.G + 0.0722 * background.B) / 255.0;
        return luma > 0.6 ? System.Drawing.Color.Black : System.Drawing.Color.White;
    }

    /// <summary>
    /// Uses the same weighted brightness with a threshold of 0.45. The weights add up to 1, so a
    /// gray keeps its level: (128,128,128) gives about 0.50 and is not dark, while (100,100,100)
    /// gives about 0.39 and is dark.
    /// </summary>
    private static bool IsDarkColor(System.Drawing.Color color)
    {
        var luma = (0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B) / 255.0;
        return luma < 0.45;
    }

    /// <summary>
    /// Converts a drawing color to a WPF brush and stores it in the window resources under the key.
    /// The brush is frozen so it cannot be changed afterwards.
    /// </summary>
    private void SetBrushResource(string key, System.Drawing.Color color)
    {
        var mediaColor = WinMediaColor.FromArgb(color.A, color.R, color.G, color.B);
        var brush = new WinMedia.SolidColorBrush(mediaColor);
        brush.Freeze();
        Resources[key] = brush;
    }

    /// <summary>
    /// Shape of a plan link coming into and going out of the window. Version defaults to 1.
    /// </summary>
    public sealed class PlanLinkData
    {
        public string FilePath { get; set; } = string.Empty;

        public int Version { get; set; } = 1;

        public DateTime? AddedOn { get; set; }

        public string Comments { get; set; } = string.Empty;
    }

    /// <summary>
    /// One recorded open or print action, holding the file path and version at that moment.
    /// </summary>
    public sealed class PlanUsageEvent
    {
        public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;

        public string Action { get; set; } = string.Empty;

        public string FilePath { get; set; } = string.Empty;

        public int? VersionBefore { get; set; }

        public int? VersionAfter { get; set; }

        public string Details { get; set; } = string.Empty;
    }

    /// <summary>
    /// Mutable grid row. It raises no change notifications, so edits to it only appear after the
    /// grid is refreshed.
    /// </summary>
    public sealed class PlanLinkItem
    {
        public PlanLinkItem(string filePath, int version, DateTime? addedOn, string comments)
        {
            FilePath = filePath ?? string.Empty;
            // Versions below 1 are raised to 1 here. The setter below does not clamp, so PlanLinks
            // clamps again.
            Version = Math.Max(1, version);
            AddedOn = addedOn;
            Comments = comments ?? string.Empty;
        }

        public string FilePath { get; set; }

        public int Version { get; set; }

        public DateTime? AddedOn { get; set; }

        public string Comments { get; set; }

        /// <summary>
        /// Derived from FilePath; both the constructor and the add handler use it as the key that
        /// matches rows.
        /// </summary>
        public string FileName => Path.GetFileName(FilePath);

        /// <summary>
        /// Checks the disk on every read, so grid bindings and UpdateStatus see files that were
        /// moved or deleted since loading.
        /// </summary>
        public bool IsLinkActive => File.Exists(FilePath);
    }
}
