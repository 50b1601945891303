using System.Xml.Serialization;

namespace IV_Play.Data.Models;

/// <summary>
/// A control element under input. Named InputControl so that it does not clash with
/// System.Windows.Forms.Control; the element name comes from Input.control.
/// </summary>
[XmlType("control")]
public class InputControl
{
    [XmlAttribute("type")]
    public string? type { get; set; }

    [XmlAttribute("buttons")]
    public int buttons { get; set; }

    [XmlAttribute("ways")]
    public string? ways { get; set; }
}
