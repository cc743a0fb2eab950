/*
 * Contract for loading and saving APU state as raw JSON; the document argument is optional.
 */
using Rhino;

namespace NorviLin.Core.Services.Apu
{
    public interface IApuStateStore
    {
        string LoadRawState(RhinoDoc doc = null);

        void SaveRawState(string json, RhinoDoc doc = null);
    }
}
