using System.Xml.Serialization;

namespace IV_Play.Data.Models;

/// <summary>
/// Parsed only; the device references are used to find a device's host machine.
/// </summary>
public class Device
{
    [XmlAttribute("type")]
    public string? type { get; set; }

    [XmlAttribute("tag")]
    public string? tag { get; set; }

    [XmlAttribute("interface")]
    public string? @interface { get; set; }

    [XmlAttribute("mandatory")]
    public string? mandatory { get; set; }

    [XmlElement("device_ref")]
    public List<DeviceRef>? device_ref { get; set; }
}

public class DeviceRef
{
    [XmlAttribute("name")]
    public string? Name { get; set; }
}
