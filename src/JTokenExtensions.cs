using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using QuareFen.Configuration.Core;

namespace QuareFen.Configuration
{
    internal static class JTokenExtensions
    {
        /// <summary>
        /// Names of the JProperties from the token up to the root, innermost first, after
        /// propertyName when it is given.
        /// </summary>
        public static LinkedList<string> GenerateStringPath(this JToken token, string propertyName)
        {
            var path = new LinkedList<string>();
            if (propertyName != null)
                path.AddLast(propertyName);

            for (var current = token; current != null; current = current.Parent)
            {
                if (current is JProperty property)
                    path.AddLast(property.Name);
            }

            return path;
        }

        /// <summary>
        /// Path from the root down to the container, each step an Object or an Array, then last.
        /// </summary>
        public static IReadOnlyPropertyPath GeneratePropertyPath(this JToken container, PathItem last)
        {
            var path = new LinkedList<PathItem>();
            path.AddFirst(last);

            for (var current = container; current != null; current = current.Parent)
            {
                if (current is JProperty property)
                    path.AddFirst(new PathItem(property.Name, Schema.IsArray(property.Value) ? SchemaPropertyType.Array : SchemaPropertyType.Object));
            }

            return new DynamicPropertyPath(path);
        }
    }
}
