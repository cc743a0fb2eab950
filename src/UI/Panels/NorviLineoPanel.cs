/*
 * A panel with a fixed title and identifier; both constructors pass the floating-host flag to the
 * base panel, then call ConfigureAsCosteoOnlyPanel.
 */
using System;
using System.Runtime.InteropServices;

namespace NorviLin.UI.Panels;

[Guid("9D8342AF-412B-4F1C-887F-C53D245D1A0D")]
public class NorviLineoPanel : CalsavexPanel
{
    public const string PanelTitle = "NorviLin";
    public static Guid PanelId { get; } = new Guid("AEE2FDD8-4623-4EA4-8A0B-3EF7D965D47B");

    /// <summary>
    /// The public constructor always passes false, so only internal callers can build a floating
    /// workspace host.
    /// </summary>
    public NorviLineoPanel()
        : this(false)
    {
    }

    internal NorviLineoPanel(bool isFloatingWorkspaceHost)
        : base(isFloatingWorkspaceHost)
    {
        ConfigureAsCosteoOnlyPanel();
    }
}
