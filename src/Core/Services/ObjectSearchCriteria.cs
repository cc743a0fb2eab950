/*
 * Init-only filters for object search. Null or blank text filters and a null type are skipped;
 * NameExact and LayerUseContains choose the match mode.
 */
using Rhino.DocObjects;

namespace NorviLin.Core.Services;

public sealed class ObjectSearchCriteria
{
    public string? NameContains { get; init; }
    public bool NameExact { get; init; }
    public bool NameMatchesInstanceDefinition { get; init; }
    public string? LayerContains { get; init; }
    public bool LayerUseContains { get; init; }
    public string? UserTextContains { get; init; }
    public ObjectType? ObjectTypeEquals { get; init; }
}
