/*
 * Holds one feature element's attributes; ToString prints the type with its status, or with
 * overall when status is empty.
 */
using System.Xml.Serialization;

namespace IV_Play.Data.Models;

public class Feature
{
    [XmlAttribute("type")]
    public string? type { get; set; }

    [XmlAttribute("status")]
    public string? status { get; set; }

    [XmlAttribute("overall")]
    public string? overall { get; set; }
    [XmlAttribute("name")]
    public string? name { get; set; }

    public override string ToString()
    {
        // Example: type "sound", empty status and overall "imperfect" give "sound: imperfect".
        string? value = !string.IsNullOrEmpty(status) ? status : overall;
        return $"{type}: {value}";
    }
}
