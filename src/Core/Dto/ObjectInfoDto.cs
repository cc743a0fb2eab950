/*
 * Describes one Rhino object as a row with init-only properties. FromRhinoObject captures id,
 * name, layer path, type and user text, and the With methods return copies that add measurements
 * or an item number. Every change goes through a new instance that copies all other fields.
 * Display properties turn the nullable measurements into text, giving an empty string when a value
 * is absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.DocObjects;

namespace NorviLin.Core.Dto;

public sealed class ObjectInfoDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string LayerPath { get; init; } = string.Empty;
    public string ObjectType { get; init; } = string.Empty;
    public IReadOnlyDictionary<string, string> UserText { get; init; } = new Dictionary<string, string>();
    public string UserTextSummary { get; init; } = string.Empty;

    public int NameIndex { get; init; } = 0;
    public int NameTotal { get; init; } = 0;
    /// <summary>
    /// Joins index and total with a bar, so 2 and 5 give "2 | 5".
    /// </summary>
    public string NameRatio => $"{NameIndex} | {NameTotal}";
    public int Quantity { get; init; } = 1;
    public bool IsSummaryRow { get; init; }
    public int ItemNumber { get; init; }

    public double? ACm { get; init; }
    /// <summary>
    /// Formats with the es-CL culture and one decimal, so 12.34 gives "12,3". The weight and volume
    /// displays below use the current culture instead.
    /// </summary>
    public string ADisplay => ACm is null ? string.Empty : ACm.Value.ToString("0.0", CultureInfo.GetCultureInfo("es-CL"));

    public double? BCm { get; init; }
    public string BDisplay => BCm is null ? string.Empty : BCm.Value.ToString("0.0", CultureInfo.GetCultureInfo("es-CL"));

    public double? HCm { get; init; }
    public string HDisplay => HCm is null ? string.Empty : HCm.Value.ToString("0.0", CultureInfo.GetCultureInfo("es-CL"));

    public double? WeightKg { get; init; }
    /// <summary>
    /// Shows up to two decimals with trailing zeros dropped, so 2.0 shows as "2", and 1.456 as
    /// "1.46" under a culture that uses a point.
    /// </summary>
    public string WeightDisplay => WeightKg is null ? string.Empty : $"{WeightKg.Value:0.##}";

    public double? VolumeM3 { get; init; }
    public string VolumeDisplay => VolumeM3 is null ? string.Empty : $"{VolumeM3.Value:0.##}";

    public static ObjectInfoDto FromRhinoObject(
        RhinoObject obj,
        string layerPath,
        IReadOnlyDictionary<string, string> userText,
        int nameIndex,
        int nameTotal,
        string? nameOverride = null)
    {
        // An override wins even when it is an empty string, and the object name is used only when
        // no override is passed.
        var name = nameOverride ?? obj.Name ?? string.Empty;
        // Measurements are left null here, so their display texts stay empty until
        // WithGeometryAndWeight is applied. The summary is built once from the given dictionary,
        // so it does not follow later changes to that dictionary.
        return new ObjectInfoDto
        {
            Id = obj.Id,
            Name = name,
            LayerPath = layerPath,
            ObjectType = obj.ObjectType.ToString(),
            UserText = userText,
            UserTextSummary = BuildUserTextSummary(userText),

            NameIndex = nameIndex,
            NameTotal = nameTotal,
            Quantity = 1,
            IsSummaryRow = false,
            ItemNumber = 0
        };
    }

    public ObjectInfoDto WithGeometryAndWeight(double? aCm, double? bCm, double? hCm, double? weightKg, double? volumeM3)
    {
        // Every property is copied by hand, so a new property must be added here and in
        // WithItemNumber or these copies will drop it.
        return new ObjectInfoDto
        {
            Id = Id,
            Name = Name,
            LayerPath = LayerPath,
            ObjectType = ObjectType,
            UserText = UserText,
            UserTextSummary = UserTextSummary,

            NameIndex = NameIndex,
            NameTotal = NameTotal,
            Quantity = Quantity,
            IsSummaryRow = IsSummaryRow,
            ItemNumber = ItemNumber,

            ACm = aCm,
            BCm = bCm,
            HCm = hCm,
            WeightKg = weightKg,
            VolumeM3 = volumeM3
        };
    }

    /// <summary>
    /// Keeps the current ACm, BCm and HCm values and replaces only weight and volume.
    /// </summary>
    public ObjectInfoDto WithWeightAndVolume(double? weightKg, double? volumeM3)
        => WithGeometryAndWeight(ACm, BCm, HCm, weightKg, volumeM3);

    public ObjectInfoDto WithItemNumber(int itemNumber)
    {
        return new ObjectInfoDto
        {
            Id = Id,
            Name = Name,
            LayerPath = LayerPath,
            ObjectType = ObjectType,
            UserText = UserText,
            UserTextSummary = UserTextSummary,

            NameIndex = NameIndex,
            NameTotal = NameTotal,
            Quantity = Quantity,
            IsSummaryRow = IsSummaryRow,
            ItemNumber = itemNumber,

            ACm = ACm,
            BCm = BCm,
            HCm = HCm,
            WeightKg = WeightKg,
            VolumeM3 = VolumeM3
        };
    }

    private static string BuildUserTextSummary(IReadOnlyDictionary<string, string> userText)
    {
        if (userText.Count == 0)
        {
            return string.Empty;
        }

        // Pairs are joined in the dictionary's enumeration order, so a=1 and b=2 give "a=1; b=2".
        return string.Join("; ", userText.Select(kv => $"{kv.Key}={kv.Value}"));
    }
}
