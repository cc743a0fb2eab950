/*
 * Converts one block of a PDF quote layout between its persisted state, an editable view model
 * that raises change notifications, and the section definition that is handed on for rendering.
 * FromPersistedState builds a block from stored state, filling defaults for anything missing and
 * reading boolean flags from string settings. Clone and CopyFrom duplicate a block through helpers
 * that rebuild the layout, appearance and dictionary objects, so the two blocks do not share those
 * objects. ToSectionDefinition flattens the block into per-kind option objects. Display properties
 * derive a title, hint, accent brush, margin and selector visibility from Kind and ContainerId.
 * Bound property setters go through SetField, which raises PropertyChanged only when the value
 * actually changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;

namespace NorviLin.UI.Panels;

public partial class ApuPanel
{
    public sealed partial class BudgetNBlockVm : INotifyPropertyChanged
    {
        /// <summary>
        /// Builds a block from stored state and also accepts null, which yields a Formulario block
        /// with fresh default layouts. Type is parsed ignoring case, so "tabla" gives Tabla. A null
        /// Type or an unknown name falls back to Formulario. The stored Id goes to the constructor,
        /// so a restored block keeps its identity.
        /// </summary>
        public static BudgetNBlockVm FromPersistedState(BudgetNModuleState? state)
        {
            var kind = Enum.TryParse<CosteoPdfSectionKind>(state?.Type, true, out var parsedKind) ? parsedKind : CosteoPdfSectionKind.Formulario;
            var vm = new BudgetNBlockVm(kind, state?.Id);
            // A blank or whitespace title is not copied, so the block keeps the title already on
            // the new instance, and DisplayTitle can fall back to the kind's default name.
            if (!string.IsNullOrWhiteSpace(state?.Title))
            {
                vm.Title = state.Title;
            }

            // Each missing layout or appearance object is replaced with a new default instance, so
            // later code can read FormLayout, TableLayout, SectionLayout and Appearance without
            // null checks.
            vm.FormLayout = state?.FormLayout ?? new BudgetNFormLayoutState();
            vm.TableLayout = state?.TableLayout ?? new BudgetNTableLayoutState();
            vm.SectionLayout = state?.SectionLayout ?? new BudgetNSectionLayoutState();
            vm.Appearance = state?.Appearance ?? new BudgetNModuleAppearanceState();
            vm.ContainerId = state?.ContainerId ?? string.Empty;
            vm.LayoutRow = state?.LayoutRow ?? 0;
            vm.LayoutColumn = state?.LayoutColumn ?? 0;
            // Spans are clamped to at least 1, so a stored 0 or -2 becomes 1 and a missing span
            // also becomes 1. Row, column and order are not clamped and may stay negative.
            vm.LayoutRowSpan = Math.Max(1, state?.LayoutRowSpan ?? 1);
            vm.LayoutColumnSpan = Math.Max(1, state?.LayoutColumnSpan ?? 1);
            vm.LayoutOrder = state?.LayoutOrder ?? 0;
            vm.StyleId = state?.StyleId ?? string.Empty;
            // The lifted comparison is false when state is null, so a null state, a stored 0 or a
            // negative version all give version 1. Only a positive stored version is kept.
            vm.StyleVersion = state?.StyleVersion > 0 ? state!.StyleVersion : 1;
            vm.StyleSnapshotJson = state?.StyleSnapshotJson ?? string.Empty;
            // Overrides are copied into a new dictionary that ignores case, so "ShowTitle" and
            // "showtitle" find the same entry later in ToSectionDefinition, and edits to the block
            // do not reach the state's dictionary.
            vm.DocumentOverrides = state?.DocumentOverrides is null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(state.DocumentOverrides, StringComparer.OrdinalIgnoreCase);

            // Without a settings map, every boolean flag keeps the value the constructor gave it.
            if (state?.Settings is null)
            {
                return vm;
            }

            // Each flag passes its current value as the fallback. A missing key or an unparsable
            // string such as "yes" leaves the flag unchanged. "True" or "false" in any letter case
            // is applied.
            vm.ShowLogo = ReadBool(state.Settings, "ShowLogo", vm.ShowLogo);
            vm.ShowCompanyInfo = ReadBool(state.Settings, "ShowCompanyInfo", vm.ShowCompanyInfo);
            vm.ShowCustomerInfo = ReadBool(state.Settings, "ShowCustomerInfo", vm.ShowCustomerInfo);
            vm.ShowExecutiveInfo = ReadBool(state.Settings, "ShowExecutiveInfo", vm.ShowExecutiveInfo);
            vm.ShowQuoteBox = ReadBool(state.Settings, "ShowQuoteBox", vm.ShowQuoteBox);
            vm.ForceBudgetMode = ReadBool(state.Settings, "ForceBudgetMode", vm.ForceBudgetMode);
            vm.ShowItemColumn = ReadBool(state.Settings, "ShowItemColumn", vm.ShowItemColumn);
            vm.ShowOriginColumn = ReadBool(state.Settings, "ShowOriginColumn", vm.ShowOriginColumn);
            vm.ShowPieceColumn = ReadBool(state.Settings, "ShowPieceColumn", vm.ShowPieceColumn);
            vm.ShowQuantityColumn = ReadBool(state.Settings, "ShowQuantityColumn", vm.ShowQuantityColumn);
            vm.ShowUnitPriceColumn = ReadBool(state.Settings, "ShowUnitPriceColumn", vm.ShowUnitPriceColumn);
            vm.ShowTotalColumn = ReadBool(state.Settings, "ShowTotalColumn", vm.ShowTotalColumn);
            vm.CompactSpacing = ReadBool(state.Settings, "CompactSpacing", vm.CompactSpacing);
            vm.IncludeDeliveries = ReadBool(state.Settings, "IncludeDeliveries", vm.IncludeDeliveries);
            vm.IncludeAdditionalNotes = ReadBool(state.Settings, "IncludeAdditionalNotes", vm.IncludeAdditionalNotes);
            vm.IncludeNarration = ReadBool(state.Settings, "IncludeNarration", vm.IncludeNarration);
            vm.IncludePaymentTerms = ReadBool(state.Settings, "IncludePaymentTerms", vm.IncludePaymentTerms);
            vm.IncludeValidity = ReadBool(state.Settings, "IncludeValidity", vm.IncludeValidity);
            return vm;
        }
        /// <summary>
        /// Returns the parsed value only when the key exists and bool.TryParse succeeds. In every
        /// other case it returns the fallback.
        /// </summary>
        private static bool ReadBool(IReadOnlyDictionary<string, string> settings, string key, bool fallback)
            => settings.TryGetValue(key, out var value) && bool.TryParse(value, out var parsed) ? parsed : fallback;
        /// <summary>
        /// Each flag setter goes through SetField, so bindings are notified under the property's
        /// own name, and only when the value changes.
        /// </summary>
        public bool ShowLogo { get => _showLogo; set => SetField(ref _showLogo, value); }
        public bool ShowCompanyInfo { get => _showCompanyInfo; set => SetField(ref _showCompanyInfo, value); }
        public bool ShowCustomerInfo { get => _showCustomerInfo; set => SetField(ref _showCustomerInfo, value); }
        public bool ShowExecutiveInfo { get => _showExecutiveInfo; set => SetField(ref _showExecutiveInfo, value); }
        public bool ShowQuoteBox { get => _showQuoteBox; set => SetField(ref _showQuoteBox, value); }
        public bool ForceBudgetMode { get => _forceBudgetMode; set => SetField(ref _forceBudgetMode, value); }
        public bool ShowItemColumn { get => _showItemColumn; set => SetField(ref _showItemColumn, value); }
        public bool ShowOriginColumn { get => _showOriginColumn; set => SetField(ref _showOriginColumn, value); }
        public bool ShowPieceColumn { get => _showPieceColumn; set => SetField(ref _showPieceColumn, value); }
        public bool ShowQuantityColumn { get => _showQuantityColumn; set => SetField(ref _showQuantityColumn, value); }
        public bool ShowUnitPriceColumn { get => _showUnitPriceColumn; set => SetField(ref _showUnitPriceColumn, value); }
        public bool ShowTotalColumn { get => _showTotalColumn; set => SetField(ref _showTotalColumn, value); }
        public bool CompactSpacing { get => _compactSpacing; set => SetField(ref _compactSpacing, value); }
        public bool IncludeDeliveries { get => _includeDeliveries; set => SetField(ref _includeDeliveries, value); }
        public bool IncludeAdditionalNotes { get => _includeAdditionalNotes; set => SetField(ref _includeAdditionalNotes, value); }
        public bool IncludeNarration { get => _includeNarration; set => SetField(ref _includeNarration, value); }
        public bool IncludePaymentTerms { get => _includePaymentTerms; set => SetField(ref _includePaymentTerms, value); }
        public bool IncludeValidity { get => _includeValidity; set => SetField(ref _includeValidity, value); }
        /// <summary>
        /// For example, a Tabla block with a blank title shows "Tabla".
        /// </summary>
        public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? GetDefaultTitle(Kind) : Title;
        /// <summary>
        /// Only table blocks append their data source, for example "Tabla - " followed by
        /// TableLayout.DataSource. Every other kind shows just its default name.
        /// </summary>
        public string DisplayType => Kind == CosteoPdfSectionKind.Tabla
            ? $"{GetDefaultTitle(Kind)} - {TableLayout.DataSource}"
            : GetDefaultTitle(Kind);
        /// <summary>
        /// True only for Seccion blocks, which group other modules.
        /// </summary>
        public bool IsContainer => Kind == CosteoPdfSectionKind.Seccion;
        /// <summary>
        /// A block with a non-blank ContainerId is indented 18 units on the left to show it sits
        /// inside a container. Every block gets 7 units of bottom margin.
        /// </summary>
        public Thickness CanvasMargin => string.IsNullOrWhiteSpace(ContainerId)
            ? new Thickness(0, 0, 0, 7)
            : new Thickness(18, 0, 0, 7);
        /// <summary>
        /// The style selector is shown only for Formulario blocks and is collapsed for every other
        /// kind.
        /// </summary>
        public Visibility StyleSelectorVisibility => Kind == CosteoPdfSectionKind.Formulario
            ? Visibility.Visible
            : Visibility.Collapsed;

        /// <summary>
        /// Kinds not listed fall back to the enum member name, so adding a new kind still gives a
        /// readable title.
        /// </summary>
        private static string GetDefaultTitle(CosteoPdfSectionKind kind)
            => kind switch
            {
                CosteoPdfSectionKind.Encabezado => "Encabezado",
                CosteoPdfSectionKind.Formulario => "Formulario",
                CosteoPdfSectionKind.Seccion => "Contenedor",
                CosteoPdfSectionKind.Tabla => "Tabla",
                CosteoPdfSectionKind.Texto => "Texto",
                CosteoPdfSectionKind.Totales => "Totales",
                CosteoPdfSectionKind.Entregas => "Entregas",
                CosteoPdfSectionKind.FormaPago => "Forma de pago",
                CosteoPdfSectionKind.DatosBancarios => "Datos bancarios",
                CosteoPdfSectionKind.Firma => "Firma",
                CosteoPdfSectionKind.PiePagina => "Pie de página",
                _ => kind.ToString()
            };

        /// <summary>
        /// Kinds not listed get an empty hint.
        /// </summary>
        public string DisplayHint => Kind switch
        {
            CosteoPdfSectionKind.Encabezado => "Logo, correlativo, fecha y datos principales.",
            CosteoPdfSectionKind.Formulario => "Encabezado y datos de la cotización.",
            CosteoPdfSectionKind.Seccion => "Contenedor para agrupar módulos dentro de una sección del documento.",
            CosteoPdfSectionKind.Tabla => "Cuerpo con los ítems del presupuesto.",
            CosteoPdfSectionKind.Texto => "Texto de condiciones, entrega y narración.",
            CosteoPdfSectionKind.Totales => "Subtotal, IVA y total del documento.",
            CosteoPdfSectionKind.Entregas => "Plazos y disponibilidad de entrega.",
            CosteoPdfSectionKind.FormaPago => "Condiciones de pago y vigencia.",
            CosteoPdfSectionKind.DatosBancarios => "Información bancaria de la empresa.",
            CosteoPdfSectionKind.Firma => "Firmante y cargo responsable.",
            CosteoPdfSectionKind.PiePagina => "Sitio web, numeración y texto inferior.",
            _ => string.Empty
        };

        /// <summary>
        /// A new brush is created on every read, so callers do not share one brush instance.
        /// </summary>
        public SolidColorBrush DisplayAccentBrush
            => new(ParseDisplayColor(Kind));

        /// <summary>
        /// Maps each kind to a hex string that ColorConverter parses into a Color. Any kind not
        /// listed gets the final fallback color, so the cast always receives a valid string.
        /// </summary>
        private static Color ParseDisplayColor(CosteoPdfSectionKind kind)
            => (Color)ColorConverter.ConvertFromString(kind switch
            {
                CosteoPdfSectionKind.Encabezado => "#D94F4F",
                CosteoPdfSectionKind.Formulario => "#4C8DFF",
                CosteoPdfSectionKind.Seccion => "#64748B",
                CosteoPdfSectionKind.Tabla => "#2EB872",
                CosteoPdfSectionKind.Texto => "#E3A33B",
                CosteoPdfSectionKind.Totales => "#9B6BFF",
                CosteoPdfSectionKind.Entregas => "#1BA6A6",
                CosteoPdfSectionKind.FormaPago => "#D86B9B",
                CosteoPdfSectionKind.DatosBancarios => "#2C9CDB",
                CosteoPdfSectionKind.Firma => "#8B95A7",
                CosteoPdfSectionKind.PiePagina => "#6F7785",
                _ => "#7F8794"
            });

        /// <summary>
        /// The copy keeps the same Kind and Id, so it represents the same block, not a new one.
        /// Layout, appearance and override objects are rebuilt through the Clone helpers. The
        /// initializer runs the property setters, but the new instance has no subscribers yet, so
        /// those notifications reach no one.
        /// </summary>
        public BudgetNBlockVm Clone()
            => new(Kind, Id)
            {
                Title = Title,
                ContainerId = ContainerId,
                LayoutRow = LayoutRow,
                LayoutColumn = LayoutColumn,
                LayoutRowSpan = LayoutRowSpan,
                LayoutColumnSpan = LayoutColumnSpan,
                LayoutOrder = LayoutOrder,
                SectionLayout = CloneSectionLayout(SectionLayout),
                Appearance = CloneAppearance(Appearance),
                StyleId = StyleId,
                StyleVersion = StyleVersion,
                StyleSnapshotJson = StyleSnapshotJson,
                DocumentOverrides = new Dictionary<string, string>(DocumentOverrides, StringComparer.OrdinalIgnoreCase),
                FormLayout = CloneFormLayout(FormLayout),
                TableLayout = CloneTableLayout(TableLayout),
                ShowLogo = ShowLogo,
                ShowCompanyInfo = ShowCompanyInfo,
                ShowCustomerInfo = ShowCustomerInfo,
                ShowExecutiveInfo = ShowExecutiveInfo,
                ShowQuoteBox = ShowQuoteBox,
                ForceBudgetMode = ForceBudgetMode,
                ShowItemColumn = ShowItemColumn,
                ShowOriginColumn = ShowOriginColumn,
                ShowPieceColumn = ShowPieceColumn,
                ShowQuantityColumn = ShowQuantityColumn,
                ShowUnitPriceColumn = ShowUnitPriceColumn,
                ShowTotalColumn = ShowTotalColumn,
                CompactSpacing = CompactSpacing,
                IncludeDeliveries = IncludeDeliveries,
                IncludeAdditionalNotes = IncludeAdditionalNotes,
                IncludeNarration = IncludeNarration,
                IncludePaymentTerms = IncludePaymentTerms,
                IncludeValidity = IncludeValidity
            };

        /// <summary>
        /// Overwrites this instance in place so that existing bindings to it stay attached. A null
        /// source is ignored. Id is not copied, so this block keeps its own identity while taking
        /// the source's kind and content. Layout objects and dictionaries are rebuilt, not shared
        /// with the source.
        /// </summary>
        public void CopyFrom(BudgetNBlockVm source)
        {
            if (source is null) return;
            Kind = source.Kind;
            Title = source.Title;
            ContainerId = source.ContainerId;
            LayoutRow = source.LayoutRow;
            LayoutColumn = source.LayoutColumn;
            LayoutRowSpan = source.LayoutRowSpan;
            LayoutColumnSpan = source.LayoutColumnSpan;
            LayoutOrder = source.LayoutOrder;
            SectionLayout = CloneSectionLayout(source.SectionLayout);
            Appearance = CloneAppearance(source.Appearance);
            StyleId = source.StyleId;
            StyleVersion = source.StyleVersion;
            StyleSnapshotJson = source.StyleSnapshotJson;
            DocumentOverrides = new Dictionary<string, string>(source.DocumentOverrides, StringComparer.OrdinalIgnoreCase);
            FormLayout = CloneFormLayout(source.FormLayout);
            TableLayout = CloneTableLayout(source.TableLayout);
            ShowLogo = source.ShowLogo;
            ShowCompanyInfo = source.ShowCompanyInfo;
            ShowCustomerInfo = source.ShowCustomerInfo;
            ShowExecutiveInfo = source.ShowExecutiveInfo;
            ShowQuoteBox = source.ShowQuoteBox;
            ForceBudgetMode = source.ForceBudgetMode;
            ShowItemColumn = source.ShowItemColumn;
            ShowOriginColumn = source.ShowOriginColumn;
            ShowPieceColumn = source.ShowPieceColumn;
            ShowQuantityColumn = source.ShowQuantityColumn;
            ShowUnitPriceColumn = source.ShowUnitPriceColumn;
            ShowTotalColumn = source.ShowTotalColumn;
            CompactSpacing = source.CompactSpacing;
            IncludeDeliveries = source.IncludeDeliveries;
            IncludeAdditionalNotes = source.IncludeAdditionalNotes;
            IncludeNarration = source.IncludeNarration;
            IncludePaymentTerms = source.IncludePaymentTerms;
            IncludeValidity = source.IncludeValidity;
            // DisplayType, StyleSelectorVisibility and IsContainer are computed from Kind and
            // TableLayout and have no setter. They are therefore announced explicitly after all
            // fields are copied, so views bound to them refresh.
            OnPropertyChanged(nameof(DisplayType));
            OnPropertyChanged(nameof(StyleSelectorVisibility));
            OnPropertyChanged(nameof(IsContainer));
        }

        /// <summary>
        /// Each widget is rebuilt as a new object with its own case-insensitive settings
        /// dictionary, so editing a widget in the copy leaves the source untouched. The other
        /// members are assigned directly.
        /// </summary>
        private static BudgetNFormLayoutState CloneFormLayout(BudgetNFormLayoutState source)
            => new()
            {
                StyleId = source.StyleId,
                StyleVersion = source.StyleVersion,
                DocumentOverrides = new Dictionary<string, string>(source.DocumentOverrides, StringComparer.OrdinalIgnoreCase),
                Rows = source.Rows,
                Columns = source.Columns,
                CellHeight = source.CellHeight,
                CellGap = source.CellGap,
                Padding = source.Padding,
                Widgets = source.Widgets.Select(widget => new BudgetNFormWidgetState
                {
                    Id = widget.Id,
                    Type = widget.Type,
                    Title = widget.Title,
                    Row = widget.Row,
                    Column = widget.Column,
                    RowSpan = widget.RowSpan,
                    ColumnSpan = widget.ColumnSpan,
                    Settings = new Dictionary<string, string>(widget.Settings, StringComparer.OrdinalIgnoreCase)
                }).ToList()
            };

        /// <summary>
        /// Copies the table layout member by member. A member added to the layout type but not
        /// listed here would be lost by Clone, CopyFrom and ToSectionDefinition's source data.
        /// </summary>
        private static BudgetNTableLayoutState CloneTableLayout(BudgetNTableLayoutState source)
            => new()
            {
                DataSource = source.DataSource,
                RowMode = source.RowMode,
                LiveSource = source.LiveSource,
                ShowItem = source.ShowItem,
                ShowOrigin = source.ShowOrigin,
                ShowPiece = source.ShowPiece,
                ShowQuantity = source.ShowQuantity,
                ShowUnitPrice = source.ShowUnitPrice,
                ShowTotal = source.ShowTotal,
                ShowWeight = source.ShowWeight,
                ShowUnitWeight = source.ShowUnitWeight,
                ShowVolume = source.ShowVolume,
                ShowDiscount = source.ShowDiscount,
                DiscountAsPercentage = source.DiscountAsPercentage,
                ShowSummary = source.ShowSummary,
                RepeatHeaderOnEachPage = source.RepeatHeaderOnEachPage,
                HeaderBackground = source.HeaderBackground,
                HeaderForeground = source.HeaderForeground,
                DescriptionHeader = source.DescriptionHeader,
                UnitWeightHeader = source.UnitWeightHeader,
                WeightHeader = source.WeightHeader,
                QuantityHeader = source.QuantityHeader,
                UnitPriceHeader = source.UnitPriceHeader,
                DiscountHeader = source.DiscountHeader,
                TotalHeader = source.TotalHeader
            };

        /// <summary>
        /// ColumnRatios is copied into a new list, and a null list becomes an empty one, so the
        /// copy never holds null ratios.
        /// </summary>
        private static BudgetNSectionLayoutState CloneSectionLayout(BudgetNSectionLayoutState source)
            => new()
            {
                LayoutMode = source.LayoutMode,
                Columns = source.Columns,
                ColumnRatios = source.ColumnRatios?.ToList() ?? new List<double>(),
                Gap = source.Gap,
                Padding = source.Padding,
                Background = source.Background,
                BorderColor = source.BorderColor,
                ShowTitle = source.ShowTitle,
                KeepTogether = source.KeepTogether,
                PageBreakBefore = source.PageBreakBefore
            };

        /// <summary>
        /// A null appearance is replaced by a default one before copying, so the result is always a
        /// fresh, non-null object.
        /// </summary>
        private static BudgetNModuleAppearanceState CloneAppearance(BudgetNModuleAppearanceState source)
        {
            source ??= new BudgetNModuleAppearanceState();
            return new BudgetNModuleAppearanceState
            {
                FontFamily = source.FontFamily,
                FontSize = source.FontSize,
                TitleFontSize = source.TitleFontSize,
                Bold = source.Bold,
                Italic = source.Italic,
                Alignment = source.Alignment,
                Foreground = source.Foreground,
                TitleForeground = source.TitleForeground,
                Background = source.Background,
                BorderColor = source.BorderColor,
                BorderWidth = source.BorderWidth,
                CornerRadius = source.CornerRadius,
                Padding = source.Padding,
                MarginTop = source.MarginTop,
                MarginBottom = source.MarginBottom,
                LineHeight = source.LineHeight,
                AccentColor = source.AccentColor
            };
        }

        /// <summary>
        /// Produces the rendering definition. Section layout, appearance and overrides are copied.
        /// FormLayout is passed on only for Formulario blocks and is null for all others. It is the
        /// block's own object, not a copy. Every kind receives all four option groups, and the
        /// renderer picks by Kind. The table column flags come from TableLayout, not from the
        /// block's Show*Column properties. ForceBudgetMode and CompactSpacing come from the block
        /// itself.
        /// </summary>
        public CosteoPdfSectionDefinition ToSectionDefinition()
        {
            // Text content takes the first override key found, in the order ContentOverride,
            // TextContent, DefaultContent, and is empty if none exists. ShowTitle follows
            // SectionLayout for Seccion. Otherwise a parsable "ShowTitle" override wins. Otherwise
            // Totales and Firma hide the title and all other kinds show it; for example, Firma
            // with override "true" shows its title. A parsable CompactSpacing override beats the
            // block flag. Columns is clamped to at least 1, and Gap and Padding to at least 0.
            return new CosteoPdfSectionDefinition
            {
                Kind = Kind,
                Id = Id,
                ContainerId = ContainerId,
                LayoutRow = LayoutRow,
                LayoutColumn = LayoutColumn,
                LayoutRowSpan = LayoutRowSpan,
                LayoutColumnSpan = LayoutColumnSpan,
                LayoutOrder = LayoutOrder,
                SectionLayout = CloneSectionLayout(SectionLayout),
                Appearance = CloneAppearance(Appearance),
                DocumentOverrides = new Dictionary<string, string>(DocumentOverrides, StringComparer.OrdinalIgnoreCase),
                FormLayout = Kind == CosteoPdfSectionKind.Formulario ? FormLayout : null,
                Formulario = new CosteoPdfFormularioOptions
                {
                    // Un bloque dedicado de encabezado no necesita activar además
                    // el logo interno del formulario legacy, porque eso dejaría
                    // dos logos dentro de la misma cabecera.
                    ShowLogo = Kind != CosteoPdfSectionKind.Formulario && ShowLogo,
                    ShowCompanyInfo = ShowCompanyInfo,
                    ShowCustomerInfo = ShowCustomerInfo,
                    ShowExecutiveInfo = ShowExecutiveInfo,
                    ShowQuoteBox = ShowQuoteBox
                },
                Tabla = new CosteoPdfTablaOptions
                {
                    ForceBudgetMode = ForceBudgetMode,
                    ShowItemColumn = TableLayout.ShowItem,
                    ShowOriginColumn = TableLayout.ShowOrigin,
                    ShowPieceColumn = TableLayout.ShowPiece,
                    ShowQuantityColumn = TableLayout.ShowQuantity,
                    ShowUnitPriceColumn = TableLayout.ShowUnitPrice,
                    ShowTotalColumn = TableLayout.ShowTotal,
                    CompactSpacing = CompactSpacing,
                    ShowWeight = TableLayout.ShowWeight,
                    ShowUnitWeight = TableLayout.ShowUnitWeight,
                    ShowVolume = TableLayout.ShowVolume,
                    ShowDiscount = TableLayout.ShowDiscount,
                    DiscountAsPercentage = TableLayout.DiscountAsPercentage,
                    ShowSummary = TableLayout.ShowSummary,
                    RepeatHeaderOnEachPage = TableLayout.RepeatHeaderOnEachPage,
                    HeaderBackground = TableLayout.HeaderBackground,
                    HeaderForeground = TableLayout.HeaderForeground,
                    DescriptionHeader = TableLayout.DescriptionHeader,
                    UnitWeightHeader = TableLayout.UnitWeightHeader,
                    WeightHeader = TableLayout.WeightHeader,
                    QuantityHeader = TableLayout.QuantityHeader,
                    UnitPriceHeader = TableLayout.UnitPriceHeader,
                    DiscountHeader = TableLayout.DiscountHeader,
                    TotalHeader = TableLayout.TotalHeader
                },
                Texto = new CosteoPdfTextoOptions
                {
                    ContentOverride = DocumentOverrides.TryGetValue("ContentOverride", out var contentOverride)
                        ? contentOverride
                        : DocumentOverrides.TryGetValue("TextContent", out var textContent)
                            ? textContent
                            : DocumentOverrides.TryGetValue("DefaultContent", out var defaultContent)
                                ? defaultContent
                                : string.Empty,
                    IncludeDeliveries = IncludeDeliveries,
                    IncludeAdditionalNotes = IncludeAdditionalNotes,
                    IncludeNarration = IncludeNarration,
                    IncludePaymentTerms = IncludePaymentTerms,
                    IncludeValidity = IncludeValidity
                },
                Simple = new CosteoPdfSimpleOptions
                {
                    Title = DisplayTitle,
                    ShowTitle = Kind switch
                    {
                        CosteoPdfSectionKind.Seccion => SectionLayout.ShowTitle,
                        _ when DocumentOverrides.TryGetValue("ShowTitle", out var value)
                            && bool.TryParse(value, out var parsed) => parsed,
                        CosteoPdfSectionKind.Totales or CosteoPdfSectionKind.Firma => false,
                        _ => true
                    },
                    CompactSpacing = DocumentOverrides.TryGetValue("CompactSpacing", out var compact)
                        && bool.TryParse(compact, out var parsedCompact)
                        ? parsedCompact
                        : CompactSpacing,
                    PageBreakBefore = SectionLayout.PageBreakBefore,
                    Columns = Math.Max(1, SectionLayout.Columns),
                    Gap = Math.Max(0, SectionLayout.Gap),
                    Padding = Math.Max(0, SectionLayout.Padding),
                    Background = SectionLayout.Background,
                    BorderColor = SectionLayout.BorderColor,
                    KeepTogether = SectionLayout.KeepTogether
                }
            };
        }

        /// <summary>
        /// Writes backing fields directly, Kind included, so no PropertyChanged is raised. A caller
        /// that changes the kind of a bound block has to refresh views itself. Only the flags
        /// listed for the given kind are set, and all others keep their values. Encabezado, for
        /// example, leaves the customer and executive flags as they were. Kinds without a case
        /// change nothing but Kind.
        /// </summary>
        public void ApplyDefaultsForKind(CosteoPdfSectionKind kind)
        {
            _kind = kind;
            switch (kind)
            {
                case CosteoPdfSectionKind.Formulario:
                    _showLogo = true;
                    _showCompanyInfo = true;
                    _showCustomerInfo = true;
                    _showExecutiveInfo = true;
                    _showQuoteBox = true;
                    break;
                case CosteoPdfSectionKind.Encabezado:
                    _showLogo = true;
                    _showCompanyInfo = true;
                    _showQuoteBox = true;
                    break;
                case CosteoPdfSectionKind.Tabla:
                    _forceBudgetMode = true;
                    _showItemColumn = true;
                    _showOriginColumn = true;
                    _showPieceColumn = true;
                    _showQuantityColumn = true;
                    _showUnitPriceColumn = true;
                    _showTotalColumn = true;
                    _compactSpacing = false;
                    break;
                case CosteoPdfSectionKind.Texto:
                    _includeDeliveries = true;
                    _includeAdditionalNotes = true;
                    _includeNarration = true;
                    _includePaymentTerms = true;
                    _includeValidity = true;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Assigning a value equal to the current one, by the type's default equality, is a no-op
        /// and raises nothing. CallerMemberName fills the name of the calling property, so setters
        /// do not pass it.
        /// </summary>
        private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(propertyName);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The null-conditional call makes raising a notification harmless when nothing is
        /// subscribed.
        /// </summary>
        private void OnPropertyChanged(string? propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    }

    public sealed partial class BudgetTableRowVm
    {
        /// <summary>
        /// These numeric values are stored as double, so they carry binary floating-point rounding;
        /// for example, 0.1 + 0.2 is not exactly 0.3.
        /// </summary>
        private double _cantidad;
        private double _precioUnitario;
        private double _total;
        /// <summary>
        /// These text fields are nullable strings kept alongside the numeric fields above, so null
        /// is a valid state for each of them.
        /// </summary>
        private string? _editingCantidadText;
        private string? _editingDiscountText;
        private string? _editingPrecioUnitarioText;
    }
}
