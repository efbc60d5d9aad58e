/*
 * Throws ArgumentNullException for a null argument; the parameter name it reports is "argument",
 * not the caller's name.
 */
using System;

namespace QuareFen.Configuration
{
    internal static class Guard
    {
        public static void ArgumentIsNotNull(object argument)
        {
            if (argument == null)
                throw new ArgumentNullException(nameof(argument));
        }
    }
}
