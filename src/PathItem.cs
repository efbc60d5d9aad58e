/*
 * An immutable pair of a property's name and schema type, forming one segment of a property path.
 */
using QuareFen.Configuration.Core;

namespace QuareFen.Configuration
{
    public class PathItem
    {
        public PathItem(string name, SchemaPropertyType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }

        public SchemaPropertyType Type { get; }
    }
}
