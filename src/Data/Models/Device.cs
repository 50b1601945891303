using System.Xml.Serialization;

namespace IV_Play.Data.Models;

/// <summary>
/// Parsed only; the device references are used to find a device's host machine.
/// </summary>
public class Device
{
    [XmlElement("device_ref")]
    public List<DeviceRef>? device_ref { get; set; }
}

public class DeviceRef
{
    [XmlAttribute("name")]
    public string? Name { get; set; }
}
