/*
 * Holds a sound element's channel count as a string; Machine compares it with "0".
 */
using System.Xml.Serialization;

namespace IV_Play.Data.Models;

public class Sound
{
    [XmlAttribute]
    public string? channels { get; set; }
}
