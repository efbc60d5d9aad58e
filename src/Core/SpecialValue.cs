namespace QuareFen.Configuration.Core
{
    /// <summary>
    /// Values written to the store that mean an action rather than themselves; compared by
    /// reference.
    /// </summary>
    internal static class SpecialValue
    {
        public static readonly object RemoveItem = new object();

        public static readonly object NullableNull = new object();
    }
}
