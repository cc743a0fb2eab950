/*
 * Plain data classes nested in the panel, with no behaviour of their own: two envelope shapes for
 * APU data, a cloud project payload that nests a project and a budget made of numbered lines, a
 * row of display strings, and a set of numeric totals. Each property starts with a default, so a
 * newly built object is complete before any value is assigned.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using NorviLin.Core.Dto;

namespace NorviLin.UI.Panels
{
    public partial class ApuPanel : UserControl
    {
        private sealed partial class ApuBackupEnvelope
        {
            /// <summary>
            /// Kind and Version default to the panel's constants, so a new envelope is already
            /// tagged without any setup.
            /// </summary>
            public string Kind { get; set; } = BackupFileKind;
            public int Version { get; set; } = BackupFileVersion;
            /// <summary>
            /// The timestamp is taken when the object is constructed, not when it is written out,
            /// so a reused instance keeps its first time.
            /// </summary>
            public DateTime ExportedAtUtc { get; set; } = DateTime.UtcNow;
            public string ProjectName { get; set; } = string.Empty;
        }

        private sealed class ApuExchangeEnvelope
        {
            /// <summary>
            /// The literal kind string and version 1 are what this envelope declares itself to be;
            /// changing either changes that identity.
            /// </summary>
            public string Kind { get; set; } = "calsavex-costeo/apu-exchange";
            public int Version { get; set; } = 1;
            public string ProjectName { get; set; } = string.Empty;
            public DateTime ExportedAtUtc { get; set; } = DateTime.UtcNow;
            /// <summary>
            /// The list starts empty rather than null, so items can be added to a new envelope
            /// without a null check.
            /// </summary>
            public List<ApuDefinition> Apus { get; set; } = new();
        }

        private sealed class CalsavexCloudProjectExportPayload
        {
            public string Kind { get; set; } = CalsavexCloudPayloadKind;
            public int SchemaVersion { get; set; } = 1;
            public DateTime ExportedAtUtc { get; set; } = DateTime.UtcNow;
            public string Source { get; set; } = "norvilin-rhino";
            public string OrganizationId { get; set; } = string.Empty;
            /// <summary>
            /// Project and Budget are created eagerly, so a new payload never has null sections
            /// unless a caller assigns one.
            /// </summary>
            public CalsavexCloudProjectExportProject Project { get; set; } = new();
            public CalsavexCloudProjectExportBudget Budget { get; set; } = new();
        }

        private sealed class CalsavexCloudProjectExportProject
        {
            public string ExternalId { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string ClientName { get; set; } = string.Empty;
            /// <summary>
            /// Currency defaults to "CLP" here and separately in the budget; setting one does not
            /// change the other.
            /// </summary>
            public string Currency { get; set; } = "CLP";
            public string Notes { get; set; } = string.Empty;
            public double M3Hormigon { get; set; }
            public string WorkspaceJson { get; set; } = string.Empty;
        }

        private sealed class CalsavexCloudProjectExportBudget
        {
            public string ExternalId { get; set; } = string.Empty;
            public string Currency { get; set; } = "CLP";
            public double Net { get; set; }
            public double Iva { get; set; }
            /// <summary>
            /// Net, Iva and Total are independent stored values; nothing in this class derives
            /// Total, so whoever fills them must keep the three consistent.
            /// </summary>
            public double Total { get; set; }
            public List<CalsavexCloudProjectExportLine> Lines { get; set; } = new();
        }

        private sealed class CalsavexCloudProjectExportLine
        {
            public string ExternalId { get; set; } = string.Empty;
            public int LineNumber { get; set; }
            public string SourceType { get; set; } = string.Empty;
            public string SourceRef { get; set; } = string.Empty;
            public string ApuCode { get; set; } = string.Empty;
            public string PieceKey { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public string Unit { get; set; } = "und";
            public double Quantity { get; set; }
            public double UnitPrice { get; set; }
            public double DiscountPct { get; set; }
            /// <summary>
            /// LineTotal is stored as given and is not computed from Quantity, UnitPrice and
            /// DiscountPct.
            /// </summary>
            public double LineTotal { get; set; }
        }

        private sealed class UsageRowVm
        {
            public string Kind { get; set; } = string.Empty;
            public string Descripcion { get; set; } = string.Empty;
            /// <summary>
            /// All cells are strings: Cantidad and Subtotal default to "0" and the other value
            /// cells to "-", while Kind, Descripcion and Unidad start empty.
            /// </summary>
            public string Cantidad { get; set; } = "0";
            public string Unidad { get; set; } = string.Empty;
            public string Precio { get; set; } = "-";
            public string Desp { get; set; } = "-";
            public string Subtotal { get; set; } = "0";
            public string RendUndDia { get; set; } = "-";
            public string CopDep { get; set; } = "-";
            public string CantidadRend { get; set; } = "-";
            public string CostoDia { get; set; } = "-";
            public string CantidadRealHd { get; set; } = "-";
            public string Jornal { get; set; } = "-";
            public string Ls { get; set; } = "-";
            public string TotalJornal { get; set; } = "-";
            public string TotalCostoLs { get; set; } = "-";
        }

        private sealed class UsageAccumulator
        {
            public string Description { get; set; } = string.Empty;
            public string Unit { get; set; } = string.Empty;
            public double FactorA { get; set; }
            public double FactorB { get; set; }
            public double Extra { get; set; }
            public double UnitCostDay { get; set; }
            public double Quantity { get; set; }
            public double RealQuantity { get; set; }
            /// <summary>
            /// All numeric fields start at zero.
            /// </summary>
            public double Cost { get; set; }
        }
    }
}
