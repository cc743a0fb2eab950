/*
 * Registers this Rhino plug-in and, on load, sets the PDF library's license, registers four
 * dockable panels with icons and starts a background service that is stopped again on shutdown.
 * Panel icons come from resources embedded in the plug-in assembly. An .ico resource is used
 * directly when one is found. Otherwise a PNG is scaled onto a transparent 16×16 bitmap and
 * converted into an icon. The GDI handle created for that icon is released before the icon is
 * returned. Any failure while loading an icon yields null, so a panel can still register without
 * one.
 */
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using QuestPDF.Infrastructure;
using NorviLin.Core.Services;
using NorviLin.UI.Panels;
namespace NorviLin;

[System.Runtime.InteropServices.Guid("3c9f0f56-1c8f-4d70-b4df-2f97fc1a28e6")]
public sealed class NorviLinPlugin : PlugIn
{
    /// <summary>
    /// Native call that frees the icon handle created by Bitmap.GetHicon, which the managed Icon
    /// wrappers do not release.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    public static readonly Guid PluginId = new Guid("3c9f0f56-1c8f-4d70-b4df-2f97fc1a28e6");

    /// <summary>
    /// Set by the constructor, so it points at the most recently constructed plug-in object and
    /// stays null until Rhino creates one.
    /// </summary>
    public static NorviLinPlugin? Instance { get; private set; }

    public NorviLinPlugin()
    {
        Instance = this;
    }

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        // A failure here is only written to the command line; loading continues and still reports
        // success.
        try
        {
            QuestPDF.Settings.License = LicenseType.Community;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("NorviLin: QuestPDF init warning: " + ex.Message);
        }

        // The first panel uses the second icon and falls back to the first when that one fails to
        // load. The other three panels always receive the first icon, which may be null.
        var oldIcon = LoadPanelIcon();
        var newIcon = LoadPanelIcon("Calsavex-Costeo.png");
        Panels.RegisterPanel(this, typeof(NorviLineoPanel), "NorviLin", newIcon ?? oldIcon);
        Panels.RegisterPanel(this, typeof(CalsavexPanel), "Calsavex", oldIcon);
        Panels.RegisterPanel(this, typeof(CalsavexLayoutPanel), CalsavexLayoutPanel.PanelTitle, oldIcon);
        Panels.RegisterPanel(this, typeof(CalsavexArmaduraPanel), CalsavexArmaduraPanel.PanelTitle, oldIcon);
        // After registration, the second icon is applied again to the first panel, but only when
        // it loaded.
        if (newIcon != null)
        {
            Panels.ChangePanelIcon(typeof(NorviLineoPanel), newIcon);
        }
        Core.Toolbar.LegacyCloudMenuCleanup.RemoveLegacyCloudMenu();
        Core.Services.AdvancePlanAutoVersionService.Initialize();

        return LoadReturnCode.Success;
    }

    /// <summary>
    /// Stops the service that OnLoad initialized before base shutdown runs.
    /// </summary>
    protected override void OnShutdown()
    {
        Core.Services.AdvancePlanAutoVersionService.Shutdown();
        base.OnShutdown();
    }
    private static Icon? LoadPanelIcon()
    {
        return LoadPanelIcon("CALSAVEX.png");
    }

    /// <summary>
    /// Resources are tried in this order: an .ico with the PNG's base name, then (for the default
    /// name only) a fixed .ico resource name, and finally the PNG itself scaled to 16×16. Any
    /// exception along the way returns null.
    /// </summary>
    private static Icon? LoadPanelIcon(string pngName)
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            var icoName = Path.GetFileNameWithoutExtension(pngName) + ".ico";
            using (var embeddedIco = GetEmbeddedResourceStream(assembly, icoName))
            {
                if (embeddedIco != null)
                {
                    return new Icon(embeddedIco);
                }
            }

            if (string.Equals(pngName, "CALSAVEX.png", StringComparison.OrdinalIgnoreCase))
            {
                using var resourceIco = assembly.GetManifestResourceStream("NorviLin.CALSAVEX.ico");
                if (resourceIco != null)
                {
                    return new Icon(resourceIco);
                }
            }

            using var resource = GetPngResourceStream(assembly, pngName);
            if (resource == null)
            {
                return null;
            }

            using var source = new Bitmap(resource);
            using var scaled = CreateIconBitmap(source, 16, 16);
            // GetHicon creates a native handle. The icon is cloned so the returned object no
            // longer needs that handle, which is destroyed in the finally block whether or not
            // cloning succeeds.
            var handle = scaled.GetHicon();
            try
            {
                using var icon = Icon.FromHandle(handle);
                return (Icon)icon.Clone();
            }
            finally
            {
                DestroyIcon(handle);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tries the name prefixed with the default namespace first. It then takes the first manifest
    /// name ending in the icons folder path plus the file name, and finally any name ending in a
    /// dot plus the file name, compared case-insensitively. Returns null if none of these match.
    /// </summary>
    private static Stream? GetPngResourceStream(Assembly assembly, string pngName)
    {
        var direct = assembly.GetManifestResourceStream("NorviLin." + pngName);
        if (direct != null)
        {
            return direct;
        }

        var resourceNames = assembly.GetManifestResourceNames();
        var fallbackName = resourceNames.FirstOrDefault(n =>
            n.EndsWith(".Resources.Icons." + pngName, StringComparison.OrdinalIgnoreCase))
            ?? resourceNames.FirstOrDefault(n => n.EndsWith("." + pngName, StringComparison.OrdinalIgnoreCase));

        return fallbackName != null ? assembly.GetManifestResourceStream(fallbackName) : null;
    }

    private static Stream? GetEmbeddedResourceStream(Assembly assembly, string fileName)
    {
        var direct = assembly.GetManifestResourceStream("NorviLin." + fileName);
        if (direct != null)
        {
            return direct;
        }

        var resourceNames = assembly.GetManifestResourceNames();
        var fallbackName = resourceNames.FirstOrDefault(n =>
            n.EndsWith(".Resources.Icons." + fileName, StringComparison.OrdinalIgnoreCase))
            ?? resourceNames.FirstOrDefault(n => n.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));

        return fallbackName != null ? assembly.GetManifestResourceStream(fallbackName) : null;
    }

    /// <summary>
    /// Fits the source into the target while keeping its aspect ratio and centering it. For
    /// example, a 64×32 source gives scale min(0.25, 0.5) = 0.25, so it is drawn at 16×8 with x = 0
    /// and y = 4. Each drawn side is at least one pixel.
    /// </summary>
    private static Bitmap CreateIconBitmap(Bitmap source, int targetWidth, int targetHeight)
    {
        var bitmap = new Bitmap(targetWidth, targetHeight, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.Transparent);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

            var scale = Math.Min((float)targetWidth / source.Width, (float)targetHeight / source.Height);
            var drawWidth = Math.Max(1, (int)Math.Round(source.Width * scale));
            var drawHeight = Math.Max(1, (int)Math.Round(source.Height * scale));
            var x = (targetWidth - drawWidth) / 2;
            var y = (targetHeight - drawHeight) / 2;
            graphics.DrawImage(source, new Rectangle(x, y, drawWidth, drawHeight));
        }

        return bitmap;
    }
}
