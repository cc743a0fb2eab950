/*
 * Closes every toolbar file Rhino has loaded whose path contains the CalsavexCloud-Menu-v1.rui
 * name.
 */
using System;
using Rhino;

namespace NorviLin.Core.Toolbar;

/// <summary>
/// Cierra el menú adicional CalsavexCloud-Menu-v1.rui si Rhino lo tiene cargado.
/// </summary>
internal static class LegacyCloudMenuCleanup
{
    public static void RemoveLegacyCloudMenu()
    {
        try
        {
            var files = RhinoApp.ToolbarFiles;
            if (files is null)
                return;

            // Walks the list backwards, so if closing removes an entry, the indices still to visit
            // stay valid.
            for (var i = files.Count - 1; i >= 0; i--)
            {
                var file = files[i];
                if (file is null)
                    continue;

                var path = file.Path ?? string.Empty;
                if (path.IndexOf("CalsavexCloud-Menu-v1.rui", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                try
                {
                    // A failure closing one file is swallowed, so the remaining matches are still
                    // tried.
                    file.Close(false);
                }
                catch
                {
                    // Ignore individual file cleanup issues.
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure outside the per-file step is reported on the command line instead of
            // thrown.
            RhinoApp.WriteLine("NorviLin legacy menu cleanup warning: " + ex.Message);
        }
    }
}
