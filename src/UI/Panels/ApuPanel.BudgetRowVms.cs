/*
 * Provides the view models behind the panel's budget table. BudgetRowVm is one editable budget
 * line. It keeps base and current values for quantity and discount, and a base unit price with an
 * optional override, and raises change notifications for every value that derives from them.
 * BudgetTableRowVm is what the table displays. When it wraps exactly one BudgetRowVm, it reads
 * from that row and sends inline edits to it, then copies the row's values back into its own
 * fields. Otherwise it shows the snapshot given to its constructor and refuses edits. Both types
 * edit in the same order: Begin, then CommitOrRevert, then EndInlineEdit. The remaining small
 * classes and the record carry data for quick search, catalog lookups, transport rates and PDF
 * rendering.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;

namespace NorviLin.UI.Panels;

public partial class ApuPanel : UserControl
{
    public sealed partial class BudgetTableRowVm
    {
        /// <summary>
        /// These fields are the fallback shown whenever the table row does not wrap exactly one
        /// underlying row. SyncFromPrimaryRow refreshes them after every committed edit.
        /// </summary>
        private string _descripcion = string.Empty;
        private string _unidad = "und";
        private string _cantidadText = string.Empty;
        /// <summary>
        /// The discount is a multiplier on quantity in BudgetRowVm.EffectiveQuantityFactor, so the
        /// default of 1 leaves totals unchanged.
        /// </summary>
        private double _discount = 1;
        private string _discountText = string.Empty;
        private string _precioUnitarioText = string.Empty;
        private string _totalText = string.Empty;
        private string _origen = string.Empty;
        private string _sourceType = "Manual";
        private string _budgetGroupId = string.Empty;

        /// <summary>
        /// Builds the display snapshot from the given rows and precomputed texts. Only the unit
        /// price and Item are derived here; every other value is taken as passed in.
        /// </summary>
        public BudgetTableRowVm(
            IReadOnlyList<BudgetRowVm> rows,
            string sourceType,
            string descripcion,
            string unidad,
            double cantidad,
            string cantidadText,
            string discountText,
            string precioUnitarioText,
            double total,
            string totalText,
            string? budgetGroupId = null)
        {
            // ToList takes its own list, so later changes to the caller's collection do not change
            // which rows this table row represents.
            UnderlyingRows = rows.ToList();
            _sourceType = sourceType;
            _origen = sourceType;
            _descripcion = descripcion;
            _unidad = unidad;
            _cantidad = cantidad;
            _cantidadText = cantidadText;
            // Only the first row's discount is kept, so a group whose members have different
            // discounts shows the first member's value.
            _discount = rows.Count > 0 ? rows[0].Discount : 1;
            _discountText = discountText;
            // The unit price is derived as total divided by quantity; for example, a total of
            // 12000 over a quantity of 3 gives 4000. It is 0 when there are no rows or the
            // quantity is zero or negative.
            _precioUnitario = rows.Count > 0 && Math.Max(0, cantidad) > 0
                             ? total / Math.Max(0.000001, cantidad)
                             : 0;
            _precioUnitarioText = precioUnitarioText;
            _total = total;
            _totalText = totalText;
            _budgetGroupId = budgetGroupId ?? string.Empty;
            // The smallest item number among the rows is used, so a group sits at the position of
            // its earliest member. It is 0 when the list is empty.
            Item = rows.Count > 0 ? rows.Min(r => r.Item) : 0;
        }

        /// <summary>
        /// This is non-null only for exactly one underlying row. With zero or several rows, every
        /// property below falls back to the snapshot fields and every edit method returns without
        /// doing anything.
        /// </summary>
        private BudgetRowVm? PrimaryRow => UnderlyingRows.Count == 1 ? UnderlyingRows[0] : null;

        public IReadOnlyList<BudgetRowVm> UnderlyingRows { get; }

        public int Item { get; }

        /// <summary>
        /// Each display property reads live from the single wrapped row when there is one, so edits
        /// made on that row show up without a resync.
        /// </summary>
        public string Descripcion => PrimaryRow?.Descripcion ?? _descripcion;

        public string Unidad => PrimaryRow?.Unidad ?? _unidad;

        public double Cantidad => PrimaryRow?.Cantidad ?? _cantidad;

        public string CantidadText => PrimaryRow?.CantidadText ?? _cantidadText;

        public double Discount => PrimaryRow?.Discount ?? _discount;

        public string DiscountText => PrimaryRow?.DiscountText ?? _discountText;

        public double PrecioUnitario => PrimaryRow?.PrecioUnitario ?? _precioUnitario;

        public string PrecioUnitarioText => PrimaryRow?.PrecioUnitarioText ?? _precioUnitarioText;

        public double Total => PrimaryRow?.Total ?? _total;

        public string TotalText => PrimaryRow?.TotalText ?? _totalText;

        public string Origen => PrimaryRow?.Origen ?? _origen;

        public string SourceType => PrimaryRow?.SourceType ?? _sourceType;

        public string BudgetGroupId => PrimaryRow?.BudgetGroupId ?? _budgetGroupId;

        /// <summary>
        /// Source type comparison ignores case, so "manual" and "MANUAL" also count as manual.
        /// </summary>
        public bool IsManual => string.Equals(SourceType, "Manual", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A row counts as grouped when it has several rows or a non-blank group id, even if it
        /// wraps only one row.
        /// </summary>
        public bool IsGrouped => UnderlyingRows.Count > 1 || !string.IsNullOrWhiteSpace(BudgetGroupId);

        /// <summary>
        /// Product editing follows the wrapped row's own rule and is always false for multi-row
        /// aggregates.
        /// </summary>
        public bool CanEditProduct => PrimaryRow?.CanEditProduct ?? false;

        /// <summary>
        /// Quantity, discount and price are editable only for a single wrapped row that has no
        /// group id.
        /// </summary>
        public bool CanEditQuantity => PrimaryRow is not null && !IsGrouped;

        public bool CanEditDiscount => PrimaryRow is not null && !IsGrouped;

        public bool CanEditUnitPrice => PrimaryRow is not null && !IsGrouped;

        /// <summary>
        /// Returns the pending edit buffer while an edit is in progress; otherwise it returns the
        /// currently displayed text.
        /// </summary>
        public string EditingCantidadText
        {
            get => _editingCantidadText ?? CantidadText;
            set => _editingCantidadText = value;
        }

        public string EditingDiscountText
        {
            get => _editingDiscountText ?? DiscountText;
            set => _editingDiscountText = value;
        }

        public string EditingPrecioUnitarioText
        {
            get => _editingPrecioUnitarioText ?? PrecioUnitarioText;
            set => _editingPrecioUnitarioText = value;
        }

        /// <summary>
        /// Starting the edit on the underlying row first makes that row record its backup, and the
        /// row's edit text is then mirrored here.
        /// </summary>
        public void BeginCantidadEdit()
        {
            if (PrimaryRow is null)
            {
                return;
            }

            PrimaryRow.BeginCantidadEdit();
            _editingCantidadText = PrimaryRow.EditingCantidadText;
        }

        /// <summary>
        /// The row decides whether to parse or revert. Afterwards the local buffer is cleared and
        /// the snapshot is refreshed so the fallback fields match the row.
        /// </summary>
        public void CommitOrRevertCantidadEdit(string? text, bool forceRevert = false)
        {
            if (PrimaryRow is null)
            {
                return;
            }

            PrimaryRow.CommitOrRevertCantidadEdit(text, forceRevert);
            _editingCantidadText = null;
            SyncFromPrimaryRow();
        }

        public void BeginDiscountEdit()
        {
            if (PrimaryRow is null)
            {
                return;
            }

            PrimaryRow.BeginDiscountEdit();
            _editingDiscountText = PrimaryRow.EditingDiscountText;
        }

        public void CommitOrRevertDiscountEdit(string? text, bool forceRevert = false)
        {
            if (PrimaryRow is null)
            {
                return;
            }

            PrimaryRow.CommitOrRevertDiscountEdit(text, forceRevert);
            _editingDiscountText = null;
            SyncFromPrimaryRow();
        }

        public void BeginPrecioUnitarioEdit()
        {
            if (PrimaryRow is null)
            {
                return;
            }

            PrimaryRow.BeginPrecioUnitarioEdit();
            _editingPrecioUnitarioText = PrimaryRow.EditingPrecioUnitarioText;
        }

        public void CommitOrRevertPrecioUnitarioEdit(string? text, bool forceRevert = false)
        {
            if (PrimaryRow is null)
            {
                return;
            }

            PrimaryRow.CommitOrRevertPrecioUnitarioEdit(text, forceRevert);
            _editingPrecioUnitarioText = null;
            SyncFromPrimaryRow();
        }

        /// <summary>
        /// Clears all three local buffers even when there is no single wrapped row, so stale edit
        /// text never survives the end of an inline edit.
        /// </summary>
        public void EndInlineEdit()
        {
            PrimaryRow?.EndInlineEdit();
            _editingCantidadText = null;
            _editingDiscountText = null;
            _editingPrecioUnitarioText = null;
        }

        /// <summary>
        /// Copies every displayed value from the wrapped row into the fallback fields, keeping them
        /// in step after each commit.
        /// </summary>
        private void SyncFromPrimaryRow()
        {
            if (PrimaryRow is null)
            {
                return;
            }

            _descripcion = PrimaryRow.Descripcion;
            _unidad = PrimaryRow.Unidad;
            _cantidad = PrimaryRow.Cantidad;
            _cantidadText = PrimaryRow.CantidadText;
            _discount = PrimaryRow.Discount;
            _discountText = PrimaryRow.DiscountText;
            _precioUnitario = PrimaryRow.PrecioUnitario;
            _precioUnitarioText = PrimaryRow.PrecioUnitarioText;
            _total = PrimaryRow.Total;
            _totalText = PrimaryRow.TotalText;
            _origen = PrimaryRow.Origen;
            _sourceType = PrimaryRow.SourceType;
            _budgetGroupId = PrimaryRow.BudgetGroupId;
        }
    }

    /// <summary>
    /// Bundles the form data, narration rows, section definitions and document state needed to
    /// render a budget PDF.
    /// </summary>
    private sealed record BudgetNPdfRenderContext(
        CosteoBudgetFormData Form,
        IReadOnlyList<CosteoNarrationRow> Rows,
        string Narration,
        string ModelName,
        IReadOnlyList<CosteoPdfSectionDefinition> Sections,
        BudgetNDocumentState Document);

    /// <summary>
    /// DisplayText joins the four fields with " | "; for example, "A1", "Tubo", "m" and "1500"
    /// display as "A1 | Tubo | m | 1500".
    /// </summary>
    private sealed class ApuQuickSearchSuggestionVm
    {
        public string Codigo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Unidad { get; set; } = string.Empty;
        public string Venta { get; set; } = "0";
        public string DisplayText => $"{Codigo} | {Nombre} | {Unidad} | {Venta}";
    }

    /// <summary>
    /// Sale and cost values are held as strings and default to "0".
    /// </summary>
    private sealed class ApuCatalogVm
    {
        public string Codigo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Unidad { get; set; } = string.Empty;
        public string CostoNeto { get; set; } = "0";
        public string ValorVenta { get; set; } = "0";
    }

    /// <summary>
    /// PrecioVenta, Km and ValorPorKm are stored independently, and nothing here keeps them
    /// consistent with one another.
    /// </summary>
    public sealed class TransportRateVm
    {
        public string TipoEquipo { get; set; } = string.Empty;
        public string Destino { get; set; } = string.Empty;
        public double PrecioVenta { get; set; }
        public double Km { get; set; }
        public double ValorPorKm { get; set; }
    }
    /// <summary>
    /// Has the same shape as TransportRateVm.
    /// </summary>
    public sealed class TransportRateSnapshot
    {
        public string TipoEquipo { get; set; } = string.Empty;
        public string Destino { get; set; } = string.Empty;
        public double PrecioVenta { get; set; }
        public double Km { get; set; }
        public double ValorPorKm { get; set; }
    }

    public sealed partial class BudgetRowVm : INotifyPropertyChanged
    {
        /// <summary>
        /// Quantity and discount each keep a base value beside the current one; the unit price
        /// keeps a base plus a nullable override.
        /// </summary>
        private string _descripcion = string.Empty;
        private string _unidad = "und";
        private double _cantidadBase = 1;
        private double _cantidad = 1;
        private double _basePrecioUnitario;
        /// <summary>
        /// A null override means the base price is in effect.
        /// </summary>
        private double? _precioUnitarioOverride;
        private double _discountBase = 1;
        private double _discount = 1;
        private string? _editingCantidadText;
        private string? _editingPrecioUnitarioText;
        private string? _editingDiscountText;
        /// <summary>
        /// Edit backups are non-null only between a Begin call and the matching CommitOrRevert
        /// call.
        /// </summary>
        private double? _cantidadEditBackup;
        private double? _precioUnitarioEditBackup;
        private double? _discountEditBackup;
                private string _origen = "Manual";
                private string _sourceType = "Manual";
                private string _apuCodigo = string.Empty;
                private string _pieceKey = string.Empty;
                private string _budgetGroupId = string.Empty;

        public BudgetRowVm()
        {
        }

        /// <summary>
        /// Copies the model's fields directly, with no rounding and no notifications. Base quantity
        /// and base discount fall back to the current values when the model has none, and the base
        /// price is clamped to at least 0.
        /// </summary>
        public BudgetRowVm(ApuBudgetLine model)
        {
            _descripcion = model.Descripcion;
            _unidad = model.Unidad;
            _cantidadBase = model.CantidadBase ?? model.Cantidad;
            _cantidad = model.Cantidad;
            _basePrecioUnitario = Math.Max(0, model.PrecioUnitario);
            _precioUnitarioOverride = model.PrecioUnitarioOverride;
            _discountBase = model.DiscountBase ?? model.Discount;
            _discount = model.Discount;
            _origen = model.Origen;
            _sourceType = NormalizeBudgetSourceType(model.Origen);
            _apuCodigo = model.ApuCodigo;
            _pieceKey = model.PieceKey;
            _budgetGroupId = model.BudgetGroupId ?? string.Empty;
        }

        public bool IsManual => string.Equals(SourceType, "Manual", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only manual rows allow changing the product, while quantity, discount and price are
        /// always editable on a single line.
        /// </summary>
        public bool CanEditProduct => IsManual;

        public bool CanEditQuantity => true;

        public bool CanEditDiscount => true;

        public bool CanEditUnitPrice => true;

        /// <summary>
        /// The override flags use a 0.000001 tolerance to ignore floating point noise. The price
        /// flag compares the effective price with the base, so an override equal to the base does
        /// not count as overridden.
        /// </summary>
        public bool IsCantidadOverridden => Math.Abs(Cantidad - CantidadBase) > 0.000001;

        public bool IsPrecioUnitarioOverridden => Math.Abs(PrecioUnitario - _basePrecioUnitario) > 0.000001;
        public bool IsDiscountOverridden => Math.Abs(Discount - DiscountBase) > 0.000001;

        public int Item { get; set; }

        public string Descripcion
        {
            get => _descripcion;
            set => SetField(ref _descripcion, value ?? string.Empty);
        }

        public string Unidad
        {
            get => _unidad;
            set => SetField(ref _unidad, string.IsNullOrWhiteSpace(value) ? "und" : value);
        }

        /// <summary>
        /// Manual rows round to whole units away from zero, so 2.5 becomes 3, while other rows keep
        /// decimals. Negative values clamp to 0. This setter does not change Cantidad.
        /// </summary>
        public double CantidadBase
        {
            get => _cantidadBase;
            set
            {
                var normalized = IsManual
                    ? Math.Max(0, Math.Round(value, 0, MidpointRounding.AwayFromZero))
                    : Math.Max(0, value);
                if (SetField(ref _cantidadBase, normalized))
                {
                    OnPropertyChanged(nameof(CantidadBaseText));
                    OnPropertyChanged(nameof(IsCantidadOverridden));
                }
            }
        }

        /// <summary>
        /// Manual quantities format as whole numbers; other rows show up to three decimals, using
        /// the EsCl culture.
        /// </summary>
        public string CantidadBaseText => IsManual
            ? Math.Round(CantidadBase, 0, MidpointRounding.AwayFromZero).ToString("N0", EsCl)
            : CantidadBase.ToString("#,0.###", EsCl);

        /// <summary>
        /// The overridden state is read before the base changes, so a quantity that tracked the old
        /// base follows the new one. For example, with base 2 and quantity 2, setting the base to 5
        /// makes the quantity 5. With base 2 and quantity 4, the quantity stays 4.
        /// </summary>
        public void SetCantidadBase(double value, bool applyToQuantityWhenUnchanged = true)
        {
            var normalized = IsManual
                ? Math.Max(0, Math.Round(value, 0, MidpointRounding.AwayFromZero))
                : Math.Max(0, value);
            var previouslyOverridden = IsCantidadOverridden;
            if (SetField(ref _cantidadBase, normalized))
            {
                OnPropertyChanged(nameof(CantidadBaseText));
                OnPropertyChanged(nameof(IsCantidadOverridden));
            }

            if (applyToQuantityWhenUnchanged && !previouslyOverridden)
            {
                Cantidad = normalized;
            }
        }

        /// <summary>
        /// Applies the same normalization as the base quantity. Because the quantity feeds Total,
        /// every dependent text and flag is notified when the stored value changes.
        /// </summary>
        public double Cantidad
        {
            get => _cantidad;
            set
            {
                var normalized = IsManual
                    ? Math.Max(0, Math.Round(value, 0, MidpointRounding.AwayFromZero))
                    : Math.Max(0, value);
                if (SetField(ref _cantidad, normalized))
                {
                    OnPropertyChanged(nameof(CantidadText));
                    OnPropertyChanged(nameof(CantidadBaseText));
                    OnPropertyChanged(nameof(IsCantidadOverridden));
                    OnPropertyChanged(nameof(Total));
                    OnPropertyChanged(nameof(TotalText));
                }
            }
        }

        public string CantidadText
        {
            get => IsManual
                ? Math.Round(Cantidad, 0, MidpointRounding.AwayFromZero).ToString("N0", EsCl)
                : Cantidad.ToString("#,0.###", EsCl);
            // Assigning text goes through flexible parsing and then the normalizing setter.
            set => Cantidad = ParseFlexibleNumber(value);
        }

        public string EditingCantidadText
        {
            get => _editingCantidadText ?? CantidadText;
            set => _editingCantidadText = value;
        }

        /// <summary>
        /// The ??= keeps the first backup if Begin is called twice without a commit, so a revert
        /// returns to the value from before the first edit.
        /// </summary>
        public void BeginCantidadEdit()
        {
            _cantidadEditBackup ??= Cantidad;
            _editingCantidadText = CantidadText;
            OnPropertyChanged(nameof(EditingCantidadText));
        }

        /// <summary>
        /// The parsed text is applied only when the revert is not forced and the text is non-blank
        /// and parses. Otherwise the backup is restored, or the current value if Begin was never
        /// called. Notifications are raised even when the value did not change, so bound cells
        /// refresh after the buffer is cleared.
        /// </summary>
        public void CommitOrRevertCantidadEdit(string? text, bool forceRevert = false)
        {
            var backup = _cantidadEditBackup ?? Cantidad;
            if (!forceRevert && !string.IsNullOrWhiteSpace(text) && TryParseFlexibleNumber(text, out var parsed))
            {
                Cantidad = parsed;
            }
            else
            {
                Cantidad = backup;
            }

            _cantidadEditBackup = null;
            _editingCantidadText = null;
            OnPropertyChanged(nameof(EditingCantidadText));
            OnPropertyChanged(nameof(CantidadText));
            OnPropertyChanged(nameof(CantidadBaseText));
            OnPropertyChanged(nameof(IsCantidadOverridden));
            OnPropertyChanged(nameof(Total));
            OnPropertyChanged(nameof(TotalText));
        }

        /// <summary>
        /// Reads the override when one is set, otherwise the base price. The setter always stores
        /// an override, even when the new value equals the base.
        /// </summary>
        public double PrecioUnitario
        {
            get => _precioUnitarioOverride ?? _basePrecioUnitario;
            set
            {
                var normalized = Math.Max(0, value);
                if (SetField(ref _precioUnitarioOverride, normalized))
                {
                    OnPropertyChanged(nameof(PrecioUnitarioText));
                    OnPropertyChanged(nameof(IsPrecioUnitarioOverridden));
                    OnPropertyChanged(nameof(Total));
                    OnPropertyChanged(nameof(TotalText));
                }
            }
        }

        public string PrecioUnitarioText
        {
            // The displayed price is rounded to whole units away from zero.
            get => Math.Round(PrecioUnitario, 0, MidpointRounding.AwayFromZero).ToString("N0", EsCl);
            set => PrecioUnitario = ParseFlexibleNumber(value);
        }

        public string EditingPrecioUnitarioText
        {
            get => _editingPrecioUnitarioText ?? PrecioUnitarioText;
            set => _editingPrecioUnitarioText = value;
        }

        public void BeginPrecioUnitarioEdit()
        {
            // As with quantity, only the first backup is kept until the edit is committed or
            // reverted.
            _precioUnitarioEditBackup ??= PrecioUnitario;
            _editingPrecioUnitarioText = PrecioUnitarioText;
            OnPropertyChanged(nameof(EditingPrecioUnitarioText));
        }

        /// <summary>
        /// A revert also goes through the setter, so the restored price is stored as an override
        /// even if the row had none before the edit.
        /// </summary>
        public void CommitOrRevertPrecioUnitarioEdit(string? text, bool forceRevert = false)
        {
            var backup = _precioUnitarioEditBackup ?? PrecioUnitario;
            if (!forceRevert && !string.IsNullOrWhiteSpace(text) && TryParseFlexibleNumber(text, out var parsed))
            {
                PrecioUnitario = parsed;
            }
            else
            {
                PrecioUnitario = backup;
            }

            _precioUnitarioEditBackup = null;
            _editingPrecioUnitarioText = null;
            OnPropertyChanged(nameof(EditingPrecioUnitarioText));
            OnPropertyChanged(nameof(PrecioUnitarioText));
            OnPropertyChanged(nameof(IsPrecioUnitarioOverridden));
            OnPropertyChanged(nameof(Total));
            OnPropertyChanged(nameof(TotalText));
        }

        public string Origen
        {
            get => _origen;
            set => SetField(ref _origen, value ?? string.Empty);
        }

        /// <summary>
        /// A blank value becomes "Manual". When the row becomes manual, any price override is
        /// dropped and the base price applies again.
        /// </summary>
        public string SourceType
        {
            get => _sourceType;
            set
            {
                if (SetField(ref _sourceType, string.IsNullOrWhiteSpace(value) ? "Manual" : value))
                {
                    if (IsManual)
                    {
                        _precioUnitarioOverride = null;
                    }

                    OnPropertyChanged(nameof(Total));
                    OnPropertyChanged(nameof(TotalText));
                }
            }
        }

        public string ApuCodigo
        {
            get => _apuCodigo;
            set => SetField(ref _apuCodigo, value ?? string.Empty);
        }

        public string PieceKey
        {
            get => _pieceKey;
            set => SetField(ref _pieceKey, value ?? string.Empty);
        }

        public string BudgetGroupId
        {
            get => _budgetGroupId;
            set => SetField(ref _budgetGroupId, value ?? string.Empty);
        }

        /// <summary>
        /// Discount is a multiplier on quantity, clamped to at least 0.
        /// </summary>
        public double Discount
        {
            get => _discount;
            set
            {
                var normalized = Math.Max(0, value);
                if (SetField(ref _discount, normalized))
                {
                    OnPropertyChanged(nameof(DiscountText));
                    OnPropertyChanged(nameof(IsDiscountOverridden));
                    OnPropertyChanged(nameof(Total));
                    OnPropertyChanged(nameof(TotalText));
                }
            }
        }

        public string DiscountText
        {
            // Shows up to three decimals, so 0.9 and 1 display without padding zeros.
            get => Discount.ToString("#,0.###", EsCl);
            set => Discount = ParseFlexibleNumber(value);
        }

        public string EditingDiscountText
        {
            get => _editingDiscountText ?? DiscountText;
            set => _editingDiscountText = value;
        }

        /// <summary>
        /// The base discount only affects the overridden flag and never changes Total.
        /// </summary>
        public double DiscountBase
        {
            get => _discountBase;
            set
            {
                var normalized = Math.Max(0, value);
                if (SetField(ref _discountBase, normalized))
                {
                    OnPropertyChanged(nameof(IsDiscountOverridden));
                }
            }
        }

        /// <summary>
        /// Keeps the first backup, like the other Begin methods.
        /// </summary>
        public void BeginDiscountEdit()
        {
            _discountEditBackup ??= Discount;
            _editingDiscountText = DiscountText;
            OnPropertyChanged(nameof(EditingDiscountText));
        }

        /// <summary>
        /// Follows the same commit-or-revert rule as quantity: blank, unparsable or forced input
        /// restores the backup.
        /// </summary>
        public void CommitOrRevertDiscountEdit(string? text, bool forceRevert = false)
        {
            var backup = _discountEditBackup ?? Discount;
            if (!forceRevert && !string.IsNullOrWhiteSpace(text) && TryParseFlexibleNumber(text, out var parsed))
            {
                Discount = parsed;
            }
            else
            {
                Discount = backup;
            }

            _discountEditBackup = null;
            _editingDiscountText = null;
            OnPropertyChanged(nameof(EditingDiscountText));
            OnPropertyChanged(nameof(DiscountText));
            OnPropertyChanged(nameof(IsDiscountOverridden));
            OnPropertyChanged(nameof(Total));
            OnPropertyChanged(nameof(TotalText));
        }

        /// <summary>
        /// Negative parts are treated as 0; for example, a quantity of 3 with a discount of 0.9
        /// gives a factor of 2.7.
        /// </summary>
        public double EffectiveQuantityFactor => Math.Max(0, Cantidad) * Math.Max(0, Discount);

        /// <summary>
        /// With a factor of 2.7 and a price of 1000, the total is 2700. Math.Round without a mode
        /// rounds halves to even, so 2.5 becomes 2, unlike the away-from-zero rounding used for the
        /// texts.
        /// </summary>
        public double Total => Math.Round(EffectiveQuantityFactor * PrecioUnitario);

        public string TotalText => Total.ToString("#,0.###", EsCl);

        /// <summary>
        /// Changes only the base price and leaves any override in place, returning early when the
        /// value is unchanged. Total is notified for non-manual rows without an override and for
        /// every manual row. A non-manual row with an override gets no Total notification, since
        /// its effective price does not depend on the base.
        /// </summary>
        public void SetBasePrecioUnitario(double value)
        {
            var normalized = Math.Max(0, value);
            if (EqualityComparer<double>.Default.Equals(_basePrecioUnitario, normalized))
            {
                return;
            }

            _basePrecioUnitario = normalized;
            OnPropertyChanged(nameof(PrecioUnitario));
            OnPropertyChanged(nameof(PrecioUnitarioText));
            OnPropertyChanged(nameof(IsPrecioUnitarioOverridden));

            if (!IsManual && !_precioUnitarioOverride.HasValue)
            {
                OnPropertyChanged(nameof(Total));
                OnPropertyChanged(nameof(TotalText));
            }

            if (IsManual)
            {
                OnPropertyChanged(nameof(Total));
                OnPropertyChanged(nameof(TotalText));
            }
        }
    }
}
