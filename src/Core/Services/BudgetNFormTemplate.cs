/*
 * Holds a named form template: a form grid layout, an update time defaulting to construction time
 * in UTC, and five display flags, each initially true.
 */
using NorviLin.Core.Dto;

namespace NorviLin.Core.Services;

internal sealed class BudgetNFormTemplate
{
    public string Name { get; set; } = string.Empty;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public BudgetNFormLayoutState Layout { get; set; } = new();
    public bool ShowLogo { get; set; } = true;
    public bool ShowCompanyInfo { get; set; } = true;
    public bool ShowCustomerInfo { get; set; } = true;
    public bool ShowExecutiveInfo { get; set; } = true;
    public bool ShowQuoteBox { get; set; } = true;
}
