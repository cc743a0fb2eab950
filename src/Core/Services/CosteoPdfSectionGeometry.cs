/*
 * Holds a PDF section's position, size, vertical content offset, and an AutoSize flag that starts
 * true.
 */
namespace NorviLin.Core.Services;

public sealed class CosteoPdfSectionGeometry
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double ContentOffsetY { get; set; }
    public bool AutoSize { get; set; } = true;
}
