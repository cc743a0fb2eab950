/*
 * Lists the two languages the user interface can be shown in: Spanish and English.
 */
namespace NorviLin.Core.Services.Ui
{
    public enum UiLanguage
    {
        Spanish,
        English
    }
}
