using QuareFen.LocalStorage;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace QuareFen.Configuration.LocalStorageSettings
{
    /// <summary>
    /// Base for generated settings classes. Every property read or write checks that it runs on the
    /// thread that created the object.
    /// </summary>
    public abstract class Settings
    {
        private int ownerThreadId;

        /// <summary>
        /// Gets the <see cref="Key"/> corresponding to the property name that can be passed directly to the methods of the <see cref="KeyValueService"/> or <see cref="ILocalStorageService"/>.
        /// </summary>
        /// <param name="propertyName">Name of the setting property.</param>
        /// <returns></returns>
        protected abstract Key GetKey(string propertyName);

        /// <summary>
        /// Gets all the keys in this settings object.
        /// </summary>
        /// <returns></returns>
        protected abstract IReadOnlyCollection<Key> GetKeys();

        /// <summary>
        /// Gets the default value for this key, if any was set on the property.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key">A string representing the property name.</param>
        /// <returns></returns>
        protected abstract T GetDefaultValue<T>(string key);

        protected Settings()
        {
            // Captured once; an instance built on a pool thread is usable only from that thread.
            this.ownerThreadId = Environment.CurrentManagedThreadId;
        }

        /// <summary>
        /// Sets the value of the property.
        /// </summary>
        /// <typeparam name="TType">The type of the property.</typeparam>
        /// <param name="value">The property value.</param>
        /// <param name="propertyName">The name of the setting property.</param>
        /// <exception cref="InvalidOperationException">If the calling thread is not the same as the thread that created the <see cref="Settings"/>
        /// object.</exception>
        protected void SetProperty<TType>(TType value, [CallerMemberName] string propertyName = "")
        {
            // Checked before any key lookup, so a wrong-thread call fails without touching the
            // source.
            this.VerifyAccess();
            // Writes go only to KeyValueSource; nothing here persists them.
            this.KeyValueSource.SetValue<TType>(this.GetKey(propertyName), value);
        }

        /// <summary>
        /// Gets the value of the property.
        /// </summary>
        /// <typeparam name="T">The property type.</typeparam>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns>The value of the property.</returns>
        /// <exception cref="InvalidOperationException">If the calling thread is not the same as the thread that created the <see cref="Settings"/> object.</exception>
        protected T GetProperty<T>([CallerMemberName] string propertyName = "")
        {
            this.VerifyAccess();

            // A value present in the source wins even if it equals the default. The default is
            // used only when the source has none.
            if (!this.KeyValueSource.TryGetValue(this.GetKey(propertyName), out T value))
            {
                value = GetDefaultValue<T>(propertyName);
            }

            return value;
        }

        /// <summary>
        /// Verifies that the calling thread created this Settings.
        /// If it is not, an exception is thrown.
        /// </summary>
        protected void VerifyAccess()
        {
            // Compares managed thread ids, so every other thread fails.
            if (this.ownerThreadId != Environment.CurrentManagedThreadId)
            {
                throw new InvalidOperationException("The calling thread cannot access this object because a different thread owns it.");
            }
        }

        /// <summary>
        /// Lets library code reach the protected GetKeys.
        /// </summary>
        internal IReadOnlyCollection<Key> GetKeysInternal()
        {
            return GetKeys();
        }

        //these members are set by the generated code
        internal IValueSource KeyValueSource { get; set; }
    }
}
