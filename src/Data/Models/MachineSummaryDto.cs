/*
 * A flat, read-side row mapped to the MachinesSummary table, holding Machine's identifying strings
 * plus the flags and text that Machine derives. It has no XML mapping and leaves out several
 * Machine fields, such as CPU, SoundInfo, DriverInfo, Colors, SaveState, YearInt and the lowercase
 * copies. Every string may be null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IV_Play.Data.Models;

[Table("MachinesSummary")]
public class MachineSummaryDto
{
    /// <summary>
    /// The Key attribute makes Id the table's primary key.
    /// </summary>
    [Key]
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Year { get; set; }
    public string? Manufacturer { get; set; }
    public string? CloneOf { get; set; }
    public string? RomOf { get; set; }
    public string? SourceFile { get; set; }
    public string? SoftlistNameDb { get; set; }
    public string? SoftlistFilterDb { get; set; }
    public bool IsFavorite { get; set; }
    public bool Working { get; set; }
    public bool IsArcade { get; set; }
    public bool UsesSamples { get; set; }
    public bool HasLightgun { get; set; }
    public bool HasMixedMonitors { get; set; }
    public string? IsBios { get; set; }
    public string? IsDevice { get; set; }
    public string? IsMechanical { get; set; }
    public string? DriverStatus { get; set; }
    public string? InputInfo { get; set; }
    public string? FeaturesInfo { get; set; }
    public string? Features { get; set; }
    public string? DisplayInfo { get; set; }
    public string? DisplayType { get; set; }
    public string? Roms { get; set; }
    public bool HasBadDumps { get; set; }
    public bool HasNoDumps { get; set; }
    public string? sortkey { get; set; }
}
