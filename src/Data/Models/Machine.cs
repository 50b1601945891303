/*
 * Machine is filled by XmlSerializer from one machine element, and ParseComplexFields must then be
 * called to flatten its nested elements (chips, displays, driver, input, sound, features, software
 * lists, roms and disks) into plain strings and flags such as CPU, DriverInfo, InputInfo, Working
 * and Roms. Until that call, those derived fields keep their defaults. Id, YearInt, sortkey and
 * the lowercase copies are not set by ParseComplexFields. Lists marked NotMapped stay out of the
 * database mapping.
 */
using System.Xml.Serialization;
using System.ComponentModel.DataAnnotations.Schema;

namespace IV_Play.Data.Models;

[XmlRoot("machine")]
public class Machine
{
    public int Id { get; set; }

    public int YearInt { get; set; }

    [XmlAttribute("name")]
    public string Name { get; set; } = "";

    [XmlAttribute("sourcefile")]
    public string SourceFile { get; set; } = "";

    /// <summary>
    /// Has no XML attribute; ParseComplexFields copies driver.savestate here, or clears it when
    /// there is no driver.
    /// </summary>
    public string SaveState { get; set; } = string.Empty;

    [XmlAttribute("isbios")]
    public string IsBios { get; set; } = "";

    [XmlAttribute("isdevice")]
    public string IsDevice { get; set; } = "";

    [XmlAttribute("ismechanical")]
    public string IsMechanical { get; set; } = "";

    [XmlAttribute("runnable")]
    public string Runnable { get; set; } = "";

    [XmlAttribute("cloneof")]
    public string CloneOf { get; set; } = "";

    [XmlAttribute("romof")]
    public string RomOf { get; set; } = "";

    [XmlAttribute("sampleof")]
    public string SampleOf { get; set; } = "";

    [XmlElement("description")]
    public string Description { get; set; } = "";

    [XmlElement("year")]
    public string Year { get; set; } = "";

    [XmlElement("manufacturer")]
    public string Manufacturer { get; set; } = "";

    /// <summary>
    /// sortkey and the four lowercase copies below are not filled anywhere in this class.
    /// </summary>
    public string sortkey { get; set; } = string.Empty;

    public string name_lower { get; set; } = string.Empty;

    public string description_lower { get; set; } = string.Empty;

    public string Manufacturer_lower { get; set; } = string.Empty;

    public string SourceFile_lower { get; set; } = string.Empty;

    public bool IsFavorite { get; set; }

    public bool Working { get; set; }

    public bool IsArcade { get; set; }

    public string DriverStatus { get; set; } = "";

    public string CPU { get; set; } = string.Empty;

    public string SoundInfo { get; set; } = string.Empty;

    public string DisplayInfo { get; set; } = string.Empty;

    public string DisplayType { get; set; } = string.Empty;

    public string DriverInfo { get; set; } = string.Empty;

    public string InputInfo { get; set; } = string.Empty;

    public string Colors { get; set; } = string.Empty;

    public string Roms { get; set; } = string.Empty;

    public string SoftlistNameDb { get; set; } = string.Empty;

    public bool HasLightgun { get; set; }

    public string FeaturesInfo { get; set; } = string.Empty;

    public string Features { get; set; } = string.Empty;

    public bool UsesSamples { get; set; }

    public bool HasMixedMonitors { get; set; }

    public string SoftlistFilterDb { get; set; } = string.Empty;

    public bool HasBadDumps { get; set; }

    public bool HasNoDumps { get; set; }

    [XmlElement("driver")]
    public Driver? driver { get; set; }

    /// <summary>
    /// With no attribute, XmlSerializer matches the element by the property name, input.
    /// </summary>
    public Input? input { get; set; }

    [XmlElement("rom")]
    public List<Rom>? rom { get; set; }

    [XmlElement("disk")]
    public List<Disk>? disk { get; set; }

    /// <summary>
    /// NotMapped keeps this out of the database mapping; ParseComplexFields reads neither device
    /// refs nor slots.
    /// </summary>
    [XmlElement("device_ref")]
    [NotMapped]
    public List<DeviceRef>? device_ref { get; set; }

    [XmlElement("device")]
    public List<Device>? device { get; set; }

    [XmlElement("chip")]
    public List<Chip>? chip { get; set; }

