/*
 * Loads and stores Settings subclasses and single values by Key in one settings file, subscribes
 * to key changes by settings name, and reports storage errors, write statistics errors and keys
 * that reached a write threshold through events.
 */
using QuareFen.LocalStorage;
using System;
using System.Collections.Generic;
using System.Threading;

namespace QuareFen.Configuration.LocalStorageSettings
{
    public interface ISettingsRepository
    {
        event EventHandler<LocalStorageErrorEventArgs> Error;

        event EventHandler<IReadOnlyList<Key>> WriteThresholdReached;

        event EventHandler<LocalStorageErrorEventArgs> KeyWriteStatisticsError;

        string FileName { get; }

        IDisposable SubscribeForValueChanges(string name, Action<IEnumerable<string>> keyNamesChangedAction, SynchronizationContext observeOnSynchronizationContext = null);

        TSettings Load<TSettings>() where TSettings : Settings, new();

        /// <summary>
        /// Lazy reads each key when it is first asked for; Eager reads all the keys of the settings
        /// at load.
        /// </summary>
        TSettings Load<TSettings>(DataLoadingMode dataLoadingMode) where TSettings : Settings, new();

        void Store<TSettings>(TSettings settings) where TSettings : Settings, new();

        void LoadAndStoreAtomic<TSettings>(Action<TSettings> action) where TSettings : Settings, new();

        void LoadAndStore<TSettings>(Action<TSettings> action, DataLoadingMode dataLoadingMode) where TSettings : Settings, new();

        void LoadAndStore<TSettings>(Action<TSettings> action) where TSettings : Settings, new();

        void StoreValue<T>(Key key, T value);

        bool TryLoadValue<T>(Key key, out T value);
    }
}
