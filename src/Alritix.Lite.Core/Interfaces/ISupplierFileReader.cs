/*
 * Reads a supplier's price file: GetHeadersAsync returns its column headers, and
 * DownloadAndParseAsync returns product rows.
 */
using Alritix.Lite.Core.Models;

namespace Alritix.Lite.Core.Interfaces;

public interface ISupplierFileReader
{
    Task<IReadOnlyList<string>> GetHeadersAsync(Supplier supplier, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SupplierProductRow>> DownloadAndParseAsync(Supplier supplier, CancellationToken cancellationToken = default);
}
