/*
 * Runs the Advance tab of the panel, a progress list of Rhino model objects. From this list the
 * user adds, removes, sorts and re-status rows, edits each object's status history, exports 3D
 * piece models and reviews pending change requests. Add, remove, sort, status and history edits
 * capture a panel undo snapshot before changing `_advanceItems`. They then save the list to the
 * document and refresh the export buttons and status text. Each object's history is JSON held in
 * the object's user string, or else in a document string keyed by its id. Loading it falls back to
 * a lenient parser when strict deserialization fails. Request actions go through
 * `TrackingSyncExportService`, then reload the list from the document and refresh the news banner
 * and the APU panel.
 */
namespace NorviLin.UI.Panels
{
  using Microsoft.Win32;
  using NorviLin.UI.Models;
  using NorviLin.UI.Windows;
  using Rhino;
  using Rhino.Commands;
  using Rhino.DocObjects;
  using System;
  using System.Collections.Generic;
  using System.Data.Common;
  using System.Linq;
  using System.Text;
  using System.Text.Json;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using System.Windows.Media;

  public partial class CalsavexPanel : UserControl
  {
    /// <summary>
    /// Adds each selected, non-deleted object that is not already listed. Status and date come from
    /// the object's stored history, so a re-added object keeps its earlier progress.
    /// </summary>
    private void OnAdvanceAddSelectionClick(object? sender, RoutedEventArgs e)
    {
      if (!EnsureAdvanceProjectConfigured(showWarning: true))
        return;
      var doc = RhinoDoc.ActiveDoc;
      if (doc is null)
      {
        AdvanceStatusTextBlock.Text = "No hay documento activo en Rhino.";
        return;
      }

      var selected = doc.Objects.GetSelectedObjects(false, false)
        .Where(obj => obj is not null && !obj.IsDeleted)
        .ToList();

      if (selected.Count == 0)
      {
        AdvanceStatusTextBlock.Text = "No hay objetos seleccionados en el modelo.";
        return;
      }

      // The undo snapshot is taken even when every selected object later turns out to be a
      // duplicate and nothing is added.
      CapturePanelUndoSnapshot();

      // Seeded with the listed ids, so `Add` returning false skips both objects already in the
      // list and a repeated id within the selection.
      var existing = new HashSet<Guid>(_advanceItems.Select(item => item.Id));
      var added = 0;
      foreach (var obj in selected)
      {
        if (!existing.Add(obj.Id))
          continue;

        var status = GetStatusFromHistory(obj, AdvanceStatus.None);
        var history = LoadAdvanceHistory(obj);
        // The row date is the date of the last history entry, or null when the object has no
        // history.
        var date = history.Count > 0 ? history[^1].Date : (DateTime?)null;

        _advanceItems.Add(new AdvanceItem
        {
          Id = obj.Id,
          Name = obj.Name ?? string.Empty,
          CurrentStatus = status,
          CurrentDate = date,
          HasPlanLinks = HasAdvancePlanLinks(doc, obj.Id),
          PlanCount = GetAdvancePlanCount(doc, obj.Id),
          HasModel3dExport = Core.Services.TrackingSyncExportService.HasPieceModelExport(doc, obj.Id)
        });
        // The audit entry records no previous status because the object was not in the list
        // before.
        AppendAdvanceAuditEntry(doc, obj.Id, obj.Name ?? string.Empty, "Añadido a Avance", null, status, "Desde seleccion de modelo.");
        added++;
      }

      if (added == 0)
      {
        AdvanceStatusTextBlock.Text = "Los objetos seleccionados ya estan en Avance.";
        return;
      }

      // Renumbering runs before saving so the persisted order numbers match the list order.
      RenumberAdvanceItems();
      SaveAdvanceToDocument();
      UpdateAdvanceExportButtons();
      UpdateObjExportButtons();
      UpdateInsExportButtons();
      UpdateAdvanceState($"Añadidos {added} objeto(s) a Avance.");
    }

