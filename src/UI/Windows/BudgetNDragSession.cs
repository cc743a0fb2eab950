/*
 * Static, process-wide holder for the module or form widget currently being dragged; Clear resets
 * both to null.
 */
using NorviLin.Core.Services;

namespace NorviLin.UI.Windows;

internal static class BudgetNDragSession
{
    public static CosteoPdfSectionKind? ActiveModule { get; set; }

    public static string? ActiveFormWidget { get; set; }

    public static void Clear()
    {
        ActiveModule = null;
        ActiveFormWidget = null;
    }
}
