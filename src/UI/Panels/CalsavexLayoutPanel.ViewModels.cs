/*
 * Holds the private row and record types that make up the panel's state: layout rows, curve style
 * rows, view-to-destination map rows that raise change notifications, template layout data,
 * per-view rotation and flip settings, and computed placements. Apart from the map row's notifying
 * setters and the rotation arithmetic, these types only hold data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using NorviLin.Commands;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.UI;

namespace NorviLin.UI.Panels;

[Guid("2B5CF57D-9946-4DD6-BAD8-A628F6E746DB")]
public partial class CalsavexLayoutPanel : System.Windows.Controls.UserControl
{
    /// <summary>
    /// A fixed identifier exposed statically, separate from the Guid attribute on the class.
    /// </summary>
    public static Guid PanelId { get; } = new("C655C0C3-FDC5-45D9-9028-11C365FA3AE2");

    /// <summary>
    /// Pairs preformatted width and height text with the numeric page size, so display and
    /// arithmetic read different properties.
    /// </summary>
    private sealed class LayoutRow
    {
        public string Name { get; init; } = string.Empty;
        public bool IsActive { get; init; }
        public Guid MainViewportId { get; init; }
        public string WidthDisplay { get; init; } = string.Empty;
        public string HeightDisplay { get; init; } = string.Empty;
        public double PageWidth { get; init; }
        public double PageHeight { get; init; }
    }

    /// <summary>
    /// Key and Label are fixed at creation, while the enabled flag and style fields can still be
    /// changed; new rows start as White, Continuous, thickness 1.0.
    /// </summary>
    private sealed class M2DCurveRow
    {
        public bool Enabled { get; set; }
        public string Key { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public string Color { get; set; } = "White";
        public string Pattern { get; set; } = "Continuous";
        public double Thickness { get; set; } = 1.0;
    }

    private sealed class M2DViewMapRow : INotifyPropertyChanged
    {
        public string ViewKey { get; init; } = string.Empty;

        public string DestinationName
        {
            get => _destinationName;
            // An equal value returns early so no event fires, and null is stored as an empty
            // string.
            set
            {
                if (_destinationName == value) return;
                _destinationName = value ?? string.Empty;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DestinationName)));
            }
        }

        public string Status
        {
            get => _status;
            set
            {
                if (_status == value) return;
                _status = value ?? string.Empty;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private string _destinationName = string.Empty;
        private string _status = string.Empty;
    }

    private sealed class TemplateLayoutInfo
    {
        public string LayoutName { get; init; } = string.Empty;
        public string BlockName { get; init; } = string.Empty;
        public double PageWidth { get; init; }
        public double PageHeight { get; init; }
        /// <summary>
        /// Destination lookups ignore case, and a name may map to a null curve.
        /// </summary>
        public Dictionary<string, Curve?> NamedDestinationCurves { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public Curve? MarcoCurve { get; init; }
        public List<(GeometryBase Geometry, ObjectAttributes Attributes)> BlockObjects { get; init; } = new();
    }

    private sealed class ViewLayoutAdjustment
    {
        public int RotationSteps { get; set; }
        public bool FlipX { get; set; }
        public bool FlipY { get; set; }
        /// <summary>
        /// Only whole turns count, so a RotationSteps of 4 or -4 with no flips is still default.
        /// </summary>
        public bool IsDefault => RotationSteps % 4 == 0 && !FlipX && !FlipY;
        /// <summary>
        /// The setter rounds to the nearest quarter turn and wraps with %, so 450 becomes 1 step
        /// and -90 stays -1; Math.Round rounds halves to even, so both 135 and 225 give 2 steps.
        /// The getter does not wrap, so a RotationSteps of 5 set directly reads back as 450.
        /// </summary>
        public double RotationDeg { get => RotationSteps * 90.0; set => RotationSteps = (int)Math.Round(value / 90.0) % 4; }
        public void Reset() { RotationSteps = 0; FlipX = false; FlipY = false; }
    }

    private sealed class ComputedLayoutPlacement
    {
        public string ViewKey { get; init; } = string.Empty;
        public string DestinationName { get; init; } = string.Empty;
        public BoundingBox DestinationBox { get; init; } = BoundingBox.Empty;
        /// <summary>
        /// Each curve is paired with the name of its channel.
        /// </summary>
        public List<(Curve Curve, string Channel)> Curves { get; init; } = new();
    }
}
