/*
 * Holds a palette element's size attribute as a string; Machine copies it into Colors.
 */
using System.Xml.Serialization;

namespace IV_Play.Data.Models;

public class Palette
{
    [XmlAttribute("size")]
    public string? size { get; set; }
}
