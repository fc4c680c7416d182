/*
 * Reads and writes the single general-settings row, the one with Id 1. On the way out, the three
 * API secret fields are decrypted with SecretProtector. On the way in, they are encrypted, so the
 * database holds only protected values.
 */
using Alritix.Lite.Core.Interfaces;
using Alritix.Lite.Core.Models;
using Alritix.Lite.Infrastructure.Data;
using Alritix.Lite.Infrastructure.Security;
using Microsoft.EntityFrameworkCore;

namespace Alritix.Lite.Infrastructure.Repositories;

public sealed class GeneralSettingsRepository : IGeneralSettingsRepository
{
    private readonly AppDbContext _db;

    public GeneralSettingsRepository(AppDbContext db) => _db = db;

    public async Task<GeneralSettings> GetAsync(CancellationToken cancellationToken = default)
    {
        // SingleAsync throws if the row with Id 1 is missing. Because the query uses AsNoTracking,
        // the decrypted values assigned to s are never saved back by a later SaveChangesAsync.
        var s = await _db.GeneralSettings.AsNoTracking().SingleAsync(x => x.Id == 1, cancellationToken);
        // Расшифровываем секреты для дальнейшего использования в памяти.
        s.OzonApiKey = SecretProtector.Unprotect(s.OzonApiKey);
        s.WildberriesApiToken = SecretProtector.Unprotect(s.WildberriesApiToken);
        s.YandexMarketApiKey = SecretProtector.Unprotect(s.YandexMarketApiKey);
        return s;
    }

    public async Task SaveAsync(GeneralSettings settings, CancellationToken cancellationToken = default)
    {
        var entity = await _db.GeneralSettings.SingleAsync(x => x.Id == 1, cancellationToken);
        // SetValues copies every scalar property, plaintext secrets included. The three lines
        // below must follow it so those secrets are replaced with encrypted forms before saving.
        _db.Entry(entity).CurrentValues.SetValues(settings);
        // Шифруем секреты перед записью в БД.
        entity.OzonApiKey = SecretProtector.Protect(settings.OzonApiKey);
        entity.WildberriesApiToken = SecretProtector.Protect(settings.WildberriesApiToken);
        entity.YandexMarketApiKey = SecretProtector.Protect(settings.YandexMarketApiKey);
        await _db.SaveChangesAsync(cancellationToken);
    }
}
