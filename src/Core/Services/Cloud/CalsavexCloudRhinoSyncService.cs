/*
 * Signs the desktop app into a web dashboard by opening the system browser and catching the result
 * on a short-lived loopback HTTP listener. SyncSessionFromWebAsync picks a free local port and
 * builds a callback URL that carries a random state value. It opens the dashboard's auth page with
 * that callback, then waits for the browser to call /token on the port. Requests to other paths,
 * or with a mismatched state, are answered with 404 or 400, and the wait goes on. The first
 * matching request returns a SyncedSession, while a missing access token or an elapsed timeout
 * throws, and the listener is stopped on every exit.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NorviLin.Core.Services.Cloud;

internal static class CalsavexCloudRhinoSyncService
{
    /// <summary>
    /// AccessToken, RefreshToken and Email come trimmed from the callback query, and DisplayName is
    /// always returned as an empty string.
    /// </summary>
    internal sealed record SyncedSession(
        string AccessToken,
        string RefreshToken,
        string Email,
        string DisplayName);

    public static async Task<SyncedSession> SyncSessionFromWebAsync(string dashboardUrl, TimeSpan timeout)
    {
        if (string.IsNullOrWhiteSpace(dashboardUrl))
        {
            throw new InvalidOperationException("Falta URL de Calsavex Cloud web.");
        }

        // Only absolute http or https URLs pass, so a scheme such as file is rejected before any
        // port is opened.
        if (!Uri.TryCreate(dashboardUrl.Trim(), UriKind.Absolute, out var baseUri) || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException("La URL de Calsavex Cloud web no es valida.");
        }

        // The operating system picks the port and the probe releases it at once, so the
        // HttpListener below binds it afterwards.
        var localPort = FindFreeLocalPort();
        var loopbackBase = $"http://127.0.0.1:{localPort}";
        // The "N" format gives 32 hex digits with no hyphens, so the value needs no escaping in
        // the query.
        var state = Guid.NewGuid().ToString("N");
        var callbackUrl = $"{loopbackBase}/token?state={state}";
        var dashboardBase = baseUri.AbsoluteUri.TrimEnd('/');
        // The whole callback is escaped so its own "?" and "=" stay inside the callback parameter.
        var authUrl = dashboardBase + "/auth?source=rhino_sync&callback=" + Uri.EscapeDataString(callbackUrl);

        using var listener = new HttpListener();
        // This prefix matches every path on the port, which is why the path is checked for each
        // request.
        listener.Prefixes.Add(loopbackBase + "/");
        listener.Start();

        try
        {
            OpenSystemBrowser(authUrl);

            // The timeout covers the whole wait across all requests, and when it fires WaitAsync
            // throws OperationCanceledException, which the catch turns into TimeoutException.
            using var cts = new CancellationTokenSource(timeout);
            while (!cts.IsCancellationRequested)
            {
                var context = await listener.GetContextAsync().WaitAsync(cts.Token).ConfigureAwait(false);
                // Any other path, such as a browser icon request, gets a 404 and the loop keeps
                // waiting.
                if (!string.Equals(context.Request.Url?.AbsolutePath ?? "/", "/token", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteResponseAsync(context.Response, 404, "text/plain; charset=utf-8", "Ruta no encontrada.").ConfigureAwait(false);
                    continue;
                }

                // A request with no state yields null here and is refused.
                if (!string.Equals(context.Request.QueryString["state"], state, StringComparison.Ordinal))
                {
                    await WriteResponseAsync(context.Response, 400, "text/plain; charset=utf-8", "Solicitud no iniciada por esta sincronizacion.").ConfigureAwait(false);
                    continue;
                }

                var accessToken = context.Request.QueryString["access_token"] ?? string.Empty;
                var refreshToken = context.Request.QueryString["refresh_token"] ?? string.Empty;
                var email = context.Request.QueryString["email"] ?? string.Empty;

                // The browser gets its 400 answer first, and then the whole sync fails instead of
                // waiting for a retry.
                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    await WriteResponseAsync(context.Response, 400, "text/plain; charset=utf-8", "No se recibio access_token.").ConfigureAwait(false);
                    throw new InvalidOperationException("No se recibio token desde Calsavex Cloud web.");
                }

                var doneUrl = dashboardBase + "/auth?source=rhino_sync&status=done";
                var doneHtml = BuildSyncDoneHtml(doneUrl);

                await WriteResponseAsync(context.Response, 200, "text/html; charset=utf-8", doneHtml).ConfigureAwait(false);

                return new SyncedSession(
                    accessToken.Trim(),
                    (refreshToken ?? string.Empty).Trim(),
                    (email ?? string.Empty).Trim(),
                    string.Empty);
            }
        }
        catch (OperationCanceledException)
        {
            throw new TimeoutException("Se agoto el tiempo de sincronizacion web. Intenta nuevamente.");
        }
        finally
        {
            if (listener.IsListening)
            {
                listener.Stop();
            }
        }

        // This line is reached when the timeout lapses between requests, so the loop condition
        // ends the loop without WaitAsync throwing.
        throw new InvalidOperationException("No se pudo completar la sincronizacion con la web.");
    }

    private static string BuildSyncDoneHtml(string doneUrl)
    {
        // The URL sits inside a single-quoted JavaScript string, so its single quotes are
        // backslash-escaped.
        var safeDone = doneUrl.Replace("'", "\\'");
        // After 900 ms the page moves to doneUrl with location.replace, so the confirmation page
        // is not left in the tab's history.
        return
            "<!doctype html>\n" +
            "<html>\n" +
            "<head>\n" +
            "  <meta charset=\"utf-8\" />\n" +
            "  <title>Calsavex Cloud Sync</title>\n" +
            "  <style>\n" +
            "    body { font-family: Segoe UI, sans-serif; padding: 22px; background: #0f1722; color: #e5edf6; }\n" +
            "    .muted { color: #95a4b5; }\n" +
            "    .ok { color: #8ee29a; }\n" +
            "  </style>\n" +
            "</head>\n" +
            "<body>\n" +
            "  <h2 class=\"ok\">Sesion sincronizada en Rhino.</h2>\n" +
            "  <p class=\"muted\">Puedes volver a Rhino. Esta pestana volvera a Calsavex Cloud.</p>\n" +
            "  <script>\n" +
            "    setTimeout(function () { window.location.replace('" + safeDone + "'); }, 900);\n" +
            "  </script>\n" +
            "</body>\n" +
            "</html>";
    }

    private static void OpenSystemBrowser(string url)
    {
        // UseShellExecute lets the operating system open the URL in the default browser.
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    private static async Task WriteResponseAsync(HttpListenerResponse response, int statusCode, string contentType, string content)
    {
        response.StatusCode = statusCode;
        response.ContentType = contentType;
        var bytes = Encoding.UTF8.GetBytes(content);
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        // Closing the output stream completes the response.
        response.OutputStream.Close();
    }

    private static int FindFreeLocalPort()
    {
        // Port 0 asks the operating system for any unused port on the loopback interface.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        return port;
    }
}
