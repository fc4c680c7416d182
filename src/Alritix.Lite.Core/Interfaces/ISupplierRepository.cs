/*
 * Stores suppliers keyed by a long id. GetAsync yields null when no supplier matches, and
 * SaveAsync returns the saved supplier. The enabled flag and the last status, with an optional
 * sync time, each have their own narrow update.
 */
using Alritix.Lite.Core.Models;

namespace Alritix.Lite.Core.Interfaces;

public interface ISupplierRepository
{
    Task<IReadOnlyList<Supplier>> GetAllAsync(CancellationToken cancellationToken = default);

    Task<Supplier?> GetAsync(long id, CancellationToken cancellationToken = default);

    Task<Supplier> SaveAsync(Supplier supplier, CancellationToken cancellationToken = default);

    Task DeleteAsync(long id, CancellationToken cancellationToken = default);

    Task UpdateEnabledAsync(long id, bool isEnabled, CancellationToken cancellationToken = default);

    Task UpdateStatusAsync(long id, string status, DateTime? syncAtUtc, CancellationToken cancellationToken = default);
}
