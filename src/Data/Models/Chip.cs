using System.Xml.Serialization;

namespace IV_Play.Data.Models;

public class Chip
{
    /// <summary>
    /// "cpu" or "audio"; Machine.ParseComplexFields sorts chips into CPU and SoundInfo by it.
    /// </summary>
    [XmlAttribute("type")]
    public string? type { get; set; }

    [XmlAttribute("name")]
    public string? name { get; set; }

    /// <summary>
    /// Kept as the raw attribute text; a chip without a clock leaves it null.
    /// </summary>
    [XmlAttribute("clock")]
    public string? clock { get; set; }
}
