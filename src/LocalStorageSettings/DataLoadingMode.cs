namespace QuareFen.Configuration.LocalStorageSettings
{
    public enum DataLoadingMode
    {
        /// <summary>
        /// Each key is read from storage when it is first asked for.
        /// </summary>
        Lazy,

        /// <summary>
        /// All the keys of the settings are read when they are loaded.
        /// </summary>
        Eager
    }
}
