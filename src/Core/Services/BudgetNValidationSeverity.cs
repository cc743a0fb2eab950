/*
 * Two validation levels; Warning has value 0 and Error has value 1.
 */
namespace NorviLin.Core.Services;

public enum BudgetNValidationSeverity
{
    Warning,
    Error
}
