using System.Collections.Generic;

namespace QuareFen.Configuration
{
    /// <summary>
    /// Path from the outermost nested property (index 0) to the leaf (Property).
    /// </summary>
    internal interface IReadOnlyPropertyPath : IEnumerable<PathItem>
    {
        int Count { get; }

        PathItem Property { get; }

        PathItem this[int i] { get; }
    }
}
