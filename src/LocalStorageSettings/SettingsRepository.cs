using QuareFen.LocalStorage;
using QuareFen.Windows.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace QuareFen.Configuration.LocalStorageSettings
{
    /// <summary>
    /// Thin layer over SettingsService: every event, read and write is passed through to it.
    /// </summary>
    public class SettingsRepository : ISettingsRepository, IDisposable
    {
        private readonly SettingsService settingsService;

        private bool disposedValue;

        public string FileName { get; }

        /// <summary>
        /// Handlers attach directly to the service's event; remove with the same delegate to
        /// detach.
        /// </summary>
        public event EventHandler<LocalStorageErrorEventArgs> Error
        {
            add => this.settingsService.Error += value;
            remove => this.settingsService.Error -= value;
        }

        public event EventHandler<IReadOnlyList<Key>> WriteThresholdReached
        {
            add => this.settingsService.WriteThresholdReached += value;
            remove => this.settingsService.WriteThresholdReached -= value;
        }

        public event EventHandler<LocalStorageErrorEventArgs> KeyWriteStatisticsError
        {
            add => this.settingsService.KeyWriteStatisticsError += value;
            remove => this.settingsService.KeyWriteStatisticsError -= value;
        }

        public SettingsRepository(string fileName, bool useMemoryCache, IProcessRegistry processRegistry)
        {
            this.settingsService = new SettingsService(fileName, useMemoryCache, processRegistry);
            // Keeps only the final path segment, e.g. C:\data\settings.db gives settings.db.
            FileName = Path.GetFileName(fileName);
        }

        /// <summary>
        /// Subscribe for data changes on this storage.
        /// </summary>
        /// <param name="name">A filter to deliver only events for a certain property. For a sub tree of a property filter e.g. foo.bar.* and subscribe for foo.bar.moo.*</param>
        /// <param name="keyNamesChangedAction">Gets called on a background thread with the propertyNames of the changed properties</param>
        /// <param name="observeOnSynchronizationContext">If non null all events are scheduled on this context</param>
        /// <returns></returns>
        public IDisposable SubscribeForValueChanges(string name, Action<IEnumerable<string>> keyNamesChangedAction, SynchronizationContext observeOnSynchronizationContext = null)
        {
            return this.settingsService.SubscribeForPropertiesChanged(name, keyNamesChangedAction, observeOnSynchronizationContext);
        }

        /// <summary>
        /// Loads the specified settings from local storage lazily. As load only the latest committed writes are used.
        /// </summary>
        /// <typeparam name="TSettings">The type of the settings.</typeparam>
        /// <returns></returns>
        public TSettings Load<TSettings>()
            where TSettings : Settings, new() => Load<TSettings>(DataLoadingMode.Lazy);

        /// <summary>
        /// Loads the specified settings from local storage. As load only the latest committed writes are used. See
        /// <see cref="DataLoadingMode"/> for the difference between the loading modes.
        /// </summary>
        /// <typeparam name="TSettings">The type of settings.</typeparam>
        /// <param name="dataLoadingMode">The loading mode.</param>
        /// <returns></returns>
        public TSettings Load<TSettings>(DataLoadingMode dataLoadingMode)
            where TSettings : Settings, new()
        {
            return this.settingsService.Read<TSettings>(dataLoadingMode);
        }

        /// <summary>
        /// Stores the specified settings.
        /// </summary>
        /// <typeparam name="TSettings">The type of the settings.</typeparam>
        /// <param name="settings">The settings.</param>
        public void Store<TSettings>(TSettings settings) where TSettings : Settings, new()
        {
            this.settingsService.Write<TSettings>(settings);
        }

        /// <summary>
        /// Executes an atomic read-write operation on the specified settings.
        /// This method is thread-safe. An internal lock is obtained during the entire operation.
        /// Having the settings object available in a closure means that the required keys can be fetched from store asynchronously.
        /// Only the requested keys are included in the generated SQL write query. If nothing was written/updated by the caller of the action method <see cref="Settings" /> then no SQL is executed.
        /// </summary>
        /// <typeparam name="TSettings">The type of the tt settings.</typeparam>
        /// <param name="action">The action.</param>
        public void LoadAndStoreAtomic<TSettings>(Action<TSettings> action)
            where TSettings : Settings, new()
        {
            this.settingsService.ReadWriteAtomic(action);
        }

        /// <summary>
        /// Loads the specified settings, performs on them the specified action and stores them back.
        /// </summary>
        /// <typeparam name="TSettings">The type of the settings.</typeparam>
        /// <param name="action">The action applies on the settings.</param>
        /// <param name="dataLoadingMode">The data loading mode.</param>
        public void LoadAndStore<TSettings>(Action<TSettings> action, DataLoadingMode dataLoadingMode)
            where TSettings : Settings, new()
        {
            // This method holds no lock across the three steps. Use LoadAndStoreAtomic when
            // another writer may touch the same keys in between.
            TSettings settings = this.Load<TSettings>(dataLoadingMode);
            // If the action throws, Store is never reached, so nothing from this call is written.
            action(settings);
            this.Store(settings);
        }

        /// <summary>
        /// Loads the specified settings, performs on them the specified action and stores them back, using the <see cref="DataLoadingMode.Lazy"/> loading mode. 
        /// </summary>
        /// <typeparam name="TSettings">The type of the settings.</typeparam>
        /// <param name="action">The action.</param>
        public void LoadAndStore<TSettings>(Action<TSettings> action)
            where TSettings : Settings, new()
        {
            LoadAndStore(action, DataLoadingMode.Lazy);
        }

        /// <summary>
        /// Directly store a value.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void StoreValue<T>(Key key, T value)
        {
            // No owner-thread check here; that check lives in the Settings properties.
            this.settingsService.SetValue(key, value);
        }

        /// <summary>
        /// Try to load a single key.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool TryLoadValue<T>(Key key, out T value)
        {
            return this.settingsService.TryGetValue(key, out value);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Handlers added through Error and the other events are held by the service,
                    // not by this class.
                    this.settingsService.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            // No finalizer is declared here; this only stops a derived finalizer from running
            // after Dispose.
            GC.SuppressFinalize(this);
        }
    }
}
