/*
 * View models behind the APU panel's budget, takeoff and itemised-piece grids and cards. Each row
 * type has two paths: a constructor that takes a persisted DTO and a `ToModel` that writes one
 * back. Derived figures are recomputed in between: `TakeoffRowVm.Recalculate` turns dimensions and
 * modes into volume, steel and formwork per unit and in total. `PieceBudgetRowVm.ComputeUnitPrice`
 * prices each variable row from an APU list and sums them into a per-piece and total price. The
 * types that implement `INotifyPropertyChanged` use a shared `SetField` pattern that raises change
 * events only when a value actually differs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorviLin.Core.Dto;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using DataGrid = System.Windows.Controls.DataGrid;
using FlowDirection = System.Windows.FlowDirection;
using UserControl = System.Windows.Controls.UserControl;

namespace NorviLin.UI.Panels;

public partial class ApuPanel : UserControl
{
    public sealed partial class BudgetRowVm : INotifyPropertyChanged
    {
        /// <summary>
        /// Ends an inline edit by dropping the saved backups and the in-progress texts. It then
        /// raises change notifications for every displayed text, override flag and total, so
        /// bindings re-read the committed values instead of the editing buffers.
        /// </summary>
        public void EndInlineEdit()
        {
            _cantidadEditBackup = null;
            _precioUnitarioEditBackup = null;
            _discountEditBackup = null;
            _editingCantidadText = null;
            _editingPrecioUnitarioText = null;
            _editingDiscountText = null;

            OnPropertyChanged(nameof(CantidadText));
            OnPropertyChanged(nameof(CantidadBaseText));
            OnPropertyChanged(nameof(PrecioUnitarioText));
            OnPropertyChanged(nameof(DiscountText));
            OnPropertyChanged(nameof(EditingCantidadText));
            OnPropertyChanged(nameof(EditingPrecioUnitarioText));
            OnPropertyChanged(nameof(EditingDiscountText));
            OnPropertyChanged(nameof(IsCantidadOverridden));
            OnPropertyChanged(nameof(IsPrecioUnitarioOverridden));
            OnPropertyChanged(nameof(IsDiscountOverridden));
            OnPropertyChanged(nameof(Total));
            OnPropertyChanged(nameof(TotalText));
        }

        /// <summary>
        /// The base price and its override are stored separately, so a reload can restore both.
        /// `Origen` is replaced by `SourceType` whenever that is set.
        /// </summary>
        public ApuBudgetLine ToModel()
        {
            return new ApuBudgetLine
            {
                Descripcion = Descripcion,
                Unidad = Unidad,
                Cantidad = Cantidad,
                CantidadBase = CantidadBase,
                PrecioUnitario = _basePrecioUnitario,
                PrecioUnitarioOverride = _precioUnitarioOverride,
                Discount = Discount,
                DiscountBase = DiscountBase,
                Origen = string.IsNullOrWhiteSpace(SourceType) ? Origen : SourceType,
                ApuCodigo = ApuCodigo,
                PieceKey = PieceKey,
                BudgetGroupId = BudgetGroupId,
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Compares with the type's default equality comparer and raises `PropertyChanged` only on
        /// a real change. The return value lets callers raise notifications for dependent
        /// properties only when needed.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged(string? propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// A plain takeoff row that raises no change notifications. After changing rows, the grid
    /// showing them has to be refreshed explicitly.
    /// </summary>
    private sealed class TakeoffRowVm
    {
        public int Item { get; set; }
        public string SourceObjectId { get; set; } = string.Empty;
        public string Id { get; set; } = string.Empty;
        public string Elemento { get; set; } = string.Empty;
        public double A { get; set; }
        public double B { get; set; }
        public double H { get; set; }
        public double Cantidad { get; set; } = 1.0;

        /// <summary>
        /// The volume mode is "Manual" or anything else, compared without case. Any value other
        /// than "Manual" is computed from dimensions.
        /// </summary>
        public string VolumeMode { get; set; } = "Auto";
        public bool ManualVolumen { get; set; }
        public double VolumenManual { get; set; }
        public string FeMode { get; set; } = "Ratio";
        /// <summary>
        /// Setting this to true switches `FeMode` to "Manual". Setting it to false leaves the
        /// current mode alone.
        /// </summary>
        public bool ManualFe
        {
            get => string.Equals(FeMode, "Manual", StringComparison.OrdinalIgnoreCase);
            set
            {
                if (value)
                {
                    FeMode = "Manual";
                }
            }
        }
        public double FeKgUnit { get; set; }
        public double FeModel3D { get; set; }
        /// <summary>
        /// `FeManual` and `Fe` are aliases: they read and write `FeKgUnit` and `RatioKgM3`.
        /// </summary>
        public double FeManual
        {
            get => FeKgUnit;
            set => FeKgUnit = value;
        }
        public double Fe
        {
            get => RatioKgM3;
            set => RatioKgM3 = value;
        }
        /// <summary>
        /// Default steel ratio, in kg per cubic metre of volume.
        /// </summary>
        public double RatioKgM3 { get; set; } = 250.0;

        public double VolumenUnitario { get; set; }
        public double FeUnitario { get; set; }
        public double MoldeUnitario { get; set; }
        public double VolumenTotal { get; set; }
        public double FeTotal { get; set; }
        public double Ratio { get; set; }
        public double MoldeTotal { get; set; }

        public bool UseImportedComputed { get; set; }
        public bool IsLinkedToCosteo { get; set; }
        public bool IsSummaryRow { get; set; }
        public string DataSourceLabel => UseImportedComputed
            ? "JSON"
            : "Recalculado";
        public double ImportedVolumenUnitario { get; set; }
        public double ImportedFeUnitarioKg { get; set; }
        public double ImportedMoldeUnitario { get; set; }
        public double ImportedVolumenTotal { get; set; }
        public double ImportedFeTotalKg { get; set; }
        public double ImportedMoldeTotal { get; set; }

        public TakeoffRowVm()
        {
        }

        /// <summary>
        /// Builds a row from a DTO. A blank `VolumeMode` or `FeMode` is derived from the older
        /// boolean flags. The DTO's `Fe` holds the ratio and `FeManual` holds kg per unit.
        /// `Recalculate` runs last so the derived fields are filled in.
        /// </summary>
        public TakeoffRowVm(ApuTakeoffRow model)
        {
            Item = model.Item;
            SourceObjectId = model.SourceObjectId;
            Id = model.Id;
            Elemento = model.Elemento;
            A = model.A;
            B = model.B;
            H = model.H;
            Cantidad = model.Cantidad;
            VolumeMode = string.IsNullOrWhiteSpace(model.VolumeMode)
                ? (model.ManualVolumen ? "Manual" : "Auto")
                : model.VolumeMode;
            ManualVolumen = model.ManualVolumen;
            VolumenManual = model.VolumenManual;
            FeMode = string.IsNullOrWhiteSpace(model.FeMode)
                ? (model.ManualFe ? "Manual" : "Ratio")
                : model.FeMode;
            RatioKgM3 = model.Fe;
            FeKgUnit = model.FeManual;
            FeModel3D = model.FeModel3D;
            UseImportedComputed = model.UseImportedComputed;
            ImportedVolumenUnitario = model.ImportedVolumenUnitario;
            ImportedFeUnitarioKg = model.ImportedFeUnitarioKg;
            ImportedMoldeUnitario = model.ImportedMoldeUnitario;
            ImportedVolumenTotal = model.ImportedVolumenTotal;
            ImportedFeTotalKg = model.ImportedFeTotalKg;
            ImportedMoldeTotal = model.ImportedMoldeTotal;
            IsLinkedToCosteo = model.IsLinkedToCosteo;
            IsSummaryRow = model.IsSummaryRow;
            Recalculate();
        }

        public void Recalculate()
        {
            // In imported mode, each imported value above zero wins. Otherwise the unit figure
            // keeps its current value, and the total falls back to unit × `Cantidad`. The ratio is
            // then derived from kg and volume, and becomes 0 when the volume is near zero.
            if (UseImportedComputed)
            {
                VolumenUnitario = ApuPanel.RoundMeasure(ImportedVolumenUnitario > 0d ? ImportedVolumenUnitario : VolumenUnitario);
                FeKgUnit = ApuPanel.RoundMeasure(ImportedFeUnitarioKg > 0d ? ImportedFeUnitarioKg : FeKgUnit);
                FeUnitario = FeKgUnit;
                MoldeUnitario = ApuPanel.RoundMeasure(ImportedMoldeUnitario > 0d ? ImportedMoldeUnitario : MoldeUnitario);
                VolumenTotal = ApuPanel.RoundMeasure(ImportedVolumenTotal > 0d ? ImportedVolumenTotal : VolumenUnitario * Math.Max(0d, Cantidad));
                FeTotal = ApuPanel.RoundMeasure(ImportedFeTotalKg > 0d ? ImportedFeTotalKg : FeKgUnit * Math.Max(0d, Cantidad));
                MoldeTotal = ApuPanel.RoundMeasure(ImportedMoldeTotal > 0d ? ImportedMoldeTotal : MoldeUnitario * Math.Max(0d, Cantidad));
                RatioKgM3 = VolumenUnitario <= 1e-9 ? 0d : ApuPanel.RoundMeasure(FeKgUnit / VolumenUnitario);
                Ratio = RatioKgM3;
                return;
            }

            var manualVolume = string.Equals(VolumeMode, "Manual", StringComparison.OrdinalIgnoreCase);
            ManualVolumen = manualVolume;
            // Manual volume uses `VolumenManual`. Otherwise A × B × H is divided by 1,000,000,
            // which converts cubic centimetres to cubic metres: 30 × 40 × 300 gives 0.36. Negative
            // results are clamped to 0.
            var volume = manualVolume
                ? Math.Max(0d, VolumenManual)
                : Math.Max(0d, A * B * H / 1_000_000d);

            VolumenUnitario = ApuPanel.RoundMeasure(volume);
            // "Manual" keeps the entered kg and derives the ratio, and "3D" takes kg from
            // `FeModel3D`. Any other text, including blank or unknown, is normalised to "Ratio",
            // and kg = volume × ratio, for example 0.36 × 250 = 90 kg.
            var feMode = string.IsNullOrWhiteSpace(FeMode) ? "Ratio" : FeMode;
            if (string.Equals(feMode, "Manual", StringComparison.OrdinalIgnoreCase))
            {
                FeKgUnit = ApuPanel.RoundMeasure(Math.Max(0d, FeKgUnit));
                RatioKgM3 = VolumenUnitario <= 1e-9 ? 0d : ApuPanel.RoundMeasure(FeKgUnit / VolumenUnitario);
            }
            else if (string.Equals(feMode, "3D", StringComparison.OrdinalIgnoreCase))
            {
                FeKgUnit = ApuPanel.RoundMeasure(Math.Max(0d, FeModel3D));
                RatioKgM3 = VolumenUnitario <= 1e-9 ? 0d : ApuPanel.RoundMeasure(FeKgUnit / VolumenUnitario);
            }
            else
            {
                feMode = "Ratio";
                RatioKgM3 = ApuPanel.RoundMeasure(Math.Max(0d, RatioKgM3));
                FeKgUnit = ApuPanel.RoundMeasure(VolumenUnitario * RatioKgM3);
            }

            FeMode = feMode;
            FeUnitario = FeKgUnit;
            // Formwork is perimeter × height divided by 10,000 (cm² to m²). For 30 × 40 × 300 that
            // is 2 × 70 × 300 / 10,000 = 4.2.
            MoldeUnitario = ApuPanel.RoundMeasure(Math.Max(0d, 2d * (A + B) * H / 10_000d));
            // Totals multiply the unit values by `Cantidad` clamped at zero, so a negative count
            // gives zero totals.
            VolumenTotal = ApuPanel.RoundMeasure(VolumenUnitario * Math.Max(0d, Cantidad));
            FeTotal = ApuPanel.RoundMeasure(FeKgUnit * Math.Max(0d, Cantidad));
            Ratio = RatioKgM3;
            MoldeTotal = ApuPanel.RoundMeasure(MoldeUnitario * Math.Max(0d, Cantidad));
        }

        /// <summary>
        /// The DTO's `Fe` receives the ratio and `FeManual` receives kg per unit. `ManualFe` is
        /// derived from the mode, so the older flag stays consistent with `FeMode`.
        /// </summary>
        public ApuTakeoffRow ToModel()
        {
            return new ApuTakeoffRow
            {
                Item = Item,
                SourceObjectId = SourceObjectId,
                Id = Id,
                Elemento = Elemento,
                A = A,
                B = B,
                H = H,
                Cantidad = Cantidad,
                VolumeMode = VolumeMode,
                ManualVolumen = ManualVolumen,
                VolumenManual = VolumenManual,
                FeMode = FeMode,
                Fe = RatioKgM3,
                ManualFe = string.Equals(FeMode, "Manual", StringComparison.OrdinalIgnoreCase),
                FeManual = FeKgUnit,
                FeModel3D = FeModel3D,
                UseImportedComputed = UseImportedComputed,
                ImportedVolumenUnitario = ImportedVolumenUnitario,
                ImportedFeUnitarioKg = ImportedFeUnitarioKg,
                ImportedMoldeUnitario = ImportedMoldeUnitario,
                ImportedVolumenTotal = ImportedVolumenTotal,
                ImportedFeTotalKg = ImportedFeTotalKg,
                ImportedMoldeTotal = ImportedMoldeTotal,
                IsLinkedToCosteo = IsLinkedToCosteo,
                IsSummaryRow = IsSummaryRow,
            };
        }
    }

    /// <summary>
    /// One itemised piece card. Only selection, expansion and the draft APU code and quantity raise
    /// change events. Price and quantity fields are plain properties that are filled in by
    /// `ComputeUnitPrice`.
    /// </summary>
    public sealed class PieceBudgetRowVm : INotifyPropertyChanged
    {
        private bool _isSelected = false;
        private bool _isDetailsExpanded = true;

        public string TakeoffId { get; set; } = string.Empty;
        /// <summary>
        /// Shows a one-based item number parsed from a "TK-" id: "TK-4" displays as "5". Any other
        /// id shape displays "-".
        /// </summary>
        public string ItemDisplay
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(TakeoffId)
                    && TakeoffId.StartsWith("TK-", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(TakeoffId[3..], out var n))
                    return (n + 1).ToString(CultureInfo.InvariantCulture);
                return "-";
            }
        }

        public string SourceObjectId { get; set; } = string.Empty;
        public string Pieza { get; set; } = string.Empty;
        public double CantidadPiezas { get; set; }
        public double VolumenUnitario { get; set; }
        public double FeUnitario { get; set; }
        public double MoldeUnitario { get; set; }
        public double VolumenTotal { get; set; }
        public double FeTotal { get; set; }
        public double MoldeTotal { get; set; }
        public double PrecioVolumenUnit { get; set; }
        public double PrecioFeUnit { get; set; }
        public double PrecioMoldeUnit { get; set; }
        public double ValorApuVolumen { get; set; }
        public double ValorApuFe { get; set; }
        public double ValorApuMolde { get; set; }
        public double PrecioExtrasUnit { get; set; }
        public double PrecioUnitarioItem { get; set; }
        public double PrecioTotalItem { get; set; }
        public double SimulatedWeightKg { get; set; }
        public string ApuVolumenCodigo { get; set; } = string.Empty;
        public string ApuFeCodigo { get; set; } = string.Empty;
        public string ApuMoldeCodigo { get; set; } = string.Empty;

        public List<ApuPieceBudgetExtra> Extras { get; set; } = new();
        public List<ApuPanel.PieceExtraDisplayVm> ExtrasDisplay { get; set; } = new();
        public List<ApuPanel.PieceVariableRowVm> VariableRows { get; set; } = new();

        public bool IsSelected
        {
            get => _isSelected;
            set => SetField(ref _isSelected, value);
        }

        public bool IsDetailsExpanded
        {
            get => _isDetailsExpanded;
            set
            {
                if (SetField(ref _isDetailsExpanded, value))
                {
                    OnPropertyChanged(nameof(DetailsToggleGlyph));
                    OnPropertyChanged(nameof(DetailsToggleToolTip));
                }
            }
        }

        public string DetailsToggleGlyph => IsDetailsExpanded ? "▾" : "▸";

        public string DetailsToggleToolTip => IsDetailsExpanded
            ? "Compactar tarjeta"
            : "Desplegar tarjeta";

        public string DraftExtraNombre { get; set; } = string.Empty;

        private string _draftExtraCantidad = "1,00";
        /// <summary>
        /// Every assignment passes through `NormalizeDraftQuantity`, and a change is raised only
        /// when the normalised text differs.
        /// </summary>
        public string DraftExtraCantidad
        {
            get => _draftExtraCantidad;
            set
            {
                var normalized = NormalizeDraftQuantity(value);
                if (string.Equals(_draftExtraCantidad, normalized, StringComparison.Ordinal))
                {
                    return;
                }

                _draftExtraCantidad = normalized;
                OnPropertyChanged(nameof(DraftExtraCantidad));
            }
        }
        public string DraftExtraUnidad { get; set; } = "und";
        private string _draftExtraApuCodigo = string.Empty;
        public string DraftExtraApuCodigo
        {
            get => _draftExtraApuCodigo;
            set
            {
                if (string.Equals(_draftExtraApuCodigo, value, StringComparison.Ordinal))
                {
                    return;
                }

                // Null is stored as an empty string. The equality check above compares the raw
                // incoming value, so null is compared before it is coerced.
                _draftExtraApuCodigo = value ?? string.Empty;
                OnPropertyChanged(nameof(DraftExtraApuCodigo));
            }
        }

        public PieceBudgetRowVm()
        {
        }

        /// <summary>
        /// Copies the stored core quantities and codes, and takes the model's `Extras` list itself,
        /// or a new empty list. It then builds the variable rows from them. The card opens expanded
        /// only when there are no extras, which is three rows or fewer.
        /// </summary>
        public PieceBudgetRowVm(ApuPieceBudgetRow model)
        {
            TakeoffId = model.TakeoffId;
            SourceObjectId = model.SourceObjectId;
            Pieza = model.Pieza;
            CantidadPiezas = model.CantidadPiezas;
            VolumenUnitario = model.VolumenUnitario;
            FeUnitario = model.FeUnitario;
            MoldeUnitario = model.MoldeUnitario;
            ApuVolumenCodigo = model.ApuVolumenCodigo;
            ApuFeCodigo = model.ApuFeCodigo;
            ApuMoldeCodigo = model.ApuMoldeCodigo;
            Extras = model.Extras ?? new List<ApuPieceBudgetExtra>();
            DraftExtraApuCodigo = string.Empty;
            DraftExtraCantidad = "1,00";

            RebuildVariableRowsFromLegacy();
            IsDetailsExpanded = VariableRows.Count <= 3;
        }

        /// <summary>
        /// Prices each variable row: it finds the APU by code, ignoring case, and uses its sale
        /// value, or 0 when none is found. The APU's unit replaces the row's, and a blank unit
        /// otherwise becomes "und". Pu = max(0, quantity) × value. The row is flagged missing when
        /// its code is blank or the value is 0 or less.
        /// </summary>
        public double ComputeUnitPrice(IEnumerable<ApuDefinition> apus)
        {
            foreach (var row in this.VariableRows)
            {
                var apu = FindApuByCode(apus, row.ApuCodigo);
                row.ValorApu = apu is null ? 0d : ApuPanel.ComputeApuSaleValue(apu);
                if (apu is not null && !string.IsNullOrWhiteSpace(apu.Unidad))
                {
                    row.Unidad = apu.Unidad.Trim();
                }
                else if (string.IsNullOrWhiteSpace(row.Unidad))
                {
                    row.Unidad = "und";
                }

                row.Pu = Math.Max(0d, row.Cantidad) * row.ValorApu;
                row.HasMissingApu = string.IsNullOrWhiteSpace(row.ApuCodigo) || row.ValorApu <= 0d;
            }

            // The first row of each core type (Volumen, Fe, Molde) feeds the matching legacy
            // fields, so those fields follow what the user edited in the variable rows.
            var volumeRow = this.VariableRows.FirstOrDefault(v => string.Equals(v.Tipo, "Volumen", StringComparison.OrdinalIgnoreCase));
            var feRow = this.VariableRows.FirstOrDefault(v => string.Equals(v.Tipo, "Fe", StringComparison.OrdinalIgnoreCase));
            var moldRow = this.VariableRows.FirstOrDefault(v => string.Equals(v.Tipo, "Molde", StringComparison.OrdinalIgnoreCase));

            if (volumeRow is not null)
            {
                VolumenUnitario = volumeRow.Cantidad;
                ApuVolumenCodigo = volumeRow.ApuCodigo;
                ValorApuVolumen = volumeRow.ValorApu;
                PrecioVolumenUnit = volumeRow.Pu;
            }

            if (feRow is not null)
            {
                FeUnitario = feRow.Cantidad;
                ApuFeCodigo = feRow.ApuCodigo;
                ValorApuFe = feRow.ValorApu;
                PrecioFeUnit = feRow.Pu;
            }

            if (moldRow is not null)
            {
                MoldeUnitario = moldRow.Cantidad;
                ApuMoldeCodigo = moldRow.ApuCodigo;
                ValorApuMolde = moldRow.ValorApu;
                PrecioMoldeUnit = moldRow.Pu;
            }

            // Totals multiply the piece count by each unit quantity, both clamped at zero.
            VolumenTotal = Math.Max(0d, CantidadPiezas) * Math.Max(0d, VolumenUnitario);
            FeTotal = Math.Max(0d, CantidadPiezas) * Math.Max(0d, FeUnitario);
            MoldeTotal = Math.Max(0d, CantidadPiezas) * Math.Max(0d, MoldeUnitario);

            // Every row that is not a core type counts as an extra. `Extras` is rebuilt from these
            // rows, so after this call it mirrors `VariableRows`.
            var extras = this.VariableRows
                .Where(v => !string.Equals(v.Tipo, "Volumen", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(v.Tipo, "Fe", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(v.Tipo, "Molde", StringComparison.OrdinalIgnoreCase))
                .ToList();

            Extras = extras.Select(v => new ApuPieceBudgetExtra
            {
                Nombre = v.Nombre,
                CantidadUnitaria = v.Cantidad,
                Unidad = v.Unidad,
                ApuCodigo = v.ApuCodigo,
            }).ToList();

            PrecioExtrasUnit = extras.Sum(v => v.Pu);
            ExtrasDisplay = extras.Select(v => new ApuPanel.PieceExtraDisplayVm
            {
                Cubicacion = $"{v.Nombre} ({Math.Max(0d, v.Cantidad).ToString("N2", EsCl)} {v.Unidad})",
                ValorApu = v.ValorApu.ToString("N0", EsCl),
                ApuPieza = v.ApuCodigo ?? string.Empty,
                Pu = v.Pu.ToString("N0", EsCl),
            }).ToList();

            // The unit price is the sum of the parts. For example, 0.36 m3 × 100,000 = 36,000, 90
            // kg × 1,000 = 90,000 and 4.2 m2 × 5,000 = 21,000, with no extras, give 147,000 per
            // piece, and 294,000 for 2 pieces.
            PrecioUnitarioItem = PrecioVolumenUnit + PrecioFeUnit + PrecioMoldeUnit + PrecioExtrasUnit;
            PrecioTotalItem = Math.Max(0d, CantidadPiezas) * PrecioUnitarioItem;

            return PrecioUnitarioItem;
        }

        /// <summary>
        /// Persists only the legacy shape: three core quantities and codes plus the `Extras` list.
        /// Variable rows are rebuilt from these fields on load.
        /// </summary>
        public ApuPieceBudgetRow ToModel()
        {
            return new ApuPieceBudgetRow
            {
                TakeoffId = TakeoffId,
                SourceObjectId = SourceObjectId,
                Pieza = Pieza,
                CantidadPiezas = CantidadPiezas,
                VolumenUnitario = VolumenUnitario,
                FeUnitario = FeUnitario,
                MoldeUnitario = MoldeUnitario,
                ApuVolumenCodigo = ApuVolumenCodigo,
                ApuFeCodigo = ApuFeCodigo,
                ApuMoldeCodigo = ApuMoldeCodigo,
                Extras = Extras,
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Replaces `VariableRows` with three fixed core rows (m3, kg, m2), followed by one
        /// "Adicional" row per stored extra. Blank extra names and units default to "Adicional" and
        /// "und".
        /// </summary>
        public void RebuildVariableRowsFromLegacy()
        {
            var rows = new List<ApuPanel.PieceVariableRowVm>
            {
                new()
                {
                    Tipo = "Volumen",
                    Nombre = "Volumen",
                    Cantidad = VolumenUnitario,
                    Unidad = "m3",
                    ApuCodigo = ApuVolumenCodigo,
                },
                new()
                {
                    Tipo = "Fe",
                    Nombre = "Fe",
                    Cantidad = FeUnitario,
                    Unidad = "kg",
                    ApuCodigo = ApuFeCodigo,
                },
                new()
                {
                    Tipo = "Molde",
                    Nombre = "Molde",
                    Cantidad = MoldeUnitario,
                    Unidad = "m2",
                    ApuCodigo = ApuMoldeCodigo,
                },
            };

            foreach (var extra in this.Extras)
            {
                rows.Add(new ApuPanel.PieceVariableRowVm
                {
                    Tipo = "Adicional",
                    Nombre = string.IsNullOrWhiteSpace(extra.Nombre) ? "Adicional" : extra.Nombre,
                    Cantidad = extra.CantidadUnitaria,
                    Unidad = string.IsNullOrWhiteSpace(extra.Unidad) ? "und" : extra.Unidad,
                    ApuCodigo = extra.ApuCodigo ?? string.Empty,
                });
            }

            this.VariableRows = rows;
            // Cards with extras start collapsed, because they have more than three rows.
            this.IsDetailsExpanded = rows.Count <= 3;
        }

        private static ApuDefinition? FindApuByCode(IEnumerable<ApuDefinition> apus, string? code)
        {
            return apus.FirstOrDefault(a => string.Equals(a.Codigo, code, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Blank input becomes 1 with two decimals. Text that parses with the panel's culture is
        /// clamped at zero and reformatted, so "-3" becomes 0 with two decimals. Unparsable text is
        /// kept as typed, trimmed.
        /// </summary>
        private static string NormalizeDraftQuantity(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 1.0.ToString("N2", EsCl);
            }

            if (double.TryParse(value, NumberStyles.Any, EsCl, out var parsed))
            {
                return Math.Max(0d, parsed).ToString("N2", EsCl);
            }

            return value.Trim();
        }

        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged(string? propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// One line of the cost summary: a concept, its amount, its share of the total and a coloured
    /// dot.
    /// </summary>
    private sealed class SummaryRowVm
    {
        public string Concepto { get; set; } = string.Empty;
        public string Monto { get; set; } = "0";
        public string Porcentaje { get; set; } = "0%";
        public Brush DotColor { get; set; } = Brushes.Gray;

        /// <summary>
        /// The share is amount / base × 100, rounded to a whole number: 250 of 1,000 gives "25%". A
        /// base of zero or less gives "0%". `dotColorHex` must be a colour string that
        /// `ColorConverter` accepts, such as "#FF8800".
        /// </summary>
        public static SummaryRowVm Create(string concepto, double monto, double totalBase, string dotColorHex)
        {
            var pct = totalBase <= 0d ? 0d : (monto / totalBase) * 100d;
            return new SummaryRowVm
            {
                Concepto = concepto,
                Monto = monto.ToString("N0", EsCl),
                Porcentaje = Math.Round(pct).ToString("N0", EsCl) + "%",
                DotColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dotColorHex)!),
            };
        }
    }

    public sealed class PieceExtraDisplayVm
    {
        public string Cubicacion { get; set; } = string.Empty;
        public string ValorApu { get; set; } = "0";
        public string ApuPieza { get; set; } = string.Empty;
        public string Pu { get; set; } = "0";
    }

    /// <summary>
    /// One editable line of a piece card. Its setters replace null with defaults ("Adicional",
    /// empty string or "und"), so bindings never see null text.
    /// </summary>
    public sealed class PieceVariableRowVm : INotifyPropertyChanged
    {
        private string _tipo = "Adicional";
        private string _nombre = string.Empty;
        private double _cantidad;
        private string _unidad = "und";
        private string _apuCodigo = string.Empty;
        private double _valorApu;
        private double _pu;
        private bool _hasMissingApu;

        public string Tipo
        {
            get => _tipo;
            set => SetField(ref _tipo, value ?? "Adicional");
        }

        public string Nombre
        {
            get => _nombre;
            set => SetField(ref _nombre, value ?? string.Empty);
        }

        public double Cantidad
        {
            get => _cantidad;
            set => SetField(ref _cantidad, value);
        }

        public string Unidad
        {
            get => _unidad;
            set => SetField(ref _unidad, value ?? "und");
        }

        public string ApuCodigo
        {
            get => _apuCodigo;
            set => SetField(ref _apuCodigo, value ?? string.Empty);
        }

        public double ValorApu
        {
            get => _valorApu;
            set => SetField(ref _valorApu, value);
        }

        public double Pu
        {
            get => _pu;
            set => SetField(ref _pu, value);
        }

        /// <summary>
        /// `Estado` is computed from this flag, so its change is raised whenever the flag changes.
        /// </summary>
        public bool HasMissingApu
        {
            get => _hasMissingApu;
            set
            {
                if (SetField(ref _hasMissingApu, value))
                {
                    OnPropertyChanged(nameof(Estado));
                }
            }
        }

        public string Estado => HasMissingApu ? "APU faltante" : "OK";

        public event PropertyChangedEventHandler? PropertyChanged;

        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged(string? propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    private sealed partial class ApuBackupEnvelope
    {
        public ApuProjectState? State { get; set; }
    }

    public sealed class PieceBudgetCardDescriptor
    {
        public string TakeoffId { get; set; } = string.Empty;
        public string Pieza { get; set; } = string.Empty;
        public double CantidadPiezas { get; set; }

        /// <summary>
        /// Combines the Id and name, for example "TK-2 · Viga". A blank Id shows "-" and a blank
        /// name shows "Sin nombre".
        /// </summary>
        public string DisplayName
        {
            get
            {
                var label = string.IsNullOrWhiteSpace(Pieza) ? "Sin nombre" : Pieza.Trim();
                return (string.IsNullOrWhiteSpace(TakeoffId) ? "-" : TakeoffId.Trim()) + " · " + label;
            }
        }
    }
}
