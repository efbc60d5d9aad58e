/*
 * Stores one image per account as three key-value entries: bytes, URI and last-modified ticks,
 * each keyed by a field name paired with the account. GetImage reads all three in one call and
 * rebuilds an ImageData. SaveImage writes all three together, and Dispose closes the underlying
 * service.
 */
using QuareFen.LocalStorage;
using System;
using System.Collections.Generic;

namespace QuareFen.Configuration.LocalStorageSettings
{
    public class ImageRepository : IImageRepository, IDisposable
    {
        private const string Data = "Data";
        private const string Uri = "Uri";
        private const string LastModified = "LastModified";

        private readonly KeyValueService keyValueService;

        private bool disposed;

        public ImageRepository(string fileName)
        {
            keyValueService = new KeyValueService(fileName, false);
        }

        public ImageData GetImage(string account)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(ImageRepository));
            }

            var dataKey = new Key(Data, account);
            var uriKey = new Key(Uri, account);
            var lastModifiedKey = new Key(LastModified, account);
            IReadOnlyDictionary<Key, object> keyValues = keyValueService.GetValues(new[] { dataKey, uriKey, lastModifiedKey });

            // If any of the three entries is missing, the result is null rather than a partial
            // image.
            if (keyValues.TryGetValue(dataKey, out object data)
                && keyValues.TryGetValue(uriKey, out object uri)
                && keyValues.TryGetValue(lastModifiedKey, out object lastModified))
            {
                // The date is stored as ticks, so it is rebuilt as UTC whatever Kind the saved
                // value had; a Local date comes back with Kind Utc.
                DateTime lastModifiedTime = new DateTime((long)lastModified, DateTimeKind.Utc);
                return new ImageData(account, (string)uri, (byte[])data, lastModifiedTime);
            }

            return null;
        }

        public void SaveImage(ImageData data)
        {
            var dataKey = new Key(Data, data.Account);
            var uriKey = new Key(Uri, data.Account);
            var lastModifiedKey = new Key(LastModified, data.Account);
            // Saving Ticks keeps the value a plain long, which GetImage casts back with (long).
            var items = new Dictionary<Key, object> { { dataKey, data.Data }, { uriKey, data.Uri }, { lastModifiedKey, data.LastModifiedDate.Ticks } };
            keyValueService.SetValues(new KeyValueEnumerable(new[] { dataKey, uriKey, lastModifiedKey }, items));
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
                    // A second Dispose call does nothing because the disposed flag is already set.
                    keyValueService.Dispose();
                }

                disposed = true;
            }
        }
    }
}
