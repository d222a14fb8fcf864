/*
 * Three health levels, ordered from Stable at zero to Diverged.
 */
namespace RalmeRex.Host.Ui.Lab;

internal enum HealthLevel
{
    Stable = 0,
    Drifting = 1,
    Diverged = 2,
}