    /// <summary>
    /// The row to export is taken from the DataContext of the clicked element.
    /// </summary>
    private async void OnAdvanceExport3dPieceClick(object? sender, RoutedEventArgs e)
    {
      if (sender is not FrameworkElement element ||
          element.DataContext is not AdvanceItem item)
      {
        AdvanceStatusTextBlock.Text = "No se pudo identificar la pieza para exportar 3D.";
        return;
      }

      var doc = RhinoDoc.ActiveDoc;
      if (doc is null)
      {
        AdvanceStatusTextBlock.Text = "No hay documento activo en Rhino.";
        return;
      }

      // The busy flag is set, then an empty Background-priority dispatch is awaited. This lets WPF
      // render the flag and the status text before the synchronous export holds the UI thread.
      item.IsModel3dExporting = true;
      AdvanceStatusTextBlock.Text = $"Exportando 3D de {item.Name}...";
      await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
      try
      {
        var ok = Core.Services.TrackingSyncExportService.TryExportPieceModel(doc, item.Id, out var summary);
        // The row is marked exported only if the service reports success and the export is found
        // afterwards.
        item.HasModel3dExport = ok && Core.Services.TrackingSyncExportService.HasPieceModelExport(doc, item.Id);
        AdvanceStatusTextBlock.Text = summary;
      }
      finally
      {
        // Runs in `finally`, so the busy flag clears even if the export throws. The state refresh
        // reuses whatever status text is showing.
        item.IsModel3dExporting = false;
        UpdateAdvanceState(AdvanceStatusTextBlock.Text);
      }
    }

    /// <summary>
    /// All rows are flagged busy, then one service call exports every piece.
    /// </summary>
    private async void OnAdvanceExportAll3dClick(object? sender, RoutedEventArgs e)
    {
      var doc = RhinoDoc.ActiveDoc;
      if (doc is null)
      {
        AdvanceStatusTextBlock.Text = "No hay documento activo en Rhino.";
        return;
      }

      foreach (var it in _advanceItems)
      {
        it.IsModel3dExporting = true;
      }

      AdvanceStatusTextBlock.Text = $"Exportando 3D de {_advanceItems.Count} pieza(s)...";
      await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
      try
      {
        var ok = Core.Services.TrackingSyncExportService.TryExportAllPieceModels(doc, out var summary);
        foreach (var it in _advanceItems)
        {
          // Each row's flag is recomputed from the result. If the call returns false, every row is
          // marked not exported, including rows that had an export before.
          it.HasModel3dExport = ok && Core.Services.TrackingSyncExportService.HasPieceModelExport(doc, it.Id);
        }

        AdvanceStatusTextBlock.Text = summary;
      }
      finally
      {
        foreach (var it in _advanceItems)
        {
          it.IsModel3dExporting = false;
        }

        UpdateAdvanceState(AdvanceStatusTextBlock.Text);
      }
    }

    private void OnAdvanceRefreshRequestsClick(object? sender, RoutedEventArgs e)
    {
      if (!EnsureAdvanceProjectConfigured(showWarning: true))
        return;

      var doc = RhinoDoc.ActiveDoc;
      if (doc is null)
      {
        AdvanceStatusTextBlock.Text = "No hay documento activo en Rhino.";
        return;
      }

      // The service may change stored tracking data, so the list is reloaded from the document
      // afterwards. The viewport is redrawn only when changes were applied.
      var hadChanges = Core.Services.TrackingSyncExportService.TryApplyPendingChangeRequests(doc, out var summary);
      LoadAdvanceFromDocument();
      UpdateAdvanceExportButtons();
      UpdateAdvanceState(summary);
      RefreshAdvanceRequestsNews();
      ApuPanelControl?.LoadFromDocument(RhinoDoc.ActiveDoc);
      if (hadChanges)
      {
        doc.Views.Redraw();
      }
    }

    private void OnAdvanceRequestsNewsContainerClick(object sender, MouseButtonEventArgs e)
    {
      // Clicks that start on a button are ignored, so the button's own handler is not followed by
      // a second refresh.
      if (IsClickOnButton(e.OriginalSource))
        return;

      RefreshAdvanceRequestsNews();
      ApuPanelControl?.LoadFromDocument(RhinoDoc.ActiveDoc);
    }

