/*
 * Holds one audited action on an object, such as a status change with notes, user and machine,
 * plus read-only strings for list display.
 */
using System;

namespace NorviLin.UI.Models;

public sealed class AdvanceAuditEntry
{
    public Guid AuditId { get; set; }
    public DateTime TimestampUtc { get; set; }
    public Guid ObjectId { get; set; }
    public int Version { get; set; }
    public string ObjectName { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string FromStatus { get; set; } = string.Empty;
    public string ToStatus { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string Observations { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    /// <summary>
    /// Excluded from JSON, so it holds only a value assigned at runtime.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string MachineDisplay { get; set; } = string.Empty;

    public string PieceDisplay
    {
        get
        {
            var name = string.IsNullOrWhiteSpace(ObjectName) ? "(sin nombre)" : ObjectName.Trim();
            // For example, ObjectName " Mesa " with Version 2 shows "Mesa [V2]"; a version of 0 or
            // less shows only the name.
            return Version > 0 ? $"{name} [V{Version}]" : name;
        }
    }

    /// <summary>
    /// Stored in UTC and converted to local time on every read.
    /// </summary>
    public string TimestampDisplay => TimestampUtc.ToLocalTime().ToString("dd/MM/yy HH:mm:ss");
}
