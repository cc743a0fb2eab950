// Stand-in for the servers NorviLin calls: one app holding the Calsavex Cloud API, OpenAI Responses and the ERP product feed.
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Servers;

public static class ServerApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        CloudApi.Map(app);
        OpenAiResponses.Map(app);
        ErpFeed.Map(app);
        return app;
    }

    // Starts the app on the given url (port 0 picks a free port) and returns it with the address it listens on.
    public static async Task<(WebApplication App, string Url)> StartAsync(string url)
    {
        var app = Build(["--urls", url, "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return (app, address.TrimEnd('/'));
    }

    internal static IResult Error(int status, string message) => Results.Json(new { error = new { message } }, statusCode: status);
}
