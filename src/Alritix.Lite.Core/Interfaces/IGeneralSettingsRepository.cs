/*
 * Reads and stores the app's general settings asynchronously; GetAsync takes no key and returns a
 * single settings object.
 */
using Alritix.Lite.Core.Models;

namespace Alritix.Lite.Core.Interfaces;

public interface IGeneralSettingsRepository
{
    Task<GeneralSettings> GetAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(GeneralSettings settings, CancellationToken cancellationToken = default);
}
