/*
 * Registers a command that runs IDPlusCommand.RunInternal with manualMode set to false.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;

namespace NorviLin.Commands
{
    [System.Runtime.InteropServices.Guid("B7E48A1A-6F76-4C7B-BC4D-9C3F2B6D9E41")]
    public sealed class IDPlusAutoCommand : Command
    {
        public override string EnglishName => "NorviLinIDPlusAuto";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return IDPlusCommand.RunInternal(doc, mode, manualMode: false);
        }
    }
}
