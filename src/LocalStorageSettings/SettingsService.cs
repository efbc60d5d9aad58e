/*
 * Wraps a KeyValueService opened on a file. It reads and writes Settings objects, forwards storage
 * errors, and tells subscribers which property names changed in a category. A read creates a
 * Settings instance whose value source is eager, fetching all its keys at once, or lazy, backed by
 * this service. A write sends only the dirty key-values. Change events from the key-value service
 * are grouped by category and counted in KeyWriteStatistics, which flags keys written 100 or more
 * times within a minute. They are then dispatched to that category's subscribers after the lock is
 * released. Every public data method checks disposal first.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using QuareFen.LocalStorage;
using QuareFen.Windows.Threading;

namespace QuareFen.Configuration.LocalStorageSettings
{
    internal class SettingsService: IDisposable
    {
        /// <summary>
        /// Volatile, so CheckDisposed on any thread sees the flag that Dispose sets.
        /// </summary>
        private volatile bool disposedValue;

        private readonly KeyValueService keyValueService;

        public event EventHandler<LocalStorageErrorEventArgs>? Error;
        public event EventHandler<IReadOnlyList<Key>>? WriteThresholdReached;
        public event EventHandler<LocalStorageErrorEventArgs>? KeyWriteStatisticsError;

        /// <summary>
        /// Maps a category name to its subscribers. It is guarded by locking on the dictionary
        /// itself, and entries are only added until Dispose clears them.
        /// </summary>
        private Dictionary<string, CategorySubscriptions> propertiesChangedActions =
            new Dictionary<string, CategorySubscriptions>();

        private readonly KeyWriteStatistics keyWriteStatistics = new KeyWriteStatistics();

        /// <summary>
        /// An empty file name is rejected with ArgumentNullException, just like null.
        /// </summary>
        internal SettingsService(string fileName, bool useMemoryCache, IProcessRegistry processRegistry)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException(nameof(fileName));
            }
            
            keyValueService = new KeyValueService(fileName, useMemoryCache, processRegistry);
            keyValueService.KeysChanged += KeyValueService_KeysChanged;
            keyValueService.Error += KeyValueService_Error;
            keyWriteStatistics.WriteThresholdReached += KeyWriteStatistics_WriteThresholdReached;
            keyWriteStatistics.KeyWriteStatisticsError += KeyWriteStatistics_KeyWriteStatisticsError;
        }

        private void KeyWriteStatistics_WriteThresholdReached(object sender, IReadOnlyList<Key> e)
        {
            WriteThresholdReached?.Invoke(this, e);
        }

        private void KeyWriteStatistics_KeyWriteStatisticsError(object sender, LocalStorageErrorEventArgs e)
        {
            KeyWriteStatisticsError?.Invoke(this, e);
        }

        /// <summary>
        /// The name is a category: its bucket is created on first use and shared by later
        /// subscribers. Callback exceptions are reported through the Error event. Disposing the
        /// returned token removes only this subscription.
        /// </summary>
        public IDisposable SubscribeForPropertiesChanged(string name, 
            Action<IEnumerable<string>> action,
            SynchronizationContext? synchronizationContext)
        {
            CheckDisposed();

            CategorySubscriptions? subscriptions;

            lock (propertiesChangedActions)
            {
                if (!propertiesChangedActions.TryGetValue(name, out subscriptions))
                {
                    propertiesChangedActions.Add(name, subscriptions = new CategorySubscriptions());
                }
            }

            return subscriptions.AddSubscription(action, synchronizationContext, OnErrorHasOccurred);
        }

        /// <summary>
        /// Runs the read and write as a single SetValuesAtomic call on the settings' own keys.
        /// </summary>
        public void ReadWriteAtomic<TSettings>(Action<TSettings> action) 
            where TSettings : Settings, new()
        {
            CheckDisposed();
            
            TSettings settings = new TSettings();

            // SetValuesAtomic supplies the current values. The action edits a settings object
            // backed by an eager source over them, and only the keys it changed are returned to be
            // stored.
            keyValueService.SetValuesAtomic(settings.GetKeysInternal(), (_, keyValueLookup) =>
            {
                settings.KeyValueSource = new EagerLoadedSettingsValueSource(keyValueLookup);
                
                action(settings);

                // get only dirty key-values
                return settings.KeyValueSource.GetDirtyKeyValues();
            });
        }
        
        public TSettings Read<TSettings>(DataLoadingMode dataLoadingMode)
            where TSettings : Settings, new()
        {
            CheckDisposed();

            TSettings settings = new TSettings();
            // Eager fetches all keys of the settings type now; any other mode defers reads to this
            // service through a lazy source.
            if (dataLoadingMode == DataLoadingMode.Eager)
            {
                settings.KeyValueSource = CreateEagerLoadedKeyValueSource(settings);
            }
            else
            {
                settings.KeyValueSource = CreateLazyLoadedKeyValueSource(settings);
            }

            return settings;
        }

        public void Write<TSettings>(TSettings? settings)
            where TSettings : Settings, new()
        {
            CheckDisposed();

            // Only dirty pairs are written, and nothing is sent when none exist.
            if (settings != null)
            {
                var dirtyKeyValues = settings.KeyValueSource.GetDirtyKeyValues();
                
                if (dirtyKeyValues != null && dirtyKeyValues.Any())
                {
                    keyValueService.SetValues(dirtyKeyValues);
                }
            }
            else
            {
                // A fresh instance is built only to learn the full key set of the settings type.
                TSettings? defaultSettings = new TSettings();
                
                // null settings - remove all keys
                keyValueService.RemoveKeys(defaultSettings.GetKeysInternal());
            }
        }

        public void SetValue<T>(Key key, T value)
        {
            CheckDisposed();

            keyValueService.SetValue(key, value);
        }

        /// <summary>
        /// On a missing key this returns false and the value stays default. Otherwise the stored
        /// object is converted to T by TypeConverter.
        /// </summary>
        public bool TryGetValue<T>(Key key, out T? value)
        {
            CheckDisposed();

            bool bIsSuccess = keyValueService.TryGetValue(key, out object? dbValue);
            value = default;
            if (bIsSuccess)
            {
                value = TypeConverter.ConvertValue<T>(dbValue);
            }

            return bIsSuccess;
        }

        private void KeyValueService_KeysChanged(object? sender, KeyChangedEventArgs e)
        {
            // Notifications are collected under the lock and sent after it is released, so
            // subscriber callbacks, which may run synchronously, do not run while the lock is
            // held.
            var notificationsToBeSent = new List<(CategorySubscriptions, IEnumerable<string>)>();

            lock (propertiesChangedActions)
            {
                // For example, changes to A.x, A.y and B.z form groups A and B, and subscribers of
                // A receive ["x", "y"]. Every group is counted in the statistics, whether or not
                // it has subscribers.
                foreach (var keys in e.Keys.GroupBy(k => k.Category))
                {
                    keyWriteStatistics.Add(keys);

                    if (propertiesChangedActions.TryGetValue(keys.Key, out var subscriptions))
                    {
                        notificationsToBeSent.Add((subscriptions, keys.Select(c => c.Name).ToArray()));
                    }
                }
            }

            foreach (var notification in notificationsToBeSent)
            {
                notification.Item1.NotifySubscribers(notification.Item2);
            }
        }

        // overload for local catching
        private void OnErrorHasOccurred(Exception ex)
        {
            OnErrorHasOccurred(new LocalStorageErrorEventArgs(ex));
        }

        private void OnErrorHasOccurred(LocalStorageErrorEventArgs eventArgs)
        {
            Error?.Invoke(this, eventArgs);
        }

        private void KeyValueService_Error(object? sender, LocalStorageErrorEventArgs e)
        {
            OnErrorHasOccurred(e);
        }
        
        private IValueSource CreateEagerLoadedKeyValueSource(Settings settings)
        {
            return new EagerLoadedSettingsValueSource(keyValueService.GetValues(settings.GetKeysInternal()));
        }

        private IValueSource CreateLazyLoadedKeyValueSource(Settings settings)
        {
            return new LazyLoadedSettingsValueSource(this);
        }

        private void CheckDisposed()
        {
            if (disposedValue)
            {
                throw new ObjectDisposedException(GetType().Name);   
            }
        }

        /// <summary>
        /// The flag is set on either path. Managed cleanup, which clears subscriptions and disposes
        /// the key-value service, happens only when disposing is true, and a second call does
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    lock (propertiesChangedActions)
                    {
                        propertiesChangedActions.Clear();
                    }

                    // release the key-value service and its resources
                    keyValueService.Dispose();
                }
                
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // in case a finalizer is added
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Keeps subscribers in an immutable list swapped atomically. Add and remove need no lock,
        /// and a notification works on the snapshot taken when it starts.
        /// </summary>
        private sealed class CategorySubscriptions
        {
            private ImmutableList<Subscription> subscriptions = ImmutableList<Subscription>.Empty;

            public UnsubscribeToken AddSubscription(Action<IEnumerable<string>> action,
                SynchronizationContext? synchronizationContext,
                Action<Exception>? onNotificationError)
            {
                var newSubscription = new Subscription(action, synchronizationContext, onNotificationError);

                // Update retries the Add until no other thread has swapped the list in between.
                ImmutableInterlocked.Update(ref subscriptions, list => list.Add(newSubscription));
                
                // Removing a subscription that is already gone leaves the list unchanged, so
                // disposing a token twice has no further effect.
                return new UnsubscribeToken(() => Unsubscribe(newSubscription));
            }

            public void NotifySubscribers(IEnumerable<string> propertyNamesChanged)
            {
                // Volatile.Read here because the thread that modifies the subscribers is not this one.
                var currentSubscribers = Volatile.Read(ref subscriptions);

                // A subscription removed during this loop still receives this notification,
                // because the loop iterates the earlier snapshot.
                foreach (var subscriber in currentSubscribers)
                {
                    subscriber.NotifySubscriber(propertyNamesChanged);
                }
            }

            private void Unsubscribe(Subscription subscription)
            {
                ImmutableInterlocked.Update(ref subscriptions, list => list.Remove(subscription));
            }
        }

        private sealed class Subscription
        {
            private Action<IEnumerable<string>> action;
            private SynchronizationContext? synchronizationContext;
            private readonly Action<Exception>? onNotificationError;

            public Subscription(Action<IEnumerable<string>> action,
                SynchronizationContext? synchronizationContext,
                Action<Exception>? onNotificationError
            )
            {
                this.action = action;
                this.synchronizationContext = synchronizationContext;
                this.onNotificationError = onNotificationError;
            }

            /// <summary>
            /// A throwing subscriber is reported to the error callback instead of stopping delivery
            /// to the others.
            /// </summary>
            private void InvokeNotificationAction(Action<IEnumerable<string>> action, IEnumerable<string> properties)
            {
                try
                {
                    action.Invoke(properties);
                }
                catch (Exception ex)
                {
                    onNotificationError?.Invoke(ex);
                }
            }

            /// <summary>
            /// With a context, the call is handed to that context through PostAsync. Without one,
            /// it runs on the thread that raised the change event.
            /// </summary>
            public void NotifySubscriber(IEnumerable<string> properties)
            {
                if (synchronizationContext != null)
                {
                    // Post whenever possible
                    synchronizationContext.PostAsync(() => InvokeNotificationAction(action, properties));
                }
                else
                {
                    InvokeNotificationAction(action, properties);
                }
            }
        }

        /// <summary>
        /// Runs the stored unsubscribe action each time Dispose is called.
        /// </summary>
        private sealed class UnsubscribeToken: IDisposable
        {
            private readonly Action unsubscribeAction;

            public UnsubscribeToken(Action unsubscribeAction)
            {
                this.unsubscribeAction = unsubscribeAction;
            }

            public void Dispose()
            {
                unsubscribeAction.Invoke();
            }
        }

        // This class helps find hot spots where settings are written in the same category excessively.
        // It also helps identify the specific keys that are prone to such write patterns.
        // The implementation maintains an SortedDictionary<ticks, Dictionary<Key, Count>> of recently added Keys.
        // Whenever Add is executed, expired entries based on lookbackTimeIntervalInTicks constant are removed from the SortedDictionary.
        // In addition a Dictionary<Key, Count> is also used to keep a running count of Key write operations. This serves
        // as a lookup for the subsequent check on maxCountPerKeys whenever an Add operation is done.
        private class KeyWriteStatistics
        {
            private const int maxCountPerKey = 100;
            private const long lookbackTimeIntervalInTicks = TimeSpan.TicksPerMinute; // 60 secs

            private SortedDictionary<long, Dictionary<Key, int>> ticksToKeysMap =
                new SortedDictionary<long, Dictionary<Key, int>>();

            private Dictionary<Key, int> keysToCountMap =
                new Dictionary<Key, int>();

            /// <summary>
            /// Guards both maps, so their counts stay consistent for concurrent callers of Add.
            /// </summary>
            private object syncRoot = new object();
            
            public event EventHandler<IReadOnlyList<Key>>? WriteThresholdReached;
            public event EventHandler<LocalStorageErrorEventArgs>? KeyWriteStatisticsError;

            /// <summary>
            /// Expired buckets are dropped before new counts are added, so each total covers only
            /// the last minute. Both events are raised while syncRoot is held.
            /// </summary>
            public void Add(IEnumerable<Key> keys)
            {
                lock (syncRoot)
                {
                    long ticks = DateTime.UtcNow.Ticks; // unit = 100ns
                    RemoveExpiredEntries(ticks);
                    AddInternal(ticks, keys);
                }
            }

            /// <summary>
            /// For example, if key K was written 99 times in the last minute, the 100th write
            /// raises its count to 100 and K is reported. Each further write inside the window
            /// reports it again. After the loop, one event carries all keys flagged in this call. A
            /// failure on one key is reported, and the remaining keys are still processed.
            /// </summary>
            private void AddInternal(long ticks, IEnumerable<Key> keys)
            {
                List<Key>? keysEncounteredWrittenLotsOfTimes = null;
                foreach (var key in keys)
                {
                    try
                    {
                        // Buckets are keyed by the exact tick of the call, so keys added in the
                        // same call share one bucket. A key repeated in that call is counted
                        // again.
                        if (ticksToKeysMap.TryGetValue(ticks, out var keysMap))
                        {
                            if (keysMap.TryGetValue(key, out int count))
                            {
                                keysMap[key] = ++count;
                            }
                            else
                            {
                                keysMap[key] = 1;
                            }
                        }
                        else
                        {
                            ticksToKeysMap.Add(ticks, new Dictionary<Key, int> {{key, 1}});
                        }

                        // The running total mirrors the sum of a key's counts across all live
                        // buckets.
                        if (keysToCountMap.TryGetValue(key, out int countOfUsages))
                        {
                            keysToCountMap[key] = ++countOfUsages;

                            if (countOfUsages >= maxCountPerKey)
                            {
                                keysEncounteredWrittenLotsOfTimes ??= new List<Key>();
                                keysEncounteredWrittenLotsOfTimes.Add(key);
                            }
                        }
                        else
                        {
                            keysToCountMap[key] = 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        KeyWriteStatisticsError?.Invoke(this, new LocalStorageErrorEventArgs(ex));
                    }
                }

                if (keysEncounteredWrittenLotsOfTimes != null && keysEncounteredWrittenLotsOfTimes.Any())
                {
                    WriteThresholdReached?.Invoke(this, keysEncounteredWrittenLotsOfTimes);
                }
            }

            /// <summary>
            /// With now at T, the cutoff is T minus 600,000,000 ticks. A bucket at the cutoff minus
            /// 1 is removed, and a bucket exactly at the cutoff stays.
            /// </summary>
            private void RemoveExpiredEntries(long ticks)
            {
                long separatingTicks = ticks - lookbackTimeIntervalInTicks;
                // Buckets are gathered first and removed afterwards, because a SortedDictionary
                // cannot be modified while it is being enumerated.
                var removalList = new List<KeyValuePair<long, Dictionary<Key, int>>>();
                foreach (var kvp in ticksToKeysMap)
                {
                    if (kvp.Key >= separatingTicks)
                    {
                        break; // entries are sorted by ticks, so the remaining ones have not expired yet
                    }

                    removalList.Add(kvp);
                }

                foreach (var kvp in removalList)
                {
                    try
                    {
                        ticksToKeysMap.Remove(kvp.Key);

                        foreach (var keyValue in kvp.Value)
                        {
                            // Each expired bucket's counts are subtracted from the running totals,
                            // and a key is dropped once its total reaches zero or less.
                            int newCount = keysToCountMap[keyValue.Key] - keyValue.Value;
                            if (newCount > 0)
                            {
                                keysToCountMap[keyValue.Key] = newCount;
                            }
                            else
                            {
                                keysToCountMap.Remove(keyValue.Key);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        KeyWriteStatisticsError?.Invoke(this, new LocalStorageErrorEventArgs(ex));
                    }
                }
            }
        }
    }
}
