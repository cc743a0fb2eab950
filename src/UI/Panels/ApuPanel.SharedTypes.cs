/*
 * Shared helpers and private types for the panel: a Chilean Spanish culture, JSON options that
 * drop null properties, an editor visibility check, and records for resource tables and takeoff
 * rows.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;

namespace NorviLin.UI.Panels;

public partial class ApuPanel
{
    private static readonly CultureInfo EsCl = new("es-CL");

    private static readonly JsonSerializerOptions ExternalJsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    internal static bool IsVisibleInEditor(BudgetNBlockVm block)
    {
        // A block is hidden only when its overrides hold EditorHidden with text that parses to
        // true, such as "True". A missing key or unparseable text like "yes" leaves it visible.
        return !block.DocumentOverrides.TryGetValue("EditorHidden", out var hidden)
            || !bool.TryParse(hidden, out bool isHidden)
            || !isHidden;
    }

    private sealed class ResourceTablesSnapshot
    {
        public List<ApuResourceItem> Materials { get; init; } = [];
        public List<ApuResourceItem> Equipments { get; init; } = [];
        public List<ApuResourceItem> Labor { get; init; } = [];
    }

    private sealed record TakeoffContractRow(int Item, string Id, string SourceObjectId, string Elemento, double A, double B, double H, double Cantidad, double VolumenUnitario, double FeUnitario, double RatioKgM3, double MoldeUnitario, double VolumenTotal, double FeTotal, double MoldeTotal, bool IsLinkedToCosteo, bool IsSummaryRow);
}
