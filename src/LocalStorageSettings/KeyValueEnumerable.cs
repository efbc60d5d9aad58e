/*
 * Pairs a sequence of keys with values looked up in a dictionary and yields the pairs in key
 * order. Each value is read lazily, at the moment it is enumerated. A key that is absent from the
 * dictionary throws KeyNotFoundException.
 */
using QuareFen.LocalStorage;
using System.Collections;
using System.Collections.Generic;

namespace QuareFen.Configuration.LocalStorageSettings
{
    internal sealed class KeyValueEnumerable : IKeyValueEnumerable<Key, object>
    {
        private readonly IEnumerable<Key> keysToEnumerate;
        private readonly IDictionary<Key, object> valuesLookup;

        public KeyValueEnumerable(IEnumerable<Key> keysToEnumerate,
            IDictionary<Key, object> valuesLookup)
        {
            this.keysToEnumerate = keysToEnumerate;
            this.valuesLookup = valuesLookup;
        }

        /// <summary>
        /// Exposes the same key sequence, so a consumer can see the key set without reading any
        /// values.
        /// </summary>
        public IEnumerable<Key> Keys => this.keysToEnumerate;

        public IEnumerator<KeyValuePair<Key, object>> GetEnumerator()
        {
            foreach (var key in this.keysToEnumerate)
            {
                yield return new KeyValuePair<Key, object>(key, this.valuesLookup[key]);
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
