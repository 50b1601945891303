using System.Xml.Serialization;

namespace IV_Play.Data.Models;

public class Display
{
    [XmlAttribute("type")]
    public string? type { get; set; }

    [XmlAttribute("rotate")]
    public int rotate { get; set; }

    [XmlAttribute("width")]
    public string? width { get; set; }

    [XmlAttribute("height")]
    public string? height { get; set; }

    [XmlAttribute("refresh")]
    public string? refresh { get; set; }

    [XmlElement("palette")]
    public Palette? palette { get; set; }

    public override string ToString()
    {
        // Reads for example "raster 224x288 (V) 60.606061Hz". The aspect code looks for the
        // "WxH (H|V)" part; as in Machine.HasMixedMonitors, any rotation other than 0 or 180 is
        // vertical. A display without a size (vector) leaves the size out.
        string orientation = rotate != 0 && rotate != 180 ? "V" : "H";
        string size = !string.IsNullOrEmpty(width) && !string.IsNullOrEmpty(height) ? $"{width}x{height} " : "";
        return $"{type} {size}({orientation}) {refresh}Hz";
    }
}
