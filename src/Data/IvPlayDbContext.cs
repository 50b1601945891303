using IV_Play.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace IV_Play.Data
{
    /// <summary>
    /// The catalogue database (SettingsManager.DatabasePath, the same file the raw connections
    /// open). EnsureCreated makes the tables; MachinesSummary is made by raw SQL in
    /// DatabaseManager and is not part of this model.
    /// </summary>
    public class IvPlayDbContext : DbContext
    {
        public DbSet<Machine> Machines { get; set; }
        public DbSet<MameInfo> MameInfo { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite($"Data Source={SettingsManager.DatabasePath}");
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            var machine = modelBuilder.Entity<Machine>();

            // The parsed child elements only feed ParseComplexFields; their summaries are the
            // columns.
            machine.Ignore(m => m.driver);
            machine.Ignore(m => m.input);
            machine.Ignore(m => m.rom);
            machine.Ignore(m => m.disk);
            machine.Ignore(m => m.device);
            machine.Ignore(m => m.chip);
            machine.Ignore(m => m.display);
            machine.Ignore(m => m.sound);
            machine.Ignore(m => m.feature);
            machine.Ignore(m => m.biosset);
            machine.Ignore(m => m.SoftwareLists);

            // The bulk INSERT writes NULL for any null text and leaves SaveState, Runnable and
            // SampleOf out, so no text column is required.
            foreach (var property in machine.Metadata.GetProperties().Where(p => p.ClrType == typeof(string)))
            {
                property.IsNullable = true;
            }
        }
    }

    /// <summary>
    /// A short-lived context for reading one machine's details.
    /// </summary>
    public class IvPlayDetailDbContext : IvPlayDbContext
    {
    }
}
