namespace IV_Play.Data.Models;

/// <summary>
/// One row of the game list: a machine, or a software item shown with the machine that hosts
/// it. Rows are told apart by reference; the same machine can stand in the favourites and in the
/// games list as two rows with their own Index.
/// </summary>
public class Game
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string Year { get; set; }
    public string Manufacturer { get; set; }

    /// <summary>
    /// Null when the machine or software is no clone, so IsClone only needs a null check.
    /// </summary>
    public string? Cloneof { get; set; }
    public string? Romof { get; set; }
    public string SourceFile { get; set; }
    public string Isbios { get; set; }
    public string Ismechanical { get; set; }
    public string DisplayType { get; set; }
    public string Colors { get; set; }
    public bool UsesSamples { get; set; }
    public bool HasLightgun { get; set; }
    public bool HasMixedMonitors { get; set; }
    public string SaveState { get; set; }
    public bool HasSoftList { get; set; }

    /// <summary>
    /// For a machine the software lists it carries ("a|b"); for a software row the list it
    /// comes from.
    /// </summary>
    public string SoftlistName { get; set; }

    /// <summary>
    /// Null for machine rows. A software row names its list here (callers may set the host's
    /// name instead), and its host machine in ParentSystemName.
    /// </summary>
    public string? SystemName { get; set; }
    public string? ParentSystemName { get; set; }
    public bool Working { get; set; }
    public string DriverInfo { get; set; }
    public string Features { get; set; }
    public string Input { get; set; }
    public string Display { get; set; }
    public string CPU { get; set; }
    public string Sound { get; set; }
    public string Roms { get; set; }
    public bool HasBadDumps { get; set; }
    public bool HasNoDumps { get; set; }
    public bool IsArcadeGame { get; set; }
    public bool IsFavorite { get; set; }

    /// <summary>
    /// True for a row shown in the favourites part of the list.
    /// </summary>
    public bool IsFavoriteList { get; set; }

    /// <summary>
    /// Row number across favourites and games; -1 until the list builder numbers the row.
    /// </summary>
    public int Index { get; set; } = -1;
    public string Sortkey { get; set; }
    public bool IsClone => !string.IsNullOrEmpty(Cloneof);
    public bool IsParent => !IsClone;

    /// <summary>
    /// The icon's place in the atlas once looked up; Empty until then.
    /// </summary>
    public Rectangle CachedIconRect { get; set; }

    public SoftlistIndexItem? OriginalSoftlistItem { get; set; }
    public string? PartName { get; set; }
    public string? RequiredSoftware { get; set; }
    public string? Interface { get; set; }
    public string SoftlistFilter { get; set; }
    public bool IsFamilyGroup { get; set; }
    public string FamilyKey { get; set; }
    public string FamilyTitle { get; set; }
    public int FamilyCount { get; set; }

    public Game(Machine machine)
    {
        Name = machine.Name;
        Description = machine.Description;
        Year = machine.Year;
        Manufacturer = machine.Manufacturer;
        Cloneof = string.IsNullOrEmpty(machine.CloneOf) ? null : machine.CloneOf;
        Romof = string.IsNullOrEmpty(machine.RomOf) ? null : machine.RomOf;
        SourceFile = machine.SourceFile;
        Isbios = machine.IsBios;
        Ismechanical = machine.IsMechanical;
        DisplayType = machine.DisplayType;
        Colors = machine.Colors;
        UsesSamples = machine.UsesSamples;
        HasLightgun = machine.HasLightgun;
        HasMixedMonitors = machine.HasMixedMonitors;
        SaveState = machine.SaveState;
        HasSoftList = !string.IsNullOrEmpty(machine.SoftlistNameDb);
        SoftlistName = machine.SoftlistNameDb;
        SoftlistFilter = machine.SoftlistFilterDb;
        Working = machine.Working;
        DriverInfo = machine.DriverInfo;
        Features = machine.Features;
        Input = machine.InputInfo;
        Display = machine.DisplayInfo;
        CPU = machine.CPU;
        Sound = machine.SoundInfo;
        Roms = machine.Roms;
        HasBadDumps = machine.HasBadDumps;
        HasNoDumps = machine.HasNoDumps;
        IsArcadeGame = machine.IsArcade;
        IsFavorite = machine.IsFavorite;
        Sortkey = machine.sortkey;
    }

    /// <summary>
    /// A software row: the software's own names and status, the host's hardware (display, input,
    /// CPU, sound, driver). The host may be null when it is not known.
    /// </summary>
    public Game(SoftlistIndexItem item, Machine? host)
    {
        OriginalSoftlistItem = item;
        Name = item.Name;
        Description = item.Title;
        Year = item.Year;
        Manufacturer = item.Manufacturer;
        Cloneof = string.IsNullOrEmpty(item.CloneOf) ? null : item.CloneOf;
        Working = item.IsWorking;
        SystemName = item.SystemName;
        SoftlistName = item.SystemName;
        ParentSystemName = host?.Name ?? item.ParentSystemName;
        PartName = item.Parts?.FirstOrDefault()?.Name;
        RequiredSoftware = item.RequiredSoftware;
        Interface = item.Interface;

        if (host != null)
        {
            DisplayType = host.DisplayType;
            Colors = host.Colors;
            UsesSamples = host.UsesSamples;
            HasLightgun = host.HasLightgun;
            HasMixedMonitors = host.HasMixedMonitors;
            SaveState = host.SaveState;
            DriverInfo = host.DriverInfo;
            Features = host.Features;
            Input = host.InputInfo;
            Display = host.DisplayInfo;
            CPU = host.CPU;
            Sound = host.SoundInfo;
        }
    }
}
