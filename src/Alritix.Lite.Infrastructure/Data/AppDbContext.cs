using Alritix.Lite.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Alritix.Lite.Infrastructure.Data;

/// <summary>SQLite database of the app: settings, suppliers, price rules, products and the sync log.</summary>
public sealed class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options)
        : base(options)
    {
    }

    public DbSet<GeneralSettings> GeneralSettings => Set<GeneralSettings>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<PriceRule> PriceRules => Set<PriceRule>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<SyncLog> SyncLogs => Set<SyncLog>();

    /// <summary>
    /// Only nullability is overridden; everything else follows EF conventions.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // DatabaseInitializer adds these columns to older databases as NULL.
        modelBuilder.Entity<Supplier>().Property(s => s.Password).IsRequired(false);
        // The same applies to the three Yandex Market columns, which EnsureSettingsColumnsAsync
        // adds as TEXT NULL.
        modelBuilder.Entity<GeneralSettings>(settings =>
        {
            settings.Property(s => s.YandexMarketApiKey).IsRequired(false);
            settings.Property(s => s.YandexMarketCampaignId).IsRequired(false);
            settings.Property(s => s.YandexMarketBusinessId).IsRequired(false);
        });
    }
}
