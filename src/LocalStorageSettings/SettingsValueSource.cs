/*
 * Tracks writes made to a Settings object. SetValue marks a key as dirty and caches its value.
 * Subclasses implement TryGetValue and can read or seed the same cache through the protected
 * helpers. GetDirtyKeyValues hands the dirty keys, together with the cache, to a
 * KeyValueEnumerable for writing.
 */
#nullable enable

using System.Collections.Generic;
using System.Linq;
using QuareFen.LocalStorage;

namespace QuareFen.Configuration.LocalStorageSettings
{
    internal abstract class SettingsValueSource : IValueSource
    {
        /// <summary>
        /// Both collections are created on first use, so a source that was never written to holds
        /// neither.
        /// </summary>
        private List<Key>? dirtyKeys;
        private Dictionary<Key, object?>? cachedValues;

        public abstract bool TryGetValue<T>(Key key, out T? value);

        public IKeyValueEnumerable<Key, object?> GetDirtyKeyValues()
        {
            return new KeyValueEnumerable(
                dirtyKeys ?? Enumerable.Empty<Key>(),
                cachedValues);
        }

        /// <summary>
        /// Setting a key twice lists it twice in dirtyKeys, while the cache keeps only the last
        /// value.
        /// </summary>
        public void SetValue<T>(Key key, T value)
        {
            dirtyKeys ??= new List<Key>();

            dirtyKeys.Add(key);

            AddCachedValue(key, value);
        }

        protected void AddCachedValue(Key key, object? value)
        {
            cachedValues ??= new Dictionary<Key, object?>();

            cachedValues[key] = value;
        }

        /// <summary>
        /// Returns false when no cache exists yet or the key is absent. Otherwise the cached object
        /// is converted to T through TypeConverter.
        /// </summary>
        protected bool TryGetCachedValue<T>(Key key, out T? value)
        {
            if (cachedValues == null || !cachedValues.TryGetValue(key, out var result))
            {
                value = default;
                return false;
            }

            value = TypeConverter.ConvertValue<T>(result);
            return true;
        }
    }
}
