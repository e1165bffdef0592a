using System;
using System.Threading.Tasks;
using Fenrilin.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;

namespace Fenrilin.Maui.Services
{
    /// <summary>
    /// Persistent storage to save key value pairs in phone.
    /// </summary>
    public class PersistentStorage : IPersistentStorage
    {
        private readonly ILogger<PersistentStorage> _logger;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="logger">Logger.</param>
        public PersistentStorage(ILogger<PersistentStorage> logger) => _logger = logger;

        /// <summary>
        /// Set a value to preferences storage.
        /// </summary>
        /// <remarks>
        /// Microsoft.Maui.Storage.Preferences is a key value pair in device.
        /// It will persist if app is in background but not if you uninstall the apps or clear storage.
        /// </remarks>
        /// <param name="key">Key.</param>
        /// <param name="value">Value.</param>
        public Task SetAsync(string key, string value)
        {
            // Write errors are only logged; the returned task always completes successfully, so
            // callers cannot detect a failed write.
            try
            {
                // The write is synchronous; the task only fits the async interface.
                Preferences.Set(key, value);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting a value to storage.");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Get a value from preferences storage.
        /// </summary>
        /// <remarks>
        /// Microsoft.Maui.Storage.Preferences is a key value pair in device.
        /// It will persist if app is in background but not if you uninstall the apps or clear storage.
        ///  </remarks>
        /// <param name="key">Key.</param>
        /// <returns>Returns the value if found. Otherwise returns null.</returns>
        public Task<string?> GetAsync(string key)
        {
            try
            {
                // Checking first makes a missing key return null instead of the empty default.
                if (Preferences.ContainsKey(key))
                {
                    // The null-forgiving operator only silences the nullability warning.
                    return Task.FromResult(Preferences.Get(key, ""))!;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting a value from storage.");
            }

            // Null covers both an absent key and a failed read.
            return Task.FromResult<string?>(null);
        }
    }
}
