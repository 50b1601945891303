/*
 * The root mame element; each child machine element becomes one Machine in Machines.
 */
using System.Xml.Serialization;

namespace IV_Play.Data.Models;

[XmlRoot("mame")]
public class MameXml
{
    [XmlElement("machine")]
    public List<Machine>? Machines { get; set; }
}
