/*
 * Keeps supplier records in the database through EF Core, storing passwords in protected form and
 * handing callers plaintext. Reads load untracked entities and unprotect the password in memory.
 * SaveAsync inserts when Id is 0 and otherwise updates the existing row. DeleteAsync removes the
 * supplier together with its price rules and products.
 */
using Alritix.Lite.Core.Interfaces;
using Alritix.Lite.Core.Models;
using Alritix.Lite.Infrastructure.Data;
using Alritix.Lite.Infrastructure.Security;
using Microsoft.EntityFrameworkCore;

namespace Alritix.Lite.Infrastructure.Repositories;

public sealed class SupplierRepository : ISupplierRepository
{
    private readonly AppDbContext _db;
    public SupplierRepository(AppDbContext db) { _db = db; }

    public async Task<IReadOnlyList<Supplier>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // AsNoTracking keeps the plaintext written into Password below from being persisted by a
        // later SaveChangesAsync on this context.
        var suppliers = await _db.Suppliers.AsNoTracking().OrderBy(x => x.Name).ToListAsync(cancellationToken);
        foreach (var supplier in suppliers)
        {
            supplier.Password = SecretProtector.Unprotect(supplier.Password);
        }
        return suppliers;
    }
    public async Task<Supplier?> GetAsync(long id, CancellationToken cancellationToken = default)
    {
        var supplier = await _db.Suppliers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (supplier is not null)
        {
            supplier.Password = SecretProtector.Unprotect(supplier.Password);
        }
        return supplier;
    }

    public async Task<Supplier> SaveAsync(Supplier supplier, CancellationToken cancellationToken = default)
    {
        if (supplier.Id == 0)
        {
            // Values are copied into a separate entity so the protected password is never written
            // back onto the caller's object, which keeps its plaintext.
            var entity = new Supplier();
            _db.Entry(entity).CurrentValues.SetValues(supplier);
            entity.Password = SecretProtector.Protect(supplier.Password);
            _db.Suppliers.Add(entity);
            await _db.SaveChangesAsync(cancellationToken);
            // The generated key is copied back so the returned object can be saved again as an
            // update instead of a second insert.
            supplier.Id = entity.Id;
        }
        else
        {
            // SingleAsync throws when no supplier has this Id, so an update never turns into an
            // insert.
            var entity = await _db.Suppliers.SingleAsync(x => x.Id == supplier.Id, cancellationToken);
            _db.Entry(entity).CurrentValues.SetValues(supplier);
            entity.Password = SecretProtector.Protect(supplier.Password);
            await _db.SaveChangesAsync(cancellationToken);
        }
        return supplier;
    }

    public async Task DeleteAsync(long id, CancellationToken cancellationToken = default)
    {
        var supplier = await _db.Suppliers.SingleAsync(x => x.Id == id, cancellationToken);
        // Dependent price rules and products are marked for removal alongside the supplier and go
        // in the same SaveChangesAsync call.
        _db.PriceRules.RemoveRange(_db.PriceRules.Where(x => x.SupplierId == id));
        _db.Products.RemoveRange(_db.Products.Where(x => x.SupplierId == id));
        _db.Suppliers.Remove(supplier);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateEnabledAsync(long id, bool isEnabled, CancellationToken cancellationToken = default)
    {
        var supplier = await _db.Suppliers.SingleAsync(x => x.Id == id, cancellationToken);
        supplier.IsEnabled = isEnabled;
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateStatusAsync(long id, string status, DateTime? syncAtUtc, CancellationToken cancellationToken = default)
    {
        var supplier = await _db.Suppliers.SingleAsync(x => x.Id == id, cancellationToken);
        supplier.LastStatus = status;
        // A null syncAtUtc clears any stored sync time rather than keeping it.
        supplier.LastSyncAtUtc = syncAtUtc;
        await _db.SaveChangesAsync(cancellationToken);
    }
}
