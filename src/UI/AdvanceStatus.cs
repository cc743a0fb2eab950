/*
 * Enumerates five advance states; None is the default value of zero.
 */
namespace NorviLin.UI;

public enum AdvanceStatus
{
    None,
    EnEjecucion,
    Terminado,
    Atrasado,
    Modificar
}
