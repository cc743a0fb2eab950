/*
 * Holds the editable state of one budget document block and turns it into a persisted module
 * record. Display-related properties raise change notifications so bound views refresh.
 * ToPersistedState reads the block's switches, identity, grid position, layout, style and override
 * data, and flattens the boolean switches into a string map.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;

namespace NorviLin.UI.Panels;

public partial class ApuPanel
{
    public sealed partial class BudgetNBlockVm : INotifyPropertyChanged
    {
        /// <summary>
        /// Fixed at construction: a caller-supplied id is trimmed, otherwise a 32-character hex
        /// GUID is generated, so the block keeps one identity across saves.
        /// </summary>
        private readonly string _id;
        private CosteoPdfSectionKind _kind;
        private bool _compactSpacing;
        private string _title = string.Empty;
        /// <summary>
        /// These are the initial values before the constructor calls ApplyDefaultsForKind.
        /// </summary>
        private bool _showLogo = true;
        private bool _showCompanyInfo = true;
        private bool _showCustomerInfo = true;
        private bool _showExecutiveInfo = true;
        private bool _showQuoteBox = true;
        private bool _forceBudgetMode = true;
        private bool _showItemColumn = true;
        private bool _showOriginColumn = true;
        private bool _showPieceColumn = true;
        private bool _showQuantityColumn = true;
        private bool _showUnitPriceColumn = true;
        private bool _showTotalColumn = true;
        private bool _includeDeliveries = true;
        private bool _includeAdditionalNotes = true;
        private bool _includeNarration = true;
        private bool _includePaymentTerms = true;
        private bool _includeValidity = true;

        public BudgetNFormLayoutState FormLayout { get; set; } = new();
        public BudgetNTableLayoutState TableLayout { get; set; } = new();
        public BudgetNSectionLayoutState SectionLayout { get; set; } = new();
        public BudgetNModuleAppearanceState Appearance { get; set; } = new();

        public string ContainerId { get; set; } = string.Empty;
        public int LayoutRowSpan { get; set; } = 1;
        public int LayoutColumnSpan { get; set; } = 1;
        public string StyleId { get; set; } = string.Empty;
        public int StyleVersion { get; set; } = 1;
        public string StyleSnapshotJson { get; set; } = string.Empty;
        /// <summary>
        /// Keys compare case-insensitively, so "EditorHidden" and "editorhidden" address the same
        /// entry that IsVisibleInEditor reads.
        /// </summary>
        public Dictionary<string, string> DocumentOverrides { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);

        public BudgetNBlockVm(CosteoPdfSectionKind kind, string id = null)
        {
            _id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString("N") : id.Trim();
            // Title is written straight to its field after the kind defaults, so no Title or
            // DisplayTitle notification fires while the object is still being built.
            ApplyDefaultsForKind(kind);
            _title = GetDefaultTitle(kind);
        }

        public CosteoPdfSectionKind Kind
        {
            get => _kind;
            set
            {
                // Returning on an unchanged value keeps bound views from receiving five redundant
                // notifications.
                if (_kind == value)
                {
                    return;
                }

                _kind = value;
                // The display-oriented properties depend on the kind, so each is announced after
                // the field changes.
                OnPropertyChanged("Kind");
                OnPropertyChanged("DisplayTitle");
                OnPropertyChanged("DisplayHint");
                OnPropertyChanged("DisplayType");
                OnPropertyChanged("DisplayAccentBrush");
            }
        }

        public string Id => _id;

        public string Title
        {
            get => _title;
            set
            {
                // Null becomes empty and surrounding spaces are dropped, so "  Resumen " is stored
                // as "Resumen". An ordinal match against the stored value then skips both
                // notifications.
                string normalized = (value ?? string.Empty).Trim();
                if (!string.Equals(_title, normalized, StringComparison.Ordinal))
                {
                    this.SetField(ref _title, normalized, "Title");
                    OnPropertyChanged("DisplayTitle");
                }
            }
        }

        /// <summary>
        /// Forwards to Title, so edits through this alias get the same trimming and notifications.
        /// </summary>
        public string EditableTitle
        {
            get => Title;
            set => Title = value;
        }

        public int LayoutRow { get; set; }
        public int LayoutColumn { get; set; }
        public int LayoutOrder { get; set; }

        public BudgetNModuleState ToPersistedState()
        {
            // Each switch is stored as bool.ToString text, "True" or "False", under a
            // case-insensitive key.
            Dictionary<string, string> settings = new(StringComparer.OrdinalIgnoreCase)
            {
                ["ShowLogo"] = ShowLogo.ToString(),
                ["ShowCompanyInfo"] = ShowCompanyInfo.ToString(),
                ["ShowCustomerInfo"] = ShowCustomerInfo.ToString(),
                ["ShowExecutiveInfo"] = ShowExecutiveInfo.ToString(),
                ["ShowQuoteBox"] = ShowQuoteBox.ToString(),
                ["ForceBudgetMode"] = ForceBudgetMode.ToString(),
                ["ShowItemColumn"] = ShowItemColumn.ToString(),
                ["ShowOriginColumn"] = ShowOriginColumn.ToString(),
                ["ShowPieceColumn"] = ShowPieceColumn.ToString(),
                ["ShowQuantityColumn"] = ShowQuantityColumn.ToString(),
                ["ShowUnitPriceColumn"] = ShowUnitPriceColumn.ToString(),
                ["ShowTotalColumn"] = ShowTotalColumn.ToString(),
                ["CompactSpacing"] = CompactSpacing.ToString(),
                ["IncludeDeliveries"] = IncludeDeliveries.ToString(),
                ["IncludeAdditionalNotes"] = IncludeAdditionalNotes.ToString(),
                ["IncludeNarration"] = IncludeNarration.ToString(),
                ["IncludePaymentTerms"] = IncludePaymentTerms.ToString(),
                ["IncludeValidity"] = IncludeValidity.ToString()
            };

            // DataSource comes from the table layout only for Tabla blocks; every other kind
            // records "Documento", and IsEnabled is always true. DocumentOverrides is copied into
            // a new dictionary and section layout and appearance go through clone helpers, while
            // FormLayout and TableLayout are assigned as they stand.
            return new BudgetNModuleState
            {
                Id = Id,
                Type = Kind.ToString(),
                Title = Title,
                ContainerId = ContainerId,
                LayoutRow = LayoutRow,
                LayoutColumn = LayoutColumn,
                LayoutRowSpan = LayoutRowSpan,
                LayoutColumnSpan = LayoutColumnSpan,
                LayoutOrder = LayoutOrder,
                SectionLayout = CloneSectionLayout(SectionLayout),
                Appearance = CloneAppearance(Appearance),
                DataSource = Kind == CosteoPdfSectionKind.Tabla ? TableLayout.DataSource : "Documento",
                IsEnabled = true,
                StyleId = StyleId,
                StyleVersion = StyleVersion,
                StyleSnapshotJson = StyleSnapshotJson,
                DocumentOverrides = new Dictionary<string, string>(DocumentOverrides, StringComparer.OrdinalIgnoreCase),
                Settings = settings,
                FormLayout = FormLayout,
                TableLayout = TableLayout
            };
        }
    }
}
