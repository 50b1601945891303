/*
 * Serializable row record: list index, selection flag and the row's rectangle.
 */
using System.Drawing;

namespace IV_Play;

[Serializable]
public class GameListItem
{
    public int Index { get; set; }
    public bool IsSelected { get; set; }
    public Rectangle RowRectangle { get; set; }
}
