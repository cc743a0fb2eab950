/*
 * Holds the panel's shared static values and small private data shapes: a fixed panel identifier,
 * a regex for trailing count markers, JSON options for history, a rebar diameter table with steel
 * weights, a grid-copy culture, and records and classes for candidates, containers, audit and plan
 * persistence. It also reads an object's user string, trying attributes before geometry.
 */
using Microsoft.Win32;
using NorviLin.Core.Services;
using NorviLin.Core.Services.Cloud;
using NorviLin.Plugin;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.UI;
using SharpGLTF.Schema2;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Shapes;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;
using Colors = System.Windows.Media.Colors;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DataObject = System.Windows.DataObject;
using Cursors = System.Windows.Input.Cursors;
using MediaColor = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Application = System.Windows.Application;
using BezierSegment = System.Windows.Media.BezierSegment;
using ColorConverter = System.Windows.Media.ColorConverter;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace NorviLin.UI.Panels;

public partial class CalsavexPanel : UserControl
{
    public static Guid PanelId { get; } = new("79b9f961-3fdb-4896-9c0f-717e20e1e3f4");
    /// <summary>
    /// Matches a trailing "*[digits]" with optional whitespace after it and captures the digits, so
    /// "Wall*[3]" yields group 1 = "3"; text without that ending does not match.
    /// </summary>
    private static readonly Regex ObjSummaryCountSuffixRegex = new(@"\*\[(\d+)\]\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Enums are written and read by name rather than by number.
    /// </summary>
    private static readonly JsonSerializerOptions AdvanceHistoryJsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// Diameters in ascending order; each one is also a key in ArmSteelWeights.
    /// </summary>
    private static readonly int[] ArmDiameterOrder = { 8, 10, 12, 16, 18, 22, 25, 28, 32, 36 };
    /// <summary>
    /// Keyed by the same diameters as ArmDiameterOrder, with values rising with diameter; a
    /// diameter not listed, such as 20, has no entry.
    /// </summary>
    private static readonly Dictionary<int, double> ArmSteelWeights = new()
    {
        { 8, 0.400 },
        { 10, 0.620 },
        { 12, 0.890 },
        { 16, 1.580 },
        { 18, 2.000 },
        { 22, 2.980 },
        { 25, 3.850 },
        { 28, 4.830 },
        { 32, 6.310 },
        { 36, 7.990 }
    };
    /// <summary>
    /// es-CL uses a comma as the decimal separator, so 3.85 formats as "3,85".
    /// </summary>
    private static readonly CultureInfo GridCopyCulture = new CultureInfo("es-CL");
    /// <summary>
    /// Type is nullable, so an option may carry a label with no object type.
    /// </summary>
    private sealed record ObjectTypeOption(string Label, ObjectType? Type);
    private sealed record LayerOption(string Label, string Path);
    private sealed record InsContainer(Guid Id, string Name, Brep Brep, uint RuntimeSerial);
    private sealed record InsCandidate(Guid Id, string Name, Point3d Point, BoundingBox WorldBox);
    /// <summary>
    /// InstanceId and PartIndex match the two fields of ArmSelectionRef; PartIndex is null when no
    /// part is given.
    /// </summary>
    private sealed record ArmCandidate(
        Guid Id,
        string Name,
        Point3d Point,
        Curve Curve,
        ObjectAttributes Attributes,
        Guid InstanceId,
        int? PartIndex);
    private sealed partial record ArmSelectionRef(Guid InstanceId, int? PartIndex);
    /// <summary>
    /// Settable properties with defaults allow creation through a parameterless constructor, so
    /// names start empty rather than null.
    /// </summary>
    private sealed class AdvanceAuditVersionEntry
    {
        public Guid ObjectId { get; set; }
        public string ObjectName { get; set; } = string.Empty;
        public int Version { get; set; }
    }
    private sealed class AdvanceAuditTeamAliasEntry
    {
        public string Code { get; set; } = string.Empty;
        public string Alias { get; set; } = string.Empty;
    }
    /// <summary>
    /// A new item starts at Version 1 with an empty path and comments, and AddedOn stays null until
    /// set.
    /// </summary>
    private sealed class AdvancePlanPersistItem
    {
        public string Path { get; set; } = string.Empty;
        public int Version { get; set; } = 1;
        public string Comments { get; set; } = string.Empty;
        public DateTime? AddedOn { get; set; }
    }
    private sealed class PlanAuditTeamAliasEntry
    {
        public string Code { get; set; } = string.Empty;
        public string Alias { get; set; } = string.Empty;
    }
    /// <summary>
    /// Returns the trimmed attribute value; only when that is null or whitespace is the geometry
    /// value read. Example: attributes "  " and geometry " A1 " give "A1"; if both are empty or
    /// missing, the result is null.
    /// </summary>
    internal static string? GetObjectUserString(ObjectAttributes? attributes, GeometryBase? geometry, string key)
    {
        var value = attributes?.GetUserString(key);
        if (string.IsNullOrWhiteSpace(value) && geometry is not null)
        {
            value = geometry.GetUserString(key);
        }
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
