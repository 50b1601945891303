/*
 * One row of stored metadata: product, version, build date, schema version and a favorites
 * timestamp.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IV_Play.Data.Models;

public class MameInfo
{
    [Key]
    public int Id { get; set; }
    public string? Product { get; set; }
    public string? Version { get; set; }
    public DateTime BuildDate { get; set; }
    public int SchemaVersion { get; set; }
    public DateTime FavoritesTimestamp { get; set; }

    /// <summary>
    /// Excluded from the table mapping, so it is not part of the row.
    /// </summary>
    [NotMapped]
    public MameFingerprint? Fingerprint { get; set; }
}
