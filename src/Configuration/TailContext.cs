/*
 * EF Core context over a SQLite file that stores one FileReadOffset row per file name. The
 * constructor creates the database and schema on first use, so the path must be writable before
 * any query runs.
 */
using System.Diagnostics.CodeAnalysis;
using Agent.Plugins.Tail.Models.Domain;
using Microsoft.EntityFrameworkCore;

namespace Agent.Plugins.Tail.Configuration;

[ExcludeFromCodeCoverage]
public class TailContext : DbContext
{
    private readonly string _dbPath;

    public TailContext(string dbPath)
    {
        _dbPath = dbPath;
        Database.EnsureCreated();
    }

    public DbSet<FileReadOffset> FileReadOffsets { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder options)
    {
        options.UseSqlite($"Data Source = {_dbPath}; Pooling = false"); // Disable pooling to prevent file  locks.
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // https://learn.microsoft.com/en-us/ef/core/modeling/keys?tabs=fluent-api
        modelBuilder.Entity<FileReadOffset>(entity =>
        {
            // Filename is the primary key, so saving a second offset for the same file must update
            // the existing row, not insert one.
            entity.HasKey(p => p.Filename);
        });
    }
}
