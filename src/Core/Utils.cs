using System;

namespace QuareFen.Configuration.Core
{
    internal static class Utils
    {
        /// <summary>
        /// The value types that a PropertyTreeNode reads and writes, Nullable of them included.
        /// </summary>
        public static bool IsSupportedType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime);
        }
    }
}
