// Stand-in for the Calsavex Cloud maps proxy (/maps/autocomplete, /maps/route) and the routing service behind it.
// Places come from places.json (name and coordinates). Suggestions are the places whose description ("<name>, Chile") contains the input.
// A route runs origin -> waypoints -> destination; each stretch is the great-circle distance between its two places
// times a road factor, at a plain average speed. No map image, no link, no tolls.
using System.Globalization;
using System.Text.Json;

namespace Servers;

public static class Maps
{
    const double RoadFactor = 1.25;
    const double AverageSpeedKmh = 70;
    const double EarthRadiusKm = 6371;
    const string PlaceIdPrefix = "local:";

    sealed record Place(string Id, string Name, double Lat, double Lng);

    static readonly Place[] Places = LoadPlaces();

    static Place[] LoadPlaces()
    {
        using var stream = typeof(Maps).Assembly.GetManifestResourceStream("places.json")!;
        return JsonSerializer.Deserialize<Place[]>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
    }

    static bool Contains(string text, string part) =>
        CultureInfo.InvariantCulture.CompareInfo.IndexOf(text, part, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;

    public static object Suggest(string? input) => string.IsNullOrWhiteSpace(input)
        ? Array.Empty<object>()
        : Places.Where(p => Contains(p.Name + ", Chile", input.Trim())).Select(p => new { description = p.Name + ", Chile", placeId = PlaceIdPrefix + p.Id }).ToArray();

    // A place by its id when one is given, else the longest place name that the text holds.
    static Place? Find(string? placeId, string? text) =>
        !string.IsNullOrWhiteSpace(placeId) && placeId.StartsWith(PlaceIdPrefix, StringComparison.Ordinal)
            ? Places.FirstOrDefault(p => p.Id == placeId[PlaceIdPrefix.Length..])
            : Places.Where(p => Contains(text ?? string.Empty, p.Name)).OrderByDescending(p => p.Name.Length).FirstOrDefault();

    public static IResult Route(string? originText, string? originPlaceId, string? destinationText, string? destinationPlaceId, string[]? waypoints)
    {
        var stops = new List<(string? Id, string? Text)> { (originPlaceId, originText) };
        stops.AddRange((waypoints ?? []).Select(w => ((string?)w, (string?)w)));
        stops.Add((destinationPlaceId, destinationText));
        var places = new List<Place>();
        foreach (var (id, text) in stops)
        {
            var place = Find(id, text);
            if (place is null)
                return ServerApp.Error(422, $"Lugar desconocido para calcular la ruta: '{text ?? id}'.");
            places.Add(place);
        }

        var legs = places.Zip(places.Skip(1), (a, b) => GreatCircleKm(a, b) * RoadFactor).ToArray();
        var totalKm = legs.Sum();
        return Results.Json(new
        {
            distanceText = KmText(totalKm), distanceKmValue = Math.Round(totalKm, 1), durationText = DurationText(totalKm),
            tollsText = "Sin peajes", tollsCostValue = 0.0, encodedPolyline = string.Empty, externalRouteUrl = string.Empty, mapImageDataUri = string.Empty,
            legs = legs.Select(km => new { distanceText = KmText(km), durationText = DurationText(km) })
        });
    }

    static double GreatCircleKm(Place a, Place b)
    {
        double Rad(double deg) => deg * Math.PI / 180;
        var dLat = Rad(b.Lat - a.Lat);
        var dLng = Rad(b.Lng - a.Lng);
        var h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(Rad(a.Lat)) * Math.Cos(Rad(b.Lat)) * Math.Pow(Math.Sin(dLng / 2), 2);
        return 2 * EarthRadiusKm * Math.Asin(Math.Sqrt(h));
    }

    static string KmText(double km) => km.ToString("0.0", CultureInfo.InvariantCulture) + " km";

    static string DurationText(double km)
    {
        var minutes = Math.Max(1, (int)Math.Round(km / AverageSpeedKmh * 60));
        return minutes < 60 ? $"{minutes} min" : minutes % 60 == 0 ? $"{minutes / 60} h" : $"{minutes / 60} h {minutes % 60} min";
    }
}
