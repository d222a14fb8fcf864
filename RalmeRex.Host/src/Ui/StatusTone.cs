/*
 * Four status tones, from Neutral at zero through Ok, Warn and Bad.
 */
namespace RalmeRex.Host.Ui;

internal enum StatusTone
{
    Neutral = 0,
    Ok = 1,
    Warn = 2,
    Bad = 3,
}
