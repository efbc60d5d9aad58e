// Stand-in for QuareFen.LocalStorage, the maker's key-value store library, which no registry
// serves: a key-value table in an SQLite file through Microsoft.Data.Sqlite, with only the
// members that src calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using QuareFen.Windows.Threading;

namespace QuareFen.LocalStorage
{
    /// <summary>
    /// A stored value's name within its category; equal when both parts are equal.
    /// </summary>
    public sealed class Key : IEquatable<Key>
    {
        public Key(string name, string category)
        {
            Name = name;
            Category = category;
        }

        public string Name { get; }

        public string Category { get; }

        public bool Equals(Key other) => other != null && Name == other.Name && Category == other.Category;

        public override bool Equals(object obj) => Equals(obj as Key);

        public override int GetHashCode() => ((Name?.GetHashCode() ?? 0) * 397) ^ (Category?.GetHashCode() ?? 0);

        public override string ToString() => $"{Category}/{Name}";
    }

    public interface IKeyValueEnumerable<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        IEnumerable<TKey> Keys { get; }
    }

    public class KeyChangedEventArgs : EventArgs
    {
        public KeyChangedEventArgs(IReadOnlyList<Key> keys)
        {
            Keys = keys;
        }

        public IReadOnlyList<Key> Keys { get; }
    }

    public class LocalStorageErrorEventArgs : EventArgs
    {
        public LocalStorageErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public static class TypeConverter
    {
        /// <summary>
        /// Turns what the table gives back (null, long, double, string, byte[]) into T; null gives
        /// default, and DateTime is read from its ticks.
        /// </summary>
        public static T ConvertValue<T>(object value)
        {
            if (value == null || value is DBNull)
                return default;
            if (value is T result)
                return result;

            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsEnum)
                return (T)Enum.ToObject(type, value);
            if (type == typeof(DateTime))
                return (T)(object)new DateTime(Convert.ToInt64(value, CultureInfo.InvariantCulture));

            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// One table of (category, name, value) rows. Every write raises KeysChanged with the keys
    /// written; an exception from a KeysChanged handler goes to Error.
    /// </summary>
    public sealed class KeyValueService : IDisposable
    {
        private readonly SqliteConnection connection;
        private readonly Dictionary<Key, object> memoryCache;
        private readonly object syncRoot = new object();

        public KeyValueService(string fileName, bool useMemoryCache, IProcessRegistry processRegistry = null)
        {
            connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = fileName }.ToString());
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "CREATE TABLE IF NOT EXISTS KeyValues (Category TEXT NOT NULL, Name TEXT NOT NULL, Value, PRIMARY KEY (Category, Name))";
                command.ExecuteNonQuery();
            }

            memoryCache = useMemoryCache ? new Dictionary<Key, object>() : null;
        }

        public event EventHandler<KeyChangedEventArgs> KeysChanged;

        public event EventHandler<LocalStorageErrorEventArgs> Error;

        public bool TryGetValue(Key key, out object value)
        {
            return GetValues(new[] { key }).TryGetValue(key, out value);
        }

        /// <summary>
        /// Holds only the keys that were found.
        /// </summary>
        public IReadOnlyDictionary<Key, object> GetValues(IEnumerable<Key> keys)
        {
            lock (syncRoot)
            {
                return Read(keys, null);
            }
        }

        public void SetValue<T>(Key key, T value)
        {
            SetValues(new[] { new KeyValuePair<Key, object>(key, value) });
        }

        /// <summary>
        /// Writes in one transaction; a key listed twice keeps its last value.
        /// </summary>
        public void SetValues(IEnumerable<KeyValuePair<Key, object>> keyValues)
        {
            IReadOnlyList<Key> written;
            lock (syncRoot)
            {
                using (var transaction = connection.BeginTransaction())
                {
                    written = Write(keyValues, transaction);
                    transaction.Commit();
                }
            }

            OnKeysChanged(written);
        }

        /// <summary>
        /// Reads the keys, hands them to the function and writes what it returns, all in one
        /// transaction.
        /// </summary>
        public void SetValuesAtomic(IEnumerable<Key> keys,
            Func<IEnumerable<Key>, IReadOnlyDictionary<Key, object>, IEnumerable<KeyValuePair<Key, object>>> getValuesToWrite)
        {
            IReadOnlyList<Key> written;
            lock (syncRoot)
            {
                using (var transaction = connection.BeginTransaction(deferred: false))
                {
                    written = Write(getValuesToWrite(keys, Read(keys, transaction)), transaction);
                    transaction.Commit();
                }
            }

            OnKeysChanged(written);
        }

        public void RemoveKeys(IEnumerable<Key> keys)
        {
            var removed = keys.Distinct().ToList();
            lock (syncRoot)
            {
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var key in removed)
                    {
                        Execute("DELETE FROM KeyValues WHERE Category = $category AND Name = $name", key, null, transaction);
                        memoryCache?.Remove(key);
                    }

                    transaction.Commit();
                }
            }

            OnKeysChanged(removed);
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        private Dictionary<Key, object> Read(IEnumerable<Key> keys, SqliteTransaction transaction)
        {
            var result = new Dictionary<Key, object>();
            foreach (var key in keys)
            {
                if (memoryCache != null && memoryCache.TryGetValue(key, out var cached))
                {
                    result[key] = cached;
                    continue;
                }

                using (var command = CreateCommand("SELECT Value FROM KeyValues WHERE Category = $category AND Name = $name", key, transaction))
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        var value = reader.IsDBNull(0) ? null : reader.GetValue(0);
                        result[key] = value;
                        if (memoryCache != null)
                            memoryCache[key] = value;
                    }
                }
            }

            return result;
        }

        private IReadOnlyList<Key> Write(IEnumerable<KeyValuePair<Key, object>> keyValues, SqliteTransaction transaction)
        {
            var lastValues = new Dictionary<Key, object>();
            var written = new List<Key>();
            foreach (var keyValue in keyValues)
            {
                if (!lastValues.ContainsKey(keyValue.Key))
                    written.Add(keyValue.Key);
                lastValues[keyValue.Key] = ToStoredValue(keyValue.Value);
            }

            foreach (var key in written)
            {
                Execute("INSERT OR REPLACE INTO KeyValues (Category, Name, Value) VALUES ($category, $name, $value)", key, lastValues[key], transaction);
                if (memoryCache != null)
                    memoryCache[key] = lastValues[key];
            }

            return written;
        }

        /// <summary>
        /// DateTime is kept as its ticks and an enum as its number; the rest as SQLite takes them.
        /// </summary>
        private static object ToStoredValue(object value)
        {
            switch (value)
            {
                case DateTime dateTime:
                    return dateTime.Ticks;
                case Enum enumValue:
                    return Convert.ToInt64(enumValue, CultureInfo.InvariantCulture);
                default:
                    return value;
            }
        }

        private void Execute(string sql, Key key, object value, SqliteTransaction transaction)
        {
            using (var command = CreateCommand(sql, key, transaction))
            {
                command.Parameters.AddWithValue("$value", value ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
        }

        private SqliteCommand CreateCommand(string sql, Key key, SqliteTransaction transaction)
        {
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            command.Parameters.AddWithValue("$category", key.Category);
            command.Parameters.AddWithValue("$name", key.Name);
            return command;
        }

        private void OnKeysChanged(IReadOnlyList<Key> keys)
        {
            if (keys.Count == 0)
                return;

            try
            {
                KeysChanged?.Invoke(this, new KeyChangedEventArgs(keys));
            }
            catch (Exception ex)
            {
                Error?.Invoke(this, new LocalStorageErrorEventArgs(ex));
            }
        }
    }
}
