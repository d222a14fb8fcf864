/*
 * Seven theme roles, three of which reuse the Ok, Warn and Bad names.
 */
namespace RalmeRex.Host.Ui;

internal enum ThemeRole
{
    Muted = 0,
    Accent = 1,
    Window = 2,
    Surface = 3,
    Ok = 4,
    Warn = 5,
    Bad = 6,
}
