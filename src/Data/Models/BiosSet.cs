using System.Xml.Serialization;

namespace IV_Play.Data.Models;

public class BiosSet
{
    [XmlAttribute("name")]
    public string? name { get; set; }

    [XmlAttribute("description")]
    public string? description { get; set; }

    [XmlAttribute("default")]
    public string? @default { get; set; }
}
