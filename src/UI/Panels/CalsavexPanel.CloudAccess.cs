/*
 * Keeps the panel's cloud license state in step with the server, and falls back to a stored
 * validation when syncing fails. A successful refresh stores a validation cache tagged with a
 * session fingerprint, sets _cloudLicenseValidatedThisSession and reapplies gating. On failure the
 * cache counts only if it matches the current session. The remaining members open the password
 * reset page and turn a token's exp claim into seconds.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using NorviLin.Core.Services.Cloud;
using NorviLin.Core.Services.Ui;

namespace NorviLin.UI.Panels
{
    /// <summary>
    /// Interaction logic for CalsavexPanel.xaml
    /// </summary>
    public partial class CalsavexPanel
    {
        private async Task RefreshCloudAccessAsync()
        {
            try
            {
                var cloudService = new CalsavexCloudLicenseService("norvilin");
                // CancellationToken.None is passed, so neither call can be cancelled from here.
                var (session, service) = await cloudService.EnsureAuthorizedServiceAsync(CancellationToken.None);
                await cloudService.SyncFeatureAccessAsync(CancellationToken.None);
                // A null LicenseStatus is stored as an empty string.
                CalsavexCloudSettingsService.SaveLicenseValidationCache(
                    service.License.Licensed,
                    service.License.LicenseStatus ?? string.Empty,
                    BuildSessionFingerprint(session),
                    session.Email,
                    DateTimeOffset.UtcNow);
                _cloudLicenseValidatedThisSession = true;
                ApplyCloudLicenseGating();
                StatusTextBlock.Text = UiLocalizationService.Translate("Estado cloud sincronizado.", _currentUiLanguage);
                CostStatusTextBlock.Text = StatusTextBlock.Text;
            }
            catch (Exception ex)
            {
                var cachedState = CalsavexCloudSettingsService.GetCachedLicenseValidationState();
                var session = CalsavexCloudSettingsService.GetSession();
                // The cache counts only while IsTrustedNow holds and its fingerprint equals, by
                // ordinal comparison, the one built from the stored session, so a cache written
                // for another session fails.
                if (cachedState.IsTrustedNow && string.Equals(cachedState.SessionFingerprint, BuildSessionFingerprint(session), StringComparison.Ordinal))
                {
                    _cloudLicenseValidatedThisSession = true;
                    CalsavexCloudSettingsService.SaveLastLicenseState(cachedState.IsActive, cachedState.Status);
                }
                else
                {
                    _cloudLicenseValidatedThisSession = false;
                    // Without a matching cache, both the validation cache and feature access are
                    // cleared before gating is reapplied.
                    CalsavexCloudSettingsService.ClearLicenseValidationCache(true);
                    CalsavexCloudSettingsService.ClearFeatureAccess();
                }
                ApplyCloudLicenseGating();
                StatusTextBlock.Text = UiLocalizationService.TranslateFormat(_currentUiLanguage, "No se pudo sincronizar cloud: {0}", NormalizeLicenseErrorMessage(ex.Message));
                CostStatusTextBlock.Text = StatusTextBlock.Text;
            }
        }

        private void OnCloudForgotPasswordFromConfigClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var config = CalsavexCloudSettingsService.GetConfig(null);
                // TrimEnd keeps a single '/' before auth/reset-password whether or not the
                // configured base ends in one.
                var forgotUrl = config.DashboardBaseUrl.TrimEnd('/') + "/auth/reset-password";
                // UseShellExecute has the operating system open the URL with its default handler,
                // and any exception is shown in both status texts.
                Process.Start(new ProcessStartInfo
                {
                    FileName = forgotUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                StatusTextBlock.Text = UiLocalizationService.TranslateFormat(_currentUiLanguage, "No se pudo abrir recuperación: {0}", ex.Message);
                CostStatusTextBlock.Text = StatusTextBlock.Text;
            }
        }

        private static int ResolveExpiresInSeconds(string accessToken)
        {
            if (!TryReadJwtExp(accessToken, out var expUtc))
            {
                // With no readable exp claim, the lifetime defaults to 3600 seconds.
                return 3600;
            }
            // Remaining seconds are floored at 60. An exp 30 s ahead, or already past, gives 60,
            // and one 7200 s ahead gives 7200.
            return (int)Math.Max(60, (expUtc - DateTimeOffset.UtcNow).TotalSeconds);
        }

        private static bool TryReadJwtExp(string token, out DateTimeOffset expUtc)
        {
            // Preset to one hour ahead so the out value is set on every false return.
            expUtc = DateTimeOffset.UtcNow.AddHours(1);
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }
            var parts = token.Split('.');
            if (parts.Length != 3)
            {
                return false;
            }
            try
            {
                // The payload is base64url, so '-' and '_' are mapped back and padding is added,
                // for example '==' for a 10-character segment. A length with remainder 1 gets no
                // padding, so decoding throws and false is returned.
                var payloadPart = parts[1].Replace('-', '+').Replace('_', '/');
                switch (payloadPart.Length % 4)
                {
                    case 2: payloadPart += "=="; break;
                    case 3: payloadPart += "="; break;
                }
                var payloadBytes = Convert.FromBase64String(payloadPart);
                using var json = JsonDocument.Parse(payloadBytes);
                if (!json.RootElement.TryGetProperty("exp", out var expElement))
                {
                    return false;
                }
                // exp is read as Unix seconds from an Int64 JSON number or a numeric string, and a
                // fractional number falls through to false.
                if (expElement.ValueKind == JsonValueKind.Number && expElement.TryGetInt64(out var expUnix))
                {
                    expUtc = DateTimeOffset.FromUnixTimeSeconds(expUnix);
                    return true;
                }
                if (expElement.ValueKind == JsonValueKind.String && long.TryParse(expElement.GetString(), out var expUnix2))
                {
                    expUtc = DateTimeOffset.FromUnixTimeSeconds(expUnix2);
                    return true;
                }
                return false;
            }
            catch
            {
                // Bad base64, invalid JSON, a non-object payload or out-of-range seconds all throw
                // and end here.
                return false;
            }
        }
    }
}