    private void OnAdvanceViewRequestsNewsClick(object sender, RoutedEventArgs e)
    {
      if (!EnsureAdvanceProjectConfigured(showWarning: true))
        return;

      RefreshAdvanceRequestsNews();
      ApuPanelControl?.LoadFromDocument(RhinoDoc.ActiveDoc);

      // The inbox dialog shows the `_pendingAdvanceRequests` list that was just refreshed.
      var window = new AdvanceRequestsInboxWindow(_pendingAdvanceRequests)
      {
        Owner = Window.GetWindow(this)
      };
      // Closing the dialog without confirming leaves everything unchanged.
      if (window.ShowDialog() != true)
        return;

      var doc = RhinoDoc.ActiveDoc;
      if (doc is null)
      {
        AdvanceStatusTextBlock.Text = "No hay documento activo en Rhino.";
        return;
      }

      if (string.IsNullOrWhiteSpace(window.RequestedTargetStatus))
      {
        AdvanceStatusTextBlock.Text = "No se selecciono accion para solicitudes.";
        return;
      }

      var updated = 0;
      // The current OS user name is recorded as the reviewer, with "rhino" used if it is null.
      var reviewerName = Environment.UserName ?? "rhino";
      // Each chosen request is transitioned on its own and failures are only left out of the
      // count. For example, 3 chosen with 2 succeeding gives "2 solicitud(es) actualizadas a"
      // followed by the target status.
      foreach (var requestId in window.SelectedRequestIdsToApply)
      {
        if (Core.Services.TrackingSyncExportService.TryTransitionPendingChangeRequestById(
              doc,
              requestId,
              window.RequestedTargetStatus,
              reviewerName,
              window.RequestedActionNotes,
              out _))
        {
          updated++;
        }
      }

      AdvanceStatusTextBlock.Text = updated > 0
        ? $"{updated} solicitud(es) actualizadas a {window.RequestedTargetStatus}."
        : "No se pudieron actualizar las solicitudes seleccionadas.";

      // The list is reloaded only when at least one request changed. The news banner is refreshed
      // either way.
      if (updated > 0)
      {
        LoadAdvanceFromDocument();
        UpdateAdvanceExportButtons();
        UpdateAdvanceState(AdvanceStatusTextBlock.Text);
        doc.Views.Redraw();
      }

      RefreshAdvanceRequestsNews();
      ApuPanelControl?.LoadFromDocument(RhinoDoc.ActiveDoc);
    }

    private void RefreshAdvanceRequestsNews()
    {
      // Returns without doing anything when the banner text or view button is not available.
      if (AdvanceRequestsNewsTextBlock is null || AdvanceRequestsNewsViewButton is null)
        return;

      // Replaces the cached request list that the inbox dialog is given.
      _pendingAdvanceRequests = Core.Services.TrackingSyncExportService.GetPendingChangeRequests(RhinoDoc.ActiveDoc, out _);
      var total = _pendingAdvanceRequests.Count;
      if (total <= 0)
      {
        AdvanceRequestsNewsTextBlock.Text = "Noticias: sin solicitudes activas.";
        AdvanceRequestsNewsViewButton.IsEnabled = false;
        // Grey border when there are no active requests; a red border is used when there are some.
        AdvanceRequestsNewsBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(58, 58, 58));
        return;
      }

