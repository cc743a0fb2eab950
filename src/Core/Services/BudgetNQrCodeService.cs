using QRCoder;

namespace NorviLin.Core.Services;

/// <summary>
/// Genera QR internos para el modo Formulario sin depender de APIs remotas.
/// </summary>
internal static class BudgetNQrCodeService
{
    /// <summary>
    /// Returns null for blank input or any generator failure instead of throwing.
    /// </summary>
    public static byte[]? GeneratePng(string value, int pixelsPerModule = 6)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        try
        {
            using var data = QRCodeGenerator.GenerateQrCode(value.Trim(), QRCodeGenerator.ECCLevel.Q);
            using var png = new PngByteQRCode(data);
            // Module size is clamped to 2–20 pixels.
            return png.GetGraphic(Math.Clamp(pixelsPerModule, 2, 20), true);
        }
        catch
        {
            return null;
        }
    }
}
