/*
 * A slot element with its options; each option's devname and default attributes stay raw strings,
 * and Machine keeps slots out of the database mapping.
 */
using System.Xml.Serialization;

namespace IV_Play.Data.Models;

public class Slot
{
    [XmlAttribute("name")]
    public string? Name { get; set; }

    [XmlElement("slotoption")]
    public List<SlotOption>? SlotOptions { get; set; }
}

public class SlotOption
{
    [XmlAttribute("name")]
    public string? Name { get; set; }

    [XmlAttribute("devname")]
    public string? DeviceName { get; set; }

    [XmlAttribute("default")]
    public string? IsDefault { get; set; }
}
