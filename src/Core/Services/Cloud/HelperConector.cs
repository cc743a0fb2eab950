/*
 * Checks whether the external login connector plugin is present in Rhino and turns a session
 * snapshot into the status texts shown to the user. BuildConfigState calls IsConnectorInstalled
 * and derives every label from the same few flags, checked in a fixed order.
 * OpenConnectorOrPackageManager runs the connector command or, when that fails, opens Rhino's
 * package manager and the package web page.
 */
using System;
using System.Diagnostics;
using Rhino;
using Rhino.Commands;

namespace NorviLin.Core.Services.Cloud
{
    // ====================================================================
    //  CONECTOR OBLIGATORIO
    //  NorviLin no abre OAuth propio. Depende del plugin CalsavexCloudLogin.
    // ====================================================================
    internal static class HelperConector
    {
        // ----------------------------------------------------------------
        //  ESTADO Y HELPERS
        // ----------------------------------------------------------------

        public static bool IsConnectorInstalled()
        {
            // Looks the command up by its English name; an empty Guid or any exception during the
            // lookup both count as not installed.
            try
            {
                return Command.LookupCommandId("CalsavexCloudConnector", true) != Guid.Empty;
            }
            catch
            {
                return false;
            }
        }

        public enum OpenResult
        {
            OpenedConnector,
            OpenedPackageManager,
            /// <summary>
            /// Shares the numeric value of OpenedConnector, so the two names compare equal.
            /// </summary>
            OpenedInstalledHelper = OpenedConnector
        }

        public static OpenResult OpenConnectorOrPackageManager()
        {
            // The leading underscore asks Rhino for the English command name; a false result means
            // the command did not run, which leads to the fallback below.
            if (RhinoApp.RunScript("_CalsavexCloudConnector", false))
                return OpenResult.OpenedConnector;

            // Its result is ignored and the method goes on to open the package page in the default
            // browser; a failure to launch it is swallowed, so the return value is the same either
            // way.
            RhinoApp.RunScript("_PackageManager", false);
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://yak.rhino3d.com/packages/oriolcloudlogin",
                    UseShellExecute = true
                });
            }
            catch { }

            return OpenResult.OpenedPackageManager;
        }

        public static ConfigState BuildConfigState(CalsavexCloudSession session)
        {
            var hasConnector = IsConnectorInstalled();
            var hasSession = session is not null;
            var tokenMissing = hasSession && string.IsNullOrWhiteSpace(session!.RefreshToken);
            // The access token counts as active only with more than one minute left, the heartbeat
            // only within the last two minutes, and the last connect only within the last five.
            var tokenActive = hasSession && session.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(1);
            var heartbeatRecent = hasSession && session.LastHeartbeatAtUtc is DateTimeOffset heartbeatAt && heartbeatAt > DateTimeOffset.UtcNow.AddMinutes(-2);
            var officiallyConnected = hasSession && session.LastConnectedAtUtc is DateTimeOffset connectedAt && connectedAt > DateTimeOffset.UtcNow.AddMinutes(-5);
            // With a session and a refresh token, exactly one of expired and connected is true:
            // expired when all three time checks fail, connected when any passes. Example: a token
            // that expired ten minutes ago with a heartbeat 90 seconds ago gives connected.
            var issessionExpired = hasSession && !tokenActive && !heartbeatRecent && !officiallyConnected;
            var isConnected = hasSession && !tokenMissing && (tokenActive || heartbeatRecent || officiallyConnected);

            // Each label tests, in this order, no session, missing refresh token, expiry, then
            // connection, so a missing token outranks expiry.
            var name = !hasSession
                ? "Sin sesion en CalsavexCloudLogin"
                : tokenMissing
                    ? "Sesion incompleta en CalsavexCloudLogin"
                : issessionExpired
                    ? "Sesion expirada en CalsavexCloudLogin"
                : isConnected
                    ? "Sesion conectada via CalsavexCloudLogin"
                    : "Sesion activa en CalsavexCloudLogin";

            // Without a session the text depends on whether the connector is installed; with one,
            // the account email, or a generic name when it is blank, gets a status suffix.
            var email = hasSession
                ? (string.IsNullOrWhiteSpace(session!.Email) ? "Cuenta autenticada" : session.Email)
                    + (tokenMissing
                        ? " | falta refresh token"
                        : issessionExpired
                            ? " | requiere renovación"
                            : isConnected
                                ? " | conectado"
                                : string.Empty)
                : hasConnector
                    ? "Debes iniciar sesion en CalsavexCloudLogin para usar NorviLin."
                    : "CalsavexCloudLogin no esta instalado. Instala el conector para continuar.";

            var badge = !hasSession
                ? "Estado: no conectado"
                : tokenMissing
                    ? "Estado: sesion incompleta"
                    : issessionExpired
                        ? "Estado: sesion expirada"
                        : isConnected
                            ? "Estado: conectado"
                            : "Estado: sesion activa";

            var footer = !hasSession
                ? (hasConnector ? "Conexion CalsavexCloudLogin: no conectada" : "Conexion CalsavexCloudLogin: no instalado")
                : tokenMissing
                    ? "Conexion CalsavexCloudLogin: degradada"
                    : issessionExpired
                        ? "Conexion CalsavexCloudLogin: expirada"
                        : isConnected
                            ? "Conexion CalsavexCloudLogin: conectada"
                            : "Conexion CalsavexCloudLogin: activa";

            // Unlike the other labels, the instructions check the connector first, so a missing
            // connector hides any session state.
            var instructions = !hasConnector
                ? "1) Haz clic en 'Abrir Package Manager'.\n2) Busca 'oriolcloudlogin'.\n3) Instala el plugin y reinicia Rhino.\n4) Luego abre 'CalsavexCloud > Login' para iniciar sesion."
                : !hasSession
                    ? "1) Abre 'CalsavexCloud > Login'.\n2) Inicia sesion en tu cuenta CalsavexCloud.\n3) Vuelve a esta pestana para confirmar estado."
                    : tokenMissing
                        ? "La sesión actual no trae refresh token. Cierra sesión en la web, vuelve a iniciar sesión y sincroniza Rhino nuevamente."
                        : issessionExpired
                            ? "La sesión venció. Abre CalsavexCloudLogin y renueva la autenticación para recuperar acceso completo."
                            : isConnected
                                ? "Sesion conectada correctamente desde CalsavexCloudLogin."
                                : "Sesion activa en CalsavexCloudLogin, a la espera de confirmacion de presencia.";

            // Any problem state points to the login command; only a usable session gets the
            // manage-session wording.
            var buttonLabel = !hasConnector
                ? "Abrir Package Manager"
                : !hasSession || tokenMissing || issessionExpired
                    ? "Abrir CalsavexCloud Login"
                    : "Gestionar sesion en CalsavexCloud Login";

            // The second value passed is whether a session exists and the third whether the
            // refresh token is missing; the connected flag itself is not stored.
            return new ConfigState(hasConnector, hasSession, tokenMissing, issessionExpired, name, email, badge, footer, instructions, buttonLabel);
        }

        internal sealed record ConfigState(bool HasConnector, bool IsConnected, bool IsSessionDegraded, bool IsSessionExpired, string UserName, string UserEmail, string StatusBadge, string FooterStatus, string Instructions, string ButtonLabel);
    }
}
