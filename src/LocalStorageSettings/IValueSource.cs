/*
 * Typed reading and writing of values by Key, plus the key-value pairs marked dirty.
 */
#nullable enable

using QuareFen.LocalStorage;

namespace QuareFen.Configuration.LocalStorageSettings
{
    internal interface IValueSource
    {
        bool TryGetValue<T>(Key key, out T? value);

        void SetValue<T>(Key key, T value);

        IKeyValueEnumerable<Key, object?> GetDirtyKeyValues();
    }
}
