/*
 * Holds the editable state of a product API profile window: the saved profiles and the chosen
 * profile id, query filters defaulting to company 1 and a limit of 50, and a draft list of picked
 * items.
 */
using System.Collections.Generic;
using System.Text.Json;
using NorviLin.Core.Services.Products;

namespace NorviLin.UI.Windows;

public sealed class ProductApiProfilesState
{
    public List<ProductApiProfile> Profiles { get; set; } = new();
    public string SelectedProfileId { get; set; } = string.Empty;

    public int CompanyId { get; set; } = 1;
    public string Diameter { get; set; } = string.Empty;
    public string Length { get; set; } = string.Empty;
    public string NameIlike { get; set; } = string.Empty;
    public int Limit { get; set; } = 50;

    public List<ProductSelectionItem> DraftSelection { get; set; } = new();
}
