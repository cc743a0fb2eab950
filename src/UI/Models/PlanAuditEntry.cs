/*
 * Records one action on a piece's plan file, including the version numbers before and after, with
 * read-only strings for display.
 */
using System;
using System.IO;

namespace NorviLin.UI.Models;

public sealed class PlanAuditEntry
{
    public Guid AuditId { get; set; }
    public DateTime TimestampUtc { get; set; }
    public Guid ObjectId { get; set; }
    public string PieceName { get; set; } = string.Empty;
    public string PlanPath { get; set; } = string.Empty;
    /// <summary>
    /// Nullable so an action can have no version on either side; a null version displays as an
    /// empty string.
    /// </summary>
    public int? VersionBefore { get; set; }
    public int? VersionAfter { get; set; }
    public string Action { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    /// <summary>
    /// Excluded from JSON, so it holds only a value assigned at runtime.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string MachineDisplay { get; set; } = string.Empty;
    public string TimestampDisplay => TimestampUtc.ToLocalTime().ToString("dd/MM/yy HH:mm:ss");
    /// <summary>
    /// A null path becomes an empty name; for example, C:\P\Plano.pdf gives Plano.pdf.
    /// </summary>
    public string PlanName => Path.GetFileName(PlanPath ?? string.Empty);
    public string VersionBeforeDisplay => VersionBefore.HasValue ? VersionBefore.Value.ToString() : string.Empty;
    public string VersionAfterDisplay => VersionAfter.HasValue ? VersionAfter.Value.ToString() : string.Empty;
}
