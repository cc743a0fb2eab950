/*
 * Partial class of a panel that turns its two arm tables into a plain state object and rebuilds
 * them from one, styles the panel from Rhino's appearance colours, and handles settings and
 * cloud-session buttons. SerializeArmState reads the summary and detail tables by column name, and
 * RestoreArmState rebuilds tables with the same column names and types, so the two must be changed
 * together. ApplyRhinoTheme picks a dark or light palette from the panel background brightness and
 * stores each colour as a frozen brush under a fixed resource key. ApplyBadgeState later looks up
 * those same keys. The click handlers write their outcome to both status text blocks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Rhino.ApplicationSettings;
using NorviLin.Core.Services;
using NorviLin.Core.Services.Cloud;
using NorviLin.Core.Services.Ui;
using NorviLin.UI.Windows;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexPanel : UserControl
    {
        /// <summary>
        /// Returns null when neither table has rows, so an empty panel stores nothing. Otherwise it
        /// copies each summary row into a name-to-value map and each detail row into a typed
        /// record, keeping cell types as far as the columns allow.
        /// </summary>
        private ArmPersistState? SerializeArmState()
        {
            // A table that is null and a table with zero rows count the same here. RestoreArmState
            // mirrors this by leaving a rebuilt table null when it has no rows.
            if ((_armTable == null || _armTable.Rows.Count == 0)
                && (_armSummaryTable == null || _armSummaryTable.Rows.Count == 0))
            {
                return null;
            }

            // Summary rows are read column by column and not by a fixed list, so any extra numeric
            // columns in the live table are kept as keys as well.
            var summaryRows = new List<ArmSummaryPersistRow>();
            if (_armSummaryTable != null)
            {
                foreach (DataRow row in _armSummaryTable.Rows)
                {
                    var summary = new ArmSummaryPersistRow
                    {
                        Fila = row["Fila"]?.ToString() ?? string.Empty
                    };

                    // Each column except the row label becomes a key in Values. That key is later
                    // matched against the invariant-culture text of each entry in
                    // ArmDiameterOrder.
                    foreach (DataColumn column in _armSummaryTable.Columns)
                    {
                        // The label column is skipped whatever its letter case, because it is
                        // already stored in Fila.
                        if (string.Equals(column.ColumnName, "Fila", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        var raw = row[column];
                        // A double cell is stored as it is and an empty (DBNull) cell as null. Any
                        // other value is parsed from its text with the current culture, and text
                        // that fails to parse also becomes null. For example, a string cell "12.5"
                        // becomes 12.5 where the culture uses a dot as decimal separator.
                        summary.Values[column.ColumnName] =
                            raw is double value
                                ? value
                                : (raw is DBNull
                                    ? null
                                    : (double.TryParse(row[column]?.ToString(), out var parsed) ? parsed : null));
                    }

                    summaryRows.Add(summary);
                }
            }

            // Detail rows are mapped field by field. Cells of an unexpected type fall back to 0,
            // 0.0 or an empty string, and the diameter falls back to null, so a row never fails to
            // serialise.
            var detailRows = new List<ArmDetailPersistRow>();
            if (_armTable != null)
            {
                foreach (DataRow row in _armTable.Rows)
                {
                    // Segments A to G are collected into a list instead of seven fields. Only
                    // cells that hold a double are added, in column order, and columns missing
                    // from the table are skipped.
                    var segments = new List<double>();
                    foreach (var column in new[] { "A", "B", "C", "D", "E", "F", "G" })
                    {
                        if (!_armTable.Columns.Contains(column))
                        {
                            continue;
                        }

                        var raw = row[column];
                        if (raw is double value)
                        {
                            segments.Add(value);
                        }
                    }

                    // The is-int and is-double checks also catch DBNull, so empty cells become the
                    // defaults shown and not exceptions.
                    detailRows.Add(new ArmDetailPersistRow
                    {
                        Item = row["Item"] is int item ? item : 0,
                        Marca = row["Marca"]?.ToString() ?? string.Empty,
                        Tipo = row["Tipo"] is int tipo ? tipo : 0,
                        Diameter = row["D (mm)"] is int diameter ? diameter : null,
                        Cant = row["Cant."] is int cant ? cant : 0,
                        Segments = segments,
                        LongUnit = row["Long. Unit."] is double longUnit ? longUnit : 0.0,
                        LongTotal = row["Long. Total"] is double longTotal ? longTotal : 0.0,
                        Padre = row["Padre"]?.ToString() ?? string.Empty,
                        Observaciones = row["Observaciones"]?.ToString() ?? string.Empty,
                        Ids = row["Ids"] as List<Guid> ?? new List<Guid>(),
                        Refs = row["Refs"] as List<ArmSelectionRef> ?? new List<ArmSelectionRef>()
                    });
                }
            }

            // The match map field is handed over as the same dictionary instance, so the returned
            // state shares it with the panel.
            return new ArmPersistState
            {
                SummaryRows = summaryRows,
                DetailRows = detailRows,
                MatchMap = _armMatchMap
            };
        }

        /// <summary>
        /// Rebuilds both tables with fixed schemas from a saved state, swaps them into the grids
        /// and resets the derived maps. A null state clears everything instead.
        /// </summary>
        private void RestoreArmState(ArmPersistState? state)
        {
            // A null state empties both tables, both maps and both grid sources, and then
            // refreshes the grids so no stale rows stay visible.
            if (state == null)
            {
                _armSummaryTable = null;
                _armTable = null;
                _armMatchMap = new Dictionary<Guid, Dictionary<string, List<Guid>>>();
                _armCandidateMap = new Dictionary<Guid, ArmCandidate>();
                ArmSummaryGrid.ItemsSource = null;
                ArmGrid.ItemsSource = null;
                ArmSummaryGrid.Items.Refresh();
                ArmGrid.Items.Refresh();
                return;
            }

            // The summary schema comes from ArmDiameterOrder and not from the saved keys. A saved
            // key that is not in that order is dropped, and a diameter with no saved value leaves
            // its cell empty.
            var summaryTable = new DataTable();
            summaryTable.Columns.Add("Fila", typeof(string));
            foreach (var diameter in ArmDiameterOrder)
            {
                summaryTable.Columns.Add(diameter.ToString(CultureInfo.InvariantCulture), typeof(double));
            }

            // Rows are added in saved order. A null Fila becomes an empty string so the label cell
            // is never DBNull.
            foreach (var row in state.SummaryRows)
            {
                var resultRow = summaryTable.NewRow();
                resultRow["Fila"] = row.Fila ?? string.Empty;
                foreach (var diameter in ArmDiameterOrder)
                {
                    var key = diameter.ToString(CultureInfo.InvariantCulture);
                    // Only a key that is present and has a value is written. A stored null leaves
                    // the cell as DBNull, the same as it was when serialised.
                    if (row.Values.TryGetValue(key, out var value) && value.HasValue)
                    {
                        resultRow[key] = value.Value;
                    }
                }

                summaryTable.Rows.Add(resultRow);
            }

            // Column names and types here must match what SerializeArmState reads. A detail row
            // saved with Item 3 and Cant 4 comes back as int cells, which pass its is-int checks.
            var detailTable = new DataTable();
            detailTable.Columns.Add("Item", typeof(int));
            detailTable.Columns.Add("Marca", typeof(string));
            detailTable.Columns.Add("Tipo", typeof(int));
            detailTable.Columns.Add("D (mm)", typeof(int));
            detailTable.Columns.Add("Cant.", typeof(int));
            detailTable.Columns.Add("A", typeof(double));
            detailTable.Columns.Add("B", typeof(double));
            detailTable.Columns.Add("C", typeof(double));
            detailTable.Columns.Add("D", typeof(double));
            detailTable.Columns.Add("E", typeof(double));
            detailTable.Columns.Add("F", typeof(double));
            detailTable.Columns.Add("G", typeof(double));
            detailTable.Columns.Add("Long. Unit.", typeof(double));
            detailTable.Columns.Add("Long. Total", typeof(double));
            detailTable.Columns.Add("Padre", typeof(string));
            detailTable.Columns.Add("Observaciones", typeof(string));
            // Ids and Refs are object columns that hold the lists themselves, so grid binding and
            // later code can reach the selection references for each row.
            detailTable.Columns.Add("Ids", typeof(List<Guid>));
            detailTable.Columns.Add("Refs", typeof(List<ArmSelectionRef>));

            foreach (var row in state.DetailRows)
            {
                var dataRow = detailTable.NewRow();
                dataRow["Item"] = row.Item;
                dataRow["Marca"] = row.Marca ?? string.Empty;
                dataRow["Tipo"] = row.Tipo;
                // With no diameter the D (mm) cell stays DBNull, which SerializeArmState turns
                // back into null.
                if (row.Diameter.HasValue)
                {
                    dataRow["D (mm)"] = row.Diameter.Value;
                }

                dataRow["Cant."] = row.Cant;

                // Segments fill the columns from A onward in list order. With three segments, A to
                // C are set and D to G stay empty, and any segment past the seventh is ignored.
                var columns = new[] { "A", "B", "C", "D", "E", "F", "G" };
                for (int i = 0; i < columns.Length; i++)
                {
                    if (i < row.Segments.Count)
                    {
                        dataRow[columns[i]] = row.Segments[i];
                    }
                }

                dataRow["Long. Unit."] = row.LongUnit;
                dataRow["Long. Total"] = row.LongTotal;
                dataRow["Padre"] = row.Padre ?? string.Empty;
                dataRow["Observaciones"] = row.Observaciones ?? string.Empty;
                dataRow["Ids"] = row.Ids ?? new List<Guid>();
                dataRow["Refs"] = row.Refs ?? new List<ArmSelectionRef>();
                detailTable.Rows.Add(dataRow);
            }

            // Empty tables are stored as null, the same rule that SerializeArmState uses to return
            // null.
            _armSummaryTable = summaryTable.Rows.Count > 0 ? summaryTable : null;
            _armTable = detailTable.Rows.Count > 0 ? detailTable : null;
            // A state without a match map gets a new empty map, so later lookups never meet null.
            _armMatchMap = state.MatchMap ?? new Dictionary<Guid, Dictionary<string, List<Guid>>>();
            // The candidate map is not part of the saved state, so it always starts empty after a
            // restore.
            _armCandidateMap = new Dictionary<Guid, ArmCandidate>();

            // The grids bind to DefaultView. A null table leaves a null source, and the explicit
            // Refresh calls redraw the rows.
            ArmSummaryGrid.ItemsSource = _armSummaryTable?.DefaultView;
            ArmGrid.ItemsSource = _armTable?.DefaultView;
            ArmSummaryGrid.Items.Refresh();
            ArmGrid.Items.Refresh();

            // Column widths are set at Background priority, so the call runs after higher-priority
            // dispatcher work such as layout of the newly bound grids.
            Dispatcher.BeginInvoke(new Action(UpdateArmSummaryColumnWidths), DispatcherPriority.Background);
            // Called last so that it sees the restored tables and the new maps.
            UpdateArmState(null);
        }

        /// <summary>
        /// Brightness of Rhino's panel background picks the palette. The dark branch uses fixed
        /// greys and returns early, while the light branch takes most colours from Rhino's paint
        /// settings. Both branches set the same resource keys.
        /// </summary>
        private void ApplyRhinoTheme()
        {
            var panelBackground = AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);
            // For a grey background of level v the luminance is v/255, because the weights add up
            // to 1. So 114 counts as dark (0.447) and 115 counts as light (0.451).
            if (IsDarkColor(panelBackground))
            {
                // In the dark branch only PanelBackgroundBrush and TabInactiveBackgroundBrush
                // follow Rhino, and every other brush uses a fixed colour.
                var panelForeground = System.Drawing.Color.FromArgb(255, 224, 224, 224);
                var panelMuted = System.Drawing.Color.FromArgb(255, 160, 160, 160);
                var controlBackground = System.Drawing.Color.FromArgb(255, 58, 58, 58);
                var controlForeground = System.Drawing.Color.FromArgb(255, 232, 232, 232);
                var panelBorder = System.Drawing.Color.FromArgb(255, 58, 58, 58);
                var surfaceBackground = System.Drawing.Color.FromArgb(255, 46, 46, 46);
                var surfaceElevated = System.Drawing.Color.FromArgb(255, 51, 51, 51);
                var surfaceBorder = System.Drawing.Color.FromArgb(255, 64, 64, 64);
                var grid = System.Drawing.Color.FromArgb(255, 43, 43, 43);
                var headerBackground = System.Drawing.Color.FromArgb(255, 51, 51, 51);
                var selectionBrush = System.Drawing.Color.FromArgb(255, 74, 106, 138);
                var selectionText = System.Drawing.Color.FromArgb(255, 255, 255, 255);
                var buttonDefault = System.Drawing.Color.FromArgb(255, 58, 58, 58);
                var buttonHover = System.Drawing.Color.FromArgb(255, 68, 68, 68);
                var buttonHoverBorder = System.Drawing.Color.FromArgb(255, 82, 82, 82);
                var tabActive = System.Drawing.Color.FromArgb(255, 46, 46, 46);

                SetBrushResource("PanelBackgroundBrush", panelBackground);
                SetBrushResource("PanelForegroundBrush", panelForeground);
                SetBrushResource("PanelMutedForegroundBrush", panelMuted);
                SetBrushResource("PanelBorderBrush", panelBorder);

                SetBrushResource("SurfaceBackgroundBrush", surfaceBackground);
                SetBrushResource("SurfaceElevatedBackgroundBrush", surfaceElevated);
                SetBrushResource("SurfaceBorderBrush", surfaceBorder);

                SetBrushResource("ControlBackgroundBrush", controlBackground);
                SetBrushResource("ControlForegroundBrush", controlForeground);
                SetBrushResource("ControlBorderBrush", panelBorder);
                SetBrushResource("ControlPlaceholderBrush", System.Drawing.Color.FromArgb(255, 154, 154, 154));

                SetBrushResource("GridLineBrush", grid);
                SetBrushResource("HeaderBackgroundBrush", headerBackground);
                SetBrushResource("HeaderForegroundBrush", panelForeground);

                SetBrushResource("SelectionBrush", selectionBrush);
                SetBrushResource("SelectionTextBrush", selectionText);

                SetBrushResource("ButtonBackgroundBrush", buttonDefault);
                SetBrushResource("ButtonForegroundBrush", panelForeground);
                SetBrushResource("ButtonBorderBrush", panelBorder);
                SetBrushResource("ButtonHoverBackgroundBrush", buttonHover);
                SetBrushResource("ButtonHoverForegroundBrush", panelForeground);
                SetBrushResource("ButtonHoverBorderBrush", buttonHoverBorder);
                SetBrushResource("ButtonActiveBackgroundBrush", System.Drawing.Color.FromArgb(255, 0x00, 0x78, 0xD7));
                SetBrushResource("ButtonActiveForegroundBrush", System.Drawing.Color.FromArgb(255, 255, 255, 255));
                SetBrushResource("ButtonDangerBackgroundBrush", System.Drawing.Color.FromArgb(255, 179, 58, 58));
                SetBrushResource("ButtonDangerForegroundBrush", System.Drawing.Color.FromArgb(255, 255, 255, 255));
                SetBrushResource("ButtonSuccessBackgroundBrush", System.Drawing.Color.FromArgb(255, 47, 125, 87));
                SetBrushResource("ButtonSuccessForegroundBrush", System.Drawing.Color.FromArgb(255, 255, 255, 255));

                SetBrushResource("TabActiveBackgroundBrush", tabActive);
                SetBrushResource("TabActiveForegroundBrush", panelForeground);
                SetBrushResource("TabInactiveBackgroundBrush", panelBackground);
                SetBrushResource("TabInactiveForegroundBrush", panelMuted);
                SetBrushResource("ComboBoxItemForegroundBrush", panelForeground);

                SetBrushResource("SuccessBackgroundBrush", System.Drawing.Color.FromArgb(255, 35, 77, 56));
                SetBrushResource("SuccessForegroundBrush", System.Drawing.Color.FromArgb(255, 142, 224, 176));
                SetBrushResource("WarningBackgroundBrush", System.Drawing.Color.FromArgb(255, 90, 69, 32));
                SetBrushResource("WarningForegroundBrush", System.Drawing.Color.FromArgb(255, 255, 212, 106));
                SetBrushResource("ErrorBackgroundBrush", System.Drawing.Color.FromArgb(255, 90, 35, 35));
                SetBrushResource("ErrorForegroundBrush", System.Drawing.Color.FromArgb(255, 255, 154, 154));
                SetBrushResource("InfoBackgroundBrush", System.Drawing.Color.FromArgb(255, 35, 58, 82));
                SetBrushResource("InfoForegroundBrush", System.Drawing.Color.FromArgb(255, 156, 203, 255));
                return;
            }

            // In the light branch panel, text, border, selection, header, button and inactive-tab
            // colours come from Rhino, and surfaces and status colours are fixed.
            var foreground = AppearanceSettings.GetPaintColor(PaintColor.TextEnabled);
            var panelMutedLight = AppearanceSettings.GetPaintColor(PaintColor.TextDisabled);
            // Three paint colours are read by raw enum index instead of a named member.
            var controlBackgroundLight = AppearanceSettings.GetPaintColor((PaintColor)20);
            var panelElevated = System.Drawing.Color.FromArgb(255, 255, 255, 255);
            var panelContrast = System.Drawing.Color.FromArgb(255, 250, 250, 250);
            var borderLight = AppearanceSettings.GetPaintColor(PaintColor.NormalBorder);

            SetBrushResource("PanelBackgroundBrush", panelBackground);
            SetBrushResource("PanelForegroundBrush", foreground);
            SetBrushResource("PanelMutedForegroundBrush", panelMutedLight);
            SetBrushResource("PanelBorderBrush", AppearanceSettings.GetPaintColor(PaintColor.NormalBorder));

            SetBrushResource("SurfaceBackgroundBrush", panelElevated);
            SetBrushResource("SurfaceElevatedBackgroundBrush", panelContrast);
            SetBrushResource("SurfaceBorderBrush", borderLight);

            SetBrushResource("ControlBackgroundBrush", controlBackgroundLight);
            SetBrushResource("ComboBoxItemForegroundBrush", foreground);
            SetBrushResource("ControlForegroundBrush", foreground);
            SetBrushResource("ControlBorderBrush", AppearanceSettings.GetPaintColor(PaintColor.NormalBorder));
            SetBrushResource("ControlPlaceholderBrush", AppearanceSettings.GetPaintColor(PaintColor.TextDisabled));

            SetBrushResource("GridLineBrush", AppearanceSettings.GetPaintColor((PaintColor)21));
            SetBrushResource("HeaderBackgroundBrush", AppearanceSettings.GetPaintColor((PaintColor)23));
            SetBrushResource("HeaderForegroundBrush", foreground);

            // The selection text colour comes from the accent brightness and not from a fixed
            // value, so it stays readable whatever accent Rhino reports.
            var accentLight = AppearanceSettings.GetPaintColor(PaintColor.ActiveCaption);
            SetBrushResource("SelectionBrush", accentLight);
            SetBrushResource("SelectionTextBrush", GetContrastingColor(accentLight));

            var buttonDefaultLight = AppearanceSettings.GetPaintColor(PaintColor.NormalStart);
            var buttonHoverLight = panelContrast;
            var buttonHoverForeground = foreground;
            var buttonHoverBorderLight = borderLight;
            SetBrushResource("ButtonBackgroundBrush", buttonDefaultLight);
            // Button text is fixed to black in the light branch instead of following the Rhino
            // text colour.
            SetBrushResource("ButtonForegroundBrush", System.Drawing.Color.Black);
            SetBrushResource("ButtonBorderBrush", AppearanceSettings.GetPaintColor(PaintColor.NormalBorder));
            SetBrushResource("ButtonHoverBackgroundBrush", buttonHoverLight);
            SetBrushResource("ButtonHoverForegroundBrush", buttonHoverForeground);
            SetBrushResource("ButtonHoverBorderBrush", buttonHoverBorderLight);
            SetBrushResource("ButtonActiveBackgroundBrush", System.Drawing.Color.FromArgb(255, 0x00, 0x78, 0xD7));
            SetBrushResource("ButtonActiveForegroundBrush", System.Drawing.Color.FromArgb(255, 255, 255, 255));
            SetBrushResource("ButtonDangerBackgroundBrush", System.Drawing.Color.FromArgb(255, 217, 75, 75));
            SetBrushResource("ButtonDangerForegroundBrush", System.Drawing.Color.FromArgb(255, 255, 255, 255));
            SetBrushResource("ButtonSuccessBackgroundBrush", System.Drawing.Color.FromArgb(255, 47, 125, 87));
            SetBrushResource("ButtonSuccessForegroundBrush", System.Drawing.Color.FromArgb(255, 255, 255, 255));
            // The active tab is the header colour scaled to 85 percent, so a header of 240 gives
            // 204 per channel.
            var tabActiveDarker = DarkenColor(AppearanceSettings.GetPaintColor((PaintColor)23), 0.85);
            SetBrushResource("TabActiveBackgroundBrush", tabActiveDarker);
            SetBrushResource("TabActiveForegroundBrush", foreground);
            // PanelBackground is read again here. It is the same setting as panelBackground, so
            // inactive tabs match the panel.
            var tabInactiveBackground = AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);
            SetBrushResource("TabInactiveBackgroundBrush", tabInactiveBackground);
            SetBrushResource("TabInactiveForegroundBrush", panelMutedLight);

            // The status badge colours are fixed pale backgrounds with darker text, and
            // ApplyBadgeState reads them by key.
            SetBrushResource("SuccessBackgroundBrush", System.Drawing.Color.FromArgb(255, 223, 243, 232));
            SetBrushResource("SuccessForegroundBrush", System.Drawing.Color.FromArgb(255, 30, 106, 69));
            SetBrushResource("WarningBackgroundBrush", System.Drawing.Color.FromArgb(255, 255, 241, 204));
            SetBrushResource("WarningForegroundBrush", System.Drawing.Color.FromArgb(255, 138, 101, 0));
            SetBrushResource("ErrorBackgroundBrush", System.Drawing.Color.FromArgb(255, 252, 225, 225));
            SetBrushResource("ErrorForegroundBrush", System.Drawing.Color.FromArgb(255, 161, 44, 44));
            SetBrushResource("InfoBackgroundBrush", System.Drawing.Color.FromArgb(255, 220, 238, 255));
            SetBrushResource("InfoForegroundBrush", System.Drawing.Color.FromArgb(255, 31, 95, 158));
        }

        /// <summary>
        /// Maps a state word onto the Success, Warning, Error or Info brush keys. Matching is
        /// case-sensitive, so "Error" or an unknown word falls back to the panel brushes. Null
        /// controls are ignored.
        /// </summary>
        private void ApplyBadgeState(Border? border, TextBlock? textBlock, string state)
        {
            if (border == null || textBlock == null)
            {
                return;
            }

            // Both switches share the same cases, so a state always pairs a background with its
            // matching foreground.
            string backgroundKey = state switch
            {
                "success" => "SuccessBackgroundBrush",
                "warning" => "WarningBackgroundBrush",
                "error" => "ErrorBackgroundBrush",
                "info" => "InfoBackgroundBrush",
                _ => "PanelBackgroundBrush"
            };

            string foregroundKey = state switch
            {
                "success" => "SuccessForegroundBrush",
                "warning" => "WarningForegroundBrush",
                "error" => "ErrorForegroundBrush",
                "info" => "InfoForegroundBrush",
                _ => "PanelForegroundBrush"
            };

            // TryFindResource searches this control's resources first, where ApplyRhinoTheme
            // stores the brushes. A missing key gives Transparent instead of throwing.
            border.Background = TryFindResource(backgroundKey) as Brush ?? Brushes.Transparent;
            // The border outline uses the foreground brush, the same as the text.
            border.BorderBrush = TryFindResource(foregroundKey) as Brush ?? Brushes.Transparent;
            textBlock.Foreground = TryFindResource(foregroundKey) as Brush ?? Brushes.Transparent;
        }

        /// <summary>
        /// Scales each colour channel by factor and keeps alpha. For example, (200, 100, 50) at
        /// 0.85 becomes (170, 85, 43), since 42.5 rounds to the even 42? No: Math.Round gives 42,
        /// so the result is (170, 85, 42).
        /// </summary>
        private static System.Drawing.Color DarkenColor(System.Drawing.Color color, double factor)
        {
            // The factor is clamped to the range 0 to 1, so the method only darkens and never
            // overflows the byte range expected by FromArgb.
            factor = Math.Max(0.0, Math.Min(1.0, factor));
            int r = (int)Math.Round(color.R * factor);
            int g = (int)Math.Round(color.G * factor);
            int b = (int)Math.Round(color.B * factor);
            return System.Drawing.Color.FromArgb(color.A, r, g, b);
        }

        /// <summary>
        /// Returns black or white for text drawn on the given background, using the same weighted
        /// luminance as IsDarkColor but a stricter threshold.
        /// </summary>
        private static System.Drawing.Color GetContrastingColor(System.Drawing.Color background)
        {
            // For grey 153 the luminance is exactly 0.6, which is not above the threshold, so
            // white is returned. Grey 154 gives black.
            var luminance = (0.2126 * background.R + 0.7152 * background.G + 0.0722 * background.B) / 255;
            return luminance > 0.6
                ? System.Drawing.Color.Black
                : System.Drawing.Color.White;
        }

        /// <summary>
        /// Alpha is ignored, so a transparent colour is judged by its RGB values alone.
        /// </summary>
        private static bool IsDarkColor(System.Drawing.Color color)
        {
            // These are the standard Rec. 709 luminance weights applied directly to the 0–255
            // channel values, without gamma conversion.
            var luminance = (0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B) / 255;
            return luminance < 0.45;
        }

        /// <summary>
        /// Converts a System.Drawing colour to a WPF brush and stores it under the key, replacing
        /// any previous brush. Elements that look the key up dynamically then repaint.
        /// </summary>
        private void SetBrushResource(string key, System.Drawing.Color color)
        {
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
            // A frozen brush cannot be changed, so WPF can share it without tracking changes.
            brush.Freeze();
            // Writing to this control's own Resources means the brushes apply only to this panel
            // and its children.
            Resources[key] = brush;
        }

        /// <summary>
        /// Leaving edit mode is handled by the service, including any prompt it shows.
        /// </summary>
        private void OnForceExitEditModeClick(object sender, RoutedEventArgs e)
        {
            EditModeService.PromptExitFromPanel();
        }

        /// <summary>
        /// Opens the helper or the package manager, then refreshes licence gating and the
        /// cloud-related UI, because the session may have changed.
        /// </summary>
        private void OnApiSettingsClick(object sender, RoutedEventArgs e)
        {
            var result = HelperConector.OpenConnectorOrPackageManager();
            // Gating is applied again right after the helper opens and before the message is
            // shown.
            ApplyCloudLicenseGating();
            // Any result other than OpenedInstalledHelper is reported as the helper not being
            // installed.
            var message = result == HelperConector.OpenResult.OpenedInstalledHelper
                ? Core.Services.Ui.UiLocalizationService.Translate("Gestion de sesion delegada a CalsavexCloudLogin.", _currentUiLanguage)
                : Core.Services.Ui.UiLocalizationService.Translate("CalsavexCloudLogin no esta instalado. Se abrio PackageManager; busca 'oriolcloudlogin'.", _currentUiLanguage);
            StatusTextBlock.Text = message;
            CostStatusTextBlock.Text = message;
            // Export buttons and the config summary are updated after the gating, so they reflect
            // its new state.
            UpdateCostExportButtons();
            UpdateConfigCloudSummary();
        }

        /// <summary>
        /// Shows a modal dialog filled with the current key and model, and saves only when it is
        /// confirmed.
        /// </summary>
        private void OnOpenAiSettingsClick(object sender, RoutedEventArgs e)
        {
            // Setting Owner ties the dialog to the window that hosts this panel.
            var window = new OpenAiSettingsWindow(OpenAiSettingsService.GetApiKey(), OpenAiSettingsService.GetModel())
            {
                Owner = Window.GetWindow(this)
            };

            // ShowDialog returns a nullable bool, and both false and null are treated as cancel,
            // so nothing is saved.
            var result = window.ShowDialog();
            if (result != true)
            {
                return;
            }

            OpenAiSettingsService.Save(window.ApiKey, window.ModelName);
            // The message depends on whether a key is stored after saving, so saving a blank key
            // can report the key as removed.
            var message = Core.Services.Ui.UiLocalizationService.Translate(OpenAiSettingsService.HasApiKey()
                ? "API IA guardada."
                : "API IA eliminada.", _currentUiLanguage);
            StatusTextBlock.Text = message;
            CostStatusTextBlock.Text = message;
        }

        /// <summary>
        /// An async void handler. Exceptions from the refresh are not caught here.
        /// </summary>
        private async void OnRefreshCloudAccessClick(object sender, RoutedEventArgs e)
        {
            await RefreshCloudAccessAsync();
        }

        /// <summary>
        /// Opens the dashboard address from the cloud config, and shows any failure in both status
        /// blocks.
        /// </summary>
        private void OnOpenCloudDashboardFromConfigClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var cfg = CalsavexCloudSettingsService.GetConfig();
                // UseShellExecute is needed so that the address is opened by the system's default
                // handler and not run as an executable.
                Process.Start(new ProcessStartInfo { FileName = cfg.DashboardBaseUrl, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // The failure message comes from the exception, through the localised format
                // string.
                StatusTextBlock.Text = Core.Services.Ui.UiLocalizationService.TranslateFormat(_currentUiLanguage, "No se pudo abrir dashboard: {0}", ex.Message);
                CostStatusTextBlock.Text = StatusTextBlock.Text;
            }
        }

        /// <summary>
        /// Pulls a session from the web dashboard, stores it as the local cloud session, and then
        /// refreshes cloud access. Any failure on the way is shown in the status blocks.
        /// </summary>
        private async void OnSyncCloudSessionClick(object sender, RoutedEventArgs e)
        {
            try
            {
                StatusTextBlock.Text = Core.Services.Ui.UiLocalizationService.Translate("Sincronizando sesión cloud desde web...", _currentUiLanguage);
                CostStatusTextBlock.Text = StatusTextBlock.Text;
                var cfg = CalsavexCloudSettingsService.GetConfig();
                // The sync waits up to three minutes for the web side.
                var synced = await CalsavexCloudRhinoSyncService.SyncSessionFromWebAsync(cfg.DashboardBaseUrl, TimeSpan.FromMinutes(3));
                // The expiry is taken from the access token itself and not from the sync result.
                var expiresInSeconds = ResolveExpiresInSeconds(synced.AccessToken);
                var existing = CalsavexCloudSettingsService.GetSession();
                // A blank refresh token from the sync keeps the one already stored, or an empty
                // string if there is none.
                var refreshToken = string.IsNullOrWhiteSpace(synced.RefreshToken)
                    ? (existing?.RefreshToken ?? string.Empty)
                    : synced.RefreshToken;
                // The user id is left empty because the sync result supplies only email and
                // display name.
                CalsavexCloudSettingsService.SaveSession(new CalsavexCloudAuthResponse(
                    synced.AccessToken,
                    refreshToken,
                    expiresInSeconds,
                    new CalsavexCloudAuthUser(string.Empty, synced.Email, synced.DisplayName)));
                // Access is refreshed only after the session is saved, so the refresh reads the
                // new tokens.
                await RefreshCloudAccessAsync();
            }
            catch (Exception ex)
            {
                // Errors from any step, including saving and refreshing, end up here and are shown
                // with the exception text.
                StatusTextBlock.Text = Core.Services.Ui.UiLocalizationService.TranslateFormat(_currentUiLanguage, "No se pudo sincronizar sesión web: {0}", ex.Message);
                CostStatusTextBlock.Text = StatusTextBlock.Text;
            }
        }
    }
}
