/*
 * Holds a rom element's attributes; status starts as "good", so a rom without that attribute reads
 * as good.
 */
using System.Xml.Serialization;

namespace IV_Play.Data.Models;

public class Rom
{
    [XmlAttribute]
    public string? name { get; set; }

    [XmlAttribute] 
    public string status { get; set; } = "good";
    [XmlAttribute]
    public string? region { get; set; }

    [XmlAttribute]
    public string? size { get; set; }

    public override string ToString()
    {
        // Left-aligned columns padded to 8, 8 and 16 characters; longer values are not cut.
        return $"{region,-8} {status,-8} {name,-16}";
    }
}
