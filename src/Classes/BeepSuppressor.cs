/*
 * Message filter that discards WM_CHAR messages carrying character code 7 (BEL) once added with
 * Application.AddMessageFilter; all other messages pass.
 */
using System.Windows.Forms;

namespace IV_Play.Classes;

public class BeepSuppressor : IMessageFilter
{
    private const int WM_CHAR = 0x0102;
    private const int BEEP_CHAR_CODE = 7;

    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg == WM_CHAR)
        {
            if (m.WParam.ToInt32() == BEEP_CHAR_CODE)
            {
                return true; // Returning true swallows the message!
            }
        }
        return false;
    }
}
