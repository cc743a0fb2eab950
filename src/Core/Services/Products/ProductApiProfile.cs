/*
 * Connection settings for a product API. The derived class adds query filters.
 */
namespace NorviLin.Core.Services.Products;

public class ProductApiProfile
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public string Endpoint { get; set; } = string.Empty;
    public string Login { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
}

/// <summary>
/// Query filters: CompanyId starts at 1, Limit at 50, and the text filters start empty.
/// </summary>
public sealed class ProductApiSettings : ProductApiProfile
{
    public int CompanyId { get; set; } = 1;
    public string Diameter { get; set; } = string.Empty;
    public string Length { get; set; } = string.Empty;
    public string NameIlike { get; set; } = string.Empty;
    public int Limit { get; set; } = 50;
}
