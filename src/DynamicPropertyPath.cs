/*
 * Holds an ordered, read-only list of path items, built either by copying a given sequence or by
 * walking a property's parent chain upward. Items run from outermost to innermost, so Property is
 * the last item.
 */
using QuareFen.Configuration.Core;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace QuareFen.Configuration
{
    internal sealed class DynamicPropertyPath : IReadOnlyPropertyPath
    {
        private readonly List<PathItem> pathItems;

        public DynamicPropertyPath(IEnumerable<PathItem> externalPathItems)
        {
            int count = externalPathItems.Count();
            pathItems = new List<PathItem>(count);
            pathItems.AddRange(externalPathItems);
        }

        public DynamicPropertyPath(IDynamicProperty dynamicProperty)
        {
            pathItems = new List<PathItem>(5);

            for (var property = dynamicProperty;
                 property != null;
                 property = property.Parent)
            {
                if (property.Parent != null) // to include the properties that are at least 1 level nested
                {
                    // Inserting at index 0 during the upward walk puts ancestors first. The root
                    // has no parent and is skipped, so a property directly under the root gives a
                    // one-item path.
                    pathItems.Insert(0, new PathItem(property.JsonName ?? property.Name, property.Type));
                }
            }
        }

        public int Count => pathItems.Count;

        public PathItem Property => pathItems[pathItems.Count - 1];

        public PathItem this[int i] => pathItems[i];

        public IEnumerator<PathItem> GetEnumerator() => pathItems.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