    [XmlElement("display")]
    public List<Display>? display { get; set; }

    [XmlElement("sound")]
    public Sound? sound { get; set; }

    [XmlElement("feature")]
    public List<Feature>? feature { get; set; }

    [XmlElement("biosset")]
    public List<BiosSet>? biosset { get; set; }

    [XmlElement("slot")]
    [NotMapped]
    public List<Slot>? slot { get; set; }

    /// <summary>
    /// Also NotMapped; the filters are kept only in flattened form, as the SoftlistFilterDb string.
    /// </summary>
    [XmlElement("softwarelist_filter")]
    [NotMapped]
    public List<SoftwareListFilter>? SoftwareListFilters { get; set; }

    [XmlElement("softwarelist")]
    public List<SoftwareList>? SoftwareLists { get; set; }

    /// <summary>
    /// Derives the flat fields from the deserialized children. Each block runs only when its source
    /// is present, so a missing element leaves the matching fields untouched. The exception is
    /// driver, whose absence sets fallback values. The inputs are never the derived fields
    /// themselves, so calling it again recomputes the same values.
    /// </summary>
    public void ParseComplexFields()
    {
        if (chip != null)
        {
            // One line per cpu chip, made of the name, a space, the clock and "Hz" (e.g. clock
            // 3072000 gives "...3072000Hz"); audio chips list names only, and chips of any other
            // type are ignored.
            CPU = string.Join("\r\n", chip.Where(c => c.type == "cpu").Select(c => $"{c.name} {c.clock}Hz"));
            SoundInfo = string.Join("\r\n", chip.Where(c => c.type == "audio").Select(c => c.name));
        }

        if (display != null && display.Any())
        {
            DisplayInfo = string.Join("\r\n", display.Select(d => d.ToString()));
            var firstDisplay = display.First();

            // Colors and DisplayType come from the first display only; Colors keeps its old value
            // when that display has no palette.
            if (firstDisplay.palette != null) Colors = firstDisplay.palette.size;
            DisplayType = firstDisplay.type ?? string.Empty;

            // Mixed Monitors logic: Check if we have both horizontal and vertical displays
            bool hasHorizontal = display.Any(d => d.rotate == 0 || d.rotate == 180);
            bool hasVertical = display.Any(d => d.rotate != 0 && d.rotate != 180);
            HasMixedMonitors = hasHorizontal && hasVertical;
        }

        if (driver != null)
        {
            // Working needs emulation "good" or "imperfect" and Runnable not equal to "no";
            // Runnable left at its default counts as runnable.
            bool isGood = driver.emulation == "good" || driver.emulation == "imperfect";
            bool isRunnable = this.Runnable != "no";
            Working = isRunnable && isGood;

            var driverParts = new List<string>();
            // Only non-empty driver attributes appear, joined by " | "; e.g. emulation "good" and
            // savestate "supported" give "Emulation: good | Save State: supported".
            if (!string.IsNullOrEmpty(driver.emulation)) driverParts.Add($"Emulation: {driver.emulation}");
            if (!string.IsNullOrEmpty(driver.color)) driverParts.Add($"Color: {driver.color}");
            if (!string.IsNullOrEmpty(driver.sound)) driverParts.Add($"Sound: {driver.sound}");
            if (!string.IsNullOrEmpty(driver.graphic)) driverParts.Add($"Graphic: {driver.graphic}");
            if (!string.IsNullOrEmpty(driver.cocktail)) driverParts.Add($"Cocktail: {driver.cocktail}");
            if (!string.IsNullOrEmpty(driver.protection)) driverParts.Add($"Protection: {driver.protection}");
            if (!string.IsNullOrEmpty(driver.savestate)) driverParts.Add($"Save State: {driver.savestate}");

            DriverInfo = string.Join(" | ", driverParts);
            // Prefers the status attribute and falls back to emulation.
            DriverStatus = !string.IsNullOrEmpty(driver.status) ? driver.status : driver.emulation;
            SaveState = driver.savestate ?? string.Empty;
        }
        else
        {
            // Without a driver element, the machine is treated as preliminary and not working.
            DriverStatus = "preliminary";
            Working = false;
            DriverInfo = "Emulation: preliminary";
            SaveState = string.Empty;
        }

        if (input != null)
        {
            // Builds InputInfo as the player count, then each control, then the feature types.
            // Example: 2 players and one doublejoy control with ways "8" and 1 button give "2
            // Player(s) 2 8-way Joysticks (1 button)".
            var inputStr = new System.Text.StringBuilder();
            inputStr.Append($"{input.players} Player(s)");

            if (input.control != null && input.control.Length > 0)
            {
                foreach (var ctrl in input.control)
                {
                    inputStr.Append(" ");
                    // A doublejoy control reads as two joysticks; any other control prints its raw
                    // type name after the optional ways prefix.
                    if (ctrl.type == "doublejoy")
                    {
                        inputStr.Append("2 ");
                        if (!string.IsNullOrEmpty(ctrl.ways))
                        {
                            inputStr.Append($"{ctrl.ways}-way ");
                        }
                        
                        inputStr.Append("Joysticks");
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(ctrl.ways))
                        {
                            inputStr.Append($"{ctrl.ways}-way ");
                        }

                        inputStr.Append(ctrl.type);
                    }
                    
                    // The button count is shown only when positive, in singular form for exactly
                    // one.
                    if (ctrl.buttons > 0)
                    {
                        inputStr.Append($" ({ctrl.buttons} button{(ctrl.buttons != 1 ? "s" : "")})");
                    }
                }
            }

            // Feature types are appended to InputInfo as well; with no features, Trim removes the
            // trailing space.
            var fTypes = feature != null ? string.Join(" ", feature.Select(f => f.type)) : "";
            inputStr.Append($" {fTypes}");
            
            InputInfo = inputStr.ToString().Trim();
            // HasLightgun and IsArcade are set only when an input element exists; IsArcade just
            // means the coins attribute is non-empty.
            HasLightgun = input.control?.Any(c => c.type == "lightgun") == true;
            IsArcade = !string.IsNullOrEmpty(input.Coins);
        }

