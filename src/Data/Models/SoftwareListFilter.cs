/*
 * Holds name, filter and value attributes; Machine encodes each filter as "name:filter=value" in
 * SoftlistFilterDb.
 */
using System.Xml.Serialization;

namespace IV_Play.Data.Models;

public class SoftwareListFilter
{
    [XmlAttribute("name")]
    public string? Name { get; set; }

    [XmlAttribute("filter")]
    public string? Filter { get; set; }

    [XmlAttribute("value")]
    public string? Value { get; set; }
}
