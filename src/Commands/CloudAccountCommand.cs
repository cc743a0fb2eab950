/*
 * Opens a cloud account connector by running its command; if that fails, loads the connector
 * plugin by its Guid and tries again before reporting failure.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;

#nullable enable

namespace NorviLin.Commands
{
    [System.Runtime.InteropServices.Guid("A5D12C6D-9A74-4D82-9E23-6D2B6E4F5E22")]
    public sealed class CloudAccountCommand : Command
    {
        private static readonly Guid CalsavexCloudLoginPluginId = new Guid("91fd1632-2cc7-48b2-9f51-7f26031ae66e");

        public override string EnglishName => "NorviLinCloudAccount";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return OpenConnectorWindow();
        }

        /// <summary>
        /// Internal so other code can open the same window; any exception is written to the command
        /// line and returns Failure.
        /// </summary>
        internal static Result OpenConnectorWindow()
        {
            try
            {
                if (RhinoApp.RunScript("_CalsavexCloudConnector", echo: false))
                    return Result.Success;

                PlugIn.LoadPlugIn(CalsavexCloudLoginPluginId);
                // The second attempt prefixes "!", which cancels any running command before the
                // connector command starts.
                if (RhinoApp.RunScript("_CalsavexCloudConnector", echo: false) ||
                    RhinoApp.RunScript("! _CalsavexCloudConnector", echo: false))
                    return Result.Success;

                RhinoApp.WriteLine("[Calsavex Cloud] No se pudo abrir el conector. Reinstala/actualiza 'CalsavexCloudLogin' desde PackageManager.");
                return Result.Failure;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[Calsavex Cloud] No se pudo abrir la cuenta: {ex.Message}");
                return Result.Failure;
            }
        }
    }
}
