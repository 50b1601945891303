/*
 * Holds an input element's player count, coins attribute and control list; ToString describes only
 * the first control.
 */
using System.Xml.Serialization;

namespace IV_Play.Data.Models;

public class Input
{
    [XmlAttribute]
    public short players { get; set; }

    [XmlAttribute("coins")]
    public string? Coins { get; set; }

    [XmlElement]
    public InputControl[]? control { get; set; }

    public override string ToString()
    {
        // A null or empty control list gives just the player count, e.g. "2 Player(s)".
        if (control == null || control.Length == 0)
        {
            return $"{players} Player(s)";
        }
        else
        {
            return $"{players} Player(s) {control[0].buttons} Button(s) {control[0].type}";
        }
    }
}
