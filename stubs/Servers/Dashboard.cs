// Stand-in for the Calsavex Cloud web dashboard's sign-in pages: /auth (email and password, as the plug-in's
// "Sincronizar desde web" opens it with a callback) and /auth/reset-password (a plain page). No web app is rebuilt.
using System.Net;

namespace Servers;

public static class Dashboard
{
    static IResult Page(string body) => Results.Content(
        "<!doctype html><html><head><meta charset=\"utf-8\"><title>Calsavex Cloud</title></head><body>" + body + "</body></html>",
        "text/html; charset=utf-8");

    public static IResult SignInPage(string? callback, string? message) => Page(
        "<h2>Calsavex Cloud</h2>" +
        (string.IsNullOrEmpty(message) ? string.Empty : $"<p>{WebUtility.HtmlEncode(message)}</p>") +
        "<form method=\"post\" action=\"/auth\">" +
        $"<input type=\"hidden\" name=\"callback\" value=\"{WebUtility.HtmlEncode(callback ?? string.Empty)}\">" +
        "<p><label>Email <input name=\"email\" type=\"email\"></label></p>" +
        "<p><label>Contraseña <input name=\"password\" type=\"password\"></label></p>" +
        "<p><button type=\"submit\">Ingresar</button> <a href=\"/auth/reset-password\">Restaurar contraseña</a></p></form>");

    public static IResult ResetPasswordPage() => Page(
        "<h2>Restaurar contraseña</h2><p>El servidor local no envía correos: ingresa de nuevo con tu contraseña.</p><p><a href=\"/auth\">Volver</a></p>");
}
