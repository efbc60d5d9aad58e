using QuareFen.LocalStorage;
using System.Collections.Generic;

namespace QuareFen.Configuration.LocalStorageSettings
{
    /// <summary>
    /// Keeps the settings in memory. Only the committed writes to the <see cref="KeyValueService"/> will overwrite the values in memory.
    /// Will be used with the <see cref="DataLoadingMode.Eager"/>.
    /// </summary>
    internal sealed class EagerLoadedSettingsValueSource : SettingsValueSource
    {
        /// <summary>
        /// Copies every pair into the cache at construction.
        /// </summary>
        public EagerLoadedSettingsValueSource(IEnumerable<KeyValuePair<Key, object>> keyValues)
        {
            foreach (var item in keyValues)
            {
                AddCachedValue(item.Key, item.Value);
            }
        }

        public override bool TryGetValue<T>(Key key, out T value)
        {
            // Reads only the cache; storage is never consulted after construction.
            return TryGetCachedValue(key, out value);
        }
    }
}
