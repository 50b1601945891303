using System.Xml.Serialization;

namespace IV_Play.Data.Models;

public class Disk
{
    [XmlAttribute("name")]
    public string? name { get; set; }

    [XmlAttribute("region")]
    public string? region { get; set; }

    /// <summary>
    /// Same default as Rom.status: a disk without the attribute counts as good.
    /// </summary>
    [XmlAttribute("status")]
    public string status { get; set; } = "good";

    public override string ToString()
    {
        // Same columns as Rom.ToString, so disk lines line up under the ROM lines in Roms; the
        // name is the image file's, so a disk line tells itself from a ROM line.
        return $"{region,-8} {status,-8} {name + ".chd",-16}";
    }
}
