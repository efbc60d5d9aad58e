using System;

namespace QuareFen.Configuration.LocalStorageSettings
{
    /// <summary>
    /// Represents the attribute that decorates properties in LocalStorageSettings classes
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public class KeyNameAttribute : Attribute
    {
        /// <summary>
        /// Gets the key name the property represents
        /// </summary>
        /// <value>
        /// The key name.
        /// </value>
        public string KeyName { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyNameAttribute"/> class.
        /// </summary>
        /// <param name="keyName">Name of the key.</param>
        public KeyNameAttribute(string keyName)
        {
            // Stored as given, null included. One per property, and not inherited by overriding
            // properties.
            KeyName = keyName;
        }
    }
}
