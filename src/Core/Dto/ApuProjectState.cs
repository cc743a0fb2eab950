/*
 * Defines the serializable shape of an APU project: a root record holding definitions, a working
 * draft, resource catalogs and budget lists, where each definition carries three resource lists
 * and a totals block. The classes hold data only. With System.Text.Json, a property initializer
 * supplies the value whenever that property is absent from the JSON. Members marked JsonIgnore are
 * neither written nor read, so they start at their defaults after every load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace NorviLin.Core.Dto
{
    /// <summary>
    /// One resource row. Only the eight properties without JsonIgnore are persisted. The rest is
    /// working state that resets after a JSON round trip, and ApuCatalogService's clone does not
    /// copy it either.
    /// </summary>
    public class ApuResourceItem
    {
        public string CatalogId { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        public string Unidad { get; set; } = string.Empty;
        public double Cantidad { get; set; }
        public double FactorA { get; set; }
        public double FactorB { get; set; }
        public double Extra { get; set; }
        public double Total { get; set; }
        [JsonIgnore]
        public string SourceProductKey { get; set; } = string.Empty;
        /// <summary>
        /// PrecioUnitario and CopDep below both read and write FactorB, so setting one changes the
        /// other and both names edit the same stored number.
        /// </summary>
        [JsonIgnore]
        public double PrecioUnitario { get => FactorB; set => FactorB = value; }
        /// <summary>
        /// LsPorcentaje stores into Extra and RendimientoDia stores into FactorA, so the persisted
        /// JSON only ever shows the generic names.
        /// </summary>
        [JsonIgnore]
        public double LsPorcentaje { get => Extra; set => Extra = value; }
        [JsonIgnore]
        public double RendimientoDia { get => FactorA; set => FactorA = value; }
        [JsonIgnore]
        public double CopDep { get => FactorB; set => FactorB = value; }
        /// <summary>
        /// Read-only view; change the line total through Total.
        /// </summary>
        [JsonIgnore]
        public double TotalLinea => Total;
        [JsonIgnore]
        public string DefaultDescripcion { get; set; } = string.Empty;
        [JsonIgnore]
        public string DefaultUnidad { get; set; } = string.Empty;
        /// <summary>
        /// These nullable defaults let null mean that no default was recorded, as distinct from a
        /// default of zero.
        /// </summary>
        [JsonIgnore]
        public double? DefaultFactorB { get; set; }
        [JsonIgnore]
        public double? DefaultFactorA { get; set; }
        [JsonIgnore]
        public double? DefaultExtra { get; set; }
        [JsonIgnore]
        public bool DescripcionOverridden { get; set; }
        [JsonIgnore]
        public bool UnidadOverridden { get; set; }
        [JsonIgnore]
        public bool PrecioOverridden { get; set; }
        /// <summary>
        /// A new list is created for each item and never serialized, so it is empty after each
        /// load.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<string> MaterialSuggestions { get; set; } = new ObservableCollection<string>();
    }

    public class ApuCatalogState
    {
        public List<ApuResourceItem> Materials { get; set; } = new List<ApuResourceItem>();
        public List<ApuResourceItem> Equipment { get; set; } = new List<ApuResourceItem>();
        public List<ApuResourceItem> Labor { get; set; } = new List<ApuResourceItem>();
    }

    public class ApuDefinition
    {
        public string Codigo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        /// <summary>
        /// A definition starts with unit "und", version 1 and Rendimiento 1.0. ApuCatalogService
        /// also treats a blank unit as "und" and a version below 1 as 1 when cloning.
        /// </summary>
        public string Unidad { get; set; } = "und";
        public int Version { get; set; } = 1;
        /// <summary>
        /// Stamped with the construction time; a value present in loaded JSON replaces it.
        /// </summary>
        public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
        public double Rendimiento { get; set; } = 1.0;
        public double GastosGeneralesPct { get; set; }
        public double UtilidadPct { get; set; }
        public ApuTotals Totals { get; set; } = new ApuTotals();
        public List<ApuResourceItem> Materiales { get; set; } = new List<ApuResourceItem>();
        public List<ApuResourceItem> Equipos { get; set; } = new List<ApuResourceItem>();
        public List<ApuResourceItem> ManoDeObra { get; set; } = new List<ApuResourceItem>();
    }

    public class ApuTotals
    {
        public double Materials { get; set; }
        public double Equipment { get; set; }
        public double Labor { get; set; }
        public double Grand { get; set; }
        public double NetCost { get; set; }
        public double OverheadCostPct { get; set; }
        public double OverheadCostAmount { get; set; }
        public double ProfitCostPct { get; set; }
        public double ProfitCostAmount { get; set; }
        public double SaleValue { get; set; }
        public double OverheadSalePct { get; set; }
        public double ProfitSalePct { get; set; }
    }

    public class ApuBudgetLine
    {
        public string Descripcion { get; set; } = string.Empty;
        public string Unidad { get; set; } = "und";
        public double Cantidad { get; set; } = 1.0;
        /// <summary>
        /// The nullable companions (CantidadBase, PrecioUnitarioOverride, DiscountBase) stay null
        /// unless set, which separates an unset value from zero. Discount defaults to 1.0 and
        /// Origen to "Manual".
        /// </summary>
        public double? CantidadBase { get; set; }
        public double PrecioUnitario { get; set; }
        public double? PrecioUnitarioOverride { get; set; }
        public double Discount { get; set; } = 1.0;
        public double? DiscountBase { get; set; }
        public string Origen { get; set; } = "Manual";
        public string ApuCodigo { get; set; } = string.Empty;
        public string PieceKey { get; set; } = string.Empty;
        public string BudgetGroupId { get; set; } = string.Empty;
    }

    public class ApuProjectState
    {
        /// <summary>
        /// Root of the project state. The currency code defaults to "CLP" and BudgetIvaPct to 19.0
        /// until stored JSON provides other values.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public string Proyecto { get; set; } = string.Empty;
        public string Cliente { get; set; } = string.Empty;
        public string Moneda { get; set; } = "CLP";
        public string Observaciones { get; set; } = string.Empty;
        public string OdooExportEndpoint { get; set; } = string.Empty;
        public string OdooExportToken { get; set; } = string.Empty;
        public double M3Hormigon { get; set; }
        public double BudgetIvaPct { get; set; } = 19.0;
        public string SelectedApuCode { get; set; } = string.Empty;
        public List<ApuDefinition> Apus { get; set; } = new List<ApuDefinition>();
        /// <summary>
        /// ApuDraft is a separate object from the entries in Apus. ApuCatalogService.Upsert copies
        /// a draft into the list rather than storing the draft instance itself.
        /// </summary>
        public ApuDefinition ApuDraft { get; set; } = new ApuDefinition();
        public ApuCatalogState Catalogs { get; set; } = new ApuCatalogState();
        public List<ApuTakeoffRow> Takeoff { get; set; } = new List<ApuTakeoffRow>();
        public List<ApuPieceBudgetRow> PieceBudget { get; set; } = new List<ApuPieceBudgetRow>();
        public List<ApuBudgetLine> Presupuesto { get; set; } = new List<ApuBudgetLine>();
        public BudgetNDocumentState PresupuestoN { get; set; } = new BudgetNDocumentState();
        public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    }
}
