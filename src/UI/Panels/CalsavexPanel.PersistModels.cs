/*
 * Defines the nested data shapes that CalsavexPanel uses to save, restore and show its explorer
 * state. ExplorerPersistState gathers object rows, cost rows and optional insert and arm
 * sub-states, all built from plain lists and dictionaries. PanelStateSnapshot holds the live form
 * instead: DataTables, containers and candidate maps, set once through init accessors. CostItem
 * carries cost figures and derives its display strings from them each time they are read. The
 * insert and arm match maps share one shape, a Guid key mapped to names mapped to lists of Guids.
 */
using NorviLin.Core.Dto;
using NorviLin.UI.Models;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Runtime.InteropServices;
using UserControl = System.Windows.Controls.UserControl;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexPanel : UserControl
    {
        private sealed partial record ArmSelectionRef;

        /// <summary>
        /// Record equality compares Curve and SegmentsCm with their own Equals, so two entries
        /// holding equal but distinct list instances are only equal if that list type compares by
        /// content.
        /// </summary>
        private sealed record ArmFormEntry(string Marca, int Count, Curve Curve, IReadOnlyList<double> SegmentsCm);

        /// <summary>
        /// Meshes is an array, and arrays compare by reference, so two candidates built with
        /// separate but identical mesh arrays are not equal.
        /// </summary>
        private sealed record ArmFatherCandidate(Guid Id, string Name, Brep Brep, Mesh[] Meshes, double Volume);

        private sealed class ArmFatherPersistEntry
        {
            public Guid InstanceId { get; set; }
            /// <summary>
            /// Null here means no part index was recorded, which is distinct from part 0.
            /// </summary>
            public int? PartIndex { get; set; }
            public string FatherName { get; set; } = string.Empty;
            public Guid FatherId { get; set; }
            /// <summary>
            /// The match time is kept as a string, not a DateTime, so any parsing or format rule
            /// sits with the code that reads and writes it.
            /// </summary>
            public string MatchedAtUtc { get; set; } = string.Empty;
        }

        private sealed record InsDrawFormRequest(string LookupName, int Count);

        private sealed record InsDrawFormDefinition(string LookupName, int DefinitionIndex, double SourceWidth, double SourceHeight);

        private sealed class DrawTableColumnVisibilityEntry
        {
            public string Scope { get; set; } = string.Empty;
            public string Column { get; set; } = string.Empty;
            /// <summary>
            /// Visible starts true, so an entry created without setting it counts as a shown
            /// column.
            /// </summary>
            public bool Visible { get; set; } = true;
        }

        private sealed class ExplorerPersistState
        {
            public List<ObjectInfoDto> ObjRows { get; set; } = new List<ObjectInfoDto>();
            public List<CostItem> CostRows { get; set; } = new List<CostItem>();
            /// <summary>
            /// The summary lists default to null rather than empty, which lets readers tell "no
            /// summary captured" apart from an empty summary.
            /// </summary>
            public List<ObjectInfoDto>? ObjSummaryRows { get; set; }
            public InsPersistState? Ins { get; set; }
            public ArmPersistState? Arm { get; set; }
            public List<CostItem>? CostSummaryRows { get; set; }
        }

        private sealed class InsPersistState
        {
            public List<string> InsertColumns { get; set; } = new List<string>();
            public List<InsPersistRow> Rows { get; set; } = new List<InsPersistRow>();
            /// <summary>
            /// The inner name dictionaries created for this map get no comparer, so their keys are
            /// case-sensitive, unlike the ignore-case DisplayNameMap. A dictionary assigned through
            /// a setter brings its own comparer, replacing the one set up here.
            /// </summary>
            public Dictionary<Guid, Dictionary<string, List<Guid>>> MatchMap { get; set; } = new Dictionary<Guid, Dictionary<string, List<Guid>>>();
            public Dictionary<string, List<string>> DisplayNameMap { get; set; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class InsPersistRow
        {
            public Guid Id { get; set; }
            public string Proyecto { get; set; } = string.Empty;
            public string Nombre { get; set; } = string.Empty;
            /// <summary>
            /// Count keys ignore case, so "Col" and "COL" address the same count.
            /// </summary>
            public Dictionary<string, int> Counts { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class ArmPersistState
        {
            public List<ArmSummaryPersistRow> SummaryRows { get; set; } = new List<ArmSummaryPersistRow>();
            public List<ArmDetailPersistRow> DetailRows { get; set; } = new List<ArmDetailPersistRow>();
            public Dictionary<Guid, Dictionary<string, List<Guid>>> MatchMap { get; set; } = new Dictionary<Guid, Dictionary<string, List<Guid>>>();
        }

        private sealed class ArmSummaryPersistRow
        {
            public string Fila { get; set; } = string.Empty;
            /// <summary>
            /// A key can map to null, which differs from the key being absent, and TryGetValue on
            /// it succeeds with a null value.
            /// </summary>
            public Dictionary<string, double?> Values { get; set; } = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class ArmDetailPersistRow
        {
            public int Item { get; set; }
            public int Tipo { get; set; }
            public string Marca { get; set; } = string.Empty;
            public List<double> Segments { get; set; } = new List<double>();
            public int? Diameter { get; set; }
            public int Cant { get; set; }
            public double LongUnit { get; set; }
            public double LongTotal { get; set; }
            public string Padre { get; set; } = string.Empty;
            public string Observaciones { get; set; } = string.Empty;
            public List<Guid> Ids { get; set; } = new List<Guid>();
            public List<ArmSelectionRef> Refs { get; set; } = new List<ArmSelectionRef>();
        }

        /// <summary>
        /// Init-only properties can be set only while the snapshot is being created, but the lists,
        /// maps and tables they point to can still be changed afterwards.
        /// </summary>
        private sealed class PanelStateSnapshot
        {
            public List<ObjectInfoDto> ObjResults { get; init; } = new List<ObjectInfoDto>();
            public List<ObjectInfoDto>? ObjSummarySnapshot { get; init; }
            /// <summary>
            /// The DataTable properties have no initializer and stay null unless they are set when
            /// the snapshot is created.
            /// </summary>
            public DataTable InsTable { get; init; }
            public List<InsContainer> InsContainers { get; init; } = new List<InsContainer>();
            public Dictionary<Guid, Dictionary<string, List<Guid>>> InsMatchMap { get; init; } = new Dictionary<Guid, Dictionary<string, List<Guid>>>();
            public Dictionary<string, List<string>> InsDisplayNameMap { get; init; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            public DataTable ArmSummaryTable { get; init; }
            public DataTable ArmTable { get; init; }
            public List<InsContainer> ArmContainers { get; init; } = new List<InsContainer>();
            public Dictionary<Guid, Dictionary<string, List<Guid>>> ArmMatchMap { get; init; } = new Dictionary<Guid, Dictionary<string, List<Guid>>>();
            public Dictionary<Guid, ArmCandidate> ArmCandidateMap { get; init; } = new Dictionary<Guid, ArmCandidate>();
            public List<CostItem> CostItems { get; init; } = new List<CostItem>();
            public List<CostItem>? CostSummarySnapshot { get; init; }
            public List<AdvanceItem> AdvanceItems { get; init; } = new List<AdvanceItem>();
        }

        private sealed partial class CostItem
        {
            public int ItemNumber { get; set; }
            public Guid Id { get; set; }
            public double A { get; set; }
            public double B { get; set; }
            public double H { get; set; }
            public int Count { get; set; }
            public int GroupCount { get; set; }
            public int GroupIndex { get; set; }
            public double VolumeM3 { get; set; }
            public double? QuantiaKgM3 { get; set; }
            public bool IsSummaryRow { get; set; }
            public double FeKgUnit { get; set; }
            public double MoldUnitM2 { get; set; }
            public double TotalVolumeM3 { get; set; }
            public double TotalFeKg { get; set; }
            public double TotalMoldM2 { get; set; }
            public bool IsLinkedToTakeoff { get; set; }
            /// <summary>
            /// Display properties are computed on each read, so they follow any later change to the
            /// numeric fields without separate refresh code.
            /// </summary>
            public string ADisplay => FormatNumber(A, 1);
            public string BDisplay => FormatNumber(B, 1);
            public string HDisplay => FormatNumber(H, 1);
            /// <summary>
            /// GroupIndex 2 with GroupCount 5 gives "2 | 5". A GroupCount of 0 or below gives an
            /// empty string, whatever the index is.
            /// </summary>
            public string NameRatio => GroupCount > 0 ? $"{GroupIndex} | {GroupCount}" : string.Empty;
            public string VolumeDisplay => FormatNumber(VolumeM3, 2);
            /// <summary>
            /// Rounds up to a whole number in the current culture: 87.2 shows as "88". A null, zero
            /// or negative value shows "-".
            /// </summary>
            public string QuantiaDisplay => QuantiaKgM3.HasValue && QuantiaKgM3.Value > 0
                ? Math.Ceiling(QuantiaKgM3.Value).ToString(CultureInfo.CurrentCulture)
                : "-";
            public string FeUnitDisplay => FormatNumber(FeKgUnit, 2);
            public string MoldUnitDisplay => FormatNumber(MoldUnitM2, 2);
            public string TotalVolumeDisplay => FormatNumber(TotalVolumeM3, 2);
            public string TotalFeDisplay => FormatNumber(TotalFeKg, 2);
            public string TotalMoldDisplay => FormatNumber(TotalMoldM2, 2);
        }
    }
}
