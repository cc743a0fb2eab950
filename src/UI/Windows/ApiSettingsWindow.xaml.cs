/*
 * Drives a dialog where the user signs in to a cloud licensing account, activates or deactivates
 * this device and downloads a checked update package. The constructor normalizes the service id,
 * builds the license service and applies theme colors taken from Rhino. It then fills in the
 * stored email, localizes the visual tree and starts a status refresh without awaiting it. Most
 * button handlers run through RunCloudOperationAsync, which disables the cloud buttons, shows any
 * exception in the status line and re-enables the buttons. RefreshCloudStatusAsync rebuilds the
 * session and license labels, stores the last license state and sets CloudLicenseActive and
 * CloudLicenseStatus, which the caller can read after the dialog closes.
 */
using Microsoft.Win32;
using NorviLin.Core.Services.Cloud;
using NorviLin.Core.Services.Ui;
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace NorviLin.UI.Windows;

public partial class ApiSettingsWindow : Window
{
    /// <summary>
    /// One static client shared by every instance of this window; only the update download in
    /// DownloadAndValidateReleaseAsync uses it.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Created once per window for the normalized service id; handles login, logout, device
    /// activation and release lookup.
    /// </summary>
    private readonly CalsavexCloudLicenseService _cloudLicenseService;
    /// <summary>
    /// Trimmed service id, or "norvilin" when the argument is blank; it selects the cloud config
    /// and the window title.
    /// </summary>
    private readonly string _serviceId;

    /// <summary>
    /// Only assigned in the constructor; a null argument becomes an empty string.
    /// </summary>
    public string ApiKey { get; private set; } = string.Empty;
    public string ModelName { get; private set; } = string.Empty;
    /// <summary>
    /// Set by every outcome of RefreshCloudStatusAsync: false with no session or on any error,
    /// otherwise the server's Licensed flag.
    /// </summary>
    public bool CloudLicenseActive { get; private set; }
    /// <summary>
    /// "none" without a session, "error" after a failed refresh, otherwise the server's status
    /// text, with null stored as empty.
    /// </summary>
    public string CloudLicenseStatus { get; private set; } = string.Empty;
    /// <summary>
    /// Read again on each access, so later messages follow a language change made while the window
    /// is open.
    /// </summary>
    private UiLanguage CurrentLanguage => UiLocalizationService.GetLanguage();

    public ApiSettingsWindow(string apiKey, string modelName, string serviceId = "norvilin")
    {
        // Must run first: the theme writes into Resources, and LoadCloudSettings and the refresh
        // touch named controls that XAML creates.
        InitializeComponent();
        // For example, " layout " becomes "layout", and whitespace-only input falls back to
        // "norvilin".
        _serviceId = string.IsNullOrWhiteSpace(serviceId) ? "norvilin" : serviceId.Trim();
        _cloudLicenseService = new CalsavexCloudLicenseService(_serviceId);
        ApplyRhinoTheme();
        ApiKey = apiKey ?? string.Empty;
        // A blank model name falls back to "gpt-5-mini"; any other value is trimmed.
        ModelName = string.IsNullOrWhiteSpace(modelName) ? "gpt-5-mini" : modelName.Trim();
        // The comparison ignores case, so "CALSAVEX_LAYOUT" also picks the layout title.
        Title = _serviceId.Equals("calsavex_layout", StringComparison.OrdinalIgnoreCase)
            ? "Cuenta Calsavex Cloud - CalsavexLayout"
            : "Cuenta Calsavex Cloud - NorviLin";
        LoadCloudSettings();
        UiLocalizationService.ApplyToVisualTree(this, UiLocalizationService.GetLanguage());
        // Fire-and-forget is acceptable here because RefreshCloudStatusAsync catches every
        // exception itself; the code runs on the UI thread until its first await.
        _ = RefreshCloudStatusAsync();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult on a window shown with ShowDialog closes it and makes ShowDialog
        // return false.
        DialogResult = false;
    }

    private async void OnCloudLoginClick(object sender, RoutedEventArgs e)
    {
        // Both fields are checked locally, so the login request is never sent with an empty email
        // or password.
        var email = (CloudEmailTextBox.Text ?? string.Empty).Trim();
        var password = CloudPasswordBox.Password ?? string.Empty;
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            SetCloudStatus("Ingresa email y password para iniciar sesión cloud.");
            return;
        }

