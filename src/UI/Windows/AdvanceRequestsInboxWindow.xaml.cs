/*
 * Shows pending change requests in a modal WPF dialog, lets the user mark selected requests with a
 * new status, and opens their attachments as Google Drive file pages. The constructor wraps each
 * request in a RequestRow for the grid and styles the window from the current Rhino panel colors.
 * Selecting a row fills the detail text and enables the attachments button. Clicking the
 * attachments cell or that button reads the attachment list from the request's file on disk. A
 * status button records the chosen ids, target status and notes, then closes with DialogResult
 * true so the caller can read them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NorviLin.Core.Services;
using Rhino.ApplicationSettings;

namespace NorviLin.UI.Windows
{
    public partial class AdvanceRequestsInboxWindow : Window
    {
        /// <summary>
        /// Compared with the cell column's DisplayIndex, so it refers to the column's on-screen
        /// position rather than its declaration order.
        /// </summary>
        private const int AttachmentsColumnIndex = 6;
        /// <summary>
        /// Built once in the constructor and used as the grid's ItemsSource.
        /// </summary>
        private readonly IReadOnlyList<RequestRow> _rows;

        // Action result, available after the dialog returns true.
        public string RequestedTargetStatus { get; private set; } = string.Empty;
        public string RequestedActionNotes { get; private set; } = string.Empty;
        /// <summary>
        /// Starts as an empty list, so the caller never reads null here even after a cancelled
        /// dialog.
        /// </summary>
        public IReadOnlyList<string> SelectedRequestIdsToApply { get; private set; } = new List<string>();

        /// <summary>
        /// A null request list is treated as empty, which gives an empty grid and the "no active
        /// requests" summary.
        /// </summary>
        internal AdvanceRequestsInboxWindow(IReadOnlyList<TrackingSyncExportService.PendingChangeRequestInfo> requests)
        {
            InitializeComponent();
            ApplyRhinoTheme();

            _rows = (requests ?? new List<TrackingSyncExportService.PendingChangeRequestInfo>())
                .Select(item => new RequestRow { Raw = item })
                .ToList();
            RequestsGrid.ItemsSource = _rows;
            SummaryTextBlock.Text = _rows.Count == 0
                ? "Sin solicitudes activas."
                : $"{_rows.Count} solicitud(es) activas.";
        }

        /// <summary>
        /// DragMove is only valid while the left button is held, hence the ButtonState check.
        /// </summary>
        private void OnWindowHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void OnRequestsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RequestRow? selected = RequestsGrid.SelectedItem as RequestRow;
            // With nothing selected, the prompt text is shown and the attachments button is
            // disabled.
            if (selected == null)
            {
                CommentTextBlock.Text = "Selecciona una solicitud para ver el detalle.";
                if (OpenAttachmentsButton != null)
                    OpenAttachmentsButton.IsEnabled = false;
                return;
            }
            string titleLine = string.IsNullOrWhiteSpace(selected.Raw.Title)
                ? string.Empty
                : "Asunto: " + selected.Raw.Title + "\n";
            string comment = string.IsNullOrWhiteSpace(selected.Raw.Comment)
                ? "Sin detalle."
                : selected.Raw.Comment;
            // For example, a title "X" and a blank comment give "Asunto: X", a newline, "Sin
            // detalle.", a blank line, then the status, priority and attachment-count line.
            CommentTextBlock.Text =
                $"{titleLine}{comment}\n\nEstado: {selected.StatusLabel} · Prioridad: {selected.Priority} · Adjuntos: {selected.AttachmentsCount}";
            if (OpenAttachmentsButton != null)
                OpenAttachmentsButton.IsEnabled = selected.AttachmentsCount > 0;
        }

        private void OnRequestsGridPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The click source is usually an element inside the cell, so the visual tree is walked
            // upward to find the enclosing cell.
            DataGridCell? cell = FindParent<DataGridCell>(e.OriginalSource as DependencyObject);
            if (cell == null)
                return;

            if (cell.Column?.DisplayIndex != AttachmentsColumnIndex)
                return;

            RequestRow? row = cell.DataContext as RequestRow;
            if (row == null || row.AttachmentsCount <= 0)
                return;

            // The row is selected first so the detail pane matches the attachments being opened,
            // and Handled stops the grid from processing the click further.
            RequestsGrid.SelectedItem = row;
            OpenAttachmentsForRequest(row);
            e.Handled = true;
        }

        private void OnOpenAttachmentsClick(object sender, RoutedEventArgs e)
        {
            RequestRow? selected = RequestsGrid.SelectedItem as RequestRow;
            if (selected == null)
            {
                MessageBox.Show(this, "Selecciona una solicitud.", "Adjuntos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            OpenAttachmentsForRequest(selected);
        }

        private void OnAcknowledgeClick(object sender, RoutedEventArgs e) => CommitAction("acknowledged");
        private void OnInReviewClick(object sender, RoutedEventArgs e) => CommitAction("in_review");
        private void OnResolveClick(object sender, RoutedEventArgs e) => CommitAction("resolved");
        private void OnRejectClick(object sender, RoutedEventArgs e) => CommitAction("rejected");

        private void CommitAction(string targetStatus)
        {
            // Collects every selected row, drops blank ids and duplicates. For example, three
            // selected rows where one has a blank id yield two ids.
            List<string> ids = RequestsGrid.SelectedItems
                .OfType<RequestRow>()
                .Select(item => item.RequestId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct()
                .ToList();

            if (ids.Count == 0)
            {
                MessageBox.Show(this, "Selecciona al menos una solicitud.", "Solicitudes",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // These results are set before DialogResult, because setting DialogResult true ends
            // the modal dialog and the caller reads them after ShowDialog returns.
            SelectedRequestIdsToApply = ids;
            RequestedTargetStatus = targetStatus;
            string notes = (ActionNotesTextBox?.Text ?? string.Empty).Trim();
            // A note equal to the text "Nota opcional", in any letter case, is stored as an empty
            // note.
            RequestedActionNotes = string.Equals(notes, "Nota opcional", StringComparison.OrdinalIgnoreCase) ? string.Empty : notes;
            DialogResult = true;
            Close();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OpenAttachmentsForRequest(RequestRow row)
        {
            // The list is read from the request's JSON file each time the attachments are opened,
            // not cached on the row.
            IReadOnlyList<AttachmentRef> attachments = ReadAttachments(row.Raw.RequestFilePath);
            if (attachments.Count == 0)
            {
                MessageBox.Show(this, "Esta solicitud no tiene adjuntos disponibles.", "Adjuntos",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A single attachment opens directly. Two or more produce a context menu on the grid
            // with one item per attachment, and each item opens only its own entry.
            if (attachments.Count == 1)
            {
                OpenAttachment(attachments[0]);
                return;
            }
            var menu = new ContextMenu();
            foreach (var attachment in attachments)
            {
                var item = new MenuItem { Header = attachment.FileName };
                item.Click += (_, _) => OpenAttachment(attachment);
                menu.Items.Add(item);
            }
            menu.PlacementTarget = RequestsGrid;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Expects a root object with an "attachments" array of objects that have string "fileId"
        /// and "fileName". A missing path, missing file, missing or non-array property, or any read
        /// or parse exception gives an empty list.
        /// </summary>
        private static IReadOnlyList<AttachmentRef> ReadAttachments(string requestFilePath)
        {
            if (string.IsNullOrWhiteSpace(requestFilePath) || !File.Exists(requestFilePath))
                return Array.Empty<AttachmentRef>();

            try
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(requestFilePath));
                // If the root is not a JSON object, TryGetProperty throws, and the catch below
                // turns that into an empty list.
                if (!doc.RootElement.TryGetProperty("attachments", out JsonElement attachments) ||
                    attachments.ValueKind != JsonValueKind.Array)
                    return Array.Empty<AttachmentRef>();

                var result = new List<AttachmentRef>();
                foreach (JsonElement item in attachments.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                        continue;
                    string fileId = item.TryGetProperty("fileId", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.String
                        ? (idEl.GetString() ?? string.Empty).Trim()
                        : string.Empty;
                    string fileName = item.TryGetProperty("fileName", out JsonElement nameEl) && nameEl.ValueKind == JsonValueKind.String
                        ? (nameEl.GetString() ?? string.Empty).Trim()
                        : string.Empty;
                    // Entries without a file id are skipped. A blank name falls back to the id, so
                    // {"fileId":" a1 ","fileName":""} becomes FileId "a1" with FileName "a1".
                    if (string.IsNullOrWhiteSpace(fileId))
                        continue;
                    result.Add(new AttachmentRef
                    {
                        FileId = fileId,
                        FileName = string.IsNullOrWhiteSpace(fileName) ? fileId : fileName
                    });
                }
                return result;
            }
            catch
            {
                return Array.Empty<AttachmentRef>();
            }
        }

        private void OpenAttachment(AttachmentRef attachment)
        {
            if (string.IsNullOrWhiteSpace(attachment.FileId))
            {
                MessageBox.Show(this, "Adjunto sin identificador de Drive.", "Adjuntos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Builds the Drive file view address from the id and hands it to the shell.
            string url = "https://drive.google.com/file/d/" + attachment.FileId + "/view";
            try
            {
                // UseShellExecute true lets the operating system open the address in the default
                // browser. Any failure is reported in a message box instead of being thrown.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "No se pudo abrir el adjunto: " + ex.Message, "Adjuntos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks the source itself first, then each visual parent in turn. Returns null when no
        /// ancestor of type T exists or the source is null.
        /// </summary>
        private static T? FindParent<T>(DependencyObject? source) where T : DependencyObject
        {
            DependencyObject? current = source;
            while (current != null)
            {
                if (current is T typed)
                    return typed;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// Replaces brushes in the window's resources under fixed keys. A dark Rhino panel gets a
        /// fixed dark palette, and a light one takes most colors from Rhino's paint settings with
        /// black button text. Both branches use the same blue and white for the active button.
        /// </summary>
        private void ApplyRhinoTheme()
        {
            System.Drawing.Color panelColor = AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);
            if (IsDarkColor(panelColor))
            {
                SetBrushResource("PanelBackgroundBrush", panelColor);
                SetBrushResource("PanelForegroundBrush", System.Drawing.Color.FromArgb(255, 224, 224, 224));
                SetBrushResource("ControlBackgroundBrush", System.Drawing.Color.FromArgb(255, 58, 58, 58));
                SetBrushResource("ControlBorderBrush", System.Drawing.Color.FromArgb(255, 58, 58, 58));
                SetBrushResource("HeaderBackgroundBrush", System.Drawing.Color.FromArgb(255, 51, 51, 51));
                SetBrushResource("ButtonBackgroundBrush", System.Drawing.Color.FromArgb(255, 58, 58, 58));
                SetBrushResource("ButtonForegroundBrush", System.Drawing.Color.FromArgb(255, 224, 224, 224));
                SetBrushResource("ButtonActiveBackgroundBrush", System.Drawing.Color.FromArgb(255, 0, 120, 215));
                SetBrushResource("ButtonActiveForegroundBrush", System.Drawing.Color.FromArgb(255, 255, 255, 255));
                return;
            }

            SetBrushResource("PanelBackgroundBrush", panelColor);
            SetBrushResource("PanelForegroundBrush", AppearanceSettings.GetPaintColor(PaintColor.PanelText));
            SetBrushResource("ControlBackgroundBrush", AppearanceSettings.GetPaintColor(PaintColor.StandardControlBackground));
            SetBrushResource("ControlBorderBrush", AppearanceSettings.GetPaintColor(PaintColor.ButtonShadow));
            SetBrushResource("HeaderBackgroundBrush", AppearanceSettings.GetPaintColor(PaintColor.ContentHeaderBackground));
            SetBrushResource("ButtonBackgroundBrush", AppearanceSettings.GetPaintColor(PaintColor.ButtonFace));
            SetBrushResource("ButtonForegroundBrush", System.Drawing.Color.Black);
            SetBrushResource("ButtonActiveBackgroundBrush", System.Drawing.Color.FromArgb(255, 0, 120, 215));
            SetBrushResource("ButtonActiveForegroundBrush", System.Drawing.Color.FromArgb(255, 255, 255, 255));
        }

        private static bool IsDarkColor(System.Drawing.Color color)
        {
            // Weights red, green and blue by 0.2126, 0.7152 and 0.0722, which sum to 1, so a gray
            // (v,v,v) scores v/255. (40,40,40) scores about 0.157 and counts as dark, while
            // (200,200,200) scores about 0.784 and counts as light.
            double luminance = ((0.2126 * color.R) + (0.7152 * color.G) + (0.0722 * color.B)) / 255d;
            return luminance < 0.45;
        }

        private void SetBrushResource(string key, System.Drawing.Color color)
        {
            // Copies the alpha and RGB channels from the System.Drawing color into a WPF color.
            // Freezing makes the brush read-only, so it cannot be changed after it is stored.
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
            brush.Freeze();
            Resources[key] = brush;
        }

        /// <summary>
        /// Exposes the request info as flat properties for grid binding and adds a display label
        /// for the status.
        /// </summary>
        private sealed class RequestRow
        {
            public TrackingSyncExportService.PendingChangeRequestInfo Raw { get; set; } = new TrackingSyncExportService.PendingChangeRequestInfo();
            public string RequestId => Raw.RequestId;
            public string PieceName => Raw.PieceName;
            public string RequestedBy => Raw.RequestedBy;
            public string Priority => Raw.Priority;
            public int AttachmentsCount => Raw.AttachmentsCount;
            public DateTime RequestedAtLocal => Raw.RequestedAtLocal;
            /// <summary>
            /// Known status codes map to Spanish labels, and any other value, including null, shows
            /// as "Nueva".
            /// </summary>
            public string StatusLabel => Raw.Status switch
            {
                "acknowledged" => "Reconocida",
                "in_review" => "En revision",
                "resolved" => "Resuelta",
                "rejected" => "Rechazada",
                _ => "Nueva"
            };
        }

        /// <summary>
        /// Holds one attachment read from the request file. The file id is required, and the name
        /// shown in the menu falls back to the id.
        /// </summary>
        private sealed class AttachmentRef
        {
            public string FileId { get; set; } = string.Empty;
            public string FileName { get; set; } = string.Empty;
        }
    }
}
