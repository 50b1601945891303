/*
 * Describes one software entry of a software list: XML-mapped attributes and elements, XmlIgnore
 * fields for derived and extra data, and a compact binary form. Write stores every string as an
 * int index into a shared string table and YearInt as a raw int. The BinaryReader constructor
 * reads the same fields back in the same order, so the two must change together. Only the first
 * Part survives the binary form, and Compatibility is not written but rebuilt on read.
 */
using System.Xml.Serialization;

namespace IV_Play.Data.Models;

[XmlRoot("software")]
public class SoftlistIndexItem
{
    [XmlAttribute("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Defaults to "yes"; only the exact value "no" makes IsWorking and Supported false.
    /// </summary>
    [XmlAttribute("supported")]
    public string SupportedString { get; set; } = "yes";

    [XmlAttribute("cloneof")]
    public string? CloneOf { get; set; }

    [XmlElement("description")]
    public string? Title { get; set; }

    [XmlElement("year")]
    public string? Year { get; set; }

    [XmlElement("publisher")]
    public string? Manufacturer { get; set; }

    [XmlElement("part")]
    public List<Part>? Parts { get; set; }

    [XmlElement("sharedfeat")]
    public List<SharedFeat>? SharedFeats { get; set; }

    /// <summary>
    /// These have internal setters and are filled from the binary form here, never from XML.
    /// </summary>
    [XmlIgnore]
    public string? Name_lower { get; internal set; }
    [XmlIgnore]
    public string? Title_lower { get; internal set; }
    [XmlIgnore]
    public string? Manufacturer_lower { get; internal set; }
    [XmlIgnore]
    public int YearInt { get; internal set; }

    // Computed properties
    [XmlIgnore]
    public bool IsClone => !string.IsNullOrEmpty(CloneOf);
    
    [XmlIgnore]
    public bool IsWorking => SupportedString != "no";
    
    [XmlIgnore]
    public bool IsFavorite { get; set; }
    
    [XmlIgnore]
    public string? Description => Title;
    
    [XmlIgnore]
    public string? SystemName { get; set; }
    [XmlIgnore]
    public string? ParentSystemName { get; set; }
    [XmlIgnore]
    public string? Compatibility { get; set; }
    
    [XmlIgnore]
    public bool Supported => SupportedString != "no";
    
    private string? _requiredSoftware;
    [XmlIgnore]
    public string? RequiredSoftware 
    { 
        // A value set explicitly wins; otherwise the first shared feature named "requirement"
        // supplies it.
        get => _requiredSoftware ?? SharedFeats?.FirstOrDefault(f => f.Name == "requirement")?.Value;
        set => _requiredSoftware = value;
    }
    
    [XmlIgnore]
    public string? Interface => Parts?.FirstOrDefault()?.Interface;

    public SoftlistIndexItem()
    {
    }

    /// <summary>
    /// Reads one item back in the order Write writes it. Index 0 stands for a null or empty
    /// string and reads back as null; Compatibility comes from the shared features, as when the
    /// list is parsed.
    /// </summary>
    public SoftlistIndexItem(BinaryReader reader, string[] stringTable)
    {
        string? ReadString() { int index = reader.ReadInt32(); return index == 0 ? null : stringTable[index]; }

        Name = ReadString();
        // Substitutes an empty string, so SupportedString is never null after reading, and that
        // value still counts as supported.
        SupportedString = ReadString() ?? "";
        CloneOf = ReadString();
        Title = ReadString();
        Year = ReadString();
        Manufacturer = ReadString();
        SystemName = ReadString();
        ParentSystemName = ReadString();
        RequiredSoftware = ReadString();

        // A count of zero leaves SharedFeats null, matching Write, which writes 0 for a null list.
        int featCount = reader.ReadInt32();
        if (featCount > 0)
        {
            SharedFeats = new List<SharedFeat>(featCount);
            for (int i = 0; i < featCount; i++)
            {
                SharedFeats.Add(new SharedFeat { Name = ReadString(), Value = ReadString() });
            }
        }

        string? partInterface = ReadString();
        string? partName = ReadString();
        // Parts is rebuilt only when the stored first part had an interface or a name.
        if (partInterface != null || partName != null)
        {
            Parts = new List<Part> { new Part { Interface = partInterface, Name = partName } };
        }

        Name_lower = ReadString();
        Title_lower = ReadString();
        Manufacturer_lower = ReadString();
        // YearInt is stored directly, not as a table index.
        YearInt = reader.ReadInt32();
        Compatibility = SharedFeats?.FirstOrDefault(f => f.Name == "compatibility")?.Value;
    }

    public void Write(BinaryWriter writer, Dictionary<string, int> stringMap)
    {
        // Null is looked up as an empty string; any string missing from the map is written as 0,
        // which reads back as null.
        int GetIndex(string? s) => stringMap.TryGetValue(s ?? "", out int val) ? val : 0;

        writer.Write(GetIndex(Name));
        writer.Write(GetIndex(SupportedString));
        writer.Write(GetIndex(CloneOf));
        writer.Write(GetIndex(Title));
        writer.Write(GetIndex(Year));
        writer.Write(GetIndex(Manufacturer));
        writer.Write(GetIndex(SystemName));
        writer.Write(GetIndex(ParentSystemName));
        // Writes the getter's value, so a requirement taken from SharedFeats is stored here as
        // well as in the feature list.
        writer.Write(GetIndex(RequiredSoftware));
        
        if (SharedFeats != null)
        {
            writer.Write(SharedFeats.Count);
            foreach (var f in SharedFeats)
            {
                writer.Write(GetIndex(f.Name));
                writer.Write(GetIndex(f.Value));
            }
        }
        else
        {
            writer.Write(0);
        }

        // Only the first part's interface and name are written; any further parts are dropped.
        var firstPart = Parts?.FirstOrDefault();
        writer.Write(GetIndex(firstPart?.Interface));
        writer.Write(GetIndex(firstPart?.Name));

        writer.Write(GetIndex(Name_lower));
        writer.Write(GetIndex(Title_lower));
        writer.Write(GetIndex(Manufacturer_lower));
        writer.Write(YearInt);
    }
}

/// <summary>
/// A part element; only its name and interface are mapped.
/// </summary>
public class Part
{
    [XmlAttribute("name")]
    public string? Name { get; set; }

    [XmlAttribute("interface")]
    public string? Interface { get; set; }
}

/// <summary>
/// A sharedfeat name/value pair; SoftlistIndexItem looks up the names "requirement" and
/// "compatibility".
/// </summary>
public class SharedFeat
{
    [XmlAttribute("name")]
    public string? Name { get; set; }

    [XmlAttribute("value")]
    public string? Value { get; set; }
}
