/*
 * Four button styles, with Secondary as the zero, default value.
 */
namespace RalmeRex.Host.Ui.Controls;

internal enum ButtonKind
{
    Secondary = 0,
    Primary = 1,
    Danger = 2,
    Ghost = 3,
}
