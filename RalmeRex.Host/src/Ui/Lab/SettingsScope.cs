/*
 * Two settings scopes: User, the zero default, or Machine.
 */
namespace RalmeRex.Host.Ui.Lab;

internal enum SettingsScope
{
    User = 0,
    Machine = 1,
}