      // Buckets use exact, case-sensitive status strings, so a request with any other status
      // counts toward the total but toward no bucket. For example, 4 requests with 2 "open", 1
      // "acknowledged" and 1 other show Nuevas 2, Reconocidas 1, En revision 0.
      var nuevas = _pendingAdvanceRequests.Count(item => string.Equals(item.Status, "open", StringComparison.Ordinal));
      var reconocidas = _pendingAdvanceRequests.Count(item => string.Equals(item.Status, "acknowledged", StringComparison.Ordinal));
      var enRevision = _pendingAdvanceRequests.Count(item => string.Equals(item.Status, "in_review", StringComparison.Ordinal));
      // The first element of the service's list is shown as the latest request.
      var latest = _pendingAdvanceRequests[0];
      var latestName = string.IsNullOrWhiteSpace(latest.PieceName) ? "pieza" : latest.PieceName;
      AdvanceRequestsNewsTextBlock.Text = $"Noticias: {total} activa(s) · Nuevas: {nuevas} · Reconocidas: {reconocidas} · En revision: {enRevision}. Ultima en {latestName}.";
      AdvanceRequestsNewsViewButton.IsEnabled = true;
      AdvanceRequestsNewsBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(214, 82, 82));
    }

    private void OnAdvanceEditHistoryClick(object? sender, RoutedEventArgs e)
    {
      // The grid's current item is preferred over the first selected row.
      var item = AdvanceGrid.CurrentItem as AdvanceItem
                 ?? AdvanceGrid.SelectedItems.Cast<AdvanceItem>().FirstOrDefault();
      if (item is null)
      {
        AdvanceStatusTextBlock.Text = "Selecciona una fila de avance.";
        return;
      }

      OpenAdvanceHistory(item);
    }

    private void OnAdvanceRemoveClick(object? sender, RoutedEventArgs e)
    {
      if (!EnsureAdvanceProjectConfigured(showWarning: true))
        return;

      // Multi-selección real del DataGrid: quitar todos los marcados. Si no hay
      // nada marcado en el grid, caer al ítem del CurrentItem (la fila con el
      // puntito/selección azul) — así Quitar funciona igual que Insertar.
      var items = AdvanceGrid.SelectedItems.Cast<AdvanceItem>().ToList();
      if (items.Count == 0 && AdvanceGrid.CurrentItem is AdvanceItem current)
        items.Add(current);

      if (items.Count == 0)
      {
        AdvanceStatusTextBlock.Text = "Selecciona una fila de avance.";
        return;
      }

      // One snapshot covers the whole batch, so a single undo restores every removed row.
      CapturePanelUndoSnapshot();
      var doc = RhinoDoc.ActiveDoc;
      foreach (var item in items)
      {
        // With no active document the audit entry is skipped, but the row is still removed.
        if (doc is not null)
        {
          AppendAdvanceAuditEntry(doc, item.Id, item.Name, "Quitado de Avance", item.CurrentStatus, null, "Eliminado de la lista.");
        }
        _advanceItems.Remove(item);
      }
      RenumberAdvanceItems();
      SaveAdvanceToDocument();
      UpdateAdvanceExportButtons();
      UpdateObjExportButtons();
      UpdateInsExportButtons();
      UpdateAdvanceState("Elemento(s) quitado(s) de Avance.");
    }

    private void OnAdvanceInfoIconMouseDown(object? sender, MouseButtonEventArgs e)
    {
      // Reacts only to double-clicks. Marking the event handled keeps it from reaching further
      // handlers.
      if (e.ClickCount < 2)
        return;

      if (sender is not FrameworkElement fe)
        return;

      if (fe.DataContext is not AdvanceItem item)
        return;

      OpenAdvanceHistory(item);
      e.Handled = true;
    }

    private void OpenAdvanceHistory(AdvanceItem item)
    {
      if (!EnsureAdvanceProjectConfigured(showWarning: true))
        return;

      var doc = RhinoDoc.ActiveDoc;
      if (doc is null)
      {
        AdvanceStatusTextBlock.Text = "No hay documento activo en Rhino.";
        return;
      }

      var obj = doc.Objects.FindId(item.Id);
      if (obj is null)
      {
        AdvanceStatusTextBlock.Text = "No se encontro el objeto en el modelo.";
        return;
      }

      // Before the dialog opens, the stored history is reconciled with the row. Empty history is
      // seeded with the row's status and date. A last entry that differs from the row in status or
      // moment gets the row's state appended. Otherwise the row's date is aligned to the stored
      // one.
      var history = LoadAdvanceHistory(obj);
      if (history.Count == 0)
      {
        history.Add(new AdvanceHistoryEntry
        {
          Status = item.CurrentStatus,
          Date = item.CurrentDate ?? DateTime.Now,
          Notes = string.Empty
        });
      }
      else
      {
        var last = history[^1];
        // A row without a date takes the last entry's date, so in that case only the status can
        // differ.
        var currentDate = item.CurrentDate ?? last.Date;
        if (last.Status != item.CurrentStatus || !IsSameMoment(last.Date, currentDate))
        {
          history.Add(new AdvanceHistoryEntry
          {
            Status = item.CurrentStatus,
            Date = currentDate,
            Notes = string.Empty
          });
        }
        else
        {
          item.CurrentDate = last.Date;
        }
      }

      var window = new AdvanceHistoryWindow(history, item.Name)
      {
        Owner = Window.GetWindow(this)
      };
      if (window.ShowDialog() != true)
        return;

      var updatedHistory = window.HistoryItems.ToList();
      // A dialog result with fewer entries than were shown is discarded and the shown history is
      // kept. For example, 3 entries shown and 2 returned keeps the original 3.
      var resolvedHistory = updatedHistory.Count < history.Count
        ? history
        : updatedHistory;

      // With equal counts and all but the last entry unchanged, a changed final status is appended
      // rather than replacing the entry. For example, [A, B] edited to [A, C] is saved as [A, B,
      // C], while a change only to date or notes replaces the entry. In every other case the
      // dialog result from above stands.
      if (updatedHistory.Count == history.Count && history.Count > 0)
      {
        var prefixMatches = true;
        for (var i = 0; i < history.Count - 1; i++)
        {
          if (!HistoryEntryEquals(history[i], updatedHistory[i]))
          {
            prefixMatches = false;
            break;
          }
        }

        if (prefixMatches)
        {
          var originalLast = history[^1];
          var updatedLast = updatedHistory[^1];
          var statusChanged = originalLast.Status != updatedLast.Status;

          if (statusChanged)
          {
            // Preserve full trace when UI replaced/edited the last entry:
            // keep original last entry and append edited one.
            resolvedHistory = new List<AdvanceHistoryEntry>(history);
            resolvedHistory.Add(new AdvanceHistoryEntry
            {
              Status = updatedLast.Status,
              Date = updatedLast.Date,
              Notes = updatedLast.Notes ?? string.Empty
            });
          }
          else
          {
            resolvedHistory = updatedHistory;
          }
        }
      }

      // The snapshot is taken only after the dialog is confirmed. The audit compares the
      // reconciled history shown in the dialog with the one being saved.
      CapturePanelUndoSnapshot();
      AuditAdvanceHistoryChanges(doc, item.Id, item.Name, history, resolvedHistory);
      SaveAdvanceHistory(doc, obj, resolvedHistory);

      // The row's status and date follow the last saved entry.
      item.CurrentStatus = resolvedHistory.Count > 0 ? resolvedHistory[^1].Status : AdvanceStatus.None;
      item.CurrentDate = resolvedHistory.Count > 0 ? resolvedHistory[^1].Date : null;

      SaveAdvanceToDocument();
      UpdateAdvanceExportButtons();
      UpdateObjExportButtons();
      UpdateInsExportButtons();
      UpdateAdvanceState("Historial actualizado.", new[] { item.Id });
      doc.Views.Redraw();
    }

    private void OnAdvanceGridPreviewMouseRightButtonDown(object? sender, MouseButtonEventArgs e)
    {
      // Right-clicking makes the cell under the pointer current and selects its row. Context-menu
      // handlers read `CurrentItem`, so they then act on that row.
      var cell = FindParent<DataGridCell>(e.OriginalSource as DependencyObject);
      if (cell is null)
        return;

      AdvanceGrid.CurrentCell = new DataGridCellInfo(cell);
      AdvanceGrid.SelectedItem = cell.DataContext;
    }

    private void OnAdvanceStatusMenuItemClick(object? sender, RoutedEventArgs e)
    {
      if (!EnsureAdvanceProjectConfigured(showWarning: true))
        return;

      if (sender is not MenuItem menuItem)
        return;

      // The target status comes from the menu item's `Tag` string.
      var status = ParseAdvanceStatus(menuItem.Tag as string);
      var item = AdvanceGrid.CurrentItem as AdvanceItem
                 ?? AdvanceGrid.SelectedItems.Cast<AdvanceItem>().FirstOrDefault();
      if (item is null)
        return;

      // No-op if the item already has the requested status: no snapshot, no
      // redundant history entry, no repeated "Avance actualizado" side effects.
      if (item.CurrentStatus == status)
        return;

      CapturePanelUndoSnapshot();
      var previousStatus = item.CurrentStatus;
      item.CurrentStatus = status;
      // The date is first set to now. When a document exists it is replaced by the date returned
      // from the history append, so the row and the stored history agree. Without a document no
      // history or audit entry is written, but the list is still saved.
      item.CurrentDate = DateTime.Now;
      var doc = RhinoDoc.ActiveDoc;
      if (doc is not null)
      {
        item.CurrentDate = AppendAdvanceHistoryEntry(doc, item.Id, status);
        AppendAdvanceAuditEntry(doc, item.Id, item.Name, "Cambio de estado", previousStatus, status, "Cambio desde menu contextual.");
        doc.Views.Redraw();
      }
      SaveAdvanceToDocument();
      UpdateAdvanceState("Estado actualizado.", new[] { item.Id });
    }

    private void OnAdvanceSortByDateClick(object? sender, RoutedEventArgs e)
    {
      if (!EnsureAdvanceProjectConfigured(showWarning: true))
        return;

      if (_advanceItems.Count == 0)
      {
        AdvanceStatusTextBlock.Text = "No hay filas para ordenar.";
        return;
      }

      CapturePanelUndoSnapshot();
      // Newest first; rows without a date sort last because they use `DateTime.MinValue`. Ties are
      // ordered by name, ignoring case.
      var ordered = _advanceItems
        .OrderByDescending(item => item.CurrentDate ?? DateTime.MinValue)
        .ThenBy(item => item.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
        .ToList();
      // The collection is refilled in place rather than replaced, so the same instance stays in
      // use.
      _advanceItems.Clear();
      foreach (var item in ordered)
        _advanceItems.Add(item);
      RenumberAdvanceItems();
      SaveAdvanceToDocument();
      UpdateAdvanceState("Avance ordenado por fecha.");
    }

    private static List<AdvanceHistoryEntry> LoadAdvanceHistory(Rhino.DocObjects.RhinoObject obj)
    {
      // The object's user string is read first. The document string keyed by object id is used
      // only when that is blank. When both are blank the result is an empty list.
      var raw = obj.Attributes.GetUserString(AdvanceHistoryKey);
      if (string.IsNullOrWhiteSpace(raw) && obj.Document is not null)
      {
        raw = obj.Document.Strings.GetValue(GetAdvanceHistoryDocKey(obj.Id));
      }
      if (string.IsNullOrWhiteSpace(raw))
        return new List<AdvanceHistoryEntry>();

      try
      {
        // Strict deserialization with the shared options. A null result or any exception falls
        // through to the lenient parser.
        var persisted = JsonSerializer.Deserialize<List<AdvanceHistoryPersistItem>>(raw, AdvanceHistoryJsonOptions);
        if (persisted is not null)
        {
          return persisted
            .Select(item => new AdvanceHistoryEntry
            {
              Status = item.Status,
              Date = item.Date,
              Notes = item.Notes ?? string.Empty
            })
            .ToList();
        }
      }
      catch
      {
        // Fallback for old/broken data that may use labels or enum names.
      }

      return ParseHistoryJsonFallback(raw);
    }

    /// <summary>
    /// A root that is not an array yields an empty list, and elements that are not objects are
    /// skipped. Any exception drops every entry, including those already parsed.
    /// </summary>
    private static List<AdvanceHistoryEntry> ParseHistoryJsonFallback(string json)
    {
      try
      {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
          return new List<AdvanceHistoryEntry>();

        var history = new List<AdvanceHistoryEntry>();
        foreach (var element in doc.RootElement.EnumerateArray())
        {
          if (element.ValueKind != JsonValueKind.Object)
            continue;

          var status = AdvanceStatus.None;
          if (element.TryGetProperty("Status", out var statusElement))
          {
            if (statusElement.ValueKind == JsonValueKind.String)
            {
              var raw = statusElement.GetString();
              // A string status is tried first as a display label and then through
              // `ParseAdvanceStatus`.
              status = ParseStatusLabel(raw);
              if (status == AdvanceStatus.None)
              {
                status = ParseAdvanceStatus(raw);
              }
            }
            else if (statusElement.ValueKind == JsonValueKind.Number &&
                     statusElement.TryGetInt32(out var numeric) &&
                     Enum.IsDefined(typeof(AdvanceStatus), numeric))
            {
              status = (AdvanceStatus)numeric;
            }
          }

          // A missing or unparseable Date becomes the current time, so such an entry gets a new
          // date on each load. Parsing uses the current culture.
          var date = DateTime.Now;
          if (element.TryGetProperty("Date", out var dateElement) &&
              dateElement.ValueKind == JsonValueKind.String &&
              DateTime.TryParse(dateElement.GetString(), out var parsedDate))
          {
            date = parsedDate;
          }

          var notes = string.Empty;
          if (element.TryGetProperty("Notes", out var notesElement) &&
              notesElement.ValueKind == JsonValueKind.String)
          {
            notes = notesElement.GetString() ?? string.Empty;
          }

          history.Add(new AdvanceHistoryEntry
          {
            Status = status,
            Date = date,
            Notes = notes
          });
        }

        return history;
      }
      catch
      {
        return new List<AdvanceHistoryEntry>();
      }
    }
  }
}
