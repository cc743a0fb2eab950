/*
 * Restores the panel's grids, tables and buttons from a stored snapshot for undo and redo, moves
 * the shared APU control between tab hosts, handles the undo, redo and Escape keys, walks WPF
 * trees for click hit-testing, and rebuilds the Avance list from a selection dialog.
 * ApplyPanelStateSnapshot gives the panel new lists, dictionaries and table copies built by the
 * Clone helpers, so adding or removing entries later does not change the stored snapshot. Tab
 * changes attach the single ApuPanelControl to one host ContentControl at a time, with
 * _isRedirectingApuTopLevelTab blocking re-entry while it moves. OnAdvanceManageClick calls
 * CapturePanelUndoSnapshot before it touches _advanceItems, so its change can be undone with the
 * same shortcuts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using NorviLin.UI.Models;
using NorviLin.UI.Windows;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Rhino;
using Rhino.DocObjects;
using Geo = Rhino.Geometry;

namespace NorviLin.UI.Panels;

public partial class CalsavexPanel : UserControl
{
    /// <summary>
    /// Restores the Obj, INS, Arm, Costeo and Avance states in turn, then refreshes the export
    /// buttons and clears every selection so that no selection refers to rows that were replaced.
    /// </summary>
    private void ApplyPanelStateSnapshot(PanelStateSnapshot snapshot)
    {
        // The flag stays set for the whole restore and is cleared in the finally block even when a
        // step throws, so it never stays set afterwards.
        _isApplyingPanelHistory = true;
        try
        {
            _lastResults = snapshot.ObjResults.ToList();
            _objSummarySnapshot = snapshot.ObjSummarySnapshot?.ToList();
            // An empty result list is shown as no source at all rather than as an empty bound
            // list.
            ResultsGrid.ItemsSource = _lastResults.Count > 0 ? _lastResults : null;
            ResultsGrid.Items.Refresh();

            _insContainers = snapshot.InsContainers.ToList();
            // DataTable.Copy gives the panel its own structure and rows; a null table in the
            // snapshot stays null, and the grid then gets a null view.
            _insTable = snapshot.InsTable?.Copy();
            _insMatchMap = CloneMatchMap(snapshot.InsMatchMap);
            _insDisplayNameMap = CloneDisplayNameMap(snapshot.InsDisplayNameMap);
            // The remembered INS row and its ids belong to the table being replaced, so both are
            // reset before the new table is bound.
            _insLastSelectedRow = null;
            _insLastSelectedRowIds.Clear();
            InvalidateInsContainerCache();
            InsGrid.ItemsSource = _insTable?.DefaultView;
            // The find, isolate and select buttons are enabled only when the snapshot holds at
            // least one container; the Arm buttons below follow the same rule.
            InsFindButton.IsEnabled = _insContainers.Count > 0;
            InsIsolateButton.IsEnabled = _insContainers.Count > 0;
            InsSelectButton.IsEnabled = _insContainers.Count > 0;

            _armContainers = snapshot.ArmContainers.ToList();
            _armSummaryTable = snapshot.ArmSummaryTable?.Copy();
            _armTable = snapshot.ArmTable?.Copy();
            _armMatchMap = CloneMatchMap(snapshot.ArmMatchMap);
            // Only the dictionary is new here; its values are carried over as they are.
            _armCandidateMap = snapshot.ArmCandidateMap.ToDictionary(pair => pair.Key, pair => pair.Value);
            ArmSummaryGrid.ItemsSource = _armSummaryTable?.DefaultView;
            ArmGrid.ItemsSource = _armTable?.DefaultView;
            ArmFindButton.IsEnabled = _armContainers.Count > 0;
            ArmSelectButton.IsEnabled = _armContainers.Count > 0;
            ArmSelectPanelButton.IsEnabled = _armContainers.Count > 0;

            _costItems = CloneCostItems(snapshot.CostItems);
            // A null summary is kept as null instead of becoming an empty list, so whether a
            // summary existed is restored exactly.
            _costSummarySnapshot = snapshot.CostSummarySnapshot == null
                ? null
                : CloneCostItems(snapshot.CostSummarySnapshot);
            // Renumbering runs before the grid is bound so the restored rows show consecutive item
            // numbers.
            RenumberCostItems();
            CostGrid.ItemsSource = _costItems;
            CostGrid.Items.Refresh();
            CostCalculateButton.IsEnabled = _costItems.Count > 0;
            CostIsolateButton.IsEnabled = _costItems.Count > 0;

            // The existing Avance collection is emptied and refilled instead of replaced, so
            // AdvanceGrid keeps the same source instance and only needs a refresh.
            _advanceItems.Clear();
            foreach (var item in CloneAdvanceItems(snapshot.AdvanceItems))
            {
                _advanceItems.Add(item);
            }
            RenumberAdvanceItems();
            AdvanceGrid.Items.Refresh();
            UpdateObjExportButtons();
            UpdateInsExportButtons();
            UpdateArmExportButtons();
            UpdateCostExportButtons();
            UpdateAdvanceExportButtons();
            ClearAllSelections();
            // Runs last, once the cost items and selections are already in their restored state.
            SyncCosteoRowsToApu();
        }
        finally
        {
            _isApplyingPanelHistory = false;
        }
    }

    /// <summary>
    /// Copies both levels of the map and each id list, so editing a restored list leaves the
    /// snapshot's list unchanged. The inner dictionaries are rebuilt with a case-insensitive key
    /// comparer whatever the source used; if a case-sensitive source held both "Viga" and "VIGA",
    /// ToDictionary would throw on the duplicate key.
    /// </summary>
    private static Dictionary<Guid, Dictionary<string, List<Guid>>> CloneMatchMap(
        Dictionary<Guid, Dictionary<string, List<Guid>>> source)
    {
        return source.ToDictionary(
            outer => outer.Key,
            outer => outer.Value.ToDictionary(
                inner => inner.Key,
                inner => inner.Value.ToList(),
                StringComparer.OrdinalIgnoreCase),
            EqualityComparer<Guid>.Default);
    }

    /// <summary>
    /// Copies every name list and rebuilds the keys case-insensitively, with the same duplicate-key
    /// rule as CloneMatchMap.
    /// </summary>
    private static Dictionary<string, List<string>> CloneDisplayNameMap(
        Dictionary<string, List<string>> source)
    {
        return source.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.ToList(),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds each copy property by property, so a property added to CostItem must also be added
    /// here or the copy gets its default value. The two id and reference lists are copied, and a
    /// null list becomes an empty one, so a clone never carries null lists.
    /// </summary>
    private static List<CostItem> CloneCostItems(IEnumerable<CostItem> items)
    {
        return items.Select(item => new CostItem
        {
            ItemNumber = item.ItemNumber,
            Id = item.Id,
            Name = item.Name,
            A = item.A,
            B = item.B,
            H = item.H,
            Count = item.Count,
            GroupCount = item.GroupCount,
            GroupIndex = item.GroupIndex,
            VolumeM3 = item.VolumeM3,
            QuantiaKgM3 = item.QuantiaKgM3,
            QuantiaArmIds = item.QuantiaArmIds?.ToList() ?? new List<Guid>(),
            QuantiaArmRefs = item.QuantiaArmRefs?.ToList() ?? new List<ArmSelectionRef>(),
            IsSummaryRow = item.IsSummaryRow,
            TakeoffId = item.TakeoffId,
            FeKgUnit = item.FeKgUnit,
            MoldUnitM2 = item.MoldUnitM2,
            TotalVolumeM3 = item.TotalVolumeM3,
            TotalFeKg = item.TotalFeKg,
            TotalMoldM2 = item.TotalMoldM2,
            IsLinkedToTakeoff = item.IsLinkedToTakeoff
        }).ToList();
    }

    /// <summary>
    /// Copies each AdvanceItem field by field; like CloneCostItems, any new property must be listed
    /// here to survive an undo or redo.
    /// </summary>
    private static List<AdvanceItem> CloneAdvanceItems(IEnumerable<AdvanceItem> items)
    {
        return items.Select(item => new AdvanceItem
        {
            Id = item.Id,
            ItemNumber = item.ItemNumber,
            Name = item.Name,
            CurrentStatus = item.CurrentStatus,
            CurrentDate = item.CurrentDate,
            HasPlanLinks = item.HasPlanLinks,
            PlanCount = item.PlanCount,
            HasModel3dExport = item.HasModel3dExport,
            IsModel3dExporting = item.IsModel3dExporting
        }).ToList();
    }

    /// <summary>
    /// Sends the message to the status text of the selected main tab by substring match on its
    /// header, tested in order INS, Armadura, Costeo, Avance. A header holding both "INS" and
    /// "Avance" therefore goes to the INS status; no selected tab, a null header or any other
    /// header falls back to StatusTextBlock.
    /// </summary>
    private void SetPanelHistoryStatus(string message)
    {
        var header = SpanishHeader((MainTabControl?.SelectedItem as TabItem)?.Header) ?? string.Empty;
        if (header.IndexOf("INS", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            InsStatusTextBlock.Text = message;
            return;
        }

        if (header.IndexOf("Armadura", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            ArmStatusTextBlock.Text = message;
            return;
        }

        if (header.IndexOf("Costeo", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            CostStatusTextBlock.Text = message;
            return;
        }

        if (header.IndexOf("Avance", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            AdvanceStatusTextBlock.Text = message;
            return;
        }

        StatusTextBlock.Text = message;
    }

    /// <summary>
    /// A WPF element can be the content of only one ContentControl at a time, so the control is
    /// detached from its previous host before it is placed in the new one. The surface mode is
    /// applied on every call, even when the host is unchanged, and the sub-tab headers are shown
    /// only in Apu mode.
    /// </summary>
    private void AttachApuPanelToHost(ContentControl? host, ApuPanel.SurfaceMode mode = ApuPanel.SurfaceMode.Apu)
    {
        if (host == null)
        {
            return;
        }

        if (!ReferenceEquals(_apuCurrentHost, host))
        {
            if (_apuCurrentHost != null)
            {
                _apuCurrentHost.Content = null;
            }
            host.Content = ApuPanelControl;
            _apuCurrentHost = host;
        }

        ApuPanelControl.SelectSurfaceMode(mode);
        var showSubTabHeaders = mode == ApuPanel.SurfaceMode.Apu;
        ApuPanelControl.SetSubTabHeadersVisible(showSubTabHeaders);
    }

    /// <summary>
    /// Maps the selected main tab header to a surface mode and a host, then moves the shared APU
    /// control there.
    /// </summary>
    private void OnMainTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors such as DataGrids and sub TabControls,
        // so only changes raised by MainTabControl itself are handled.
        if (!ReferenceEquals(e.OriginalSource, MainTabControl))
        {
            return;
        }

        // Skips the event while a redirect is already in progress so that attaching the control
        // cannot start a second attachment.
        if (_isRedirectingApuTopLevelTab || MainTabControl == null || ApuTab == null)
        {
            return;
        }

        if (MainTabControl.SelectedItem is not TabItem selectedTab)
        {
            return;
        }

        var headerStr = SpanishHeader(selectedTab.Header) ?? string.Empty;

        // The Producción tab chooses its surface from its own sub-tab, so its current sub-tab
        // selection is applied instead.
        if (string.Equals(headerStr, "Producción", StringComparison.OrdinalIgnoreCase))
        {
            SyncProduccionSurfaceFromSelection();
            return;
        }

        // The two switches must stay in step: each header that yields a mode must also yield a
        // host, or the redirect is skipped. Matching is exact and case-sensitive, so "APU" and
        // "APUs" both reach ApuMainHost while "apu" reaches neither.
        ApuPanel.SurfaceMode? mode = headerStr switch
        {
            "APU" => ApuPanel.SurfaceMode.Apu,
            "APUs" => ApuPanel.SurfaceMode.Apu,
            "Presupuesto" => ApuPanel.SurfaceMode.Presupuesto,
            "PresupuestoN" => ApuPanel.SurfaceMode.PresupuestoN,
            "Resumen" => ApuPanel.SurfaceMode.Resumen,
            _ => null
        };

        ContentControl? targetHost = headerStr switch
        {
            "APU" => ApuMainHost,
            "APUs" => ApuMainHost,
            "Presupuesto" => ApuPresupuestoHost,
            "PresupuestoN" => ApuPresupuestoNHost,
            "Resumen" => ApuResumenHost,
            _ => null
        };

        if (!mode.HasValue || targetHost == null)
        {
            return;
        }

        _isRedirectingApuTopLevelTab = true;
        try
        {
            AttachApuPanelToHost(targetHost, mode.Value);
        }
        finally
        {
            _isRedirectingApuTopLevelTab = false;
        }
    }

    /// <summary>
    /// Reacts only to selections of the Producción sub-tab control itself, not to selections
    /// bubbling from controls inside it.
    /// </summary>
    private void OnProduccionSubTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, ProduccionSubTabControl))
        {
            return;
        }

        SyncProduccionSurfaceFromSelection();
    }

    /// <summary>
    /// Only the "Itemizado" sub-tab maps to a surface and host; any other header leaves the APU
    /// control where it is.
    /// </summary>
    private void SyncProduccionSurfaceFromSelection()
    {
        if (ProduccionSubTabControl?.SelectedItem is not TabItem selectedItem)
        {
            return;
        }

        var headerStr = SpanishHeader(selectedItem.Header) ?? string.Empty;
        ApuPanel.SurfaceMode? mode = headerStr switch
        {
            "Itemizado" => ApuPanel.SurfaceMode.Itemizado,
            _ => null
        };

        ContentControl? targetHost = headerStr switch
        {
            "Itemizado" => ApuPresupuestoPiezasHost,
            _ => null
        };

        if (!mode.HasValue || targetHost == null)
        {
            return;
        }

        // Uses the same guard as the main tab handler, so a main tab change raised during this
        // attachment is ignored.
        _isRedirectingApuTopLevelTab = true;
        try
        {
            AttachApuPanelToHost(targetHost, mode.Value);
        }
        finally
        {
            _isRedirectingApuTopLevelTab = false;
        }
    }

    /// <summary>
    /// Runs in the preview phase so the panel sees the keys before its child controls do.
    /// </summary>
    private void OnPanelPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            // Text and password boxes keep Ctrl shortcuts for their own editing, so the panel's
            // history is not touched while typing.
            if (e.OriginalSource is System.Windows.Controls.Primitives.TextBoxBase || e.OriginalSource is PasswordBox)
            {
                return;
            }

            // Ctrl+Y and Ctrl+Shift+Z both mean redo; plain Ctrl+Z means undo. The event is marked
            // handled only when a step was applied, so otherwise the key continues to other
            // handlers.
            var isRedoShortcut = e.Key == Key.Y || (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift);
            if (e.Key == Key.Z && !isRedoShortcut)
            {
                if (TryUndoPanelSnapshot())
                {
                    SetPanelHistoryStatus("Deshacer aplicado.");
                    e.Handled = true;
                }

                return;
            }

            if (isRedoShortcut)
            {
                if (TryRedoPanelSnapshot())
                {
                    SetPanelHistoryStatus("Rehacer aplicado.");
                    e.Handled = true;
                }

                return;
            }
        }

        // Escape clears every selection; this check is also reached with Ctrl held, and from
        // inside text boxes, because the text box test above applies only to Ctrl shortcuts.
        if (e.Key != Key.Escape)
        {
            return;
        }

        ClearAllSelections();
        e.Handled = true;
    }

    /// <summary>
    /// Resets row and cell selection in all five grids, the saved context-menu items and headers,
    /// the viewport highlights and the Rhino selection, then refreshes the Obj, cost and Avance
    /// states with no selection.
    /// </summary>
    private void ClearAllSelections()
    {
        ResultsGrid.SelectedItems.Clear();
        ResultsGrid.SelectedItem = null;
        UpdateHighlights(Array.Empty<ObjectInfoDto>());
        _objContextDto = null;
        _objContextHeader = null;

        InsGrid.SelectedItems.Clear();
        InsGrid.SelectedCells.Clear();
        InsGrid.SelectedItem = null;
        UpdateHighlightsByIds(Array.Empty<Guid>());

        ArmGrid.SelectedItems.Clear();
        ArmGrid.SelectedCells.Clear();
        ArmGrid.SelectedItem = null;
        UpdateHighlightsByIds(Array.Empty<Guid>());

        CostGrid.SelectedItems.Clear();
        CostGrid.SelectedCells.Clear();
        CostGrid.SelectedItem = null;
        _costContextItem = null;
        _costContextHeader = null;

        AdvanceGrid.SelectedItems.Clear();
        AdvanceGrid.SelectedCells.Clear();
        AdvanceGrid.SelectedItem = null;

        ClearRhinoSelection();
        UpdateObjState(null, null);
        UpdateCostState(null, null);
        UpdateAdvanceState(null, null);
    }

    /// <summary>
    /// Does nothing when Rhino has no active document; otherwise it unselects all objects and
    /// redraws so the viewports reflect the change at once.
    /// </summary>
    private static void ClearRhinoSelection()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        doc.Objects.UnselectAll();
        doc.Views.Redraw();
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element and returns true on the first DataGridCell
    /// or DataGridRow; a source that is not a DependencyObject returns false.
    /// </summary>
    private static bool IsClickOnDataGridCell(object? originalSource)
    {
        if (originalSource is not DependencyObject current)
        {
            return false;
        }

        while (current != null)
        {
            if (current is DataGridCell || current is DataGridRow)
            {
                return true;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return false;
    }

    /// <summary>
    /// Walks up through GetParentForHitTesting instead of the visual tree alone, so clicks on text
    /// elements inside a button's template still find the ButtonBase.
    /// </summary>
    private static bool IsClickOnButton(object? originalSource)
    {
        if (originalSource is not DependencyObject current)
        {
            return false;
        }

        while (current != null)
        {
            if (current is ButtonBase)
            {
                return true;
            }

            current = GetParentForHitTesting(current);
        }

        return false;
    }

    /// <summary>
    /// Tries the logical parent first, then the templated parent, and only then the visual parent;
    /// VisualTreeHelper.GetParent accepts only Visual and Visual3D objects, so anything else
    /// returns null and ends the walk.
    /// </summary>
    private static DependencyObject? GetParentForHitTesting(DependencyObject current)
    {
        if (current is FrameworkElement frameworkElement)
        {
            if (frameworkElement.Parent is DependencyObject parent)
            {
                return parent;
            }

            if (frameworkElement.TemplatedParent is DependencyObject templatedParent)
            {
                return templatedParent;
            }
        }

        if (current is FrameworkContentElement contentElement)
        {
            if (contentElement.Parent is DependencyObject parent)
            {
                return parent;
            }

            if (contentElement.TemplatedParent is DependencyObject templatedParent)
            {
                return templatedParent;
            }
        }

        if (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
        {
            return VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// Mesh.CreateFromBrep can return null when meshing fails, so callers get an empty array and
    /// never null.
    /// </summary>
    private static Geo.Mesh[] CreateContainerMeshes(Geo.Brep brep)
    {
        return Geo.Mesh.CreateFromBrep(brep, Geo.MeshingParameters.Default) ?? Array.Empty<Geo.Mesh>();
    }

    /// <summary>
    /// Returns the nearest visual ancestor of type T, including the source itself, or null when the
    /// root is reached without a match.
    /// </summary>
    private static T? FindParentControl<T>(DependencyObject source) where T : DependencyObject
    {
        DependencyObject? current = source;
        while (current != null)
        {
            if (current is T match)
            {
                return match;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// Shows the selection dialog and, on confirmation, replaces the Avance list with its result,
    /// refreshing each item's status and plan links from the Rhino document.
    /// </summary>
    private void OnAdvanceManageClick(object sender, RoutedEventArgs e)
    {
        if (!EnsureAdvanceProjectConfigured(showWarning: true))
        {
            return;
        }

        var window = new AdvanceSelectionWindow(_searchService, _advanceItems)
        {
            Owner = Window.GetWindow(this)
        };

        // ShowDialog returns null or false when the dialog is cancelled or closed; both leave the
        // list unchanged.
        var result = window.ShowDialog();
        if (result != true)
        {
            return;
        }

        // The snapshot is taken after confirmation and before the list is cleared, so undo
        // restores the list as it was before the dialog.
        CapturePanelUndoSnapshot();
        // Remembers the previous items by id to compare with the new list below; ToDictionary
        // throws if two items share an id.
        var beforeById = _advanceItems.ToDictionary(item => item.Id);
        _advanceItems.Clear();
        var doc = RhinoDoc.ActiveDoc;
        foreach (var item in window.SelectedItems)
        {
            if (doc != null)
            {
                var obj = doc.Objects.FindId(item.Id);
                if (obj != null)
                {
                    // When the Rhino object still exists, its status comes from the object's
                    // history, with the item's current status passed as the default.
                    item.CurrentStatus = GetStatusFromHistory(obj, item.CurrentStatus);
                }

                item.HasPlanLinks = HasAdvancePlanLinks(doc, item.Id);
                item.PlanCount = GetAdvancePlanCount(doc, item.Id);
            }

            _advanceItems.Add(item);
        }

        // Audit entries are written only for changes in membership: with ids {A, B} before and {B,
        // C} after, A gets a removal entry and C an addition entry, while B, kept in both, gets
        // none.
        if (doc != null)
        {
            var afterIds = new HashSet<Guid>(_advanceItems.Select(x => x.Id));
            foreach (var before in beforeById.Values)
            {
                if (!afterIds.Contains(before.Id))
                {
                    AppendAdvanceAuditEntry(
                        doc,
                        before.Id,
                        before.Name,
                        "Quitado de Avance",
                        before.CurrentStatus,
                        null,
                        notes: "Desde seleccion de piezas.");
                }
            }

            foreach (var item in _advanceItems)
            {
                if (!beforeById.ContainsKey(item.Id))
                {
                    AppendAdvanceAuditEntry(
                        doc,
                        item.Id,
                        item.Name,
                        "AÃ±adido a Avance",
                        null,
                        item.CurrentStatus,
                        notes: "Desde seleccion de piezas.");
                }
            }
        }
        // Renumbering runs before saving so the stored list carries the same item numbers the grid
        // shows.
        RenumberAdvanceItems();
        SaveAdvanceToDocument();
        UpdateAdvanceExportButtons();
        UpdateObjExportButtons();
        UpdateInsExportButtons();
        UpdateAdvanceState("Lista de Avance actualizada.");
    }
}