        // Samples
        if (this.sound != null)
        {
            // The result equals whether SampleOf is non-empty, whatever the channel count; it is
            // set only when a sound element exists.
            UsesSamples = (this.sound.channels == "0" && !string.IsNullOrEmpty(SampleOf)) || !string.IsNullOrEmpty(SampleOf);
        }

        if (feature != null && feature.Any())
        {
            // Features is a compact pipe-separated form, e.g. "Type=sound
            // Status=imperfect|Type=graphics Status=unemulated" once the last pipe is trimmed.
            // Features without a type are skipped here but still listed in FeaturesInfo.
            var fStr = new System.Text.StringBuilder();
            foreach (var f in feature)
            {
                if (!string.IsNullOrEmpty(f.type))
                {
                    string status = !string.IsNullOrEmpty(f.status) ? f.status : f.overall;
                    fStr.Append($"Type={f.type} Status={status}|");
                }
            }
            Features = fStr.ToString().TrimEnd('|');

            FeaturesInfo = string.Join("\r\n", feature.Select(f => f.ToString()));
        }

        if (SoftwareLists != null && SoftwareLists.Any())
        {
            // Names are joined by "|"; a null name becomes an empty entry.
            SoftlistNameDb = string.Join("|", SoftwareLists.Select(s => s.Name));
        }

        if (SoftwareListFilters != null && SoftwareListFilters.Any())
        {
            // Each filter becomes "name:filter=value", and the entries are joined by "|".
            SoftlistFilterDb = string.Join("|", SoftwareListFilters.Select(f => $"{f.Name}:{f.Filter}={f.Value}"));
        }

        // Roms lists every rom line and then every disk line, each ending in a newline, so the
        // text ends with one too.
        if (rom != null || disk != null)
        {
            var romList = new System.Text.StringBuilder();
            if (rom != null)
            {
                foreach (var r in rom)
                {
                    romList.AppendLine(r.ToString());
                }
            }
            if (disk != null)
            {
                foreach (var dsk in disk)
                {
                    romList.AppendLine(dsk.ToString());
                }
            }
            Roms = romList.ToString();
        }

        if (rom != null)
        {
            // Status is compared ignoring case; roms with no status attribute keep the default
            // "good" and count as neither.
            HasBadDumps = rom.Any(r => string.Equals(r.status, "baddump", StringComparison.OrdinalIgnoreCase));
            HasNoDumps = rom.Any(r => string.Equals(r.status, "nodump", StringComparison.OrdinalIgnoreCase));
        }
    }
}
