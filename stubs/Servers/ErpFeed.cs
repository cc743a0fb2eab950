// Stand-in for the ERP (Odoo) product feed: /api/products_full for the panel's import, /api/products for product-API profiles, both from products.json.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Servers;

public static class ErpFeed
{
    public static void Map(WebApplication app)
    {
        using var stream = typeof(ErpFeed).Assembly.GetManifestResourceStream("products.json")!;
        var products = JsonNode.Parse(stream)!.AsArray().Select(p => p!.AsObject()).ToArray();

        // Rows of [name, unit, category, diameter, length, weight, value], as CalsavexPanel.ParseProductsResponse reads them.
        app.MapGet("/api/products_full", () => Results.Json(new
        {
            result = products.Select(p => new[] { p["name"], p["uom"]?["name"], p["category"]?["name"], p["diameter_mm"], p["length_m"], p["weight_total_t"], p["price_per_unit"] }
                .Select(v => v?.DeepClone()).ToArray())
        }));

        // Odoo-style export filtered by the query a product-API profile sends (ProductApiWindow.BuildRequestUri).
        app.MapGet("/api/products", (double? diameter, double? length, int? company_id, string? name_ilike, int? limit) =>
        {
            var term = (name_ilike ?? string.Empty).Trim('%', ' ');
            var rows = products.Where(p =>
                (diameter is null || Number(p["diameter_mm"]) == diameter) &&
                (length is null || Number(p["length_m"]) == length) &&
                (company_id is null || Number(p["company_id"]) == company_id) &&
                (term.Length == 0 || (p["name"]?.GetValue<string>() ?? string.Empty).Contains(term, StringComparison.OrdinalIgnoreCase)));
            if (limit > 0) rows = rows.Take(limit.Value);
            return Results.Json(new { data = rows.Select(p => p.DeepClone()).ToArray() });
        });
    }

    static double? Number(JsonNode? node) => node is null ? null : double.Parse(node.ToJsonString(), CultureInfo.InvariantCulture);
}