        await RunCloudOperationAsync(async ct =>
        {
            var auth = await _cloudLicenseService.LoginAsync(email, password, ct);
            // The password is cleared only after a successful login; if the login throws, this is
            // skipped and the typed password stays in the box for a retry.
            CloudPasswordBox.Password = string.Empty;
            SetCloudStatus(UiLocalizationService.TranslateFormat(CurrentLanguage, "Sesión iniciada: {0}", auth.User.Email));
            await RefreshCloudStatusAsync();
        });
    }

    private async void OnCloudGoogleLoginClick(object sender, RoutedEventArgs e)
    {
        await RunCloudOperationAsync(async _ =>
        {
            var cfg = CalsavexCloudSettingsService.GetConfig(_serviceId);
            SetCloudStatus("Abriendo login web de Calsavex Cloud (Google)...");
            // Waits up to three minutes for the web sign-in. ConfigureAwait(true) keeps the
            // continuation on the UI thread, because the following lines update controls.
            var synced = await CalsavexCloudRhinoSyncService.SyncSessionFromWebAsync(cfg.DashboardBaseUrl, TimeSpan.FromMinutes(3))
                .ConfigureAwait(true);
            // The sync result carries no lifetime, so one is derived from the access token's exp
            // claim (see ResolveExpiresInSeconds).
            var expiresIn = ResolveExpiresInSeconds(synced.AccessToken);
            // Stores the session in the same shape as a password login, with an empty user id
            // because the web sync supplies none.
            CalsavexCloudSettingsService.SaveSession(new CalsavexCloudAuthResponse(
                synced.AccessToken,
                synced.RefreshToken,
                expiresIn,
                new CalsavexCloudAuthUser(string.Empty, synced.Email, synced.DisplayName)));
            SetCloudStatus("Sesión sincronizada desde web.");
            // The final refresh can resume off the UI thread, but the await inside
            // RunCloudOperationAsync still returns to the UI thread before its finally block
            // re-enables the buttons.
            await RefreshCloudStatusAsync().ConfigureAwait(false);
        });
    }

    private async void OnCloudLogoutClick(object sender, RoutedEventArgs e)
    {
        await RunCloudOperationAsync(async _ =>
        {
            // Logout is synchronous; the following refresh finds no session and resets the license
            // state to "none".
            _cloudLicenseService.Logout();
            SetCloudStatus("Sesión cloud cerrada.");
            await RefreshCloudStatusAsync();
        });
    }

    private async void OnCloudActivateClick(object sender, RoutedEventArgs e)
    {
        await RunCloudOperationAsync(async ct =>
        {
            // On success the returned service's LicenseStatus is shown; the full label is rebuilt
            // by the refresh that follows.
            var service = await _cloudLicenseService.ActivateCurrentDeviceAsync(ct);
            SetCloudStatus(UiLocalizationService.TranslateFormat(CurrentLanguage, "Equipo activado. Estado licencia: {0}", service.LicenseStatus));
            await RefreshCloudStatusAsync();
        });
    }

    private async void OnCloudDeactivateClick(object sender, RoutedEventArgs e)
    {
        await RunCloudOperationAsync(async ct =>
        {
            var service = await _cloudLicenseService.DeactivateCurrentDeviceAsync(ct);
            SetCloudStatus(UiLocalizationService.TranslateFormat(CurrentLanguage, "Equipo desactivado. Estado licencia: {0}", service.LicenseStatus));
            await RefreshCloudStatusAsync();
        });
    }

    private async void OnCloudCheckUpdateClick(object sender, RoutedEventArgs e)
    {
        await RunCloudOperationAsync(async ct =>
        {
            var release = await _cloudLicenseService.GetLatestReleaseAsync(ct);
            // Uses the running assembly's version, or "0.0.0" when it has none.
            var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
            CloudUpdateTextBlock.Text = UiLocalizationService.TranslateFormat(CurrentLanguage, "Update: actual {0} | latest {1}", current, release.Version);
            // A blocking Yes/No prompt; only Yes starts the download, and any other answer just
            // reports that the version was checked.
            var result = MessageBox.Show(
                UiLocalizationService.TranslateFormat(CurrentLanguage, "Versión actual: {0}\nLatest: {1}\n\n¿Descargar paquete de actualización ahora?", current, release.Version),
                "Calsavex Cloud Update",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            if (result == MessageBoxResult.Yes)
            {
                await DownloadAndValidateReleaseAsync(release, ct);
            }
            else
            {
                SetCloudStatus("Versión cloud consultada.");
            }
        });
    }

    private async void OnCloudRefreshStatusClick(object sender, RoutedEventArgs e)
    {
        // Not wrapped in RunCloudOperationAsync, so the buttons stay enabled; errors are still
        // caught and shown inside RefreshCloudStatusAsync.
        await RefreshCloudStatusAsync();
    }

    private async void OnCloudSyncFromWebClick(object sender, RoutedEventArgs e)
    {
        await RunCloudOperationAsync(async _ =>
        {
            var cfg = CalsavexCloudSettingsService.GetConfig(_serviceId);
            SetCloudStatus("Abriendo Calsavex Cloud web para sincronizar sesión...");
            // Same flow as the web login handler: open the web login, wait up to three minutes,
            // store the synced session, then refresh.
            var synced = await CalsavexCloudRhinoSyncService.SyncSessionFromWebAsync(
                    cfg.DashboardBaseUrl,
                    TimeSpan.FromMinutes(3))
                .ConfigureAwait(true);
            var expiresIn = ResolveExpiresInSeconds(synced.AccessToken);
            CalsavexCloudSettingsService.SaveSession(new CalsavexCloudAuthResponse(
                synced.AccessToken,
                synced.RefreshToken,
                expiresIn,
                new CalsavexCloudAuthUser(string.Empty, synced.Email, synced.DisplayName)));
            SetCloudStatus("Sesión sincronizada desde web.");
            await RefreshCloudStatusAsync().ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Synchronous and outside RunCloudOperationAsync, so it has its own try/catch and does not
    /// disable any buttons.
    /// </summary>
    private void OnCloudOpenWebClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var cfg = CalsavexCloudSettingsService.GetConfig(_serviceId);
            // TrimEnd stops a doubled slash, so a base ending in "/" still yields "base/auth".
            var authUrl = $"{cfg.DashboardBaseUrl.TrimEnd('/')}/auth";
            // UseShellExecute must be true so the operating system opens the URL in the default
            // browser instead of trying to run it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = authUrl,
                UseShellExecute = true
            });
            SetCloudStatus("Calsavex Cloud web abierto.");
        }
        catch (Exception ex)
        {
            SetCloudStatus(UiLocalizationService.TranslateFormat(CurrentLanguage, "Cloud: {0}", ex.Message));
        }
    }

    /// <summary>
    /// Reads the stored session, asks the service to authorize it and sync feature access, then
    /// writes the session and license labels. Each outcome, including failure, also persists the
    /// license state through SaveLastLicenseState.
    /// </summary>
    private async Task RefreshCloudStatusAsync()
    {
        try
        {
            var session = CalsavexCloudSettingsService.GetSession();
            // With no stored session, no network call is made; the state resets to inactive and
            // "none" and is persisted.
            if (session is null)
            {
                CloudSessionTextBlock.Text = UiLocalizationService.Translate("Sesión: sin iniciar", CurrentLanguage);
                CloudLicenseTextBlock.Text = "Licencia: no validada";
                CloudLicenseActive = false;
                CloudLicenseStatus = "none";
                CalsavexCloudSettingsService.SaveLastLicenseState(false, CloudLicenseStatus);
                return;
            }

            // The email box is filled only when empty, so an address the user has already typed is
            // not overwritten.
            if (string.IsNullOrWhiteSpace(CloudEmailTextBox.Text))
            {
                CloudEmailTextBox.Text = session.Email;
            }

            CloudSessionTextBlock.Text = UiLocalizationService.TranslateFormat(CurrentLanguage, "Sesión: activa ({0})", session.Email);
            // No cancellation is possible here; a hung call keeps the label as it was until the
            // call returns or throws.
            var authorized = await _cloudLicenseService.EnsureAuthorizedServiceAsync(CancellationToken.None);
            var service = authorized.Service;
            // Feature access is synced before the license label is written, so a failure here
            // reports "error" even when authorization succeeded.
            await _cloudLicenseService.SyncFeatureAccessAsync(CancellationToken.None);
            // A null device list counts as 0 and a null limit shows "n/a"; for example, two active
            // devices and no limit give "dispositivos=2/n/a".
            var deviceCount = service.License.ActiveDeviceIds?.Count ?? 0;
            var deviceLimit = service.License.DeviceLimit?.ToString() ?? "n/a";
            // The template is chosen by the Licensed flag and then passed through translation
            // before the values are filled in.
            var template = service.License.Licensed
                ? "Licencia: activa | status={0} | dispositivos={1}/{2}"
                : "Licencia: inactiva | status={0} | dispositivos={1}/{2}";
            CloudLicenseTextBlock.Text = UiLocalizationService.TranslateFormat(
                CurrentLanguage,
                template,
                service.License.LicenseStatus,
                deviceCount,
                deviceLimit);
            CloudLicenseActive = service.License.Licensed;
            CloudLicenseStatus = service.License.LicenseStatus ?? string.Empty;
            CalsavexCloudSettingsService.SaveLastLicenseState(CloudLicenseActive, CloudLicenseStatus);
        }
        catch (Exception ex)
        {
            // Any failure, whether in the session, authorization or sync, marks the license
            // inactive, persists "error" and shows the exception message.
            CloudLicenseTextBlock.Text = UiLocalizationService.Translate("Licencia: error de validación", CurrentLanguage);
            CloudLicenseActive = false;
            CloudLicenseStatus = "error";
            CalsavexCloudSettingsService.SaveLastLicenseState(false, CloudLicenseStatus);
            SetCloudStatus(UiLocalizationService.TranslateFormat(CurrentLanguage, "Cloud: {0}", ex.Message));
        }
    }

    private void LoadCloudSettings()
    {
        // Only prefills the email; the license state is loaded later by the refresh that the
        // constructor starts.
        var session = CalsavexCloudSettingsService.GetSession();
        if (session is not null)
        {
            CloudEmailTextBox.Text = session.Email;
        }
    }

    /// <summary>
    /// Runs a cloud action with the buttons disabled, so repeated clicks cannot start overlapping
    /// requests. It always passes CancellationToken.None. Any exception, including the checksum
    /// failure, ends up in the status line, and the finally block re-enables the buttons even after
    /// a failure.
    /// </summary>
    private async Task RunCloudOperationAsync(Func<CancellationToken, Task> operation)
    {
        SetCloudButtonsEnabled(false);
        try
        {
            await operation(CancellationToken.None);
        }
        catch (Exception ex)
        {
            SetCloudStatus(UiLocalizationService.TranslateFormat(CurrentLanguage, "Cloud: {0}", ex.Message));
        }
        finally
        {
            SetCloudButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Covers the buttons that start network actions; the close and open-web buttons are not in
    /// this list and stay usable.
    /// </summary>
    private void SetCloudButtonsEnabled(bool enabled)
    {
        CloudGoogleLoginButton.IsEnabled = enabled;
        CloudLoginButton.IsEnabled = enabled;
        CloudLogoutButton.IsEnabled = enabled;
        CloudActivateButton.IsEnabled = enabled;
        CloudDeactivateButton.IsEnabled = enabled;
        CloudCheckUpdateButton.IsEnabled = enabled;
        CloudRefreshStatusButton.IsEnabled = enabled;
        CloudSyncWebButton.IsEnabled = enabled;
    }

    private void SetCloudStatus(string message)
    {
        // Every status message is placed inside the localized "Estado: {0}" template.
        CloudStatusTextBlock.Text = UiLocalizationService.TranslateFormat(CurrentLanguage, "Estado: {0}", message);
    }

    /// <summary>
    /// Asks for a target path, downloads the package with the session's bearer token when one
    /// exists, then compares the file's SHA-256 with the release's hash. On a mismatch the file is
    /// deleted and an exception is thrown for RunCloudOperationAsync to report.
    /// </summary>
    private async Task DownloadAndValidateReleaseAsync(CalsavexCloudLatestRelease release, CancellationToken cancellationToken)
    {
        var dialog = new SaveFileDialog
        {
            Title = UiLocalizationService.TranslateFormat(CurrentLanguage, "Descargar NorviLin {0}", release.Version),
            Filter = "Plugin package (*.zip)|*.zip|Todos (*.*)|*.*",
            FileName = $"NorviLin_{release.Version}.zip",
            OverwritePrompt = true
        };

        // ShowDialog returns a nullable bool, so a closed dialog (null) counts as a cancel just
        // like false.
        if (dialog.ShowDialog(this) != true)
        {
            SetCloudStatus("Descarga cancelada.");
            return;
        }

        SetCloudStatus("Descargando actualización...");

        using var req = new HttpRequestMessage(HttpMethod.Get, release.DownloadUrl);
        var session = CalsavexCloudSettingsService.GetSession();
        if (session is not null && !string.IsNullOrWhiteSpace(session.AccessToken))
        {
            // The token is trimmed; without a session or token, the request goes out with no
            // Authorization header.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken.Trim());
        }

        using var res = await Http.SendAsync(req, cancellationToken).ConfigureAwait(true);
        // Throws on a non-success status before the file is created, so a failed request leaves no
        // file on disk.
        res.EnsureSuccessStatusCode();

        // File.Create replaces an existing file, which the user already confirmed through
        // OverwritePrompt. The nested blocks close the file before hashing, so ComputeSha256Async
        // reads the complete, flushed content.
        await using (var fs = File.Create(dialog.FileName))
        {
            await using (var stream = await res.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(true))
            {
                await stream.CopyToAsync(fs, cancellationToken).ConfigureAwait(true);
            }
        }

        var checksum = await ComputeSha256Async(dialog.FileName, cancellationToken).ConfigureAwait(true);
        // A missing Sha256 from the release makes the comparison fail, so such a download is
        // always discarded.
        var expected = release.Sha256?.Trim() ?? string.Empty;
        // The comparison ignores case because Convert.ToHexString returns uppercase hex, and the
        // release hash may be lowercase.
        if (!string.Equals(checksum, expected, StringComparison.OrdinalIgnoreCase))
        {
            // A failed delete is ignored so that the checksum error below still reaches the user.
            try
            {
                File.Delete(dialog.FileName);
            }
            catch
            {
                // Best-effort cleanup.
            }
            throw new InvalidOperationException(
                UiLocalizationService.Translate("Checksum SHA256 inválido. La descarga fue descartada por seguridad.", CurrentLanguage));
        }

        SetCloudStatus("Update descargado y validado (SHA256 OK).");
        CloudUpdateTextBlock.Text = UiLocalizationService.TranslateFormat(CurrentLanguage, "Update: {0} descargado OK", release.Version);
        MessageBox.Show(
            UiLocalizationService.TranslateFormat(CurrentLanguage, "Archivo validado:\n{0}\n\nInstálalo según tu flujo Rhino.", dialog.FileName),
            "Calsavex Cloud Update",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Returns 64 uppercase hex characters for the 32-byte digest; the stream is disposed when the
    /// method returns.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        using var sha = System.Security.Cryptography.SHA256.Create();
        var hashBytes = await sha.ComputeHashAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hashBytes);
    }

    /// <summary>
    /// Without a readable exp claim, this returns 3600. Otherwise it returns the remaining seconds
    /// with a floor of 60 and the fraction truncated: an exp two hours ahead gives 7200, and one
    /// that passed 30 seconds ago gives -30, raised to 60.
    /// </summary>
    private static int ResolveExpiresInSeconds(string accessToken)
    {
        if (!TryReadJwtExp(accessToken, out var expUtc))
        {
            return 3600;
        }

        var seconds = (int)Math.Max(60, (expUtc - DateTimeOffset.UtcNow).TotalSeconds);
        return seconds;
    }

    private static bool TryReadJwtExp(string token, out DateTimeOffset expUtc)
    {
        // Given a one-hour default so the out value is always set; every false return leaves this
        // value in place, and the caller uses its own 3600 instead.
        expUtc = DateTimeOffset.UtcNow.AddHours(1);
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        // A JWT has three dot-separated segments; only the middle one, the payload, is decoded,
        // and the signature is not checked.
        var parts = token.Split('.');
        if (parts.Length != 3)
        {
            return false;
        }

        try
        {
            // Converts base64url to standard base64 and restores padding; for example, a length of
            // 10 gives remainder 2, so "==" is appended. Remainder 1 is invalid base64, so
            // FromBase64String throws and the catch returns false.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            switch (payload.Length % 4)
            {
                case 2: payload += "=="; break;
                case 3: payload += "="; break;
            }

            var rawBytes = Convert.FromBase64String(payload);
            using var doc = JsonDocument.Parse(rawBytes);
            if (!doc.RootElement.TryGetProperty("exp", out var expElement))
            {
                return false;
            }

            // TryGetInt64 rejects fractional or too-large numbers, and those fall through to the
            // final false.
            if (expElement.ValueKind == JsonValueKind.Number && expElement.TryGetInt64(out var unixSeconds))
            {
                expUtc = DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
                return true;
            }

            // A numeric string such as "1700000000" is also accepted.
            if (expElement.ValueKind == JsonValueKind.String &&
                long.TryParse(expElement.GetString(), out unixSeconds))
            {
                // FromUnixTimeSeconds throws for values outside its range, and the catch below
                // turns that into false.
                expUtc = DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
                return true;
            }

            return false;
        }
        catch
        {
            // Any decoding or JSON parsing error means no expiry is known.
            return false;
        }
    }

    private void OnWindowHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so the press state is checked first.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void ApplyRhinoTheme()
    {
        // The panel background decides the palette: a dark one gets the fixed colors below, and a
        // light one takes most colors from Rhino's own paint settings.
        var windowColor = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.PanelBackground);

        if (IsDarkColor(windowColor))
        {
            // Dark Rhino theme: dark gray panels, readable text, blue active buttons.
            var panel = windowColor;
            // Controls, borders and button backgrounds all share the same dark gray, so buttons
            // differ from inputs only through the active blue.
            var darkControl = System.Drawing.Color.FromArgb(255, 58, 58, 58);
            var lightText = System.Drawing.Color.FromArgb(255, 232, 232, 232);
            var darkBorder = System.Drawing.Color.FromArgb(255, 58, 58, 58);
            var darkHeader = System.Drawing.Color.FromArgb(255, 51, 51, 51);
            var softButtonBg = System.Drawing.Color.FromArgb(255, 58, 58, 58);

            SetBrushResource("PanelBackgroundBrush", panel);
            SetBrushResource("PanelForegroundBrush", System.Drawing.Color.FromArgb(255, 224, 224, 224));
            SetBrushResource("ControlBackgroundBrush", darkControl);
            SetBrushResource("ControlForegroundBrush", lightText);
            SetBrushResource("ControlBorderBrush", darkBorder);
            SetBrushResource("HeaderBackgroundBrush", darkHeader);
            SetBrushResource("ButtonBackgroundBrush", softButtonBg);
            SetBrushResource("ButtonForegroundBrush", System.Drawing.Color.FromArgb(255, 224, 224, 224));
            SetBrushResource("ButtonActiveBackgroundBrush", System.Drawing.Color.FromArgb(255, 0, 120, 215));
            SetBrushResource("ButtonActiveForegroundBrush", System.Drawing.Color.FromArgb(255, 255, 255, 255));
            return;
        }

        // Text, input and border colors come from Rhino, so the light palette follows the user's
        // Rhino appearance settings.
        var uiTextColor = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextEnabled);
        var uiInputBackground = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.EditBoxBackground);

        SetBrushResource("PanelBackgroundBrush", windowColor);
        SetBrushResource("PanelForegroundBrush", uiTextColor);
        SetBrushResource("ControlBackgroundBrush", uiInputBackground);
        SetBrushResource("ControlForegroundBrush", uiTextColor);
        SetBrushResource("ControlBorderBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.NormalBorder));
        SetBrushResource("HeaderBackgroundBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.StatusBarBackground));

        // Light mode: soft gray buttons with black text, blue active.
        var lightButtonBg = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.NormalStart);
        SetBrushResource("ButtonBackgroundBrush", lightButtonBg);
        SetBrushResource("ButtonForegroundBrush", System.Drawing.Color.Black);
        SetBrushResource("ButtonActiveBackgroundBrush", System.Drawing.Color.FromArgb(255, 0, 120, 215));
        SetBrushResource("ButtonActiveForegroundBrush", System.Drawing.Color.FromArgb(255, 255, 255, 255));
    }

    private static bool IsDarkColor(System.Drawing.Color color)
    {
        // A weighted brightness in the range 0..1, where green counts most; the weights sum to 1,
        // so a gray like (58,58,58) gives 58/255 ≈ 0.23, which is dark, and white gives 1.0.
        var luminance = ((0.2126 * color.R) + (0.7152 * color.G) + (0.0722 * color.B)) / 255.0;
        return luminance < 0.5;
    }

    private void SetBrushResource(string key, System.Drawing.Color color)
    {
        // Converts the System.Drawing color to a WPF color, keeping the alpha value.
        var brush = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
        // Freezing makes the brush immutable, which lets WPF skip change tracking for it.
        brush.Freeze();
        // Adds the key to, or replaces it in, this window's own resource dictionary.
        Resources[key] = brush;
    }
}
