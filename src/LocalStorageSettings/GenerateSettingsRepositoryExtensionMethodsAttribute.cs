using System;

namespace QuareFen.Configuration.LocalStorageSettings
{
    /// <summary>
    /// An attribute that generates extension methods for the <see cref="ISettingsRepository" /> interface.
    /// </summary>
    /// <seealso cref="System.Attribute" />
    [AttributeUsage(AttributeTargets.Interface, Inherited = false, AllowMultiple = false)]
    public class GenerateSettingsRepositoryExtensionMethodsAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GenerateSettingsRepositoryExtensionMethodsAttribute"/> class.
        /// </summary>
        /// <param name="categoryName">Name of the category.</param>
        public GenerateSettingsRepositoryExtensionMethodsAttribute(string categoryName)
        {
            // Stored as given, without a null check. The attribute applies to interfaces only,
            // once per interface, and is not inherited.
            this.CategoryName = categoryName;
        }

        /// <summary>
        /// Gets the name of the category.
        /// </summary>
        /// <value>
        /// The name of the category.
        /// </value>
        public string CategoryName { get; }
    }
}
