/*
 * Registers a Rhino command that hands all work to IDPlusCommand.RunInternal with manualMode set
 * to true.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.Input;
using Rhino.Input.Custom;

namespace NorviLin.Commands
{
    public sealed class IDPlusManualCommand : Rhino.Commands.Command
    {
        /// <summary>
        /// The name users type at the Rhino command line to start this variant.
        /// </summary>
        public override string EnglishName => "NorviLinIDPlusManual";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
            => IDPlusCommand.RunInternal(doc, mode, manualMode: true);
    }
}
