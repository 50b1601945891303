/*
 * A softwarelist element with its software items; Machine reads only Name from these and joins the
 * names into SoftlistNameDb.
 */
using System.Xml.Serialization;
using System.ComponentModel.DataAnnotations.Schema;

namespace IV_Play.Data.Models;

[XmlRoot("softwarelist")]
public class SoftwareList
{
    [XmlAttribute("name")]
    public string? Name { get; set; }

    [XmlAttribute("description")]
    public string? Description { get; set; }

    [XmlElement("software")]
    public List<SoftwareItem>? SoftwareItems { get; set; }
}
