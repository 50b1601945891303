using System.Xml.Serialization;

namespace IV_Play.Data.Models;

/// <summary>
/// The driver element of a machine; the values are kept as the raw attribute text ("good",
/// "imperfect", "preliminary", ...).
/// </summary>
public class Driver
{
    [XmlAttribute("status")]
    public string? status { get; set; }

    [XmlAttribute("emulation")]
    public string? emulation { get; set; }

    [XmlAttribute("color")]
    public string? color { get; set; }

    [XmlAttribute("sound")]
    public string? sound { get; set; }

    [XmlAttribute("graphic")]
    public string? graphic { get; set; }

    [XmlAttribute("cocktail")]
    public string? cocktail { get; set; }

    [XmlAttribute("protection")]
    public string? protection { get; set; }

    [XmlAttribute("savestate")]
    public string? savestate { get; set; }
}
