/*
 * Keeps three per-account JSON strings (local recents, cloud recents and cloud favorites) in a
 * key-value file, each keyed by list type and account. Reads return the stored string or null, and
 * GetAllData fetches all three at once into a RecentData. A save loads the current JSON into a
 * RecentSettings, lets the caller's action edit it and writes the result back inside one
 * SetValuesAtomic call. Every public read and save first checks that the object has not been
 * disposed.
 */
using QuareFen.LocalStorage;
using System;
using System.Collections.Generic;

namespace QuareFen.Configuration.LocalStorageSettings
{
    public class RecentFilesRepository : IRecentFilesRepository, IDisposable
    {
        private const string Data = "Data";
        private const string Local = "Local";
        private const string CloudRecent = "CloudRecent";
        private const string CloudFavorite = "CloudFavorite";

        private readonly KeyValueService keyValueService;

        private bool disposed;

        public RecentFilesRepository(string fileName)
        {
            keyValueService = new KeyValueService(fileName, false);
        }

        public string GetLocalRecentData(string account)
        {
            return GetData(Local, account);
        }

        public string GetCloudRecentData(string account)
        {
            return GetData(CloudRecent, account);
        }

        public string GetCloudFavoriteData(string account)
        {
            return GetData(CloudFavorite, account);
        }

        /// <summary>
        /// Gets all the data grouped under a <see cref="RecentData"/> data transfer object.
        /// </summary>
        /// <param name="account"></param>
        /// <returns></returns>
        public RecentData GetAllData(string account)
        {
            ThrowIfDisposed();

            var localDataKey = new Key(Local, account);
            var cloudDataKey = new Key(CloudRecent, account);
            var cloudDataFavoritesKey = new Key(CloudFavorite, account);

            IReadOnlyDictionary<Key, object> keyValues = keyValueService.GetValues(new[] { localDataKey, cloudDataKey, cloudDataFavoritesKey });

            // The TryGetValue results are ignored. A missing key leaves the out value null, and
            // casting null to string is allowed, so RecentData carries null for that list.
            keyValues.TryGetValue(localDataKey, out object localData); //if local = null => the data was never saved
            keyValues.TryGetValue(cloudDataKey, out object cloudData); //if cloud = null => the data was never saved
            keyValues.TryGetValue(cloudDataFavoritesKey, out object cloudFavoriteData); //if cloud = null => the data was never saved

            return new RecentData((string)localData, (string)cloudData, (string)cloudFavoriteData);
        }

        public void SaveLocalRecentData(string account, Action<RecentSettings> action)
        {
            SaveData(account, Local, action);
        }

        public void SaveCloudRecentData(string account, Action<RecentSettings> action)
        {
            SaveData(account, CloudRecent, action);
        }

        public void SaveCloudFavoriteData(string account, Action<RecentSettings> action)
        {
            SaveData(account, CloudFavorite, action);
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    keyValueService.Dispose();
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Throws ObjectDisposedException once Dispose has run; every read and save calls it first.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(RecentFilesRepository));
            }
        }

        private void SaveData(string account, string recentType, Action<RecentSettings> action)
        {
            ThrowIfDisposed();

            var key = new Key(recentType, account);
            var keys = new List<Key> { key };
            // The lambda gets a lookup of the currently stored values and returns the entries to
            // write. Its keys parameter shadows the outer list.
            keyValueService.SetValuesAtomic(keys, (keys, keyValueLookup) =>
            {
                var recentSettings = new RecentSettings();
                // When nothing is stored yet, the action sees a RecentSettings whose JsonData is
                // null and may fill it from scratch.
                if (keyValueLookup.TryGetValue(key, out object jsonData))
                {
                    recentSettings.JsonData = (string)jsonData;
                }

                action(recentSettings);
                // Whatever JsonData holds after the action is written, including null if the
                // action leaves it unset.
                return new Dictionary<Key, object>
                {
                    [key] = recentSettings.JsonData
                };
            });
        }

        private string GetData(string recentType, string account)
        {
            ThrowIfDisposed();

            var key = new Key(recentType, account);
            // A stored value that is not a string is treated like a missing one and yields null.
            if (keyValueService.TryGetValue(key, out object recent) && recent is string recentData)
            {
                return recentData;
            }

            return null;
        }
    }
}
