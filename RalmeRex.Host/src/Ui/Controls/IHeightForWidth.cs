/*
 * Lets a control report the height it needs at a given width.
 */
namespace RalmeRex.Host.Ui.Controls;

internal interface IHeightForWidth
{
    int HeightForWidth(int width);
}
