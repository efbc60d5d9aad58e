using QuareFen.LocalStorage;
using System.Collections.Generic;

namespace QuareFen.Configuration.LocalStorageSettings
{
    /// <summary>
    /// Loads settings on demand in memory. Will be used for the <see cref="DataLoadingMode.Lazy"/> mode. 
    /// </summary>
    internal sealed class LazyLoadedSettingsValueSource : SettingsValueSource
    {
        private readonly SettingsService settingsService;
        /// <summary>
        /// Remembered misses: such keys return false without a storage read, unless the cache holds
        /// them.
        /// </summary>
        private readonly HashSet<Key> readButNotFoundInStorageKeys = new HashSet<Key>();

        public LazyLoadedSettingsValueSource(SettingsService settingsService)
        {
            this.settingsService = settingsService;
        }

        /// <summary>
        /// Order: cache, then known misses, then storage. A storage hit is cached so later reads
        /// skip storage.
        /// </summary>
        public override bool TryGetValue<T>(Key key, out T value)
        {
            //check the parent logic first
            if (TryGetCachedValue(key, out value))
            {
                return true;
            }
            else
            {
                //don't read from storage because we know it is not there
                if (this.readButNotFoundInStorageKeys.Contains(key))
                {
                    return false;
                }

                //read from storage
                if (!this.settingsService.TryGetValue(key, out value))
                {
                    //it will be a new setting
                    this.readButNotFoundInStorageKeys.Add(key);
                    return false;
                }
                else
                {
                    AddCachedValue(key, value);
                    return true;
                }
            }
        }
    }
}
